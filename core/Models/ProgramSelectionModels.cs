/*
 * Defines the data shapes and messenger traffic behind program selection, program completion and
 * live workouts. The model classes are filled from JSON replies. The message classes are MvvmCross
 * messenger messages that carry a sender plus read-only values set once in their constructors.
 * SelectableProgramModel is the only model with behaviour: its two commands resolve the messenger
 * when they run and publish a message with the program as both sender and payload. The
 * UserTagOrderType and Defaults constants give fixed names to an enum member or a point award.
 */
using System;
using System.Collections.Generic;
using FenveTro.MVVM.Messages;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;

namespace FenveTro.MVVM.Models
{
    /// <summary>A program to move on to (id and name).</summary>
    public class DefaultWorkoutProgramModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The end of the user's program (GET api/program/completion).</summary>
    public class ProgramCompletionInfo
    {
        public bool IsProgramCompleted { get; set; }
        // Congratulations when most of the workouts were done, else "try again".
        public bool ShowCongrats { get; set; }
        public string ProgramName { get; set; }
        public int TotalPoints { get; set; }
        public int CaloriesBurned { get; set; }
        public int CompletedWorkouts { get; set; }
        public int TotalWorkouts { get; set; }
        public int SelectedProgramId { get; set; }
        public int CurrentWeekId { get; set; }
        public int CurrentProgramId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a reply without this field can still be enumerated without a
        /// null check.
        /// </summary>
        public List<DefaultWorkoutProgramModel> ProgramList { get; set; } = new List<DefaultWorkoutProgramModel>();
    }

    /// <summary>GET api/program/selection: the programs by category, the user's program, week and fitness level.</summary>
    public class ProgramSelectionModel
    {
        public int ProgramId { get; set; }
        public int CurrentWeekNumber { get; set; }
        public string FitnessLevel { get; set; }
        public int FitnessLevelDifficulty { get; set; }
        public List<ProgramCategoryModel> Categories { get; set; } = new List<ProgramCategoryModel>();
    }

    public class ProgramCategoryModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Null when Name is null; the invariant culture keeps the upper-casing the same on every
        /// device language.
        /// </summary>
        public string FormattedName => Name?.ToUpperInvariant();
        public List<SelectableProgramModel> Programs { get; set; } = new List<SelectableProgramModel>();
    }

    public class SelectableProgramModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Weeks { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        // Higher is harder; compared with the user's fitness level.
        public int FitnessLevelDifficulty { get; set; }
        public bool IsCurrent { get; set; }
        public string FormattedName => Name?.ToUpperInvariant();
        /// <summary>
        /// Only the mobile rendition counts, so a program with just VideoUrl has no preview and
        /// PreviewCommand does nothing for it.
        /// </summary>
        public bool HasPreview => !string.IsNullOrEmpty(MobileVideoUrl);

        /// <summary>
        /// The getter builds a new command on every read, and the messenger is resolved only when
        /// the command runs, not when the model is created. JsonIgnore keeps both commands out of
        /// serialized JSON.
        /// </summary>
        [JsonIgnore] public IMvxCommand SelectCommand => new MvxCommand(() => Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new OpenDialogMessage(this, this)));
        /// <summary>
        /// Checks HasPreview again when it runs, so binding the command to a program without a
        /// preview publishes nothing.
        /// </summary>
        [JsonIgnore] public IMvxCommand PreviewCommand => new MvxCommand(() => { if (HasPreview) Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new OpenVideoMessage(this, this)); });
    }

    /// <summary>A live workout (GET api/live/{id}); EventStarted and CanWatch are worked out by the server.</summary>
    public class LiveWorkoutDetailModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Instructor { get; set; }
        public DateTime EventStartTime { get; set; }
        public int Duration { get; set; }
        public string ThumbnailUrl { get; set; }
        public string MobileCDNObjectName { get; set; }
        public string MobileCDNPreviewObjectName { get; set; }
        public bool EventStarted { get; set; }
        public bool EventEnded { get; set; }
        public bool CanWatch { get; set; }
        public string FormattedTitle => Title?.ToUpperInvariant();
        /// <summary>
        /// ToLocalTime treats a value with Unspecified kind as UTC and leaves a Local value
        /// unchanged. The names come from the current culture; in en-US a start of 18:30 on a
        /// Friday in March prints as "Friday, Mar 7, 6:30 PM".
        /// </summary>
        public string FormattedStart => EventStartTime.ToLocalTime().ToString("dddd, MMM d, h:mm tt");
        public string FormattedDuration => Formatting.Duration(Duration);
    }
}

namespace FenveTro.MVVM.Messages
{
    using FenveTro.MVVM.Models;

    /// <summary>The week pop-up's workout list opened (IsOpen) for a day of a week, or the pop-up closed.</summary>
    public class PopupOpenedMessage : MvxMessage
    {
        /// <summary>
        /// WeekNumber, WeekId, ProgramCreatedOn and Day are copied even when isOpen is false, so a
        /// close message carries whatever values the sender passed.
        /// </summary>
        public PopupOpenedMessage(object sender, bool isOpen, int weekNumber, int weekId, DateTime programCreatedOn, int day) : base(sender)
        { IsOpen = isOpen; WeekNumber = weekNumber; WeekId = weekId; ProgramCreatedOn = programCreatedOn; Day = day; }
        public bool IsOpen { get; }
        public int WeekNumber { get; }
        public int WeekId { get; }
        public DateTime ProgramCreatedOn { get; }
        public int Day { get; }
    }

    /// <summary>A week saved after a drag in My Program; Result says what changed.</summary>
    public class ProcessCalendarDragDropMessage : MvxMessage
    {
        /// <summary>
        /// A null result is replaced with an empty ProgramWeekEditModel, so subscribers can read
        /// Result without a null check.
        /// </summary>
        public ProcessCalendarDragDropMessage(object sender, ProgramWeekEditModel result) : base(sender) { Result = result ?? new ProgramWeekEditModel(); }
        public ProgramWeekEditModel Result { get; }
    }

    // OpenDialogMessage (a chosen program to confirm) is with the tracker's messages.

    public class OpenVideoMessage : MvxMessage
    {
        public OpenVideoMessage(object sender, SelectableProgramModel program) : base(sender) { SelectedProgram = program; }
        public SelectableProgramModel SelectedProgram { get; }
    }

    public class DeleteConfirmMessage : MvxMessage
    {
        /// <summary>
        /// WorkoutId is the only nullable value; the video, day and week ids are always present.
        /// </summary>
        public DeleteConfirmMessage(object sender, int videoId, int day, int weekId, int? workoutId) : base(sender)
        { VideoId = videoId; Day = day; WeekId = weekId; WorkoutId = workoutId; }
        public int VideoId { get; }
        public int Day { get; }
        public int WeekId { get; }
        public int? WorkoutId { get; }
    }

    public class DeleteVideoMessage : MvxMessage
    {
        public DeleteVideoMessage(object sender, ProgramListVideoModel video) : base(sender) { Video = video; }
        public ProgramListVideoModel Video { get; }
    }

    public class ShouldUpdateViewMesage : MvxMessage
    {
        public ShouldUpdateViewMesage(object sender, ProgramListVideoModel workout) : base(sender) { Workout = workout; }
        public ProgramListVideoModel Workout { get; }
    }

    public class ShouldCancelViewMesage : MvxMessage
    {
        /// <summary>
        /// Week is stored as given, not copied, so later changes to that list are visible to
        /// subscribers.
        /// </summary>
        public ShouldCancelViewMesage(object sender, List<ProgramListVideoModel> week, int weekId) : base(sender) { Week = week; WeekId = weekId; }
        public List<ProgramListVideoModel> Week { get; }
        public int WeekId { get; }
    }
}

namespace FenveTro.MVVM.Enums
{
    /// <summary>Whose order a reorderable list keeps.</summary>
    public enum UserTagOrderFor { Workout, Nutrition, DDPTV, MyProgram }
}

namespace FenveTro.MVVM
{
    using FenveTro.MVVM.Enums;

    /// <summary>The category lists whose order the user keeps.</summary>
    public static class UserTagOrderType
    {
        /// <summary>
        /// These constants alias three members of UserTagOrderFor; MyProgram has no constant here.
        /// </summary>
        public const UserTagOrderFor workoutCategory = UserTagOrderFor.Workout;
        public const UserTagOrderFor nutritionCategory = UserTagOrderFor.Nutrition;
        public const UserTagOrderFor ddptvCategory = UserTagOrderFor.DDPTV;
    }
}

namespace FenveTro.MVVM.Constants
{
    public static partial class Defaults
    {
        // Points for finishing a live workout, without and with a heart rate monitor.
        public const int CompleteLiveWRWithoutHRM = 50;
        /// <summary>
        /// With a heart rate monitor the live award is 100 points, twice the 50 without one.
        /// </summary>
        public const int CompleteLiveWRWithHRM = 100;
    }
}
