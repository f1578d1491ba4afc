using System;
using System.Collections.Generic;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;

namespace FenveTro.MVVM
{
    /// <summary>
    /// State of the running app session, shared by the view models and the views.
    /// </summary>
    public static class SessionContext
    {
        public static bool IsMaintenanceMode { get; set; }
        public static bool IsAppVersionSupported { get; set; } = true;
        public static bool IsVersionUpdateAvailable { get; set; }
        public static bool IsVersionAlreadyChecked { get; set; }
        public static DateTime? LastVersionCheck { get; set; }
        // The app version last reported by the view; sent with the login.
        internal static string AppVersion { get; set; }

        // HTTP status of the last failed server call (0: no answer).
        public static int StatusCode { get; set; }
        public static bool HasCookieException { get; set; }
        public static bool HasExpectationFailed { get; set; }

        public static DeepLinkingContent DeepLinkingMessageContent { get; set; }
        public static string DeviceType { get; set; }
        // The screen's size class as the views name it (e.g. "SizeNormal", "FireTV").
        public static string ScreenSize { get; set; }
        // The progress picture shown full size (its details view model saves it).
        public static ProgressPicModel SelectedProgressPic { get; set; }
        public static string DownloadedContentBasePath { get; set; }
        public static bool CameFromLoginActivity { get; set; }

        public static bool CalendarPermissionGranted { get; set; }
        public static bool StoragePermissionGranted { get; set; }
        public static bool LocationPermissionGranted { get; set; }
        public static bool IsCalendarPopupDisplayedLogin { get; set; }
        public static bool IsCalendarReminderOn { get; set; }
        // Reminders go to the calendar only with the permission and the user's consent.
        public static bool CanAccessCalendar => CalendarPermissionGranted && IsCalendarReminderOn;
        // The program changed: its calendar reminders are made again.
        public static bool ReprocessCalendar { get; set; }

        // The sign-up's answers while RegisterView is open.
        public static RegisterModel RegisterModel { get; set; }
        // The store's subscription products (GetProductListBase).
        public static List<FetchedProduct> FetchedProductList { get; set; } = new List<FetchedProduct>();

        public static bool HasUserGiftSubscription { get; set; }
        public static bool RedirectToSubscriptionTier { get; set; }
        public static ProgramCompletionModel ProgramComletionData { get; set; }
        public static List<ProgramModel> UpdatableProgramList { get; set; }
        public static UnfinishedWorkout SavedWorkout { get; set; }
        // The workout whose details are open (its download and session use it).
        public static VideoDetailsModel WorkoutDetails { get; set; }
        // The live workout whose details were loaded last.
        public static LiveWorkoutDetailModel LiveWorkout { get; set; }
        // The finished workout between the session, the rating and the summary (logged from the summary).
        public static CachedWorkoutModel CachedWorkout { get; set; }
        // The user's custom workout types; the first entry adds a new type.
        public static System.Collections.ObjectModel.ObservableCollection<WorkoutTypesCache> CachedWorkoutTypes { get; set; }
        // No network when the summary was left: the workout waits in WorkoutsCache.
        public static bool IsOfflineMode { get; set; }
        // The last session had no heart rate monitor.
        public static bool WithoutHRM { get; set; }
        // The logged workout unlocked the prize wheel.
        public static bool PrwhCanShowPopup { get; set; }

        public static SignalRClient PointsClient { get; set; }
        public static bool IsRegisteredSignalRService { get; set; }
        public static string SignalRConnectionId { get; set; }

        public static bool IsWorkoutInProgress { get; set; }
        public static bool IsSyncingInProgress { get; set; }
        public static bool IsWorkoutSyncStarted { get; set; }
        public static bool IsSyncingWarningShown { get; set; }

        // Redeemable points last shown on the leaderboard (its counter runs from here to the new total).
        public static int AvailablePoints { get; set; }
        // The prize wheel's spin as the server drew it (PrizeWheel.Spin): where the wheel stops, the bonus, the points before it.
        public static double? PrwhPointAngle { get; set; }
        public static int PrwhBonusPts { get; set; }
        public static int PrwhRedeemablePts { get; set; }
    }
}
