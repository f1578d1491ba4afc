using System;
using FenveTro.MVVM.Enums;
using SQLite;

namespace FenveTro.MVVM.Database
{
    // Tables of the app's local database. Every table has an auto-increment Id (0: not stored yet).

    /// <summary>A row here means the intro carousel has been shown.</summary>
    public class ViewIntro
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
    }

    public class Device
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public OS OS { get; set; }
        public int CheckVersionCount { get; set; }
    }

    /// <summary>Bytes the downloads may use.</summary>
    public class DownloadLimit
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public long Limit { get; set; }
    }

    /// <summary>A finished workout not yet on the server; Data is the JSON to upload.</summary>
    public class WorkoutsCache
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int UserId { get; set; }
        public DateTime StartTime { get; set; }
        public string Data { get; set; }
    }

    public class Preferences
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public bool IsReferralSelected { get; set; }
    }

    public class ETag
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string CalendarEventTag { get; set; }
    }

    /// <summary>A user who logged in on this device; Token is set while the user is logged in.</summary>
    public class Login
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public string UserName { get; set; }
        public int UserId { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string UserRoleType { get; set; }
        public bool IsSignupCompleted { get; set; }
        public string Token { get; set; }
        public byte[] ProfilePicture { get; set; }
        public int? Gender { get; set; }
        public int? Age { get; set; }
        // In pounds.
        public double? Weight { get; set; }
    }

    /// <summary>The last email that logged in (the login screen's "remember me").</summary>
    public class LatestLogin
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string Email { get; set; }
        public DateTime LoginDate { get; set; }
    }

    public class ProgressPicture
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
    }

    /// <summary>A workout interrupted while playing; the dashboard offers to resume it.</summary>
    public class UnfinishedWorkout
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int UserId { get; set; }
        public WorkoutTypes WorkoutType { get; set; }
        public int? VideoId { get; set; }
        public int? UserProgramVideoId { get; set; }
        public string PreviousSection { get; set; }
        public long Position { get; set; }
    }

    /// <summary>A calendar reminder made for a program workout (week, day, program video).</summary>
    public class CalendarEvent
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string EventId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime TimeStamp { get; set; }
        public int WeekId { get; set; }
        public int Day { get; set; }
        public int UserProgramVideoId { get; set; }
    }

    /// <summary>The calendar the user picked for reminders.</summary>
    public class DefaultCalendar
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string CalendarId { get; set; }
    }

    /// <summary>A downloaded workout (IsWorkoutVideo) or DDP TV video; paths of the local files.</summary>
    public class DownloadedContent
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int RemoteId { get; set; }
        public int UserId { get; set; }
        public bool IsWorkoutVideo { get; set; }
        public string Title { get; set; }
        public string ImageUrl { get; set; }
        public string VideoPath { get; set; }
        public string PreviewPath { get; set; }
        public long Size { get; set; }
        public bool FavoriteForUser { get; set; }
        public int? Difficulty { get; set; }
        public bool SubsCanSee { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool ExpCanSee { get; set; }
        public bool ExpCanWatch { get; set; }
        public bool TrialCanSee { get; set; }
        public bool TrialCanWatch { get; set; }
        public DateTime DownloadedOn { get; set; }
    }

    /// <summary>A tag of downloaded content; cleared with the downloads.</summary>
    public class DownloadedTag
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
    }

    public class NutritionDownloadedContent
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int RemoteId { get; set; }
        public int UserId { get; set; }
        public NutritionType NutritionType { get; set; }
        public string Title { get; set; }
        public string ImageUrl { get; set; }
        public string VideoPath { get; set; }
        public string InstructionsPath { get; set; }
        public string FactsPath { get; set; }
        public string PdfPath { get; set; }
        public long Size { get; set; }
        public bool FavoriteForUser { get; set; }
        public bool SubsCanSee { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool ExpCanSee { get; set; }
        public bool ExpCanWatch { get; set; }
        public bool TrialCanSee { get; set; }
        public bool TrialCanWatch { get; set; }
        public DateTime DownloadedOn { get; set; }
    }

    /// <summary>The user's last dashboard (JSON), shown when offline.</summary>
    public class DashboardCache
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int UserId { get; set; }
        public string Data { get; set; }
    }
}
