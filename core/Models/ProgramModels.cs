using System;
using System.Collections.Generic;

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
        public List<ProgramListVideoModel> ProgramVideos { get; set; } = new List<ProgramListVideoModel>();
        public ProgramListVideoModel NextUpWorkout { get; set; }
    }

    /// <summary>A workout on a day (0-6) of a program week.</summary>
    public class ProgramListVideoModel
    {
        public int Id { get; set; }
        public int WeekId { get; set; }
        public int Day { get; set; }
        public DateTime StartedOn { get; set; }
        public int VideoId { get; set; }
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

        public string FormattedName => VideoName?.ToUpperInvariant();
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
        public List<ProgramAlterWeekVideoModel> DeletedVideoList { get; set; } = new List<ProgramAlterWeekVideoModel>();
    }

    public class ProgramAlterWeekVideoModel
    {
        public int Id { get; set; }
        public int VideoId { get; set; }
        public int Day { get; set; }
    }
}
