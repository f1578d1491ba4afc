/*
 * Models for the dashboard answer: a list of tiles, each with a TileNumbers kind and several
 * optional payloads, plus the score card, program completion, completion bonus and messages.
 * DashboardVideoModel adds two commands that tell the server in the background that a get-started
 * or prerequisite video was watched. Formatting turns a second count into a clock string and backs
 * the FormattedDuration properties across the models.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Services;
using MvvmCross.Commands;
using Newtonsoft.Json;

namespace FenveTro.MVVM.Models
{
    /// <summary>Answer of GET api/dashboard.</summary>
    public class DashboardModel
    {
        public int ProgramId { get; set; }
        public bool IsGracePeriod { get; set; }
        public List<int> TilesOrdinal { get; set; }
        /// <summary>
        /// Starts empty, so a missing tiles property yields no tiles rather than null.
        /// </summary>
        public List<DashboardTileModel> Tiles { get; set; } = new List<DashboardTileModel>();
        public ScorecardModel ScorecardInformation { get; set; }
        public ProgramCompletionModel ProgramCompletion { get; set; }
        public PointsBonusModel ProgramCompletionBonus { get; set; }
        public DashboardVideoModel PreRequisite { get; set; }
        public string GiftSubscriptionMessage { get; set; }
        public string GrouponSubscriptionMessage { get; set; }
        // The server counted this visit and says it is time to ask for a rating.
        public bool ShowRatePrompt { get; set; }
    }

    public class DashboardTileModel
    {
        public TileNumbers Tile { get; set; }
        public ProgramListWeekModel ProgramWeek { get; set; }
        public LiveWorkoutModel LiveWorkout { get; set; }
        public DashboardVideoModel GetStarted { get; set; }
        public DashboardVideoModel PreRequisite { get; set; }
        public DashboardVideoModel TV { get; set; }
        public DashboardVideoModel News { get; set; }
        public DashboardVideoModel Nutrition { get; set; }
        public DashboardCustomTileModel Custom { get; set; }
        public AlarmVideoModel AlarmVideo { get; set; }
    }

    /// <summary>A video or news item on a dashboard tile.</summary>
    public class DashboardVideoModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public int Duration { get; set; }
        public string CDNObjectName { get; set; }
        public string MobileCDNObjectName { get; set; }
        public string ThumbnailUrl { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string Hyperlink { get; set; }
        public bool IsImage { get; set; }
        public bool IsLinkHidden { get; set; }

        /// <summary>
        /// Falls back to Title when Name is null, and is null when both are.
        /// </summary>
        public string FormattedName => (Name ?? Title)?.ToUpperInvariant();
        /// <summary>
        /// The reverse of FormattedName: Title first, then Name.
        /// </summary>
        public string FormattedTitle => (Title ?? Name)?.ToUpperInvariant();
        public string FormattedDuration => Formatting.Duration(Duration);

        // Tell the server the get-started / prerequisite video was watched (it then leaves the dashboard).
        [JsonIgnore] public IMvxCommand GetStartedVideoWatchedCommand => new MvxCommand(() => Watched("getstarted"));
        /// <summary>
        /// Both commands share Watched and differ only in the kind string they send.
        /// </summary>
        [JsonIgnore] public IMvxCommand PrerequisiteVideoWatchedCommand => new MvxCommand(() => Watched("prerequisite"));

        /// <summary>
        /// The report runs on a thread-pool task that nobody awaits, so the command returns at
        /// once. Any exception thrown by the Send call is caught and dropped, so a failed report
        /// never reaches the user.
        /// </summary>
        void Watched(string kind) => Task.Run(() =>
        {
            // The body is an anonymous object holding the kind and this video's Id; the typed
            // result is discarded.
            try { ApiClient.Send<object>(HttpMethod.Post, "api/dashboard/watched", new { Kind = kind, VideoId = Id }); }
            catch (Exception) { }
        });
    }

    /// <summary>A day of the program week on the dashboard (IsCompleted as in ProgramListVideoModel).</summary>
    public class DashboardProgramVideoModel
    {
        public int Day { get; set; }
        public int IsCompleted { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool TrialCanWatch { get; set; }
        public bool ExpCanWatch { get; set; }
    }

    /// <summary>
    /// Adds nothing, so a custom tile has every property and command of DashboardVideoModel.
    /// </summary>
    public class DashboardCustomTileModel : DashboardVideoModel { }

    public class AlarmVideoModel
    {
        public string ThumbnailURL { get; set; }
    }

    public class LiveWorkoutModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public DateTime EventStartTime { get; set; }
        public bool IsStarted { get; set; }
        public string ThumbnailUrl { get; set; }
        public int Duration { get; set; }
    }

    public class ScorecardModel
    {
        public int Rank { get; set; }
        public int TotalNumberOfSubscribers { get; set; }
        public int TotalPoints { get; set; }
    }

    public class PointsBonusModel
    {
        public int Score { get; set; }
        public string Message { get; set; }
    }

    public class ProgramCompletionModel
    {
        public bool IsProgramCompleted { get; set; }
        public List<ProgramModel> ProgramList { get; set; } = new List<ProgramModel>();
    }

    public class ProgramModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public int Weeks { get; set; }
        public bool IsTrial { get; set; }
    }

    public static class Formatting
    {
        // Seconds as "M:SS" or "H:MM:SS".
        public static string Duration(int seconds)
        {
            // Negative input is clamped to zero, so -5 gives "0:00".
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            // From one hour up, the hours come from TotalHours, which is not capped at 24: 3725
            // gives "1:02:05" and 90000 gives "25:00:00". Below an hour the minutes are not
            // padded: 125 gives "2:05".
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        }
    }
}
