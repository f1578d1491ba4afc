/*
 * Loads workout details, runs a playing session and logs its result, passing state through
 * SessionContext rather than through parameters. The details screen fills
 * SessionContext.WorkoutDetails, which the player falls back on. A session collects heart rate
 * readings and can be saved as an UnfinishedWorkout for resuming. Ending it builds
 * SessionContext.CachedWorkout and the static WorkoutSummaryViewModel.Pending. The rating screen
 * writes into both, and the summary screen copies Pending when it is constructed, so
 * EndWorkoutSession must run before that screen is created. Logging posts the cached workout, or
 * stores its JSON in WorkoutsCache when that fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>What the workout details screens share: the points for pairing a heart rate monitor.</summary>
    public abstract class WorkoutDetailsBaseViewModel : BaseViewModel
    {
        class PairingAnswer { public int Points { get; set; } }

        /// <summary>Asks for the pairing points (POST api/workouts/hrmpairing); the server gives them once. Blocks.</summary>
        public void EarnPointsForHRMPairing()
        {
            // Once PairedHRM is set, no request is made at all, so the points are asked for at
            // most once per signed-in context.
            if (SecurityContext.PairedHRM) return;
            // Any non-null reply counts as success; the points value itself is not used here, only
            // the fact that the server answered.
            if (Call<PairingAnswer>(HttpMethod.Post, "api/workouts/hrmpairing", new { }) != null)
            {
                SecurityContext.PairedHRM = true;
                SecurityContext.HasHRM = true;
            }
        }

        // The summary's section: 0 dashboard, 1 my program, 2 workouts.
        internal static int SectionNumber(string section) =>
            section == "Dashboard" ? 0 : section == "MyProgram" || section == "Program" ? 1 : 2;
    }

    /// <summary>A workout's details; the screen loads them with VideoId.</summary>
    public class VideosDetailViewModel : WorkoutDetailsBaseViewModel
    {
        VideoDetailsModel workoutDetails;

        public int VideoId { get; set; }
        public int UserProgramVideoId { get; set; }
        public string PreviousSection { get; set; }
        public bool IsWeeklyGuide { get; set; }
        /// <summary>
        /// SetProperty raises the change notification only when a different object is assigned.
        /// </summary>
        public VideoDetailsModel WorkoutDetails { get => workoutDetails; private set => SetProperty(ref workoutDetails, value); }
        /// <summary>
        /// Stays false until CheckAccessForWorkout runs.
        /// </summary>
        public bool CanWatch { get; private set; }

        /// <summary>Loads the workout (GET api/workouts/{id}); a downloaded copy plays from its files, and is used alone without a network. Blocks.</summary>
        public void GetVideo(int id)
        {
            int user = SecurityContext.UserId;
            // The downloaded copy is looked up first but the server is still asked; the copy only
            // replaces the server's answer when that answer is null.
            var local = DBService.GetItem<DownloadedContent>(x => x.RemoteId == id && x.UserId == user && x.IsWorkoutVideo);
            var details = Call<VideoDetailsModel>(HttpMethod.Get, "api/workouts/" + id);
            // The fallback is skipped when the server signalled an expectation failure, so that
            // case ends with no details rather than the offline copy.
            if (details == null && local != null && !SessionContext.HasExpectationFailed)
            {
                // The failed call set HasException; clearing it makes the offline result count as
                // success for the screen.
                HasException = false;
                details = new VideoDetailsModel
                {
                    Id = id, Title = local.Title, ImageUrl = local.ImageUrl, Difficulty = local.Difficulty, IsFavorite = local.FavoriteForUser,
                    SubsCanSee = local.SubsCanSee, SubsCanWatch = local.SubsCanWatch, ExpCanSee = local.ExpCanSee, ExpCanWatch = local.ExpCanWatch,
                    TrialCanSee = local.TrialCanSee, TrialCanWatch = local.TrialCanWatch
                };
            }
            if (details == null) return;
            // A downloaded copy overrides the media sources even when the server answered, so
            // playback uses local files.
            if (local != null)
            {
                details.UseLocal(local);
                details.MobileVideoUrl = local.VideoPath;
                // An empty local preview path keeps whatever preview URL the details already had.
                if (!string.IsNullOrEmpty(local.PreviewPath)) details.MobileVideoPreviewUrl = local.PreviewPath;
            }
            // Stored in SessionContext as well, so the player and EndWorkoutSession can read the
            // details without this view model.
            SessionContext.WorkoutDetails = details;
            WorkoutDetails = details;
        }

        /// <summary>May the user play this workout now (GET api/workouts/{id}/access). Blocks.</summary>
        public void CheckAccessForWorkout()
        {
            var answer = Call<WorkoutAccessModel>(HttpMethod.Get, "api/workouts/" + VideoId + "/access");
            // No answer means the workout cannot be played.
            CanWatch = answer?.CanWatch ?? false;
        }

        /// <summary>Removes the downloaded files of the workout and its record.</summary>
        public void DeleteDownloadedWorkout(int id)
        {
            int user = SecurityContext.UserId;
            // Every matching row is removed, so duplicate records for the same workout go too.
            foreach (var row in DBService.GetItems<DownloadedContent>(x => x.RemoteId == id && x.UserId == user && x.IsWorkoutVideo))
            {
                foreach (var path in new[] { row.VideoPath, row.PreviewPath, row.ImageUrl })
                {
                    // Only rooted paths that exist are deleted; a relative path or a web URL in
                    // ImageUrl is not rooted and is left alone. Only IOException is swallowed, so
                    // one locked file does not stop the rest.
                    try
                    {
                        if (!string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && File.Exists(path)) File.Delete(path);
                    }
                    catch (IOException) { }
                }
                // The record is removed even when deleting one of its files failed.
                DBService.DeleteItem(row);
            }
        }

        class FavoriteAnswer { public bool IsFavorite { get; set; } }

        /// <summary>Adds the workout to the favourites or takes it out (POST api/workouts/{id}/favorite).</summary>
        public IMvxCommand ToggleFavoriteCommand => new MvxCommand(() => System.Threading.Tasks.Task.Run(() =>
        {
            // Read once so the request and the update use the same object, even if WorkoutDetails
            // is replaced while the call runs on the worker thread.
            var details = WorkoutDetails;
            var answer = details == null ? null : Call<FavoriteAnswer>(HttpMethod.Post, "api/workouts/" + details.Id + "/favorite", new { });
            if (answer == null) return;
            // The server's reply sets the state, rather than flipping it locally, so the screen
            // matches what the server stored.
            details.IsFavorite = answer.IsFavorite;
            // The property still holds the same object, so SetProperty would not notify; the
            // change is raised by hand.
            RaisePropertyChanged(nameof(WorkoutDetails));
        }));

        /// <summary>Asks the screen below to open the pop-up that adds this workout to a day of the program (MyProgramPopupView).</summary>
        public IMvxCommand AddToMyProgramCommand => new MvxCommand(() =>
        {
            var d = WorkoutDetails;
            if (d == null) return;
            // The details are copied into a VideoResult, adding IsWeeklyGuide from this view
            // model, which the details do not carry.
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new ShowMyProgramPopupMessage(this, new VideoResult
            {
                Id = d.Id, Title = d.Title, ImageUrl = d.ImageUrl, Duration = d.Duration, Difficulty = d.Difficulty, IsFavorite = d.IsFavorite, IsWeeklyGuide = IsWeeklyGuide,
                SubsCanSee = d.SubsCanSee, SubsCanWatch = d.SubsCanWatch, ExpCanSee = d.ExpCanSee, ExpCanWatch = d.ExpCanWatch, TrialCanSee = d.TrialCanSee, TrialCanWatch = d.TrialCanWatch
            }));
        });

        /// <summary>Opens the player for this workout.</summary>
        public IMvxCommand StartSession => new MvxCommand(() => NavigationService.Navigate(new WorkoutSessionViewModel
        {
            VideoId = VideoId, UserProgramVideoId = UserProgramVideoId, PreviousSection = PreviousSection,
            WorkoutDetails = WorkoutDetails ?? SessionContext.WorkoutDetails
        }));
    }

    /// <summary>The custom workout's start screen: its types, then the session.</summary>
    public class CustomVideoDetailViewModel : WorkoutDetailsBaseViewModel
    {
        /// <summary>The user's custom workout types (GET api/workouts/types), after the "add new type" entry. Blocks.</summary>
        public void GetWorkoutTypeList()
        {
            var types = Call<List<WorkoutTypeModel>>(HttpMethod.Get, "api/workouts/types");
            // A failed call leaves the cached list as it was.
            if (types == null) return;
            // Id 0 marks the entry that adds a type; real types follow in the server's order, e.g.
            // [{3, "Yoga"}] becomes ["+ ADD NEW TYPE" (0), "Yoga" (3)].
            var list = new ObservableCollection<WorkoutTypesCache> { new WorkoutTypesCache { Id = 0, Name = "+ ADD NEW TYPE" } };
            foreach (var t in types) list.Add(new WorkoutTypesCache { Id = t.Id, Name = t.Name });
            SessionContext.CachedWorkoutTypes = list;
        }

        public IMvxCommand StartSession => new MvxCommand(() => NavigationService.Navigate<CustomWorkoutSessionViewModel>());
    }

    /// <summary>What a running session keeps: time, calories, heart rates; it ends in the rating and the summary.</summary>
    public abstract class SessionBaseViewModel : BaseViewModel
    {
        /// <summary>
        /// Guards HeartRates, which UpdateHeartRate may fill from another thread while
        /// EndWorkoutSession copies it.
        /// </summary>
        readonly object gate = new object();

        public int? VideoId { get; set; }
        public int UserProgramVideoId { get; set; }
        public string PreviousSection { get; set; }
        // Seconds (the workout's length for videos, the time so far for custom workouts).
        public int Duration { get; set; }
        public double TotalCaloriesBurned { get; set; }
        public List<HeartRateModel> HeartRates { get; } = new List<HeartRateModel>();
        protected abstract WorkoutTypes Type { get; }
        protected abstract long SavedPosition { get; }
        /// <summary>
        /// Set once in UTC when the view model is created, and sent as the workout's start.
        /// </summary>
        protected DateTime StartTime { get; } = DateTime.UtcNow;

        protected SessionBaseViewModel()
        {
            // Cleared only by EndWorkoutSession; a session left any other way keeps the flag set.
            SessionContext.IsWorkoutInProgress = true;
        }

        /// <summary>Adds an averaged reading (any thread).</summary>
        public void UpdateHeartRate(int heartRate)
        {
            // Zero or negative readings are dropped, so they never lower the average.
            if (heartRate <= 0) return;
            lock (gate) HeartRates.Add(new HeartRateModel { HeartRate = heartRate, Time = DateTime.UtcNow });
        }

        /// <summary>Keeps the session so the dashboard can offer to resume it.</summary>
        public void SaveWorkoutData()
        {
            int user = SecurityContext.UserId;
            // One row per user is reused, so only the latest session can be resumed.
            var row = DBService.GetItem<UnfinishedWorkout>(x => x.UserId == user) ?? new UnfinishedWorkout { UserId = user };
            row.WorkoutType = Type;
            // A null VideoId is stored as 0.
            row.VideoId = VideoId ?? 0;
            row.UserProgramVideoId = UserProgramVideoId;
            row.PreviousSection = PreviousSection;
            // Milliseconds of video for a played workout, seconds elapsed for a custom one.
            row.Position = SavedPosition;
            DBService.InsertUpdateItem(row);
        }

        /// <summary>Sums the session up for the rating and the summary (SessionContext.CachedWorkout); the saved session is dropped.</summary>
        public void EndWorkoutSession(List<HeartRateModel> heartRates, int playedDuration, double caloriesBurned, int workoutType, int pointsWithoutHrm, int pointsWithHrm, int duration = 0)
        {
            List<HeartRateModel> rates;
            // Readings passed in take the place of the collected ones when not null. The copy is
            // made under the lock, so readings arriving later change neither the summary nor the
            // serialized list.
            lock (gate) rates = (heartRates ?? HeartRates).ToList();
            var summary = WorkoutStats.Summarize(rates, playedDuration, caloriesBurned, pointsWithoutHrm, pointsWithHrm, duration);
            var details = SessionContext.WorkoutDetails;
            var type = (WorkoutTypes)workoutType;
            // Only on-demand workouts take their name from the details; custom ones stay unnamed
            // here.
            summary.Name = type == WorkoutTypes.OnDemand ? details?.Title : null;
            // E.g. "Program" or "MyProgram" gives 1, "Dashboard" 0, and anything else, including
            // null, 2.
            summary.PreviousSection = WorkoutDetailsBaseViewModel.SectionNumber(PreviousSection);
            // Offset and daylight saving are read for the moment of ending, not for StartTime.
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            SessionContext.CachedWorkout = new CachedWorkoutModel
            {
                UserId = SecurityContext.UserId,
                WorkoutType = type,
                VideoId = type == WorkoutTypes.OnDemand ? VideoId ?? details?.Id : null,
                UserProgramVideoId = UserProgramVideoId > 0 ? UserProgramVideoId : (int?)null,
                Name = summary.Name,
                Source = PreviousSection,
                SiteRootUrl = Services.ApiClient.ServerAddress,
                StartTime = StartTime,
                WorkoutDuration = playedDuration,
                VideoDuration = duration,
                AvgHeartRate = summary.AvgHeartRate,
                CaloriesBurned = summary.CaloriesBurned,
                TimeInZone = summary.TimeInZone,
                BelowZone = summary.BelowZone,
                AboveZone = summary.AboveZone,
                PointsEarned = summary.PointsEarned,
                SerializedHeartRates = JsonConvert.SerializeObject(rates),
                TimeZoneOffset = offset.TotalHours,
                IsDaylightSavingTime = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now)
            };
            // Handed over through a static field because WorkoutSummaryViewModel copies it in its
            // constructor.
            WorkoutSummaryViewModel.Pending = summary;
            // No readings at all marks the workout as done without a monitor.
            SessionContext.WithoutHRM = rates.Count == 0;
            SessionContext.IsWorkoutInProgress = false;
            int user = SecurityContext.UserId;
            // Every saved row of the user is deleted, so the dashboard stops offering to resume.
            foreach (var row in DBService.GetItems<UnfinishedWorkout>(x => x.UserId == user)) DBService.DeleteItem(row);
            SessionContext.SavedWorkout = null;
        }

        /// <summary>Asks for the rating (then the summary).</summary>
        public IMvxCommand EndWorkoutSessionCommand => new MvxCommand(() => NavigationService.Navigate<RateWorkoutViewModel>());
    }

    /// <summary>A workout video being played.</summary>
    public class WorkoutSessionViewModel : SessionBaseViewModel
    {
        VideoDetailsModel workoutDetails;

        public VideoDetailsModel WorkoutDetails
        {
            // A player created without details still shows those loaded by the details screen.
            get => workoutDetails ?? SessionContext.WorkoutDetails;
            set
            {
                workoutDetails = value;
                // A saved session of this workout resumes where it stopped.
                var saved = SessionContext.SavedWorkout;
                // Resumes only for a saved on-demand session of the same video with a real
                // position. Because this runs in the setter, WorkoutDetails must be assigned for
                // the resume to happen.
                if (value != null && saved != null && saved.WorkoutType == WorkoutTypes.OnDemand && saved.VideoId == value.Id && saved.Position > 0)
                {
                    CurrentPlayerPosition = saved.Position;
                    // Position is in milliseconds and played time in seconds, e.g. 90500 ms
                    // becomes 90 s.
                    TotalPlayedDuration = (int)(saved.Position / 1000);
                }
            }
        }
        // Milliseconds into the video; seconds played.
        public long CurrentPlayerPosition { get; set; }
        public int TotalPlayedDuration { get; set; }
        protected override WorkoutTypes Type => WorkoutTypes.OnDemand;
        protected override long SavedPosition => CurrentPlayerPosition;
    }

    /// <summary>A custom workout: a timer, and a heart rate monitor's readings (from the background service while the screen is away).</summary>
    public class CustomWorkoutSessionViewModel : SessionBaseViewModel
    {
        /// <summary>
        /// MvvmCross messenger subscriptions last only while their tokens are referenced, so both
        /// are kept for the view model's lifetime.
        /// </summary>
        readonly MvxSubscriptionToken hrToken, durationToken;

        public CustomWorkoutSessionViewModel()
        {
            // Without a registered messenger nothing is subscribed, and the timer and readings
            // never update.
            if (Mvx.IoCProvider.TryResolve<IMvxMessenger>(out var messenger))
            {
                hrToken = messenger.Subscribe<UpdateHrMessage>(m => UpdateHeartRate(m.HeartRate));
                durationToken = messenger.Subscribe<UpdateDurationMessage>(m =>
                {
                    // Values only rise, so a late or out-of-order message cannot move the time
                    // back, e.g. Duration 120 and a message with 115 stays 120.
                    if (m.Duration > Duration) Duration = m.Duration;
                    if (m.CaloriesBurned > TotalCaloriesBurned) TotalCaloriesBurned = m.CaloriesBurned;
                });
            }
        }

        protected override WorkoutTypes Type => WorkoutTypes.Custom;
        /// <summary>
        /// The elapsed seconds are what resuming needs for a custom workout.
        /// </summary>
        protected override long SavedPosition => Duration;
    }

    /// <summary>The 1-5 rating of the finished workout.</summary>
    public class RateWorkoutViewModel : BaseViewModel
    {
        public int Rating { get; set; }

        public void RateWorkout()
        {
            // The rating is forced into 1-5, e.g. an unset 0 becomes 1 and 7 becomes 5; both the
            // cached workout and the pending summary get the same value.
            if (SessionContext.CachedWorkout != null) SessionContext.CachedWorkout.Rating = Math.Clamp(Rating, 1, 5);
            if (WorkoutSummaryViewModel.Pending != null) WorkoutSummaryViewModel.Pending.Rating = Math.Clamp(Rating, 1, 5);
        }

        public IMvxCommand ShowSummaryCommand => new MvxCommand(() => NavigationService.Navigate<WorkoutSummaryViewModel>());
    }

    /// <summary>The finished workout's results; logging sends it to the server (or keeps it for later without a network).</summary>
    public class WorkoutSummaryViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by EndWorkoutSession and cleared after a successful log.
        /// </summary>
        internal static WorkoutSummaryModel Pending;
        bool logWorkout = true;

        /// <summary>
        /// Copied once at construction; a summary created before a session ends shows an empty
        /// model.
        /// </summary>
        public WorkoutSummaryModel SummaryDetails { get; } = Pending ?? new WorkoutSummaryModel();
        public bool LogWorkout { get => logWorkout; set => SetProperty(ref logWorkout, value); }
        // The workout could not reach the server and waits in the local cache.
        public bool HasSyncException { get; private set; }

        /// <summary>Logs the workout (POST api/workouts/session). Blocks.</summary>
        public IMvxCommand CompleteWorkoutCommand => new MvxCommand(CompleteWorkout);

        void CompleteWorkout()
        {
            var workout = SessionContext.CachedWorkout;
            // Reset first, so a missing workout also reads as no sync problem.
            HasSyncException = false;
            if (workout == null) return;
            workout.SignalRConnectionId = SessionContext.SignalRConnectionId;
            // A workout with no video, type or name is sent as a custom workout.
            if (workout.VideoId == null && workout.WorkoutTypeId == null && string.IsNullOrWhiteSpace(workout.Name)) workout.Name = "CUSTOM WORKOUT";
            var json = JsonConvert.SerializeObject(workout);
            WorkoutLogResult result = null;
            // In offline mode no request is made and the workout goes straight to the local cache.
            if (!SessionContext.IsOfflineMode)
            {
                result = Call<WorkoutLogResult>(HttpMethod.Post, "api/workouts/session", json);
            }
            if (result == null)
            {
                // After an expectation failure the workout is neither logged nor cached.
                if (SessionContext.HasExpectationFailed) return;
                // The same JSON that would have been posted is stored, keyed by user and start
                // time, to be sent later.
                DBService.InsertUpdateItem(new WorkoutsCache { UserId = workout.UserId, StartTime = workout.StartTime, Data = json });
                HasSyncException = true;
                return;
            }
            // The server's points replace the locally computed ones in both the summary and the
            // cached workout.
            SummaryDetails.PointsEarned = workout.PointsEarned = result.PointsEarned;
            SessionContext.PrwhCanShowPopup = result.CanShowPrizeWheel;
            // Cleared only after a successful log; a cached or failed one leaves Pending set.
            Pending = null;
        }
    }
}
