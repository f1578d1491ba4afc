/*
 * Loads the user's program, shows one week of it and lets the user add a workout to a day of that
 * week. GetMyProgram fills ProgramModel and picks the current week; until it has run, Week returns
 * null and the add command does nothing. AddWorkoutCommand appends a copy of WorkoutToAddProgram
 * to the shown week's own list, and then rebuilds ProgramVideos from that list. SaveCommand only
 * publishes a message carrying this view model. SaveProgramWeeks posts one week at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>Adds a workout to a day of the user's program, week by week, and saves the weeks.</summary>
    public class MyProgramPopupViewModel : BaseViewModel
    {
        ObservableCollection<ProgramListVideoModel> programVideos = new ObservableCollection<ProgramListVideoModel>();
        int presentedWeekNumber;

        public UserProgramModel ProgramModel { get; private set; }
        public ProgramListVideoModel WorkoutToAddProgram { get; set; }
        public int ProgramWeekCount => ProgramModel?.UserProgramWeeks?.Count ?? 0;

        // 0-based index of the week shown.
        public int PresentedWeekNumber { get => presentedWeekNumber; set => SetProperty(ref presentedWeekNumber, value); }

        public ObservableCollection<ProgramListVideoModel> ProgramVideos { get => programVideos; set => SetProperty(ref programVideos, value); }

        /// <summary>Puts the workout to add on a day (0-6) of the week shown.</summary>
        public IMvxCommand<int> AddWorkoutCommand => new MvxCommand<int>(day =>
        {
            var week = Week(PresentedWeekNumber);
            if (week == null || WorkoutToAddProgram == null) return;
            // Week 0 starts on the Sunday on or before CreatedOn. For example, if the program was
            // created on a Wednesday (DayOfWeek 3), week 1 day 2 is CreatedOn + 7 + 2 − 3 =
            // CreatedOn + 6 days, the next Tuesday.
            var start = ProgramWeeks.DateOf(ProgramModel.CreatedOn, PresentedWeekNumber, day);
            // Past days are refused silently, but today is accepted because both sides are whole
            // dates.
            if (start < DateTime.Now.Date) return;
            var w = WorkoutToAddProgram;
            week.ProgramVideos.Add(new ProgramListVideoModel
            {
                WeekId = week.Id, Day = day, StartedOn = start, VideoId = w.VideoId, VideoName = w.VideoName, Duration = w.Duration, VideoDifficulty = w.VideoDifficulty,
                IsWeeklyGuide = w.IsWeeklyGuide, SubsCanSee = w.SubsCanSee, SubsCanWatch = w.SubsCanWatch, ExpCanSee = w.ExpCanSee,
                ExpCanWatch = w.ExpCanWatch, TrialCanSee = w.TrialCanSee, TrialCanWatch = w.TrialCanWatch, ProgramCreatedOn = w.ProgramCreatedOn
            });
            // ProgramVideos is a separate sorted copy, so it is rebuilt to show the new item in
            // its day's place.
            ProgramVideos = GetProgramVideos(PresentedWeekNumber);
        });

        public IMvxCommand SaveCommand => new MvxCommand(() => Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new SaveWeeksMyProgramPopupMessage(this)));

        /// <summary>Loads the user's program (GET api/program/my) and shows the current week. Blocks.</summary>
        public void GetMyProgram()
        {
            ProgramModel = Call<UserProgramModel>(HttpMethod.Get, "api/program/my");
            if (ProgramModel?.UserProgramWeeks == null || ProgramModel.UserProgramWeeks.Count == 0)
            {
                return;
            }
            // For example, if the program was created on a Wednesday and today is 10 days later,
            // week 0 began 3 days before creation. That gives 13 days, and 13 / 7 truncates to 1,
            // the second week.
            var current = (DateTime.Now.Date - ProgramWeeks.DateOf(ProgramModel.CreatedOn, 0, 0)).Days / 7;
            // Clamping keeps the index within the weeks; the check above guarantees at least one
            // week, so the upper bound is never negative.
            PresentedWeekNumber = Math.Clamp(current, 0, ProgramWeekCount - 1);
            ProgramVideos = GetProgramVideos(PresentedWeekNumber);
        }

        /// <summary>
        /// A missing program or an index out of range gives null, so callers return early or get an
        /// empty list.
        /// </summary>
        ProgramListWeekModel Week(int index) =>
            ProgramModel?.UserProgramWeeks != null && index >= 0 && index < ProgramModel.UserProgramWeeks.Count ? ProgramModel.UserProgramWeeks[index] : null;

        /// <summary>The workouts of a week (0-based), by day.</summary>
        public ObservableCollection<ProgramListVideoModel> GetProgramVideos(int weekIndex) =>
            new ObservableCollection<ProgramListVideoModel>((Week(weekIndex)?.ProgramVideos ?? Enumerable.Empty<ProgramListVideoModel>()).OrderBy(v => v.Day));

        /// <summary>Stores a week's workouts (POST api/program/week); the answer says what was added and removed. Blocks.</summary>
        public ProgramWeekEditModel SaveProgramWeeks(ProgramListWeekModel week)
        {
            // Only each workout's Id, VideoId and Day are sent; names and access flags stay local.
            var body = new { week.Id, ProgramVideos = week.ProgramVideos.Select(v => new { v.Id, v.VideoId, v.Day }).ToList() };
            // A failed call returns an edit model holding only the week's id, so the caller never
            // receives null.
            return Call<ProgramWeekEditModel>(HttpMethod.Post, "api/program/week", body) ?? new ProgramWeekEditModel { Id = week.Id };
        }
    }
}
