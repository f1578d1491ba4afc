using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;

namespace FenveTro.MVVM.Models
{
    /// <summary>The user's program (GET api/program/my): weeks of workouts from CreatedOn on.</summary>
    public class UserProgramModel
    {
        public int Id { get; set; }
        public int ProgramId { get; set; }
        public string ProgramName { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsProgramCompleted { get; set; }
        public bool IsSubscriberUsingTrialProgram { get; set; }
        public List<ProgramListWeekModel> UserProgramWeeks { get; set; } = new List<ProgramListWeekModel>();
    }

    public class ProgramListWeekModel
    {
        public int Id { get; set; }
        public int WeekNumber { get; set; }
        // 1-based week number and its label; ProgramCreatedOn is the program's start.
        public int Number { get; set; }
        public string Name { get; set; }
        public DateTime ProgramCreatedOn { get; set; }
        public ObservableCollection<ProgramListVideoModel> ProgramVideos { get; set; } = new ObservableCollection<ProgramListVideoModel>();
        public ProgramListVideoModel NextUpWorkout { get; set; }
    }

    /// <summary>A workout on a day (0-6) of a program week.</summary>
    public class ProgramListVideoModel : ViewModelWithOrdinal
    {
        public int Id { get; set; }
        public int WeekId { get; set; }
        public int Day { get; set; }
        public DateTime StartedOn { get; set; }
        public int? VideoId { get; set; }
        // A custom workout of the user's (no VideoId).
        public int? WorkoutId { get; set; }
        public string VideoName { get; set; }
        public int Duration { get; set; }
        public string ThumbnailImageUrl { get; set; }
        public int? VideoDifficulty { get; set; }
        public int WeekNumber { get; set; }
        public bool IsWeeklyGuide { get; set; }
        // -1 rest day (no workout), 0 not done, 1 partly done, 2 done.
        public int IsCompleted { get; set; }
        public bool CanWatch { get; set; }
        public bool SubsCanSee { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool ExpCanSee { get; set; }
        public bool ExpCanWatch { get; set; }
        public bool TrialCanSee { get; set; }
        public bool TrialCanWatch { get; set; }
        public DateTime ProgramCreatedOn { get; set; }
        public DateTime? CreatedOn { get; set; }
        public byte[] Timestamp { get; set; }

        // Not yet stored on the server (a rest day added by a move) / the week is being edited.
        [JsonIgnore] public bool IsSaved { get; set; }
        [JsonIgnore] public bool IsEditing { get; set; }

        public string FormattedName => VideoName?.ToUpperInvariant();

        [JsonIgnore] public IMvxCommand ShowWorkoutDetail => new MvxCommand(() =>
            Mvx.IoCProvider.Resolve<MvvmCross.Navigation.IMvxNavigationService>().Navigate(new VideosDetailViewModel { VideoId = VideoId ?? -1, UserProgramVideoId = Id, PreviousSection = "MyProgram", IsWeeklyGuide = IsWeeklyGuide }));

        // Takes the workout off its week (in the week pop-up; saved with the week).
        [JsonIgnore] public IMvxCommand DeleteVideo => new MvxCommand(() => Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new Messages.DeleteVideoMessage(this, this)));

        // Opens the workout list to add one on this day (week pop-up).
        [JsonIgnore] public IMvxCommand OpenAddWorkout => new MvxCommand(() => Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new Messages.PopupOpenedMessage(this, true, WeekNumber, WeekId, ProgramCreatedOn, Day)));

        // Asks the week pop-up to confirm the delete.
        [JsonIgnore] public IMvxCommand ConfirmDelete => new MvxCommand(() => Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new Messages.DeleteConfirmMessage(this, VideoId ?? -1, Day, WeekId, WorkoutId)));
        public string FormattedDuration => Formatting.Duration(Duration);
    }

    public class ProgramForReminderModel
    {
        public List<ProgramListWeekModel> UserProgramWeeks { get; set; } = new List<ProgramListWeekModel>();
    }

    /// <summary>What a week save changed (answer of POST api/program/week); Id is the week's id.</summary>
    public class ProgramWeekEditModel
    {
        public int Id { get; set; }
        public List<ProgramListVideoModel> AddedVideoList { get; set; } = new List<ProgramListVideoModel>();
        // Every workout of the week after the save, with its id.
        public List<ProgramListVideoModel> VideoList { get; set; } = new List<ProgramListVideoModel>();
        public List<ProgramAlterWeekVideoModel> DeletedVideoList { get; set; } = new List<ProgramAlterWeekVideoModel>();
    }

    public class ProgramAlterWeekVideoModel
    {
        public int Id { get; set; }
        public int VideoId { get; set; }
        public int Day { get; set; }
    }
}
