/*
 * Runs the main dashboard screen. Once the view model has loaded the dashboard data, one tile is
 * inflated per entry in the tile order list, and the tiles sit side by side in a horizontal scroll
 * view. Tile videos play inline through one shared ExoPlayer instance, or on a cast device through
 * CastHelper. Each play handler sets the shared contentUri and contentType fields and builds a
 * per-tile ExoMediaController; PreparePlayer then creates the player, and GetMediaSource turns
 * contentUri into a source. ReleasePlayer saves the position in the static PlayerPosition. OnPause
 * records the playing tile in the *WasPlaying flags, and OnResume restarts that tile through
 * CheckIfVideosPlaying, while two one-second timers drive the live countdown and the
 * watched-seconds count used by analytics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using UrbanAirship;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content;
using FenveTro.Android.Adapters;
using FenveTro.Android.Bindings;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Bindings.Target;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using AndroidX.AppCompat.App;
using Android.Database.Sqlite;
using Xamarin.Essentials;
using Object = Java.Lang.Object;
using FFImageLoading.Cross;
using Analytics = Microsoft.AppCenter.Analytics.Analytics;
using View = Android.Views.View;
using AlertDialog = Android.App.AlertDialog;
using MediaRouteButton = AndroidX.MediaRouter.App.MediaRouteButton;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Util;
using AndroidX.MediaRouter.App;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The activity is locked to sensor-driven landscape. Because keyboard, orientation and screen
    /// size changes are declared as handled, Android keeps this instance alive on those changes
    /// instead of recreating it, so tiles, player and timers survive a rotation.
    /// </summary>
    [Activity(Label = "Dashboard", Theme = "@style/CastTheme", ScreenOrientation = ScreenOrientation.SensorLandscape, ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class DashboardView : BaseOActivity, ViewTreeObserver.IOnScrollChangedListener, IPlayerEventListener, Support.ICastHelperStateListener, ViewTreeObserver.IOnGlobalLayoutListener
    {
        #region Variables
        private WorkoutsWeekPopupViewModel popupWeekVM;
        /// <summary>
        /// A static handler that OnDestroy disposes and sets to null.
        /// </summary>
        public static Handler MessageHandler { get; set; }
        /// <summary>
        /// Holds one inflated view per custom tile, in the order ShowCustom added them. A view's
        /// index here equals the Tag set on the view and on its play button, and it is also the
        /// index into customTiles. BtnPlayCustom_Click relies on that match to find both the views
        /// and the data for the tapped tile.
        /// </summary>
        private List<View> listCustomChildView = new List<View>();
        #region VM Variables
        /// <summary>
        /// The typed view model, assigned in OnCreate from ViewModel before the first GetDashboard
        /// call. Nearly every handler reads it without a null check, so it must be set before tiles
        /// are inflated.
        /// </summary>
        DashboardViewModel viewModel;
        /// <summary>
        /// CastHelper.GetInstance replaces this on each SetExoVideoUri call. Handlers test
        /// OnRemoteMedia on it to decide whether local controls apply or the video is running on a
        /// cast device.
        /// </summary>
        private CastHelper castHelper;
        //ChromeCast
        private MediaRouteButton mediaRouteButtonTv;
        private MediaRouteButton mediaRouteButtonNut;
        private MediaRouteButton mediaRouteButtonNews;
        private MediaRouteButton mediaRouteButtonGetStarted;
        /// <summary>
        /// Created in OnCastStarted to control remote playback, and disposed when the cast stops,
        /// when a tile is stopped while casting, and in OnDestroy.
        /// </summary>
        private RemoteMediaController remoteMediaController;
        private IMvxMessenger messenger;
        private MvxSubscriptionToken _token2;
        private MvxSubscriptionToken _token3;
        private MvxSubscriptionToken _token4;
        public DashboardViewModel VM => ViewModel as DashboardViewModel;
        /// <summary>
        /// Resolved from the IoC container in OnCreate. AddProgramToCalendarInDashboard uses it, so
        /// it must be resolved before that call.
        /// </summary>
        public IDatabaseService DBService { get; set; }

        #region Exoplayer
        /// <summary>
        /// The single player shared by every tile. Only PreparePlayer creates it and only
        /// ReleasePlayer releases it and sets it back to null. Many handlers treat null as "nothing
        /// is playing locally".
        /// </summary>
        private SimpleExoPlayer simpleExoPlayer;
        private SimpleExoPlayerView simpleExoPlayerViewGetStarted;
        private SimpleExoPlayerView simpleExoPlayerViewDorvefenTv;
        private SimpleExoPlayerView simpleExoPlayerViewDorvefenNews;
        private SimpleExoPlayerView simpleExoPlayerViewDorvefenNut;
        /// <summary>
        /// Rebuilt on every PreparePlayer call and handed to the tile's controller. OnTracksChanged
        /// reads its mapped track info.
        /// </summary>
        private DefaultTrackSelector trackSelector;
        /// <summary>
        /// The track group array last seen by OnTracksChanged, compared by reference to skip repeat
        /// callbacks. PreparePlayer resets it to null so the first callback for a new player always
        /// runs.
        /// </summary>
        private Com.Google.Android.Exoplayer2.Source.TrackGroupArray lastSeenTrackGroupArray;
        /// <summary>
        /// One media controller per tile type, plus wmcCustom for whichever custom tile played
        /// last. ReleasePlayer and OnTracksChanged check them in the fixed order TV, nutrition,
        /// news, get-started, custom and act only on the first non-null one.
        /// </summary>
        private Support.ExoMediaController wmcGetStart, wmcNut, wmcNews, wmcTv, wmcCustom;
        /// <summary>
        /// Static, so it outlives the activity instance. Every writer sets it to DateTime.Now only
        /// while it still equals DateTime.MinValue, and this class never clears it. LogAnalytics
        /// measures total time on screen from the moment it was first set.
        /// </summary>
        private static DateTime VideoStartTime { get; set; }
        /// <summary>
        /// Playback position in milliseconds, saved by ReleasePlayer and OnCastStopped. A newly
        /// created player seeks here, which is how a paused or cast video resumes where it stopped.
        /// The TV and custom play handlers reset it to 0 so a newly chosen video starts from the
        /// beginning.
        /// </summary>
        private static long PlayerPosition { get; set; }
        #endregion
        #region Player Vars
        /// <summary>
        /// The local stream URI for the next PreparePlayer call. Every play handler sets it first,
        /// because GetMediaSource reads it when the player is prepared.
        /// </summary>
        private global::Android.Net.Uri contentUri;
        /// <summary>
        /// HLS or Other, taken from whether the URI contains "m3u8". GetMediaSource computes it
        /// again from contentUri, so that value is the one actually used.
        /// </summary>
        private Support.VideoPlayer.MediaContentType contentType;
        /// <summary>
        /// Tile models taken from viewModel.DashboardTiles by DisplayUI and ShowTiles. Each stays
        /// null when the dashboard data has no such tile, and the stop, scroll and completion code
        /// checks for that null.
        /// </summary>
        private DashboardTileModel getStarted;
        private DashboardTileModel nextWorkout;
        private DashboardTileModel nextLiveWorkout;
        private DashboardTileModel dorvefenTv, dorvefenNews, dorvefenNut, dorvefenAlarmTile;
        /// <summary>
        /// Every custom tile, in list order. The index matches listCustomChildView and the view
        /// Tags.
        /// </summary>
        private List<DashboardTileModel> customTiles;
        #endregion
        #region Misc Vars
        /// <summary>
        /// Both timers fire first at once and then every second on a thread-pool thread. OnPause
        /// disposes and clears both; OnResume or ShowNextLiveWorkout recreate them only while they
        /// are null.
        /// </summary>
        private Timer countdownTimer, analyticTimer;
        /// <summary>
        /// startTime is the live-workout countdown target that OnTick reads. GetNextAlarm sets date
        /// so the alarm text can show its weekday.
        /// </summary>
        private DateTime startTime, date;
        /// <summary>
        /// Set when PreparePlayer creates a player and cleared after Prepare, so each new player is
        /// prepared exactly once.
        /// </summary>
        private bool playerNeedsPrepare;
        /// <summary>
        /// The *WasPlaying flags mark which tile should restart. OnPause, OnCastStarted and the
        /// small-screen full-screen path set them; CheckIfVideosPlaying consumes them and the
        /// VideoPlayer message handler clears them all.
        /// </summary>
        private bool videoWasPlaying;
        private bool dorvefenTvVideoWasPlaying;
        private bool newsVideoWasPlaying;
        private bool dorvefenNutVideoWasPlaying;
        private bool customWasPlaying;
        /// <summary>
        /// The isOn* flags mark which tile the user started. The stop, completion and cast-stop
        /// paths act on a tile only while its flag is set, and clear it.
        /// </summary>
        private bool isOnDorvefenTv, isOnNutrition, isOnNews, isOnGetStarted, isOnCustom;
        /// <summary>
        /// The 1-based position of each tile among the scroll content's children, recorded by
        /// ArrangeTileMargins. OnScrollChanged uses these positions to tell whether a playing tile
        /// has scrolled out of its slot.
        /// </summary>
        private int newsOrdinal, tvOrdinal, getStartedOrdinal, nutOrdinal, customOrdinal;
        /// <summary>
        /// scrollHeight is the horizontal scroll view's height, captured in OnGlobalLayout.
        /// tileWidth is derived from it at 16:9. previousScroll lets OnScrollChanged ignore
        /// callbacks where the X offset did not change.
        /// </summary>
        private int scrollHeight, tileWidth, previousScroll;
        /// <summary>
        /// oldDuration is the playback position seen at the previous analytic tick. currentDuration
        /// counts the seconds of observed playback and is the played time passed to LogAnalytics.
        /// </summary>
        private int oldDuration, currentDuration;
        #endregion
        #endregion
        #region Views
        private Button btnAlarm;
        private Button btnScoreCard;
        private ImageButton ibFull;
        private ImageButton ibFullTv;
        private ImageButton ibFullNews;
        private ImageButton ibNewsLink;
        private ImageButton ibFullNut;
        private TextView tvDays;
        private TextView tvHours;
        private TextView tvMinutes;
        private TextView tvSeconds;
        private TextView tvAlarmText;
        private TextView tvNextAlarm;
        private TextView tvPoints;
        private TextView tvRankText;
        private TextView tvRank;
        private TextView tvTotalUsers;
        private HorizontalScrollView horizontalScrollView;
        private ImageView ivLoading;
        private ImageView ivLoadingTv;
        private ImageView ivDorvefenTv;
        private ImageView ivDorvefenNews;
        private ImageView ivLoadingNews;
        private ImageView ivLoadingNut;
        private ImageView ivNut;
        private MvxCachedImageView ivGetStartedThumbnail;
        private MvxCachedImageView ivDorvefenTvThumbnail;
        private MvxCachedImageView ivDorvefenNewsThumbnail;
        private MvxCachedImageView ivNutThumbnail;
        private MvxCachedImageView ivAlarmThumbnail;
        private MvxCachedImageView ivNextUpThumbnail;
        private MvxCachedImageView ivLiveThumbnail;
        private ProgressBar pbNews, pbTv, pbGetStarted, pbNut;
        private WebView wvDash;

        #region Layouts
        private RelativeLayout rlMediaController;
        private RelativeLayout rlMediaControllerNews;
        private RelativeLayout rlMediaControllerTv, rlMediaControllerNut;
        private RelativeLayout rlRoot;
        private RelativeLayout rlContentLayout;
        private RelativeLayout rlVidFrame;
        private RelativeLayout rlVidFrameDorvefenTv, rlVidFrameDorvefenNews, rlVidFrameNut;
        private FrameLayout flGetStartedRoot, flDorvefenTvRoot, flDorvefenNewsRoot, flDorvefenNutRoot;
        private LinearLayout llScoreCard;
        #endregion
        #region Buttons
        private View ibShowNextUpDetails;
        private View ibShowLiveDetails;
        private View btnPlayNutrition, btnPlayDorvefenNews, btnPlayGetStart, btnPlayDorvefenTv;
        private View btnNewsBack, btnNewsForward, ibCloseWeb;
        #endregion
        #region Cast Widgets
        /// <summary>
        /// These remember the player view, root and controller layout of the tile last passed to
        /// SetExoVideoUri. OnCastStarted and the cast helper work on that tile.
        /// </summary>
        private SimpleExoPlayerView simpleExoPlayerViewForCast;
        private ViewGroup rootForCast;
        private ViewGroup mediaControllerLayoutForCast;
        #endregion
        #region Cast
        private Activity activity;
        #endregion
        #endregion
        #region ExtraVars
        private ProgramForReminderModel programForReminderModel;
        /// <summary>
        /// Holds the custom tile last built by ShowCustom or last tapped in BtnPlayCustom_Click.
        /// The custom stop, completion and resume code reads its Custom item.
        /// </summary>
        private DashboardTileModel customTileItem;
        /// <summary>
        /// Keeps custom tiles from being inflated twice, because ShowTiles can run again through
        /// DisplayUI, for example after an error refresh.
        /// </summary>
        private bool isCustomDisplayed;
        private bool preferencesReminder;
        private PreferencesViewModel Vm;
        #endregion
        #endregion

        #region LifeCycles


        private DashboardCustomTileModel androidCustom;
        /// <summary>
        /// Builds the dashboard. It first registers the push profile, then subscribes to messages,
        /// binds the fixed header views and fetches the dashboard off the UI thread. When the
        /// program id is 1 it only routes to program selection. Otherwise it draws the tiles,
        /// checks the app version, and offers the referral and rating dialogs. Because the method
        /// is async void, everything after the first await runs once GetDashboard has returned.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            // This is computed before base.OnCreate runs. It is true only when a pending deep link
            // exists and its content type is "live" in any casing; a null message or null type
            // gives false.
            doSkipProcessDeepLinking = SessionContext.DeepLinkingMessageContent?.ContentType?.ToLower() == "live";
            base.OnCreate(bundle);
            // Resolved here because AddProgramToCalendarInDashboard below reads DBService.
            DBService = MvvmCross.Mvx.IoCProvider.Resolve<IDatabaseService>();
            SetContentView(Resource.Layout.dashboard_layout);
            // This loading dialog stays up until DisplayUI, the gift dialog or an error path
            // dismisses it.
            PopupHelper.ShowLoadingDialog(this, "Loading");

            // Assigning Urban Airship profile id & tags for push notification purpose 
            UAirship.Shared().NamedUser.Id = null;
            // The named user becomes the nickname, or the email when the nickname is blank. The Id
            // is cleared on the line above before this assignment. For example, an empty nickname
            // and an email "a@b" give the Id "a@b". Only after that does the nickname fall back to
            // Name below, so the Id never picks up Name.
            UAirship.Shared().NamedUser.Id = string.IsNullOrWhiteSpace(SecurityContext.Nickname) ? SecurityContext.Email : SecurityContext.Nickname;

            // This fallback changes the nickname used by the tags below and by the App Center
            // traits, but not the named-user Id already set.
            if (string.IsNullOrWhiteSpace(SecurityContext.Nickname))
            {
                SecurityContext.Nickname = SecurityContext.Name;
            }

            // Six tags are built. Gender 0 maps to "Male" and any other value to "Female". The HRM
            // flag picks between the "HasHRM" and "NoHRM" strings. The user id, the nickname after
            // its fallback, the local time zone's display name and the role type string complete
            // the list.
            var tags = new List<string>
            {
                SecurityContext.Gender == 0 // Male / Female
                ? "Male"
                : "Female",
                SecurityContext.HasHRM ? // HR Device / No HR Device 
                    "HasHRM"
                    : "NoHRM",
                SecurityContext.UserId.ToString(), // User Id
                SecurityContext.Nickname, // NickName
                System.TimeZoneInfo.Local.DisplayName, // Time zone
                SecurityContext.UserRoleType
            };

            // The tags are replaced first, then UpdateRegistration sends the channel update so the
            // new tags take effect.
            UAirship.Shared().Channel.Tags = tags;
            UAirship.Shared().Channel.UpdateRegistration();

            // Shared images are built once per session and the flag is then set, so later
            // dashboard instances reuse them.
            if (!Session.AreImagesCreated)
            {
                Session.SetupDashboardImages(this);
                Session.SetupVideoDetailsImages(this);
                Session.SetupVideosImages(this);
                Session.SetupCustomSummaryImages(this);
                Session.AreImagesCreated = true;
            }

            // Resets the side menu selection to index 0; the scorecard button sets index 3 before
            // leaving.
            CustomAdapter.SelectedMenu = 0;
            // Records the zone in use at creation. OnResume compares it with the current zone to
            // shift the live countdown target when the device zone changes.
            Session.AppTimeZone = TimeZoneInfo.Local;
            messenger = MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // All three subscriptions are delivered on the main thread because their handlers show
            // dialogs, open the My Program pop-up or finish the activity. The tokens must be kept
            // alive in fields, or the messenger may drop them.
            _token2 = messenger.SubscribeOnMainThread<AlertMessage>(ShowForbiddenContentDialog);
            _token3 = messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis);
            // A Workouts screen opened above this one opens the pop-up for its own details, so this one
            // does only while no other screen listens.
            _token4 = messenger.SubscribeOnMainThread<ShowMyProgramPopupMessage>(m => { if (messenger.CountSubscriptionsFor<ShowMyProgramPopupMessage>() == 1) OnMyProgramPopupOpen(m); });

            rlRoot = FindViewById<RelativeLayout>(Resource.Id.rlRoot);

            #region UI Bindings
            // Bound Controls
            var tvHeader = FindViewById<TextView>(Resource.Id.tvHeader);
            horizontalScrollView = FindViewById<HorizontalScrollView>(Resource.Id.rlHolder);
            rlContentLayout = FindViewById<RelativeLayout>(Resource.Id.rlContentLayout);
            tvPoints = FindViewById<TextView>(Resource.Id.tvScorePoints);
            llScoreCard = FindViewById<LinearLayout>(Resource.Id.llHeader);
            tvRankText = FindViewById<TextView>(Resource.Id.tvRankText);
            tvRank = FindViewById<TextView>(Resource.Id.tvRank);
            tvTotalUsers = FindViewById<TextView>(Resource.Id.tvTotalUsers);
            wvDash = FindViewById<WebView>(Resource.Id.wvDash);
            ibCloseWeb = FindViewById(Resource.Id.ibCloseWeb);
            btnNewsBack = FindViewById(Resource.Id.btnNewsBack);
            btnNewsForward = FindViewById(Resource.Id.btnNewsForward);
            btnScoreCard = FindViewById<Button>(Resource.Id.btnScoreCard);

            // The news web view and its navigation and close buttons stay hidden until
            // IbLink_Click opens a link.
            btnNewsBack.Visibility = btnNewsForward.Visibility = ViewStates.Gone;
            ibCloseWeb.Visibility = wvDash.Visibility = ViewStates.Gone;


            // Scrolling drives OnScrollChanged, which stops a tile's video once that tile leaves
            // view.
            horizontalScrollView.ViewTreeObserver.AddOnScrollChangedListener(this);
            // The layout listener supplies scrollHeight, from which ArrangeTileMargins sizes every
            // tile. It is removed in OnDestroy.
            rlRoot.ViewTreeObserver.AddOnGlobalLayoutListener(this);

            btnScoreCard.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvPoints.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvHeader.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvRankText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvRank.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvTotalUsers.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);

            // Placeholder numbers are shown until DisplayUI writes the real scorecard. The "n0"
            // format groups digits by the current culture, so in en-US 999999999 displays as
            // "999,999,999".
            tvPoints.Text = string.Format("{0:n0}", 999999999);
            tvRank.Text = string.Format("{0:n0}", 99999);
            tvTotalUsers.Text = string.Format("{0:n0}", 99999);
            var colorBlue = Color.ParseColor("#2ba9e0");
            tvPoints.SetTextColor(colorBlue);
            tvRank.SetTextColor(colorBlue);
            tvTotalUsers.SetTextColor(colorBlue);

            // Must be assigned before GetDashboard and DisplayUI, which both read this field.
            viewModel = (DashboardViewModel)ViewModel;
            #endregion 

            // Calendar syncing runs from local data before the dashboard request.
            AddProgramToCalendarInDashboard();

            // GetDashboard runs on a thread-pool thread. The rest of OnCreate continues on the UI
            // thread after it returns.
            await Task.Run(() => viewModel.GetDashboard());
            // Program id 1 takes the special branch below, which never calls DisplayUI.
            var isSevenDayChallenge = SecurityContext.ProgramId == 1;
            // The gift flag is sticky: once true it stays true, and it also becomes true when the
            // data carries a non-empty gift message. ShowGiftSubscriptionDialog resets it to false
            // after showing.
            SessionContext.HasUserGiftSubscription = SessionContext.HasUserGiftSubscription || (viewModel.AllDashboardData != null && !string.IsNullOrEmpty(viewModel.AllDashboardData.GiftSubscriptionMessage));
            // Null view model or null dashboard data make this false through the null-conditional
            // chain.
            var hasUserGrouponSubscription = !string.IsNullOrEmpty(viewModel?.AllDashboardData?.GrouponSubscriptionMessage);

            // On program id 1 the screen only leads to program selection. A subscription dialog
            // first needs a tap, and CheckDefaultProgram then runs as its callback; otherwise
            // CheckDefaultProgram runs at once. The return skips tile drawing, the version checks,
            // the referral dialog and the rating prompt.
            if (isSevenDayChallenge)
            {
                if (SessionContext.HasUserGiftSubscription || hasUserGrouponSubscription)
                {
                    // When both messages exist, the gift dialog wins and the other one is not
                    // shown.
                    if (SessionContext.HasUserGiftSubscription)
                    {
                        // Show dialog that the customer has purchased from amazon or google play
                        ShowGiftSubscriptionDialog(() => CheckDefaultProgram());
                    }
                    else
                    {
                        // Show dialog that the customer has purchased from groupon
                        ShowGrouponSubscriptionDialog(() => CheckDefaultProgram());
                    }
                }
                else
                {
                    // No dialog is pending, so program loading starts at once.
                    CheckDefaultProgram();
                }

                return;
            }
            else
            {
                // DisplayUI is skipped while Session.FromSelection is set. OnResume shows the
                // "Program changed." toast and clears that flag.
                if (!Session.FromSelection)
                {
                    DisplayUI();
                }

                // An unsupported version logs out and finishes the activity. Finish does not end
                // this method, so the referral check below still runs.
                if (!SessionContext.IsAppVersionSupported)
                {
                    TriggerLogout();
                    Finish();
                }
                else if (!SessionContext.IsVersionAlreadyChecked)
                {
                    // A supported version that has not been checked yet gets the recommendation
                    // dialog.
                    PopupHelper.ShowRecommendVersionDialog(this);
                }
            }

            // Awaited so the rating prompt below can open only after the referral check has
            // returned.
            await ShowReferralDialog();

            // The view model decides whether the rating prompt is due. The analytics service is
            // passed along for its events.
            if (viewModel.ShouldRatePopupDisplay())
            {
                AppRater.ShowLoveDialog(this, viewModel, analyticsService);
            }
        }

        /// <summary>
        /// Runs only for messages that the subscription in OnCreate lets through. The workout is
        /// stored in a static on the pop-up view before navigation, because the pop-up reads it
        /// from there.
        /// </summary>
        private async void OnMyProgramPopupOpen(ShowMyProgramPopupMessage message)
        {
            // A message without a selected workout is ignored.
            if (message.SelectedWorkout != null)
            {
                MyProgramPopupView.SelectedWorkout = message.SelectedWorkout;
                await NavigateTo<MyProgramPopupViewModel>(false);
            }
        }

        /// <summary>
        /// Handles every request code the same way. The result counts only when exactly two results
        /// came back and both are granted. For example [Granted, Granted] with the reminder setting
        /// on adds the whole program, while [Granted, Denied] or a single result does nothing here.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (grantResults.Length != 2)
            {
                return;
            }

            bool permissionGranted = grantResults[0] == Permission.Granted && grantResults[1] == Permission.Granted;
            if (permissionGranted && SessionContext.IsCalendarReminderOn)
            {
                SessionContext.CalendarPermissionGranted = true;

                AddWholeProgramToCalendar();
            }
        }

        /// <summary>
        /// Runs every time the screen returns to the foreground. In order it offers to resume an
        /// interrupted workout or opens a pending live deep link, registers analytics traits and
        /// stops on an unsupported version. It then hooks the refresh and player-message callbacks,
        /// refreshes the alarm text and restarts the countdown. Finally it resumes the paused
        /// video, hides spinners and restarts the analytic timer.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            // Looks up the current user's saved unfinished workout. A non-null row means the last
            // workout was interrupted.
            SessionContext.SavedWorkout = databaseService.GetItem<UnfinishedWorkout>(x => x.UserId.Equals(SecurityContext.UserId));
            if (SessionContext.SavedWorkout != null)
            {
                // "Yes" resumes the saved workout by its type and leaves any pending deep link
                // untouched. "No" deletes the saved row, clears it from the session, and only then
                // processes a pending live deep link.
                PopupHelper.ShowAlertDialog(this, "Unfinished Workout", "Your last workout was interrupted. Would you like to resume where you left off?", "Yes", async (de, ear) =>
                {
                    // On-demand workouts go through the workout detail command with the ids and
                    // previous section restored from the saved row. Custom workouts open their own
                    // detail screen, and any other type is treated as live and uses the saved
                    // video id.
                    if (SessionContext.SavedWorkout.WorkoutType == WorkoutTypes.OnDemand)
                    {
                        viewModel.NextUpWorkoutId = (int) SessionContext.SavedWorkout.VideoId;
                        viewModel.UserProgramId = (int) SessionContext.SavedWorkout.UserProgramVideoId;
                        viewModel.PreviousSection = SessionContext.SavedWorkout.PreviousSection;

                        viewModel.ShowWorkoutDetailCommand.Execute();
                    }
                    else if (SessionContext.SavedWorkout.WorkoutType == WorkoutTypes.Custom)
                    {
                        await NavigateTo<CustomVideoDetailViewModel>(true);
                    }
                    else
                    {
                        viewModel.LiveWorkoutId = (int) SessionContext.SavedWorkout.VideoId;
                        viewModel.ShowLiveWorkoutDetailCommand.Execute();
                    }
                }, "No", (de, ear) =>
                {
                    // The row is deleted before the session copy is cleared, so the item passed to
                    // DeleteItem is still the saved object.
                    databaseService.DeleteItem<UnfinishedWorkout>(SessionContext.SavedWorkout);
                    SessionContext.SavedWorkout = null;

                    // A live deep link counts only with a non-zero content id and a content type
                    // of "live" in any casing.
                    if (SessionContext.DeepLinkingMessageContent != null &&
                        SessionContext.DeepLinkingMessageContent.ContentId != 0 &&
                        SessionContext.DeepLinkingMessageContent.ContentType != null &&
                        SessionContext.DeepLinkingMessageContent.ContentType.ToLower().Equals("live"))
                    {
                        viewModel.LiveWorkoutId = SessionContext.DeepLinkingMessageContent.ContentId;
                        SessionContext.DeepLinkingMessageContent = null;
                        viewModel.ShowLiveWorkoutDetailCommand.Execute();
                    }

                }, "");
            } 
            else if (SessionContext.DeepLinkingMessageContent != null &&
                SessionContext.DeepLinkingMessageContent.ContentId !=  0 &&
                SessionContext.DeepLinkingMessageContent.ContentType != null &&
                SessionContext.DeepLinkingMessageContent.ContentType.ToLower().Equals("live"))
            {
                // With no saved workout, a live deep link opens at once. The link is cleared
                // before the command runs so the next resume does not open it again.
                viewModel.LiveWorkoutId = SessionContext.DeepLinkingMessageContent.ContentId;
                SessionContext.DeepLinkingMessageContent = null;
                viewModel.ShowLiveWorkoutDetailCommand.Execute();
            }

            // Re-sent on every resume, so a nickname changed elsewhere is picked up.
            RegisterTraitsToAppCenter();

            // The version is checked again on resume. An unsupported version logs out, finishes
            // and returns before any handler is attached.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            // Attached here and removed in OnPause, so exactly one subscription exists while the
            // screen is in the foreground.
            Support.ErrorHandling.Refresh += ErrorHandling_Refresh;
            // The video player screen reports back through this handler. Any message whose What is
            // not 3 clears every was-playing flag and calls all five stop methods with the
            // durations from the message. Each stop method returns early unless its own tile's
            // play button is invisible, so only the tile that was playing logs and resets.
            VideoPlayer.MessageHandler = new Handler(message =>
            {
                if (message.What != 3)
                {
                    videoWasPlaying = dorvefenTvVideoWasPlaying = newsVideoWasPlaying = dorvefenNutVideoWasPlaying = customWasPlaying = false;

                    // The stop methods divide totalDuration by 1000, so it is in milliseconds,
                    // while LogAnalytics reads playedDuration as seconds.
                    int playedDuration = message.Data.GetInt("playedDuration");
                    int totalDuration = message.Data.GetInt("totalDuration");
                    // StopTv runs with its default doRefreshPage true, so stopping a playing TV
                    // tile this way also triggers the dashboard side-menu click.
                    StopTv(playedDuration, totalDuration);
                    StopNutrition(playedDuration, totalDuration);
                    StopNews(playedDuration, totalDuration);
                    StopGetStarted(playedDuration, totalDuration);
                    StopCustom(playedDuration, totalDuration);
                }
            });

            // The toast confirms a program change once, and clearing the flag lets later OnCreate
            // calls draw the tiles again.
            if (Session.FromSelection)
            {
                Toast.MakeText(this, "Program changed.", ToastLength.Long).Show();
                Session.FromSelection = false;
            }

            // The alarm tile's texts are recomputed on every resume with the same rules as
            // ShowAlarmTile, since alarms can change in the alarm app while this screen is in the
            // background.
            if (dorvefenAlarmTile != null)
            {
                // Without the alarm app installed, the tile offers a download. With it installed,
                // the tile shows the next alarm or asks the user to set one.
                if (!IsAppInstalled())
                {
                    tvAlarmText.Text = "AVAILABLE ON GOOGLE PLAY:";
                    btnAlarm.Text = "DOWNLOAD APP";
                }
                else
                {
                    btnAlarm.Text = "SET ALARM";
                    // GetNextAlarm also sets the date field that the weekday text below reads.
                    var dorvefenAlarm = GetNextAlarm();
                    if (!string.IsNullOrWhiteSpace(dorvefenAlarm))
                    {
                        tvAlarmText.Text = "NEXT DORVEFEN ALARM";
                        // Substring(0, 3) keeps the first three letters of the day name. An alarm
                        // returned as "6:30 AM" for a Wednesday shows "@ 6:30 AM on Wed".
                        tvNextAlarm.Text = "@ " + dorvefenAlarm + " on " + date.DayOfWeek.ToString().Substring(0, 3);
                    }
                    else
                    {
                        tvAlarmText.Text = "SET YOUR ALARM NOW:";
                    }
                }
            }

            // The countdown restarts only when a live tile was shown and no timer is running;
            // OnPause disposes the timer. It is therefore recreated on each resume.
            if (nextLiveWorkout != null && nextLiveWorkout.LiveWorkout != null && countdownTimer == null)
            {
                TimeZoneInfo localZone = TimeZoneInfo.Local;
                // Only BaseUtcOffset is compared, so daylight-saving shifts within one zone do not
                // count as a change.
                if (!Session.AppTimeZone.BaseUtcOffset.Equals(localZone.BaseUtcOffset))
                {
                    var nextLive = nextLiveWorkout;
                    if (nextLive != null)
                    {
                        // The start time is converted from the zone recorded earlier to the
                        // current one and written back to the model. For example, 18:00 recorded
                        // at UTC-5 becomes 15:00 at UTC-8.
                        startTime = nextLive.LiveWorkout.EventStartTime = TimeZoneInfo.ConvertTime(nextLive.LiveWorkout.EventStartTime, Session.AppTimeZone, localZone);
                    }
                       
                    // The new zone is recorded so the same shift is not applied again on the next
                    // resume.
                    Session.AppTimeZone = localZone;
                }

                // The first tick fires immediately, then every second.
                countdownTimer = new Timer(OnTick, null, TimeSpan.FromSeconds(0),
                    TimeSpan.FromSeconds(1));
            }

            // Restarts any tile whose was-playing flag OnPause set. The player seeks to the saved
            // PlayerPosition.
            CheckIfVideosPlaying();
            // VideoStartTime is set here only while it is still unset.
            if (VideoStartTime == DateTime.MinValue)
            {
                VideoStartTime = DateTime.Now;
            }

            // Every tile spinner is hidden after the resume work; OnPlayerStateChanged shows them
            // again while buffering.
            if (pbTv != null)
            {
                pbTv.Visibility = ViewStates.Gone;
            }

            if (pbNews != null)
            {
                pbNews.Visibility = ViewStates.Gone;
            }

            if (pbNut != null)
            {
                pbNut.Visibility = ViewStates.Gone;
            }

            if (pbGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Gone;
            }

            // Each custom tile carries its own spinner, so each view in the list is searched for
            // it.
            foreach (var view in listCustomChildView)
            {
                var pb = view.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                if (pb != null)
                {
                    pb.Visibility = ViewStates.Gone;
                }
            }

            // Attached here and detached in OnPause, which keeps a single subscription.
            btnScoreCard.Click += BtnScoreCard_Click;

            // The analytic timer only counts while the screen is in the foreground; OnPause
            // disposes it.
            if (analyticTimer == null)
            {
                analyticTimer = new Timer(OnTickAnalytic, null, TimeSpan.FromSeconds(0),
                    TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Stops all background work and records which tile was playing so OnResume can restart it.
        /// It then releases the player, which saves its position, and the cast helper.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            // The countdown timer is disposed and nulled so OnResume's null check recreates it.
            if (countdownTimer != null)
            {
                countdownTimer.Dispose();
                countdownTimer = null;
            }

            if (analyticTimer != null)
            {
                analyticTimer.Dispose();
                analyticTimer = null;
            }


            // Balances the subscription made in OnResume.
            Support.ErrorHandling.Refresh -= ErrorHandling_Refresh;

            // A view counts as playing when its player has PlayWhenReady set. The flag survives
            // ReleasePlayer below, and CheckIfVideosPlaying uses it on resume.
            if (simpleExoPlayerViewGetStarted != null && simpleExoPlayerViewGetStarted.Player != null && simpleExoPlayerViewGetStarted.Player.PlayWhenReady)
            {
                videoWasPlaying = true;
            }

            if (simpleExoPlayerViewDorvefenTv != null && simpleExoPlayerViewDorvefenTv.Player != null && simpleExoPlayerViewDorvefenTv.Player.PlayWhenReady)
            {
                dorvefenTvVideoWasPlaying = true;
            }

            if (simpleExoPlayerViewDorvefenNews != null && simpleExoPlayerViewDorvefenNews.Player != null && simpleExoPlayerViewDorvefenNews.Player.PlayWhenReady)
            {
                newsVideoWasPlaying = true;
            }

            if (simpleExoPlayerViewDorvefenNut != null && simpleExoPlayerViewDorvefenNut.Player != null && simpleExoPlayerViewDorvefenNut.Player.PlayWhenReady)
            {
                dorvefenNutVideoWasPlaying = true;
            }

            // One flag covers all custom tiles. Which custom item restarts is taken later from
            // customTileItem.
            foreach (var v in listCustomChildView)
            {
                var getStartedPlayerView = v.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
                if (getStartedPlayerView != null && getStartedPlayerView.Player != null && getStartedPlayerView.Player.PlayWhenReady)
                {
                    customWasPlaying = true;
                }
            }


            // Runs after the flags are recorded, because releasing detaches the player that the
            // checks above read. It also saves PlayerPosition for the resume.
            ReleasePlayer();

            // The cast helper is released on pause as well.
            if (castHelper != null)
            {
                castHelper.Release();
            }

            // Balances the click subscription from OnResume.
            btnScoreCard.Click -= BtnScoreCard_Click;
        }

        /// <summary>
        /// Tears down subscriptions, handlers, the player, thumbnails and the tile views, then asks
        /// the runtime to collect garbage.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The static handler is disposed and cleared so no later instance sees a disposed
            // object.
            MessageHandler?.Dispose();
            MessageHandler = null;

            // Each message subscription is removed with the token kept for it in OnCreate.
            messenger?.Unsubscribe<AlertMessage>(_token2);
            messenger?.Unsubscribe<CloseSessionMessage>(_token3);
            messenger?.Unsubscribe<ShowMyProgramPopupMessage>(_token4);
            // Fields of tiles that were never shown stay null, so removals run inside a try. An
            // exception ends the removals at that point and the catch ignores it.
            try
            {
                btnPlayGetStart.Click -= IbPlayGetStart_Click;
                rlVidFrame.Touch -= RlVidFrame_Touch;
                ibFull.Click -= IbFull_Click;
                btnAlarm.Click -= BtnAlarm_Click;
                btnPlayNutrition.Click -= BtnPlayNutrition_Click;
                rlVidFrameNut.Touch -= RlVidFrameNut_Touch;
                ibFullNut.Click -= IbFullNut_Click;
                ibShowNextUpDetails.Click -= IbShowNextUpDetails_Click;
                ibShowLiveDetails.Click -= IbShowLiveDetails_Click;
                btnPlayDorvefenNews.Click -= BtnPlayDorvefenNews_Click;
                rlVidFrameDorvefenNews.Touch -= RlVidFrameDorvefenNews_Touch;
                ibFullNews.Click -= IbFullNews_Click;
                ibNewsLink.Click -= IbLink_Click;
                ibCloseWeb.Click -= IbCloseWeb_Click;
                btnPlayDorvefenTv.Click -= BtnPlayDorvefenTv_Click;
                rlVidFrameDorvefenTv.Touch -= RlVidFrameDorvefenTv_Touch;
                ibFullTv.Click -= IbFullTv_Click;

                // Custom tile handlers were attached per view, so they are removed per view. The
                // thumbnail's drawable is cleared before the view is disposed.
                foreach (var v in listCustomChildView)
                {
                    var rlVidFrameCustom = v.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
                    var ibFullCustom = v.FindViewById<ImageButton>(Resource.Id.ibFull);
                    var ivNextUpThumbnail = v.FindViewById<MvxCachedImageView>(Resource.Id.ivGetStartThumbnail);
                    var btnPlayCustom = v.FindViewById(Resource.Id.btnPlay);

                    rlVidFrameCustom.Touch -= RlVidFrameCustom_Touch;
                    ibFullCustom.Click -= IbFullCustom_Click;
                    btnPlayCustom.Click -= BtnPlayCustom_Click;
                    if (ivNextUpThumbnail != null)
                    {
                        ivNextUpThumbnail.SetImageDrawable(null);
                    }

                    // Clears only the local loop variable; the field of the same name is handled
                    // below.
                    ivNextUpThumbnail?.Dispose();
                    ivNextUpThumbnail = null;
                }
            }
            catch (Exception)
            {
            }

            // Releases the player if pause did not already do so; with no player it does nothing.
            ReleasePlayer();
            // Each thumbnail drops its drawable before disposal, and the field is set to null.
            ivLiveThumbnail?.SetImageDrawable(null);
            ivLiveThumbnail?.Dispose();
            ivLiveThumbnail = null;
            ivNextUpThumbnail?.SetImageDrawable(null);
            ivNextUpThumbnail?.Dispose();
            ivNextUpThumbnail = null;
            ivAlarmThumbnail?.SetImageDrawable(null);
            ivAlarmThumbnail?.Dispose();
            ivAlarmThumbnail = null;
            ivNutThumbnail?.SetImageDrawable(null);
            ivNutThumbnail?.Dispose();
            ivNutThumbnail = null;
            ivDorvefenTvThumbnail?.SetImageDrawable(null);
            ivDorvefenTvThumbnail?.Dispose();
            ivDorvefenTvThumbnail = null;
            // All tile views are removed from the scroll content.
            rlContentLayout?.RemoveAllViews();

            // The remote controller and cast helper are released, and the layout listener added in
            // OnCreate is removed.
            remoteMediaController?.DisposeController();
            rlRoot.ViewTreeObserver.RemoveOnGlobalLayoutListener(this);
            castHelper?.Release();

            // Forces a full garbage collection after the views and images are released.
            GC.Collect();
            messenger = null;
        }


        /// <summary>
        /// While the news web view is open, back hides it and shows the tiles instead of leaving
        /// the screen. Otherwise the base behaviour runs and the soft keyboard is hidden.
        /// </summary>
        public override void OnBackPressed()
        {
            if (wvDash.Visibility == ViewStates.Visible)
            {
                horizontalScrollView.Visibility = ViewStates.Visible;
                wvDash.Visibility = ViewStates.Gone;
            }
            else
            {
                base.OnBackPressed();
                LayoutMethods.HideSoftInput(this);
            }
        }
        #endregion
        #region Scroll Events
        /// <summary>
        /// Runs on every scroll callback but acts only when the X offset changed. It hides all
        /// controllers, then checks each tile that has content. A tile whose position no longer
        /// matches the scroll offset has its video stopped with the seconds counted so far and the
        /// player's duration.
        /// </summary>
        public void OnScrollChanged()
        {
            // The horizontal scroll offset in pixels.
            int scrollPos = horizontalScrollView.ScrollX;
            if (scrollPos != previousScroll)
            {
                previousScroll = scrollPos;
                #region StopVideos

                // Any real scroll hides the controllers of every tile.
                wmcNews?.HideController();
                wmcTv?.HideController();
                wmcNut?.HideController();
                wmcGetStart?.HideController();
                wmcCustom?.HideController();

                // Every tile has the same width, so tile n spans (n - 1) * tileWidth to n *
                // tileWidth.
                int ordinal = tileWidth;
                if (dorvefenNews?.News != null)
                {
                    // The tile counts as out of place when the offset plus the player width passes
                    // its right edge, or when the offset drops below (ordinal - 2) * tileWidth.
                    // With tileWidth 1600 and news at position 3, an offset of 3300 gives 3300 +
                    // 1600 = 4900 > 4800, so the news video stops. An offset below 1600 stops it
                    // too.
                    if (scrollPos + simpleExoPlayerViewDorvefenNews.Width > newsOrdinal * ordinal || scrollPos < (newsOrdinal - 1) * ordinal - ordinal)
                    {
                        // Duration is a long, so the null-conditional yields null only when no
                        // player exists. In that case the whole method returns, and the remaining
                        // tiles are not checked.
                        if (simpleExoPlayer?.Duration == null)
                        {
                            return;
                        }

                        // currentDuration is the seconds counted by OnTickAnalytic; the player's
                        // duration is in milliseconds, and StopNews divides it by 1000.
                        StopNews(currentDuration, (int)simpleExoPlayer.Duration);
                    }
                }

                // customOrdinal holds the position of the last custom tile built, because
                // ArrangeTileMargins overwrites it for each one. Every custom view is therefore
                // tested against that position.
                foreach (var v in listCustomChildView)
                {
                    var simpleExoPlayerViewCustom = v.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
                    if (simpleExoPlayerViewCustom != null)
                    {
                        if (customTileItem?.Custom != null)
                        {
                            if (scrollPos + simpleExoPlayerViewCustom.Width > customOrdinal * ordinal ||
                                scrollPos < (customOrdinal - 1) * ordinal - ordinal)
                            {
                                if (simpleExoPlayer?.Duration == null)
                                {
                                    return;
                                }

                                StopCustom(currentDuration, (int)simpleExoPlayer.Duration);
                            }
                        }
                    }
                }

                // When the dashboard data carries a prerequisite video, the TV tile plays that
                // video instead of the TV item. This mirrors the branch order in
                // BtnPlayDorvefenTv_Click.
                if (viewModel?.AllDashboardData?.PreRequisite != null)
                {
                    // The prerequisite test reads viewModel.AllDashboardData, while the tile test
                    // reads dorvefenTv.PreRequisite; both must be present for this branch.
                    if (dorvefenTv?.PreRequisite != null && (scrollPos + simpleExoPlayerViewDorvefenTv.Width > tvOrdinal * ordinal || scrollPos < (tvOrdinal - 1) * ordinal - ordinal))
                    {
                        if (simpleExoPlayer?.Duration == null)
                        {
                            return;
                        }

                        StopTv(currentDuration, (int)simpleExoPlayer.Duration);
                    }
                }
                else if (dorvefenTv?.TV != null)
                {
                    if (scrollPos + simpleExoPlayerViewDorvefenTv.Width > tvOrdinal * ordinal || scrollPos < (tvOrdinal - 1) * ordinal - ordinal)
                    {
                        if (simpleExoPlayer?.Duration == null)
                        {
                            return;
                        }

                        // Stopping the TV item passes false, so scrolling away does not trigger
                        // the dashboard side-menu click; the prerequisite branch above uses the
                        // default true.
                        StopTv(currentDuration, (int)simpleExoPlayer.Duration, false);
                    }
                }

                // Same bounds test as the news tile, using the nutrition tile's position.
                if (dorvefenNut?.Nutrition != null)
                {
                    if (scrollPos + simpleExoPlayerViewDorvefenNut.Width > nutOrdinal * ordinal || scrollPos < (nutOrdinal - 1) * ordinal - ordinal)
                    {
                        if (simpleExoPlayer?.Duration == null)
                        {
                            return;
                        }

                        StopNutrition(currentDuration, (int)simpleExoPlayer.Duration);
                    }
                }

                // Same bounds test, using the get-started tile's position.
                if (getStarted?.GetStarted != null)
                {
                    if (scrollPos + simpleExoPlayerViewGetStarted.Width > getStartedOrdinal * ordinal || scrollPos < (getStartedOrdinal - 1) * ordinal - ordinal)
                    {
                        if (simpleExoPlayer?.Duration == null)
                        {
                            return;
                        }

                        StopGetStarted(currentDuration, (int)simpleExoPlayer.Duration);
                    }
                }

                #endregion
            }
        }
        #endregion

        /// <summary>
        /// Runs on every layout pass of the root and keeps scrollHeight current. Tiles added before
        /// the first pass get width 0 from ArrangeTileMargins.
        /// </summary>
        public void OnGlobalLayout()
        {
            if (horizontalScrollView != null)
            {
                scrollHeight = horizontalScrollView.Height;
            }
        }
        #region OnTicks

        /// <summary>
        /// Runs on a thread-pool thread every second. The remaining time is computed there, and the
        /// text views are updated on the UI thread.
        /// </summary>
        private void OnTick(object state)
        {
            // Positive while the live start time is still ahead.
            var timeDiff = startTime.Subtract(DateTime.Now);
            RunOnUiThread(() =>
            {
                // Nothing is written once the start time has passed. Each part is padded to two
                // digits: 2 h 5 m 3 s left shows "00", "02", "05", "03", and 123 days still shows
                // "123".
                if (timeDiff.TotalSeconds >= 0)
                {
                    tvDays.Text = timeDiff.Days.ToString("D2");
                    tvHours.Text = timeDiff.Hours.ToString("D2");
                    tvMinutes.Text = timeDiff.Minutes.ToString("D2");
                    tvSeconds.Text = timeDiff.Seconds.ToString("D2");
                }

                // The cast truncates toward zero, so the timer stops when the difference lies
                // strictly between -1 and +1 second. A remaining time of 0.6 s, for example, gives
                // 0.
                if (((int) timeDiff.TotalSeconds) == 0)
                {
                    countdownTimer.Dispose();
                    countdownTimer = null;
                }
            });
        }
        /// <summary>
        /// Counts one watched second per tick when playback actually advanced. Locally that means
        /// the player is ready, PlayWhenReady is set, the position moved since the last tick and is
        /// past 1000 ms. On a cast device the cast state must be Playing. For positions 500, 1500,
        /// 2500, 2500 on four ticks, the second and third add one each. The first is under 1000 ms,
        /// and the fourth did not move.
        /// </summary>
        private void OnTickAnalytic(object state)
        {
            RunOnUiThread(() =>
            {
                int currentPosition = 0;

                // Local playback is measured unless the cast helper reports remote media.
                if (castHelper == null || !castHelper.OnRemoteMedia)
                {
                    currentPosition = simpleExoPlayer != null ? (int)simpleExoPlayer.CurrentPosition : 0;
                    if (simpleExoPlayer != null &&
                        simpleExoPlayer.PlaybackState == Com.Google.Android.Exoplayer2.IPlayer.StateReady &&
                        simpleExoPlayer.PlayWhenReady &&
                        oldDuration != currentPosition && currentPosition > 1000)
                    {
                        currentDuration++;
                    }
                }
                else
                {
                    // During casting the remote player's position is used in place of the local
                    // one.
                    currentPosition = (int)castHelper.GetRemotePlayerCurrentPosition();
                    if (castHelper.CastPlayerState == CastPlayerState.Playing && oldDuration!= currentPosition && currentPosition > 1000)
                    {
                        currentDuration++;
                    }
                }
                // Updated on every tick, including ticks that did not count, so the next tick
                // compares against this position.
                oldDuration = currentPosition;
            });
        }
        #endregion
        #region Calendar Functions
        /// <summary>
        /// Keeps the device calendar in line with the program when calendar access is allowed. A
        /// full rebuild runs only when the reprocess flag is set and no default calendar id is
        /// stored. Syncing of workout changes then runs on every call with access.
        /// </summary>
        public void AddProgramToCalendarInDashboard()
        {
            // Stays empty when no default calendar row exists, which is one of the two conditions
            // for the rebuild below.
            string calendarId = "";
            //To Obtain Default Calendar Id
            var calendars = DBService.GetItems<CalendarEvent>();
            var defaultCalendars = DBService.GetItems<DefaultCalendar>();
            // The last row wins: with three stored rows, index 2 supplies the id.
            if (defaultCalendars.Count > 0)
            {
                calendarId = defaultCalendars[defaultCalendars.Count - 1].CalendarId;
            }

            if (SessionContext.CanAccessCalendar)
            {
                // Events are removed before the whole program is added again, and the flag is
                // cleared so the rebuild happens once.
                if (SessionContext.ReprocessCalendar && string.IsNullOrEmpty(calendarId))
                {
                    RemoveAllCalendarEventsFromStartingToday();
                    RemoveCalendarEventsFromCurrentDate();
                    AddWholeProgramToCalendar();
                    SessionContext.ReprocessCalendar = false;
                }

                // Runs whether or not a rebuild happened.
                SyncWorkoutsChangesInDashboard();
            }

        }
        #endregion

        /// <summary>
        /// Raised by the error-handling screen's refresh while this screen is resumed. It fetches
        /// the dashboard again off the UI thread, dismisses the loading dialog and draws the tiles.
        /// It then offers to resume an unfinished workout, and unlike OnResume it does not process
        /// a pending deep link on "No".
        /// </summary>
        private async void ErrorHandling_Refresh(object sender, bool e)
        {
            // The fetch runs on a thread-pool thread; DisplayUI runs after it on the UI thread.
            await Task.Run(() => viewModel.GetDashboard());
            PopupHelper.DismissLoadingDialog(this);
            DisplayUI();

            // The same unfinished-workout lookup as OnResume.
            SessionContext.SavedWorkout = databaseService.GetItem<UnfinishedWorkout>(x => x.UserId.Equals(SecurityContext.UserId));
            if (SessionContext.SavedWorkout != null)
            {
                PopupHelper.ShowAlertDialog(this, "Unfinished Workout", "Your last workout was interrupted. Would you like to resume where you left off?", "Yes", async (se, de) =>
                {
                    if (SessionContext.SavedWorkout.WorkoutType == WorkoutTypes.OnDemand)
                    {
                        viewModel.NextUpWorkoutId = (int)SessionContext.SavedWorkout.VideoId;
                        viewModel.UserProgramId = (int) SessionContext.SavedWorkout.UserProgramVideoId;
                        viewModel.ShowWorkoutDetailCommand.Execute();
                    }
                    else if (SessionContext.SavedWorkout.WorkoutType == WorkoutTypes.Custom)
                    {
                        await NavigateTo<CustomVideoDetailViewModel>(true);
                    }
                    else
                    {
                        viewModel.LiveWorkoutId = (int)SessionContext.SavedWorkout.VideoId;
                        viewModel.ShowLiveWorkoutDetailCommand.Execute();
                    }
                }, "No", (se, de) =>
                {
                    databaseService.DeleteItem<UnfinishedWorkout>(SessionContext.SavedWorkout);
                    SessionContext.SavedWorkout = null;
                }, "");
            }
        }

        #region Tile Events
        /// <summary>
        /// On a finger-down inside the news frame, shows the news controller while a local player
        /// exists. When the cast helper reports remote media, nothing is shown. Any exception from
        /// the touch is ignored.
        /// </summary>
        private void RlVidFrameDorvefenNews_Touch(object sender, View.TouchEventArgs e)
        {
            try
            {
                if (simpleExoPlayer != null)
                {
                    if (e.Event.Action == MotionEventActions.Down)
                    {
                        if (castHelper != null && castHelper.OnRemoteMedia)
                        {
                            return;
                        }
                        wmcNews?.ShowController();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Full screen is delegated to the news controller; with no controller nothing happens.
        /// </summary>
        private void IbFullNews_Click(object sender, EventArgs e)
        {
            if (wmcNews != null)
            {
                wmcNews.BtnFullscreen_Click(this, new EventArgs());
            }
        }

        private void IbFullNut_Click(object sender, EventArgs e)
        {
            wmcNut.BtnFullscreen_Click(this, new EventArgs());
        }
        private void RlVidFrameNut_Touch(object sender, View.TouchEventArgs e)
        {
            try
            {
                if (simpleExoPlayer != null)
                {
                    if (e.Event.Action == MotionEventActions.Down)
                    {
                        if (castHelper != null && castHelper.OnRemoteMedia)
                        {
                            return;
                        }
                        wmcNut?.ShowController();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void IbFullCustom_Click(object sender, EventArgs e)
        {
            wmcCustom.BtnFullscreen_Click(this, new EventArgs());
        }
        private void RlVidFrameCustom_Touch(object sender, View.TouchEventArgs e)
        {
            try
            {
                if (simpleExoPlayer != null)
                {
                    if (e.Event.Action == MotionEventActions.Down)
                    {
                        if (castHelper != null && castHelper.OnRemoteMedia)
                        {
                            return;
                        }
                        wmcCustom?.ShowController();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The TV touch first returns when casting, and it does nothing while the activity is
        /// finishing. The controller is shown through RunOnUiThread.
        /// </summary>
        private void RlVidFrameDorvefenTv_Touch(object sender, View.TouchEventArgs e)
        {
            if (castHelper != null && castHelper.OnRemoteMedia)
            {
                return;
            }
            if (simpleExoPlayer != null && !IsFinishing)
            {
                if (e.Event.Action == MotionEventActions.Down && wmcTv != null)
                {
                    RunOnUiThread(() => { wmcTv?.ShowController(); });
                }
            }
        }

        /// <summary>
        /// Without the alarm app, opens its store page through the market URI scheme. A web store
        /// page is the fallback when no activity handles that scheme, which raises
        /// ActivityNotFoundException. With the app installed, it looks for a launcher activity from
        /// the alarm package and starts it directly.
        /// </summary>
        private void BtnAlarm_Click(object sender, EventArgs e)
        {
            if (!IsAppInstalled())
            {
                try
                {
                    analyticsService.LogClick("AlarmAppDownloadButton");
                    StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://details?id=com.fenvetro.alarm.android")));
                }
                catch (ActivityNotFoundException)
                {
                    StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=com.fenvetro.alarm.android")));
                }
            }
            else
            {
                analyticsService.LogClick("AlarmAppSetAlarmButton");
                string packageName = "com.fenvetro.alarm.android";
                var start = new Intent(Intent.ActionMain);
                start.AddCategory(Intent.CategoryLauncher);
                start.AddFlags(ActivityFlags.NoAnimation);
                start.PutExtra("FenveTro.Android", 1);

                // Lists every activity that answers a launcher intent.
                var launchables = PackageManager.QueryIntentActivities(start, PackageInfoFlags.Activities);
                var ctr = 0;
                // Walks the list until a package name matches case-insensitively. When no entry
                // matches, the loop ends at Count and nothing is launched.
                while (launchables.Count != ctr)
                {
                    if (launchables[ctr].ActivityInfo.PackageName.ToUpperInvariant() == packageName.ToUpperInvariant())
                    {
                        // The post-increment still passes the current entry's name, since ctr is
                        // read before it increases; the break ends the loop right after.
                        LaunchDORVEFENAlarm(launchables[ctr].ActivityInfo.PackageName, launchables[ctr++].ActivityInfo.Name);
                        break;
                    }
                    ctr++;
                }
            }
        }

        /// <summary>
        /// Opens the next workout's details only with a network connection, a loaded workout tile
        /// and a workout the user may watch. A locked workout gets the subscription dialog.
        /// </summary>
        private void IbShowNextUpDetails_Click(object sender, EventArgs e)
        {
            if (!Support.DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
                return;
            }

            if (nextWorkout == null)
            {
                PopupHelper.ShowAlertDialog(this, "Dashboard Error", "An error occured, please try again later.", "OK");
                return;
            }

            // CanWatch decides between the detail command and the dialog shown for forbidden
            // content.
            if (nextWorkout.ProgramWeek.NextUpWorkout.CanWatch)
            {
                viewModel.ShowWorkoutDetailCommand.Execute();
            }
            else
            {
                ShowForbiddenContentDialog(null);
            }
        }

        private void IbFullTv_Click(object sender, EventArgs e)
        {
            if (wmcTv != null)
            {
                wmcTv.BtnFullscreen_Click(sender, e);
            }
        }

        private void IbFull_Click(object sender, EventArgs e)
        {
            if (wmcGetStart != null)
            {
                wmcGetStart.BtnFullscreen_Click(sender, e);
            }
        }

        /// <summary>
        /// Sets the side menu to index 3, opens the scorecard and finishes this dashboard.
        /// </summary>
        private void BtnScoreCard_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ScoreCardButton");

            CustomAdapter.SelectedMenu = 3;
            viewModel.ShowScorecard.Execute();
            Finish();
        }

        /// <summary>
        /// Opens the news hyperlink inside the dashboard. The news video is stopped and the tiles
        /// are hidden. The web view, close button and navigation buttons are shown, and the URL is
        /// loaded with JavaScript and mixed content enabled.
        /// </summary>
        private void IbLink_Click(object sender, EventArgs e)
        {
            // Called without durations, so nothing is logged; it only resets the news tile if its
            // video was started.
            StopNews();
            horizontalScrollView.Visibility = ViewStates.Gone;
            wvDash.Visibility = ViewStates.Visible;
            ibCloseWeb.Visibility = ViewStates.Visible;
            btnNewsBack.Visibility = btnNewsForward.Visibility = ViewStates.Visible;
            // Removing before adding keeps exactly one close handler however often the link is
            // opened.
            ibCloseWeb.Click -= IbCloseWeb_Click;
            ibCloseWeb.Click += IbCloseWeb_Click;

            // A plain WebViewClient makes links load inside this web view.
            wvDash.SetWebViewClient(new WebViewClient());

            wvDash.Settings.JavaScriptEnabled = true;
            // Allows HTTPS pages to load HTTP sub-resources.
            wvDash.Settings.MixedContentMode = MixedContentHandling.AlwaysAllow;

            analyticsService.LogClick("DORVEFENNewsHyperLink");

            // Reads the hyperlink from the news tile, so the tile must exist at this point.
            wvDash.LoadUrl(dorvefenNews.News.Hyperlink);
        }

        /// <summary>
        /// Restores the tiles and hides the web view with its buttons. On the TV idiom, focus moves
        /// to the side-menu toggle so remote navigation has a target.
        /// </summary>
        private void IbCloseWeb_Click(object sender, EventArgs e)
        {
            horizontalScrollView.Visibility = ViewStates.Visible;
            btnNewsBack.Visibility = btnNewsForward.Visibility = ViewStates.Gone;
            wvDash.Visibility = ibCloseWeb.Visibility = ViewStates.Gone;
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                IvToggleSideMenu.RequestFocus();
            }
        }

        /// <summary>
        /// Opens the live workout details when a network connection exists.
        /// </summary>
        private void IbShowLiveDetails_Click(object sender, EventArgs e)
        {
            if (!Support.DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
                return;
            }

            viewModel.ShowLiveWorkoutDetailCommand.Execute();
        }

        /// <summary>
        /// Starts the news video inline. The tile's cast binding is set first, then its views are
        /// swapped for the player and a controller is built. The stream type is picked from the
        /// URL, and a player is prepared when none exists. Small screens go straight to full
        /// screen. Afterwards the loading dialog and all spinners are hidden whether or not
        /// playback started.
        /// </summary>
        private void BtnPlayDorvefenNews_Click(object sender, EventArgs e)
        {
            try
            {
                if (!Support.DownloadSupport.IsNetworkAvailable(this))
                {
                    PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
                    return;
                }

                // The mobile URL must be non-blank; the cast binding below uses the separate
                // VideoUrl instead.
                if (dorvefenNews == null || string.IsNullOrWhiteSpace(dorvefenNews.News.MobileVideoUrl))
                {
                    PopupHelper.ShowAlertDialog(this, "Dashboard Error", "An error occured, please try again later.", "OK");
                }
                else
                {
                    isOnNews = true;

                    // Points the cast helper at this tile's views and its cast URL before local
                    // playback is set up.
                    SetExoVideoUri(dorvefenNews.News.Title, dorvefenNews.News.VideoUrl, dorvefenNews.News.ThumbnailUrl, simpleExoPlayerViewDorvefenNews, flDorvefenNewsRoot, rlMediaControllerNews, mediaRouteButtonNews);

                    simpleExoPlayerViewDorvefenNews.SetBackgroundColor(Color.Transparent);

                    btnPlayDorvefenNews.Visibility = ViewStates.Invisible;
                    ivDorvefenNews.Visibility = ViewStates.Invisible;
                    ivDorvefenNewsThumbnail.Visibility = ViewStates.Invisible;
                    ivLoadingNews.Visibility = ViewStates.Invisible;
                    pbNews.Visibility = ViewStates.Visible;

                    simpleExoPlayerViewDorvefenNews.Visibility = ViewStates.Visible;


                    ibCloseWeb.Click -= IbCloseWeb_Click;
                    ibCloseWeb.Click += IbCloseWeb_Click;


                    // The local stream comes from MobileVideoUrl and is read by GetMediaSource.
                    contentUri = global::Android.Net.Uri.Parse(dorvefenNews.News.MobileVideoUrl);
                    // The controller is built with the current player, which may be null.
                    // PreparePlayer hands it the new player through SetSimpleExoPlayer.
                    wmcNews = new Support.ExoMediaController(this, rlVidFrameDorvefenNews, simpleExoPlayer, simpleExoPlayerViewDorvefenNews, dorvefenNews.News.MobileVideoUrl, dorvefenNews.News.Title, dorvefenNews.News.VideoUrl, dorvefenNews.News.ThumbnailUrl,false);
                    // "m3u8" anywhere in the URL means HLS. For example ".../index.m3u8" gives Hls
                    // and ".../clip.mp4" gives Other.
                    if (!dorvefenNews.News.MobileVideoUrl.Contains("m3u8"))
                    {
                        contentType = Support.VideoPlayer.MediaContentType.Other;
                    }
                    else
                    {
                        contentType = Support.VideoPlayer.MediaContentType.Hls;
                    }

                    // A new player is created and prepared only when none exists.
                    if (simpleExoPlayer == null)
                    {
                        PreparePlayer(true, simpleExoPlayerViewDorvefenNews, flDorvefenNewsRoot, wmcNews);
                    }

                    // On normal-size screens the video goes full screen at once. The flag is set
                    // first so the inline player restarts when the screen is shown again.
                    if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                    {
                        newsVideoWasPlaying = true;
                        IbFullNews_Click(this, new EventArgs());
                    }
                }
            }
            catch (Exception)
            {
                Support.ErrorHandling.ShowErrorMessage("Dashboard", this);
            }

            // The shared tail hides every spinner, including the one just made visible. Buffering
            // state changes show them again.
            PopupHelper.DismissLoadingDialog(this);
            if (VideoStartTime == DateTime.MinValue)
            {
                VideoStartTime = DateTime.Now;
            }

            if (pbTv != null)
            {
                pbTv.Visibility = ViewStates.Gone;
            }

            if (pbNews != null)
            {
                pbNews.Visibility = ViewStates.Gone;
            }

            if (pbNut != null)
            {
                pbNut.Visibility = ViewStates.Gone;
            }

            if (pbGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Gone;
            }

            foreach (var v in listCustomChildView)
            {
                var pb = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                if (pb != null)
                {
                    pb.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Starts the nutrition video inline with the same steps as the news tile. It uses
        /// FormattedTitle, VideoUrl and ImageUrl for casting and MobileVideoUrl locally.
        /// </summary>
        private void BtnPlayNutrition_Click(object sender, EventArgs e)
        {
            if (!Support.DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
            }
            else if (dorvefenNut == null || string.IsNullOrWhiteSpace(dorvefenNut.Nutrition.MobileVideoUrl))
            {
                PopupHelper.ShowAlertDialog(this, "Dashboard Error", "An error occured, please try again later.", "OK");
            }
            else
            {
                isOnNutrition = true;

                // The cast helper is bound to the nutrition tile before the player is prepared.
                SetExoVideoUri(dorvefenNut.Nutrition.FormattedTitle, dorvefenNut.Nutrition.VideoUrl, dorvefenNut.Nutrition.ImageUrl, simpleExoPlayerViewDorvefenNut, flDorvefenNutRoot, rlMediaControllerNut, mediaRouteButtonNut);
                simpleExoPlayerViewDorvefenNut.SetBackgroundColor(Color.Transparent);
                ivNut.Visibility = ViewStates.Invisible;
                ivNutThumbnail.Visibility = ViewStates.Invisible;
                ivLoadingNut.Visibility = ViewStates.Invisible;
                btnPlayNutrition.Visibility = ViewStates.Invisible;
                simpleExoPlayerViewDorvefenNut.Visibility = pbNut.Visibility = ViewStates.Visible;

                // The local stream URI comes from the mobile URL.
                contentUri = global::Android.Net.Uri.Parse(dorvefenNut.Nutrition.MobileVideoUrl);

                wmcNut = new Support.ExoMediaController(this, rlVidFrameNut, simpleExoPlayer, simpleExoPlayerViewDorvefenNut, dorvefenNut.Nutrition.MobileVideoUrl, dorvefenNut.Nutrition.FormattedTitle, dorvefenNut.Nutrition.VideoUrl, dorvefenNut.Nutrition.ImageUrl,false);
                if (!dorvefenNut.Nutrition.MobileVideoUrl.Contains("m3u8"))
                {
                    contentType = Support.VideoPlayer.MediaContentType.Other;
                }
                else
                {
                    contentType = Support.VideoPlayer.MediaContentType.Hls;
                }

                // The player is prepared only when none exists yet.
                if (simpleExoPlayer == null)
                {
                    PreparePlayer(true, simpleExoPlayerViewDorvefenNut, flDorvefenNutRoot, wmcNut);
                }

                // Normal-size screens switch to full screen, with the resume flag set first.
                if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                {
                    dorvefenNutVideoWasPlaying = true;
                    IbFullNut_Click(this, new EventArgs());
                }
            }

            // The loading dialog is dismissed and all spinners hidden on every path, including
            // after the alert dialogs.
            PopupHelper.DismissLoadingDialog(this);

            if (VideoStartTime == DateTime.MinValue)
            {
                VideoStartTime = DateTime.Now;
            }

            if (pbTv != null)
            {
                pbTv.Visibility = ViewStates.Gone;
            }

            if (pbNews != null)
            {
                pbNews.Visibility = ViewStates.Gone;
            }

            if (pbNut != null)
            {
                pbNut.Visibility = ViewStates.Gone;
            }

            if (pbGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Gone;
            }

            foreach (var v in listCustomChildView)
            {
                var pb = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                if (pb != null)
                {
                    pb.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Starts the TV tile's video. A prerequisite video takes precedence over the TV item and
        /// is marked watched when started. Because the click already runs on the UI thread, both
        /// RunOnUiThread bodies run immediately and in order, before the view changes after them.
        /// </summary>
        private void BtnPlayDorvefenTv_Click(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                if (!Support.DownloadSupport.IsNetworkAvailable(this))
                {
                    PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
                }
                else if (dorvefenTv == null)
                {
                    PopupHelper.ShowAlertDialog(this, "Dashboard Error", "An error occured. Please try again.", "OK");
                }
                else
                {
                    isOnDorvefenTv = true;

                    // A prerequisite counts only when the dashboard data exists and the tile's
                    // prerequisite has a mobile URL.
                    if (viewModel.AllDashboardData != null && dorvefenTv.PreRequisite != null && dorvefenTv.PreRequisite .MobileCDNObjectName != null)
                        {
                        contentUri = global::Android.Net.Uri.Parse(dorvefenTv.PreRequisite.MobileCDNObjectName);

                        wmcTv = new Support.ExoMediaController(this, rlVidFrameDorvefenTv, simpleExoPlayer, simpleExoPlayerViewDorvefenTv, dorvefenTv.PreRequisite.MobileCDNObjectName, dorvefenTv.PreRequisite.FormattedTitle, dorvefenTv.PreRequisite.CDNObjectName, dorvefenTv.PreRequisite.ThumbnailUrl,false);

                        SetExoVideoUri(dorvefenTv.PreRequisite.FormattedTitle, dorvefenTv.PreRequisite.CDNObjectName, dorvefenTv.PreRequisite.ThumbnailUrl, simpleExoPlayerViewDorvefenTv, flDorvefenTvRoot, rlMediaControllerTv, mediaRouteButtonTv);

                        // Starting the prerequisite runs its watched command at once, without
                        // waiting for the video to finish.
                        dorvefenTv.PreRequisite.PrerequisiteVideoWatchedCommand.Execute();
                    }
                    else if (dorvefenTv.TV != null && !string.IsNullOrWhiteSpace(dorvefenTv.TV.MobileCDNObjectName))
                    {
                        contentUri = global::Android.Net.Uri.Parse(dorvefenTv.TV.MobileCDNObjectName);

                        SetExoVideoUri(dorvefenTv.TV.FormattedName, dorvefenTv.TV.CDNObjectName, dorvefenTv.TV.ThumbnailUrl, simpleExoPlayerViewDorvefenTv, flDorvefenTvRoot, rlMediaControllerTv, mediaRouteButtonTv);
                        wmcTv = new Support.ExoMediaController(this, rlVidFrameDorvefenTv, simpleExoPlayer, simpleExoPlayerViewDorvefenTv, dorvefenTv.TV.MobileCDNObjectName, dorvefenTv.TV.FormattedName, dorvefenTv.TV.CDNObjectName, dorvefenTv.TV.ThumbnailUrl,false);
                    }

                    // A null URI gives Other; otherwise the usual "m3u8" test decides.
                    if (contentUri == null || !contentUri.ToString().Contains("m3u8"))
                    {
                        contentType = Support.VideoPlayer.MediaContentType.Other;
                    }
                    else
                    {
                        contentType = Support.VideoPlayer.MediaContentType.Hls;
                    }
                }

                // PlayerPosition is reset to 0 so the chosen video starts at the beginning instead
                // of at another tile's saved position.
                RunOnUiThread(() =>
                {
                    pbTv = FindViewById<ProgressBar>(Resource.Id.pbTv);
                    pbTv.Visibility = ViewStates.Gone;
                    PlayerPosition = 0;
                    if (simpleExoPlayer == null)
                    {
                        PreparePlayer(true, simpleExoPlayerViewDorvefenTv, flDorvefenTvRoot, wmcTv);
                    }
                });
            });

            // The network check repeats outside the lambda. When it passes, the thumbnail and play
            // button are hidden and the player view and spinner are shown.
            if (Support.DownloadSupport.IsNetworkAvailable(this))
            {
                simpleExoPlayerViewDorvefenTv.SetBackgroundColor(Color.Transparent);
                // Hiding the play button also marks the tile as started, since StopTv acts only
                // while this button is invisible.
                ivLoadingTv.Visibility = btnPlayDorvefenTv.Visibility = ivDorvefenTv.Visibility = ivDorvefenTvThumbnail.Visibility = ViewStates.Invisible;
                simpleExoPlayerViewDorvefenTv.Visibility = pbTv.Visibility = ViewStates.Visible;

                if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                {
                    dorvefenTvVideoWasPlaying = true;

                    IbFullTv_Click(this, new EventArgs());
                }
            }

            // Same shared tail as the other play handlers: the dialog is dismissed and spinners
            // are hidden.
            PopupHelper.DismissLoadingDialog(this);

            if (VideoStartTime == DateTime.MinValue)
            {
                VideoStartTime = DateTime.Now;
            }

            if (pbTv != null)
            {
                pbTv.Visibility = ViewStates.Gone;
            }

            if (pbNews != null)
            {
                pbNews.Visibility = ViewStates.Gone;
            }

            if (pbNut != null)
            {
                pbNut.Visibility = ViewStates.Gone;
            }

            if (pbGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Starts the tapped custom tile. The sender's Tag is an index into both
        /// listCustomChildView and customTiles. A prerequisite video takes precedence over the
        /// tile's own item.
        /// </summary>
        private void BtnPlayCustom_Click(object sender, EventArgs e)
        {
            // Any custom tile already started is reset and the player released before the new one
            // begins.
            StopCustom();
            // ShowCustom set this Tag on both the tile view and its play button, so either sender
            // gives the same index.
            var v = (int)((View)sender).Tag;
            var simpleExoPlayerViewCustom = listCustomChildView[v].FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
            var rlVidFrameCustom = listCustomChildView[v].FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
            var pbCustom = listCustomChildView[v].FindViewById<ProgressBar>(Resource.Id.pbCustom);
            var flCustomRoot = listCustomChildView[v].FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
            var mediaRouteButtonCustom = listCustomChildView[v].FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            var rlMediaControllerCustom = listCustomChildView[v].FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
            var ivLoadingGetStart = listCustomChildView[v].FindViewById<ImageView>(Resource.Id.ivLoading);
            var ivGetStartThumbnail = listCustomChildView[v].FindViewById<MvxCachedImageView>(Resource.Id.ivGetStartThumbnail);
            var btnPlayCustom = listCustomChildView[v].FindViewById(Resource.Id.btnPlay);
            // Recorded so the custom stop, completion and resume code use the tapped tile.
            customTileItem = customTiles[v];

            // Runs immediately because the click arrives on the UI thread.
            RunOnUiThread(() =>
            {
                if (!Support.DownloadSupport.IsNetworkAvailable(this))
                {
                    PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
                }
                else if (customTiles == null)
                {
                    PopupHelper.ShowAlertDialog(this, "Dashboard Error", "An error occured. Please try again.", "OK");
                }
                else
                {
                    isOnCustom = true;

                    // As on the TV tile, a prerequisite with a mobile URL wins and is marked
                    // watched as soon as it starts.
                    if (viewModel.AllDashboardData != null && customTileItem.PreRequisite != null && customTileItem.PreRequisite.MobileCDNObjectName != null)
                    {
                        contentUri = global::Android.Net.Uri.Parse(customTileItem.PreRequisite.MobileCDNObjectName);

                        wmcCustom = new Support.ExoMediaController(this, rlVidFrameCustom, simpleExoPlayer, simpleExoPlayerViewCustom, customTileItem.PreRequisite.MobileCDNObjectName, customTileItem.PreRequisite.FormattedTitle, customTileItem.PreRequisite.CDNObjectName, customTileItem.PreRequisite.ThumbnailUrl,false);

                        SetExoVideoUri(customTileItem.PreRequisite.FormattedTitle, customTileItem.PreRequisite.CDNObjectName, customTileItem.PreRequisite.ThumbnailUrl, simpleExoPlayerViewCustom, flCustomRoot, rlMediaControllerCustom, mediaRouteButtonCustom);

                        customTileItem.PreRequisite.PrerequisiteVideoWatchedCommand.Execute();
                    }
                    else
                    {
                        // Reads the same index from the sender's Tag, so this is the same tile as
                        // customTileItem.
                        var aData = customTiles[(int) ((View) sender).Tag].Custom;
                        if (aData != null && !string.IsNullOrWhiteSpace(aData.MobileCDNObjectName))
                        {
                            contentUri = global::Android.Net.Uri.Parse(aData.MobileCDNObjectName);

                            SetExoVideoUri(aData.FormattedName, aData.CDNObjectName, aData.ThumbnailUrl, simpleExoPlayerViewCustom, flCustomRoot, rlMediaControllerCustom, mediaRouteButtonCustom);
                            wmcCustom = new Support.ExoMediaController(this, rlVidFrameCustom, simpleExoPlayer, simpleExoPlayerViewCustom, aData.MobileCDNObjectName, aData.FormattedName, aData.CDNObjectName, aData.ThumbnailUrl,false);
                        }
                    }

                    if (contentUri == null || !contentUri.ToString().Contains("m3u8"))
                    {
                        contentType = Support.VideoPlayer.MediaContentType.Other;
                    }
                    else
                    {
                        contentType = Support.VideoPlayer.MediaContentType.Hls;
                    }
                }

                // PlayerPosition is reset to 0 so the custom video starts from its beginning.
                RunOnUiThread(() =>
                {
                    pbCustom.Visibility = ViewStates.Gone;
                    // A player is prepared only when none exists; StopCustom above has released
                    // any earlier one.
                    PlayerPosition = 0;
                    if (simpleExoPlayer == null)
                    {
                        PreparePlayer(true, simpleExoPlayerViewCustom, flCustomRoot, wmcCustom);
                    }
                });
            });

            // Hiding the play button marks the tile as started for StopCustom and OnScrollChanged.
            if (Support.DownloadSupport.IsNetworkAvailable(this))
            {
                simpleExoPlayerViewCustom.SetBackgroundColor(Color.Transparent);
                ivGetStartThumbnail.Visibility = ivLoadingGetStart.Visibility = btnPlayCustom.Visibility = ViewStates.Invisible;
                simpleExoPlayerViewCustom.Visibility = pbCustom.Visibility = ViewStates.Visible;

                if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                {
                    customWasPlaying = true;
                    IbFullCustom_Click(this, new EventArgs());
                }
            }

            // This tail hides the custom tile's spinner and the others, except the TV one.
            PopupHelper.DismissLoadingDialog(this);

            if (VideoStartTime == DateTime.MinValue)
            {
                VideoStartTime = DateTime.Now;
            }

            if (pbCustom != null)
            {
                pbCustom.Visibility = ViewStates.Gone;
            }

            if (pbNews != null)
            {
                pbNews.Visibility = ViewStates.Gone;
            }

            if (pbNut != null)
            {
                pbNut.Visibility = ViewStates.Gone;
            }

            if (pbGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Starts the get-started video. The cast binding is set first, the views are swapped, and
        /// a controller is built. The stream type is chosen and the player prepared. It then goes
        /// full screen on small screens and marks the video watched.
        /// </summary>
        private void IbPlayGetStart_Click(object sender, EventArgs e)
        {
            if (!Support.DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK");
                return;
            }

            // Read by the stop, cast-start and cast-stop paths.
            isOnGetStarted = true;
            contentUri = global::Android.Net.Uri.Parse(getStarted.GetStarted.MobileCDNObjectName);

            // Unlike the other tiles, the cast binding is set before the controller is built, and
            // the controller gets Title rather than FormattedTitle.
            SetExoVideoUri(getStarted.GetStarted.FormattedTitle, getStarted.GetStarted.CDNObjectName, getStarted.GetStarted.ThumbnailUrl, simpleExoPlayerViewGetStarted, flGetStartedRoot, rlMediaController, mediaRouteButtonGetStarted);

            ivGetStartedThumbnail.Visibility = ivLoading.Visibility = btnPlayGetStart.Visibility = ViewStates.Invisible;
            pbGetStarted.Visibility = ViewStates.Visible;
            simpleExoPlayerViewGetStarted.SetBackgroundColor(Color.Transparent);
            // The controller receives the current player, possibly null; PreparePlayer supplies
            // the new one.
            wmcGetStart = new Support.ExoMediaController(this, rlVidFrame, simpleExoPlayer, simpleExoPlayerViewGetStarted, getStarted.GetStarted.MobileCDNObjectName, getStarted.GetStarted.Title, getStarted.GetStarted.CDNObjectName, getStarted.GetStarted.ThumbnailUrl,false);
            if (!getStarted.GetStarted.MobileCDNObjectName.Contains("m3u8"))
            {
                contentType = Support.VideoPlayer.MediaContentType.Other;
            }
            else
            {
                contentType = Support.VideoPlayer.MediaContentType.Hls;
            }

            // A new player is created only when none exists.
            if (simpleExoPlayer == null)
            {
                PreparePlayer(true, simpleExoPlayerViewGetStarted, flGetStartedRoot, wmcGetStart);
            }

            // Full screen on normal-size screens, with the resume flag set first.
            if (Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                videoWasPlaying = true;
                IbFull_Click(this, new EventArgs());
            }

            // The watched command runs when playback starts, not when it ends.
            if (getStarted != null)
            {
                getStarted.GetStarted.GetStartedVideoWatchedCommand.Execute();
            }
        }

        /// <summary>
        /// Also the AlertMessage handler, and called with null from the next-up tile. The message
        /// names the role in lower case, so a role type of "Expired" reads "unavailable to expired
        /// users".
        /// </summary>
        private void ShowForbiddenContentDialog(AlertMessage obj)
        {
            PopupHelper.ShowAlertDialog(this, "", "This content is unavailable to " + SecurityContext.UserRoleType.ToLower() + " users.\nTo gain access please update your subscription level.",
               "Subscribe Now", (se, de) =>
               {
                   // The redirect flag is set before the subscription command runs so the
                   // subscription screen can read it.
                   SessionContext.RedirectToSubscriptionTier = true;
                   viewModel.ShowSubscriptionCommand.Execute();
               }, "No Thanks");
        }

        /// <summary>
        /// Shows the gift message once. The flag is cleared before showing so later DisplayUI calls
        /// do not repeat the dialog. A null callback passes a null click handler to the dialog.
        /// </summary>
        private void ShowGiftSubscriptionDialog(Action positiveButtonCallback)
        {
            PopupHelper.DismissLoadingDialog(this);
            SessionContext.HasUserGiftSubscription = false;
            // The callback is wrapped only when present; otherwise the "Yes" button has no
            // handler.
            PopupHelper.ShowAlertDialog(this,"Congratulations!", viewModel.AllDashboardData.GiftSubscriptionMessage, "Yes", positiveButtonCallback == null ? null : new EventHandler<DialogClickEventArgs>((se, de) =>
            {
                positiveButtonCallback?.Invoke();
            }));
        }

        /// <summary>
        /// Shows the second subscription message with an "OK" button. The callback is wrapped the
        /// same way as in the gift dialog.
        /// </summary>
        private void ShowGrouponSubscriptionDialog(Action positiveButtonCallback)
        {
            PopupHelper.ShowAlertDialog(this, "Congratulations!", viewModel.AllDashboardData.GrouponSubscriptionMessage, "OK", positiveButtonCallback == null ? null : new EventHandler<DialogClickEventArgs>((se, de) =>
            {
                positiveButtonCallback?.Invoke();
            }));
        }

        /// <summary>
        /// Loads the program list off the UI thread, then either opens program selection or shows
        /// the error screen. The parameters match the Refresh event, so the method can subscribe
        /// itself as the retry action.
        /// </summary>
        private async void CheckDefaultProgram(object sender = null, bool e = false)
        {
            await Task.Run(() =>
                {
                    // It unsubscribes itself first, so one retry runs at most once per failure.
                    Support.ErrorHandling.Refresh -= CheckDefaultProgram;
                    viewModel.GetProgramList();
                })
                .ContinueWith((arg) =>
                {
                    // On failure it subscribes again before showing the error screen, so that
                    // screen's refresh retries the load.
                    if (viewModel.HasException)
                    {
                        Support.ErrorHandling.Refresh += CheckDefaultProgram;
                        Support.ErrorHandling.ShowErrorMessage("Dashboard", this);
                    }
                    else
                    {
                        // On success program selection opens.
                        viewModel.DoShowProgramSelectionView();
                    }
                });
        }

        #endregion

        #region Layout Utilities

        /// <summary>
        /// Renders the user interface
        /// </summary>
        private async void DisplayUI()
        {
            // Draws the dashboard. It first shows an expired or grace-period note, then takes one
            // path by state. Offline, cached tiles are shown. After a failed request the user is
            // logged out or an error shown. When the program is completed it moves to program
            // change. Otherwise the bonus toast, get-started tile and ordered tiles appear,
            // followed by the gift dialog and scorecard. Every path dismisses the loading dialog.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }
            // Without a view model there is nothing to draw; only the dialog is dismissed.
            if (viewModel == null)
            {
                PopupHelper.DismissLoadingDialog(this);
                return;
            }

            // Offline, cached tile data is loaded if none is in memory. The offline tile comes
            // first, then the cached order, and the scroll is reset.
            if (!Support.DownloadSupport.IsNetworkAvailable(this))
            {
                // LoadOrderCache is expected to fill DashboardTiles, which the next line reads.
                if (viewModel.DashboardTiles == null)
                {
                    viewModel.LoadOrderCache();
                }

                // The offline tile is shown only when the cached tiles include one of that type.
                var isOffline = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Offline);
                if (isOffline != null)
                {
                    ShowOfflineTile();
                }

                try
                {
                    // The cached order list is read from the view model itself, not from
                    // AllDashboardData.
                    if (viewModel.TilesOrdinal != null)
                    {
                        ShowTiles(viewModel.TilesOrdinal);
                    }
                }
                catch (ArgumentException ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
                //Android resetting the hozontal scroll on screen rotate bug fix
                horizontalScrollView.PostDelayed(() => {
                    horizontalScrollView.ScrollTo(0, 0);
                }, 100);

                PopupHelper.DismissLoadingDialog(this);
                return;
            }

            // A failed request ends drawing. With the expectation-failed flag, the user is logged
            // out, the security context cleared and the activity finished. The error screen
            // appears only for server errors while the activity is not finishing, so it never
            // follows that logout.
            if (viewModel.HasException)
            {
                if (SessionContext.HasExpectationFailed)
                {
                    await viewModel.Logout();
                    SecurityContext.Clear();
                    Finish();
                }

                if (viewModel.ServerError && !IsFinishing)
                {
                    Support.ErrorHandling.ShowErrorMessage("Dashboard", this);
                }

                PopupHelper.DismissLoadingDialog(this);
                return;
            }
            else if (viewModel.AllDashboardData != null && viewModel.AllDashboardData.ProgramCompletion != null && viewModel.AllDashboardData.ProgramCompletion.IsProgramCompleted)
            {
                // Completion data and the program list are stored in the session for the
                // change-program screen before navigating there with true.
                SessionContext.ProgramComletionData = viewModel.AllDashboardData.ProgramCompletion;
                SessionContext.UpdatableProgramList = viewModel.AllDashboardData.ProgramCompletion.ProgramList;
                SecurityContext.IsProgramFinished = true;
                PopupHelper.DismissLoadingDialog(this);
                // Navigation is awaited, then this dashboard finishes.
                await viewModel.NavigationService.Navigate<ChangeProgramViewModel, bool>(true);
                Finish();
            }
            else
            {
                // A completion bonus shows a points toast with its score and message.
                if (viewModel.AllDashboardData != null &&
                    viewModel.AllDashboardData.ProgramCompletionBonus != null)
                {
                    PopupHelper.DismissLoadingDialog(this);
                    PopupHelper.ShowPointsToast(this, viewModel.AllDashboardData.ProgramCompletionBonus.Score.ToString(), viewModel.AllDashboardData.ProgramCompletionBonus.Message);
                }

                // The get-started tile is added before the ordered tiles, so it takes position 1
                // when shown.
                getStarted = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.GetStarted);
                if (getStarted != null && getStarted.GetStarted != null)
                {
                    ShowGetStartedVideo();
                }

                try
                {
                    if (viewModel.AllDashboardData != null &&
                        viewModel.AllDashboardData.TilesOrdinal != null)
                    {
                        // Tiles follow the server's order list; an ArgumentException from building
                        // them is written to the console and drawing continues.
                        ShowTiles(viewModel.AllDashboardData.TilesOrdinal);
                    }
                }
                catch (ArgumentException ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
            // In this path the gift dialog has no follow-up action.
            if (SessionContext.HasUserGiftSubscription)
            {
                ShowGiftSubscriptionDialog(null);
            }

            // The scorecard header stays hidden until scorecard data arrives.
            if (viewModel.AllDashboardData != null &&
                viewModel.AllDashboardData.ScorecardInformation != null)
            {
                tvRank.Text = string.Format("{0:n0}", viewModel.AllDashboardData.ScorecardInformation.Rank);

                // The subscriber total shows only above rank 1000. For example rank 1500 of 20000
                // shows "1,500" and " of 20,000", while rank 800 hides the total.
                if (viewModel.AllDashboardData.ScorecardInformation.Rank > 1000)
                {
                    tvTotalUsers.Visibility = ViewStates.Visible;
                    tvTotalUsers.Text = string.Format(" of {0:n0}", viewModel.AllDashboardData.ScorecardInformation.TotalNumberOfSubscribers);
                }
                else
                {
                    tvTotalUsers.Visibility = ViewStates.Gone;
                }

                // Points use the same grouped "n0" format.
                tvPoints.Text = string.Format("{0:n0}", viewModel.AllDashboardData.ScorecardInformation.TotalPoints);
                llScoreCard.Visibility = ViewStates.Visible;
            }

            tvRankText.Text = "YOUR RANK: ".ToUpper();

            //Android resetting the hozontal scroll on screen rotate bug fix
            horizontalScrollView.PostDelayed(() => {
                horizontalScrollView.ScrollTo(0, 0);
            }, 100);

            PopupHelper.DismissLoadingDialog(this);
        }

        /// <summary>
        /// Sizes a tile and places it after the tiles already added. It must run right after
        /// AddView, because it counts the children. The width is 16:9 of the scroll height: with
        /// scrollHeight 900, width is 1600, and the third child gets left margin 3200 and position
        /// 3. Tiles passed without a type match no case, so no position is recorded for them.
        /// </summary>
        private void ArrangeTileMargins(View child, TileNumbers tile = TileNumbers.Offline)
        {
            var lp = (RelativeLayout.LayoutParams) child.LayoutParameters;
            var offset = 0;

            // tileWidth is updated on every call; OnScrollChanged reads it.
            tileWidth = lp.Width = scrollHeight*16/9;

            // The first child stays at margin 0; child n sits (n - 1) widths from the left.
            if (rlContentLayout.ChildCount > 1)
            {
                offset = lp.Width*(rlContentLayout.ChildCount - 1);
            }

            // The position recorded is the child count after adding, so it is 1-based.
            switch (tile)
            {
                case TileNumbers.News:
                    newsOrdinal = rlContentLayout.ChildCount;
                    break;
                case TileNumbers.DORVEFENTv:
                    tvOrdinal = rlContentLayout.ChildCount;
                    break;
                case TileNumbers.GetStarted:
                    getStartedOrdinal = rlContentLayout.ChildCount;
                    break;
                case TileNumbers.Nutrition:
                    nutOrdinal = rlContentLayout.ChildCount;
                    break;
                case TileNumbers.Custom:
                    customOrdinal = rlContentLayout.ChildCount;
                    break;
            }

            // The changed parameters are set back on the view so the margin takes effect.
            lp.LeftMargin = offset;
            child.LayoutParameters = lp;
        }

        /// <summary>
        /// Adds tiles left to right in the order of the list. Values 1 to 6 map to the workout,
        /// live, TV, news, nutrition and alarm tiles, and the Custom enum value adds every custom
        /// tile. A tile type absent from DashboardTiles is skipped, and unknown values are ignored.
        /// A repeated value other than Custom inflates that tile again.
        /// </summary>
        private void ShowTiles(List<int> tileOrdinal)
        {
            // For example the order [3, 1, 4] places TV first, then the next workout, then news.
            foreach (var order in tileOrdinal)
            {
                switch (order)
                {
                    case 1:
                        nextWorkout = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Workout);
                        if (nextWorkout != null &&
                            nextWorkout.ProgramWeek != null &&
                            nextWorkout.ProgramWeek.NextUpWorkout != null)
                        {
                            ShowNextUpWorkout();
                        }
                        break;
                    case 2:
                        nextLiveWorkout = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Live);
                        if (nextLiveWorkout != null && nextLiveWorkout.LiveWorkout != null)
                        {
                            ShowNextLiveWorkout();
                        }
                        break;
                    case 3:
                        dorvefenTv = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.DORVEFENTv);
                        if (dorvefenTv != null)
                        {
                            ShowDorvefenTv();
                        }
                        break;
                    case 4:
                        dorvefenNews = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.News);
                        if (dorvefenNews != null)
                        {
                            ShowDorvefenNews();
                        }
                        break;
                    case 5:
                        dorvefenNut = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Nutrition);
                        if (dorvefenNut != null)
                        {
                            ShowNutrition();
                        }
                        break;
                    case 6:
                        dorvefenAlarmTile = viewModel.DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Alarm);
                        if (dorvefenAlarmTile != null)
                        {
                            ShowAlarmTile();
                        }
                        break;
                    // Every custom tile is collected; the position in the list is the index used
                    // by the view Tags.
                    case (int)TileNumbers.Custom:
                        customTiles = viewModel.DashboardTiles.Where(x => x.Tile == TileNumbers.Custom).ToList();

                        // The flag keeps later ShowTiles calls from adding the custom tiles a
                        // second time.
                        if (customTiles != null && !isCustomDisplayed)
                        {
                            for (int x = 0; x < customTiles.Count; x++)
                            {
                                ShowCustom(x);
                            }
                            isCustomDisplayed = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a non-interactive tile with the offline text.
        /// </summary>
        private void ShowOfflineTile()
        {
            var view = this.BindingInflate(Resource.Layout.dashboard_offline_tile, null);
            var pbOffline = view.FindViewById<TextView>(Resource.Id.pbOffline);
            var tvWelcome = view.FindViewById<TextView>(Resource.Id.tvWelcome);

            tvWelcome.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            pbOffline.Text = "YOUR INTERNET\nIS DOWN BRO...";

            rlContentLayout.AddView(view);
            // No tile type is passed, so no position is recorded.
            ArrangeTileMargins(view);
        }

        /// <summary>
        /// Adds the alarm tile. It shows the alarm thumbnail or a placeholder, picks texts
        /// depending on whether the alarm app is installed and has a next alarm, and wires clicks
        /// on the whole tile and on the button to BtnAlarm_Click.
        /// </summary>
        private void ShowAlarmTile()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_alarm_tile, null);

            ivAlarmThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivAlarmThumbnail);
            tvAlarmText = view.FindViewById<TextView>(Resource.Id.tvAlarmText);
            btnAlarm = view.FindViewById<Button>(Resource.Id.btnAlarm);
            tvNextAlarm = view.FindViewById<TextView>(Resource.Id.tvNextAlarm);
            var tvWelcome = view.FindViewById<TextView>(Resource.Id.tvWelcome);

            tvWelcome.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            // A null thumbnail URL falls back to the bundled placeholder image.
            if (dorvefenAlarmTile.AlarmVideo.ThumbnailURL != null)
            {
                var imageResizeBinding = new ImageResizeCustomBinding(ivAlarmThumbnail, -1, -1);
                ((MvxTargetBinding)imageResizeBinding).SetValue(dorvefenAlarmTile.AlarmVideo.ThumbnailURL);
            }
            else
                ivAlarmThumbnail.SetImageResource(Resource.Drawable.placeholder_52x52);

            // Same text rules as the alarm refresh in OnResume.
            if (!IsAppInstalled())
            {
                tvAlarmText.Text = "AVAILABLE ON GOOGLE PLAY:";
                btnAlarm.Text = "DOWNLOAD APP";
            }
            else
            {
                btnAlarm.Text = "SET ALARM";
                var dorvefenAlarm = GetNextAlarm();
                if (!string.IsNullOrWhiteSpace(dorvefenAlarm))
                {
                    tvAlarmText.Text = "NEXT DORVEFEN ALARM";
                    tvNextAlarm.Text = "@ " + dorvefenAlarm + " on " + date.DayOfWeek.ToString().Substring(0, 3);
                }
                else
                {
                    tvAlarmText.Text = "SET YOUR ALARM NOW:";
                }
            }



            btnAlarm.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            // The tile's handler is removed before it is added so it is attached once; the button
            // handler is only added.
            view.Click -= BtnAlarm_Click;
            view.Click += BtnAlarm_Click;
            btnAlarm.Click += BtnAlarm_Click;
            rlContentLayout.AddView(view);
            ArrangeTileMargins(view);
        }

        /// <summary>
        /// Adds the nutrition tile and keeps its views in fields for the play, stop, cast and
        /// completion code. Taps on the tile or its play button start the video, and touches on the
        /// frame show the controller.
        /// </summary>
        private void ShowNutrition()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_nutrition_tile, null);

            simpleExoPlayerViewDorvefenNut = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
            var tvTime = view.FindViewById<TextView>(Resource.Id.tvOverlayTime);
            var tvOverlayText = view.FindViewById<TextView>(Resource.Id.tvOverlayText);

            rlVidFrameNut = view.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
            flDorvefenNutRoot = view.FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
            mediaRouteButtonNut = view.FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            ibFullNut = view.FindViewById<ImageButton>(Resource.Id.ibFull);
            rlMediaControllerNut = view.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
            pbNut = view.FindViewById<ProgressBar>(Resource.Id.pbGetStarted);
            ivNut = view.FindViewById<ImageView>(Resource.Id.ivGetStart);
            ivLoadingNut = view.FindViewById<ImageView>(Resource.Id.ivLoading);
            ivNutThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivGetStartThumbnail);

            // The player view's built-in controller is turned off.
            simpleExoPlayerViewDorvefenNut.UseController = false;
            tvOverlayText.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            tvOverlayText.Text = dorvefenNut.Nutrition.FormattedTitle;
            tvTime.Text = dorvefenNut.Nutrition.FormattedDuration;

            var imageResizeBinding = new ImageResizeCustomBinding(ivNutThumbnail, -1, -1);
            ((MvxTargetBinding)imageResizeBinding).SetValue(dorvefenNut.Nutrition.ImageUrl);

            btnPlayNutrition = view.FindViewById(Resource.Id.btnPlay);

            // Only the tile-level handler is removed before being added again.
            view.Click -= BtnPlayNutrition_Click;
            view.Click += BtnPlayNutrition_Click;
            btnPlayNutrition.Click += BtnPlayNutrition_Click;
            rlVidFrameNut.Touch += RlVidFrameNut_Touch;
            ibFullNut.Click += IbFullNut_Click;

            rlContentLayout.AddView(view);
            ArrangeTileMargins(view, TileNumbers.Nutrition);
        }

        /// <summary>
        /// Adds the news tile and keeps its views in fields. An image-only item hides the play
        /// button and leaves the tile without play or touch handlers. The link button stays wired
        /// in both cases.
        /// </summary>
        private void ShowDorvefenNews()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_dorvefen_news_tile, null);

            simpleExoPlayerViewDorvefenNews = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
            var tvTime = view.FindViewById<TextView>(Resource.Id.tvOverlayTime);
            var tvOverlayText = view.FindViewById<TextView>(Resource.Id.tvOverlayText);

            rlVidFrameDorvefenNews = view.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
            flDorvefenNewsRoot = view.FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
            simpleExoPlayerViewDorvefenNews.UseController = false;
            ibFullNews = view.FindViewById<ImageButton>(Resource.Id.ibFull);
            ibNewsLink = view.FindViewById<ImageButton>(Resource.Id.ibNewsLink);
            tvOverlayText.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            rlMediaControllerNews = view.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
            mediaRouteButtonNews = view.FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            ivDorvefenNews = view.FindViewById<ImageView>(Resource.Id.ivDorvefenNews);
            ivLoadingNews = view.FindViewById<ImageView>(Resource.Id.ivLoading);
            ivDorvefenNewsThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivDorvefenNewsThumbnail);
            btnPlayDorvefenNews = view.FindViewById(Resource.Id.btnPlay);
            pbNews = view.FindViewById<ProgressBar>(Resource.Id.pbNews);

            // Image items cannot play, so no video handlers are attached.
            if (dorvefenNews.News.IsImage)
            {
                btnPlayDorvefenNews.Visibility = ViewStates.Invisible;
            }
            else
            {
                view.Click -= BtnPlayDorvefenNews_Click;
                view.Click += BtnPlayDorvefenNews_Click;
                btnPlayDorvefenNews.Click += BtnPlayDorvefenNews_Click;
                rlVidFrameDorvefenNews.Touch += RlVidFrameDorvefenNews_Touch;
            }
            
            // The link button is hidden when the item says so; its click handler is still attached
            // below.
            if (dorvefenNews.News.IsLinkHidden)
            {
                ibNewsLink.Visibility = ViewStates.Invisible;
            }

            tvOverlayText.Text = dorvefenNews.News.Title;
            tvTime.Text = dorvefenNews.News.FormattedDuration;

            var imageResizeBinding = new ImageResizeCustomBinding(ivDorvefenNewsThumbnail, -1, -1);
            ((MvxTargetBinding)imageResizeBinding).SetValue(dorvefenNews.News.ThumbnailUrl);

            // The link opens in the in-app web view through IbLink_Click.
            ibNewsLink.Click += IbLink_Click;
            rlContentLayout.AddView(view);
            ArrangeTileMargins(view, TileNumbers.News);
        }

        /// <summary>
        /// Adds the TV tile. A prerequisite video takes precedence over the TV item for the title,
        /// duration and thumbnail, matching BtnPlayDorvefenTv_Click.
        /// </summary>
        private void ShowDorvefenTv()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_dorvefen_tv_tile, null);

            simpleExoPlayerViewDorvefenTv = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
            var tvTime = view.FindViewById<TextView>(Resource.Id.tvOverlayTime);
            var tvOverlayText = view.FindViewById<TextView>(Resource.Id.tvOverlayText);

            rlVidFrameDorvefenTv = view.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
            flDorvefenTvRoot = view.FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
            tvOverlayText.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            mediaRouteButtonTv = view.FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            ibFullTv = view.FindViewById<ImageButton>(Resource.Id.ibFull);
            pbTv = view.FindViewById<ProgressBar>(Resource.Id.pbTv);
            rlMediaControllerTv = view.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);

            ivDorvefenTv = view.FindViewById<ImageView>(Resource.Id.ivDorvefenTv);
            ivLoadingTv = view.FindViewById<ImageView>(Resource.Id.ivLoading);
            ivDorvefenTvThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivDorvefenTvThumbnail);

            var imageResizeBinding = new ImageResizeCustomBinding(ivDorvefenTvThumbnail, -1, -1);

            // Both the ImagePath and the resize binding are set from the same thumbnail URL.
            if (dorvefenTv != null)
            {
                if (dorvefenTv.PreRequisite != null)
                {
                    tvOverlayText.Text = dorvefenTv.PreRequisite.FormattedTitle;
                    tvTime.Text = dorvefenTv.PreRequisite.FormattedDuration;
                    ivDorvefenTvThumbnail.ImagePath = dorvefenTv.PreRequisite.ThumbnailUrl;
                    ((MvxTargetBinding)imageResizeBinding).SetValue(dorvefenTv.PreRequisite.ThumbnailUrl);
                }
                else if (dorvefenTv.TV != null)
                {
                    tvOverlayText.Text = dorvefenTv.TV.FormattedName;
                    tvTime.Text = dorvefenTv.TV.FormattedDuration;
                    ivDorvefenTvThumbnail.ImagePath = dorvefenTv.TV.ThumbnailUrl;
                    ((MvxTargetBinding)imageResizeBinding).SetValue(dorvefenTv.TV.ThumbnailUrl);
                }
            }


            // The player view's built-in controller is turned off, and the play, touch and
            // full-screen handlers are wired.
            simpleExoPlayerViewDorvefenTv.UseController = false;
            btnPlayDorvefenTv = view.FindViewById(Resource.Id.btnPlay);
            view.Click -= BtnPlayDorvefenTv_Click;
            view.Click += BtnPlayDorvefenTv_Click;
            btnPlayDorvefenTv.Click += BtnPlayDorvefenTv_Click;
            rlVidFrameDorvefenTv.Touch += RlVidFrameDorvefenTv_Touch;
            ibFullTv.Click += IbFullTv_Click;
            rlContentLayout.AddView(view);
            ArrangeTileMargins(view, TileNumbers.DORVEFENTv);
        }

        /// <summary>
        /// Adds custom tile number orderNumber, reusing the get-started layout. The index is stored
        /// as the Tag on the tile and its play button, and the view is appended to
        /// listCustomChildView. That keeps list index, Tag and customTiles index equal.
        /// </summary>
        private void ShowCustom(int orderNumber)
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_get_started_tile, null);

            var simpleExoPlayerViewCustom = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
            var tvTime = view.FindViewById<TextView>(Resource.Id.tvOverlayTime);
            var tvOverlayText = view.FindViewById<TextView>(Resource.Id.tvOverlayText);

            var rlVidFrameCustom = view.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
            var flCustomRoot = view.FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
            var mediaRouteButtonCustom = view.FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            var ibFullCustom = view.FindViewById<ImageButton>(Resource.Id.ibFull);
            var pbCustom = view.FindViewById<ProgressBar>(Resource.Id.pbCustom);
            var rlMediaControllerCustom = view.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
            var ivLoadingGetStart = view.FindViewById<ImageView>(Resource.Id.ivLoading);
            var ivGetStartThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivGetStartThumbnail);

            tvOverlayText.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));

            var imageResizeBinding = new ImageResizeCustomBinding(ivGetStartThumbnail, -1, -1);

            // customTileItem is set to each tile as it is built, so after the loop in ShowTiles it
            // holds the last custom tile.
            if (customTiles != null)
            {
                // A prerequisite wins over the tile's own item, as in BtnPlayCustom_Click.
                customTileItem = customTiles[orderNumber];
                if (customTileItem.PreRequisite != null)
                {
                    tvOverlayText.Text = customTileItem.PreRequisite.FormattedTitle;
                    tvTime.Text = customTileItem.PreRequisite.FormattedDuration;
                    ivGetStartThumbnail.ImagePath = customTileItem.PreRequisite.ThumbnailUrl;
                    ((MvxTargetBinding)imageResizeBinding).SetValue(customTileItem.PreRequisite.ThumbnailUrl);

                }
                else if (customTileItem.Custom != null)
                {
                    tvOverlayText.Text = customTileItem.Custom.FormattedName;
                    tvTime.Text = customTileItem.Custom.FormattedDuration;
                    ivGetStartThumbnail.ImagePath = customTileItem.Custom.ThumbnailUrl;
                    ((MvxTargetBinding)imageResizeBinding).SetValue(ivGetStartThumbnail.ImagePath);
                }
            }


            simpleExoPlayerViewCustom.UseController = false;
            var vBtnPlayCustom = view.FindViewById(Resource.Id.btnPlay);
            // Both Tags carry the same index, so either sender leads to this tile's data.
            vBtnPlayCustom.Tag = orderNumber;
            view.Tag = orderNumber;
            view.Click -= BtnPlayCustom_Click;
            view.Click += BtnPlayCustom_Click;
            vBtnPlayCustom.Click += BtnPlayCustom_Click;
            rlVidFrameCustom.Touch += RlVidFrameCustom_Touch;
            ibFullCustom.Click += IbFullCustom_Click;
            // Appended before the view is added to the layout, keeping the list in the same order
            // as the tiles.
            listCustomChildView.Add(view);
            rlContentLayout.AddView(view);
            // Each call overwrites customOrdinal, so it ends up holding the last custom tile's
            // position.
            ArrangeTileMargins(view, TileNumbers.Custom);
        }

        /// <summary>
        /// Adds the next-live tile. Before the event starts, the countdown runs against its start
        /// time. After it starts, the video tile is hidden and the center text shown. Taps open the
        /// live details.
        /// </summary>
        private void ShowNextLiveWorkout()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_next_live_widget_tile, null);

            RelativeLayout rlVideoTile = view.FindViewById<RelativeLayout>(Resource.Id.rlVideoTile);
            ivLiveThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivLiveThumbnail);
            TextView tvWelcome = view.FindViewById<TextView>(Resource.Id.tvWelcome);

            TextView tvTextCenter = view.FindViewById<TextView>(Resource.Id.tvTextView);
            TextView tvWorkoutTitleBottom = view.FindViewById<TextView>(Resource.Id.tvUserName);
            TextView tvCalories = view.FindViewById<TextView>(Resource.Id.tvCalories);
            TextView tvDuration = view.FindViewById<TextView>(Resource.Id.tvDuration);

            // The center text uses the platform's dark red colour.
            tvTextCenter.SetTextColor(new Color(ContextCompat.GetColor(this, global::Android.Resource.Color.HoloRedDark)));
            var imageResizeBinding = new ImageResizeCustomBinding(ivLiveThumbnail, -1, -1);
            ((MvxTargetBinding)imageResizeBinding).SetValue(nextLiveWorkout.LiveWorkout.ThumbnailUrl);

            tvDays = view.FindViewById<TextView>(Resource.Id.tvDays);
            tvHours = view.FindViewById<TextView>(Resource.Id.tvHours);
            tvMinutes = view.FindViewById<TextView>(Resource.Id.tvMinutes);
            tvSeconds = view.FindViewById<TextView>(Resource.Id.tvSeconds);

            tvDays.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvHours.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvMinutes.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvSeconds.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvWelcome.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvDuration.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvCalories.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));
            tvWorkoutTitleBottom.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.live_white)));

            // startTime is set from the event before the timer is created, because OnTick reads it
            // at once.
            if (!nextLiveWorkout.LiveWorkout.IsStarted)
            {
                startTime = nextLiveWorkout.LiveWorkout.EventStartTime;
                // An already running timer is kept, so only one countdown exists.
                if (countdownTimer == null)
                {
                    countdownTimer = new Timer(OnTick, null, TimeSpan.FromSeconds(0),
                        TimeSpan.FromSeconds(1));
                }
            }
            else
            {
                // A started event shows the center text instead of the countdown area.
                rlVideoTile.Visibility = ViewStates.Invisible;
                tvTextCenter.Visibility = ViewStates.Visible;
            }

            ibShowLiveDetails = view.FindViewById(Resource.Id.ibShowDetail);

            view.Click -= IbShowLiveDetails_Click;
            view.Click += IbShowLiveDetails_Click;
            ibShowLiveDetails.Click += IbShowLiveDetails_Click;
            // A null content layout skips adding, but the margin step below still reads it.
            if (rlContentLayout != null)
            {
                rlContentLayout.AddView(view);
            }

            ArrangeTileMargins(view);
        }

        /// <summary>
        /// Adds the next-workout tile. The label says downloaded or next depending on the network,
        /// and the thumbnail, difficulty badge, title and duration are filled in. Taps open the
        /// details through IbShowNextUpDetails_Click.
        /// </summary>
        private void ShowNextUpWorkout()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_workout_tile, null);

            var tvFeatureText = view.FindViewById<TextView>(Resource.Id.tvFeaturedText);
            // Without a network the label points to the downloaded workout.
            if (!Support.DownloadSupport.IsNetworkAvailable(this))
            {
                tvFeatureText.Text = "START\nDOWNLOADED\nWORKOUT";
            }
            else
            {
                tvFeatureText.Text = "START\nNEXT\nWORKOUT";
            }

            ivNextUpThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivThumbnail);

            var imageResizeBinding = new ImageResizeCustomBinding(ivNextUpThumbnail, -1, -1);
            ((MvxTargetBinding)imageResizeBinding).SetValue(nextWorkout.ProgramWeek.NextUpWorkout.ThumbnailImageUrl);

            var ivPlayer = view.FindViewById<ImageView>(Resource.Id.ivPlayer);
            var ivComplete = view.FindViewById<ImageView>(Resource.Id.ivComplete);

            // The completed marker is hidden when the workout can be watched.
            if (nextWorkout.ProgramWeek.NextUpWorkout.CanWatch)
            {
                ivComplete.Visibility = ViewStates.Invisible;
            }

            // A null difficulty counts as 1, the easiest badge; values outside 1 to 5 keep the
            // layout's default image.
            switch (nextWorkout.ProgramWeek.NextUpWorkout.VideoDifficulty ?? 1)
            {
                case 1:
                    ivPlayer.SetImageResource(Resource.Drawable.difficulty_level_easy_202X52);
                    break;
                case 2:
                    ivPlayer.SetImageResource(Resource.Drawable.difficulty_level_medium_202X52);
                    break;
                case 3:
                    ivPlayer.SetImageResource(Resource.Drawable.difficulty_level_hard_202X52);
                    break;
                case 4:
                    ivPlayer.SetImageResource(Resource.Drawable.difficulty_level_scary_202X52);
                    break;
                case 5:
                    ivPlayer.SetImageResource(Resource.Drawable.difficulty_level_veryscary_202X52);
                    break;
            }


            var tvOverlayText = view.FindViewById<TextView>(Resource.Id.tvOverlayText);
            var tvTime = view.FindViewById<TextView>(Resource.Id.tvOverlayTime);
            tvOverlayText.Text = nextWorkout.ProgramWeek.NextUpWorkout.FormattedName;
            tvOverlayText.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            tvTime.Text = nextWorkout.ProgramWeek.NextUpWorkout.FormattedDuration;
            // The detail button and the whole tile both open the details.
            ibShowNextUpDetails = view.FindViewById(Resource.Id.ibShowDetail);
            view.Click -= IbShowNextUpDetails_Click;
            view.Click += IbShowNextUpDetails_Click;
            ibShowNextUpDetails.Click += IbShowNextUpDetails_Click;
            rlContentLayout.AddView(view);

            ArrangeTileMargins(view);
        }

        /// <summary>
        /// Adds the get-started tile with its player view and controls kept in fields. Its handlers
        /// start the video, show the controller and switch to full screen.
        /// </summary>
        private void ShowGetStartedVideo()
        {
            View view = this.BindingInflate(Resource.Layout.dashboard_get_started_tile, null);

            simpleExoPlayerViewGetStarted = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);

            rlVidFrame = view.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
            flGetStartedRoot = view.FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
            simpleExoPlayerViewGetStarted.UseController = false;
            var tvOverlayText = view.FindViewById<TextView>(Resource.Id.tvWelcome);
            tvOverlayText.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));
            ibFull = view.FindViewById<ImageButton>(Resource.Id.ibFull);
            rlMediaController = view.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
            mediaRouteButtonGetStarted = view.FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            pbGetStarted = view.FindViewById<ProgressBar>(Resource.Id.pbWidget);
            ivLoading = view.FindViewById<ImageView>(Resource.Id.ivLoading);

            ivGetStartedThumbnail = view.FindViewById<MvxCachedImageView>(Resource.Id.ivThumbnail);
            var imageResizeBinding = new ImageResizeCustomBinding(ivGetStartedThumbnail, -1, -1);
            ((MvxTargetBinding)imageResizeBinding).SetValue(getStarted.GetStarted.ThumbnailUrl);
            btnPlayGetStart = view.FindViewById(Resource.Id.btnPlay);
            view.Click -= IbPlayGetStart_Click;
            view.Click += IbPlayGetStart_Click;
            btnPlayGetStart.Click += IbPlayGetStart_Click;
            rlVidFrame.Touch += RlVidFrame_Touch;
            ibFull.Click += IbFull_Click;
            rlContentLayout.AddView(view);

            ArrangeTileMargins(view, TileNumbers.GetStarted);
        }


        /// <summary>
        /// Runs for every ended playback along with the other completion handlers. It acts only
        /// when a player exists, the nutrition tile is loaded and isOnNutrition is set; otherwise
        /// it only releases the cast helper.
        /// </summary>
        private void DorvefenNutVid_Completion(object sender, EventArgs e)
        {
            // After another completion handler has released the player, this test fails, so only
            // one handler logs.
            if (simpleExoPlayer == null || dorvefenNut?.Nutrition == null || !isOnNutrition)
            {
                castHelper?.Release();
                return;
            }

            // The flag is cleared first so the handler cannot act twice for one playback.
            isOnNutrition = false;
            // The cast binds to Duration before the division, so a duration of 185400 ms gives 185
            // seconds.
            var totalDuration = (int)simpleExoPlayer.Duration / 1000;
            LogAnalytics(dorvefenNut.Nutrition.Title, "DORVEFENNutritionVideo", this.currentDuration, totalDuration);
            // The player is released before the tile's thumbnail and play button return.
            ReleasePlayer();

            simpleExoPlayerViewDorvefenNut.Visibility = ViewStates.Invisible;
            ivNut.Visibility = ViewStates.Visible;
            ivNutThumbnail.Visibility = ViewStates.Visible;
            btnPlayNutrition.Visibility = ViewStates.Visible;
            castHelper?.Release();
        }

        /// <summary>
        /// Same pattern for the custom tiles. After logging and releasing, every custom tile is
        /// reset to its thumbnail and play button.
        /// </summary>
        private void Custom_Completion(object sender, EventArgs e)
        {
            if (simpleExoPlayer == null ||
                customTileItem == null ||
                customTileItem.Custom == null || !isOnCustom)
            {
                castHelper?.Release();
                return;
            }

            isOnCustom = false;
            var totalDuration = (int)simpleExoPlayer.Duration / 1000;
            LogAnalytics(customTileItem.Custom.Name, "DORVEFENCustomTileVideo", this.currentDuration, totalDuration);
            ReleasePlayer();

            // All custom views are reset, not just the one that played.
            foreach (var view in listCustomChildView)
            {
                var simpleExoPlayerViewCustom = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
                var ivNext = view.FindViewById<MvxCachedImageView>(Resource.Id.ivGetStartThumbnail);
                var btnPlayCustom = view.FindViewById(Resource.Id.btnPlay);

                simpleExoPlayerViewCustom.Visibility = ViewStates.Invisible;
                ivNext.Visibility = btnPlayCustom.Visibility = ViewStates.Visible;
            }
            castHelper?.Release();
        }

        /// <summary>
        /// Same pattern for the news tile, acting only while isOnNews is set.
        /// </summary>
        private void DorvefenNewsVid_Completion(object sender, EventArgs e)
        {
            if (simpleExoPlayer == null || dorvefenNews?.News == null || !isOnNews)
            {
                castHelper?.Release();
                return;
            }

            isOnNews = false;
            var totalDuration = (int)simpleExoPlayer.Duration / 1000;
            LogAnalytics(dorvefenNews.News.Title, "DORVEFENNewsVideo", this.currentDuration, totalDuration);
            ReleasePlayer();


            simpleExoPlayerViewDorvefenNews.Visibility = ViewStates.Invisible;
            ivDorvefenNewsThumbnail.Visibility = ViewStates.Visible;
            btnPlayDorvefenNews.Visibility = ViewStates.Visible;
            castHelper?.Release();
        }

        /// <summary>
        /// Same pattern for the TV tile. It needs the dashboard data, because the analytics label
        /// depends on whether a prerequisite exists.
        /// </summary>
        private void DorvefenTvVid_Completion(object sender, EventArgs e)
        {
            if (simpleExoPlayer == null || viewModel.AllDashboardData == null || !isOnDorvefenTv)
            {
                castHelper?.Release();
                return;
            }

            isOnDorvefenTv = false;
            var totalDuration = (int)simpleExoPlayer.Duration / 1000;

            // A prerequisite logs under its own title and type; otherwise the TV item is logged.
            if (viewModel.AllDashboardData.PreRequisite != null)
            {
                LogAnalytics(viewModel.AllDashboardData.PreRequisite.Title, "PreReqVideo", this.currentDuration, totalDuration);
            }
            else if (dorvefenTv.TV != null)
            {
                LogAnalytics(dorvefenTv.TV.Name, "DDPTVVideo", this.currentDuration, totalDuration);
            }

            ReleasePlayer();

            simpleExoPlayerViewDorvefenTv.Visibility = ViewStates.Invisible;
            ivDorvefenTvThumbnail.Visibility = ViewStates.Visible;
            btnPlayDorvefenTv.Visibility = ViewStates.Visible;
            castHelper?.Release();
        }

        /// <summary>
        /// Shows the get-started controller on a finger-down. It does nothing while casting,
        /// without a player, or while finishing.
        /// </summary>
        private void RlVidFrame_Touch(object sender, View.TouchEventArgs e)
        {
            if (castHelper != null && castHelper.OnRemoteMedia)
            {
                return;
            }
            if (simpleExoPlayer != null && !IsFinishing)
            {
                if (e.Event.Action == MotionEventActions.Down && wmcGetStart != null)
                {
                    RunOnUiThread(() => { wmcGetStart?.ShowController(); });
                }
            }
        }

        /// <summary>
        /// Stop Widgets
        /// </summary>
        private void StopTv(int? playedDuration = null, int? totalDuration = null, bool doRefreshPage = true)
        {
            // The method returns early unless the TV tile has a TV item or a prerequisite exists,
            // and the play button is hidden, meaning playback was started.
            if ((dorvefenTv?.TV == null && viewModel?.AllDashboardData?.PreRequisite == null) || btnPlayDorvefenTv == null
                                      || btnPlayDorvefenTv.Visibility != ViewStates.Invisible)
            {
                return;
            }

            // Logging and the page refresh happen only when the TV tile was the one started; the
            // reset below runs in either case.
            if (isOnDorvefenTv)
            {
                isOnDorvefenTv = false;

                // When the video is on a cast device, the full-screen button returns and the cast
                // helper and remote controller are released.
                if (castHelper != null && castHelper.OnRemoteMedia)
                {
                    var ibFullTv = rlMediaControllerTv.FindViewById<ImageButton>(Resource.Id.ibFull);
                    ibFullTv.Visibility = ViewStates.Visible;
                    castHelper?.Release();
                    remoteMediaController?.DisposeController();
                }

                // Durations are logged only when both were passed; the no-argument calls just
                // reset the tile.
                if (playedDuration != null && totalDuration != null)
                {
                    // totalDuration is in milliseconds, so 90000 becomes 90 seconds.
                    int mTotalDuration = (int)totalDuration / 1000;
                    if (viewModel?.AllDashboardData?.PreRequisite != null)
                    {
                        LogAnalytics(viewModel.AllDashboardData.PreRequisite.Title, "PreReqVideo", playedDuration.Value, mTotalDuration);
                    }
                    else
                    {
                        LogAnalytics(dorvefenTv?.TV.Name, "DDPTVVideo", playedDuration.Value, mTotalDuration);
                    }
                }
                // By default the dashboard side-menu item is clicked after a stop; the scroll path
                // passes false for the TV item.
                if (doRefreshPage)
                {
                    PerformSideMenuClick(SideMenuItem.Dashboard);
                }
            }

            // The player is released even when the TV flag was not set.
            ReleasePlayer();

            // The tile returns to its thumbnail and play button, which also marks it as not
            // started.
            ivLoadingTv.Visibility = btnPlayDorvefenTv.Visibility = ivDorvefenTv.Visibility = ivDorvefenTvThumbnail.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Resets every custom tile whose play button is hidden, meaning it was started. Only the
        /// first such tile sees isOnCustom set, so logging, the cast release and the page refresh
        /// happen once. The player is released and the tile restored for each started one.
        /// </summary>
        private void StopCustom(int? playedDuration = null, int? totalDuration = null, bool doRefreshPage = true)
        {
            foreach (var v in listCustomChildView)
            {
                var rlMediaControllerCustom = v.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
                var btnPlayCustom = v.FindViewById(Resource.Id.btnPlay);
                var ivLoadingGetStart = v.FindViewById<ImageView>(Resource.Id.ivLoading);
                var ivGetStartThumbnail = v.FindViewById<MvxCachedImageView>(Resource.Id.ivGetStartThumbnail);

                // A tile is skipped unless the custom tile has an item or a prerequisite exists,
                // and its play button is hidden, meaning playback was started.
                if ((customTileItem?.Custom == null && viewModel?.AllDashboardData?.PreRequisite == null) || btnPlayCustom == null
                                                       || btnPlayCustom.Visibility != ViewStates.Invisible)
                {
                    continue;
                }

                // isOnCustom is cleared on the first match, so later tiles skip this block.
                if (isOnCustom)
                {
                    isOnCustom = false;

                    if (castHelper != null && castHelper.OnRemoteMedia)
                    {
                        var ibFullCustom = rlMediaControllerCustom.FindViewById<ImageButton>(Resource.Id.ibFull);
                        ibFullCustom.Visibility = ViewStates.Visible;
                        castHelper?.Release();
                        remoteMediaController?.DisposeController();
                    }

                    if (playedDuration != null && totalDuration != null)
                    {
                        int mTotalDuration = (int) totalDuration/1000;
                        if (viewModel?.AllDashboardData?.PreRequisite != null)
                        {
                            LogAnalytics(viewModel.AllDashboardData.PreRequisite.Title, "PreReqVideo", playedDuration.Value, mTotalDuration);
                        }
                        else
                        {
                            LogAnalytics(customTileItem?.Custom.Name, "DORVEFENCustomTileVideo", playedDuration.Value, mTotalDuration);
                        }
                    }

                    if (doRefreshPage)
                    {
                        PerformSideMenuClick(SideMenuItem.Dashboard);
                    }
                }

                // Safe to repeat because ReleasePlayer does nothing once the player is null.
                ReleasePlayer();

                ivLoadingGetStart.Visibility = ivGetStartThumbnail.Visibility = btnPlayCustom.Visibility = ViewStates.Visible;
            }
        }


        /// <summary>
        /// Resets the nutrition tile if it was started. Unlike the TV and custom stops, durations
        /// are logged whenever both are given, even when isOnNutrition is already false, and no
        /// page refresh follows.
        /// </summary>
        private void StopNutrition(int? playedDuration = null, int? totalDuration = null)
        {
            if (dorvefenNut?.Nutrition == null || btnPlayNutrition.Visibility != ViewStates.Invisible)
            {
                return;
            }

            // A cast session is released only when this tile was the one started.
            if (isOnNutrition)
            {
                isOnNutrition = false;
                if (castHelper != null && castHelper.OnRemoteMedia)
                {
                    var ibFullNut = rlMediaControllerNut.FindViewById<ImageButton>(Resource.Id.ibFull);
                    ibFullNut.Visibility = ViewStates.Visible;
                    castHelper?.Release();
                    remoteMediaController?.DisposeController();
                }
            }

            // Total duration in milliseconds is turned into seconds before logging.
            if (playedDuration != null && totalDuration != null)
            {
                int mTotalDuration = (int)totalDuration / 1000;
                LogAnalytics(dorvefenNut.Nutrition.Title, "DORVEFENNutritionVideo", playedDuration.Value, mTotalDuration);
            }


            ReleasePlayer();

            ivLoadingNut.Visibility = btnPlayNutrition.Visibility = ivNut.Visibility = ivNutThumbnail.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Resets the get-started tile if it was started, with the same logging rule as the
        /// nutrition stop.
        /// </summary>
        private void StopGetStarted(int? playedDuration = null, int? totalDuration = null)
        {
            if (getStarted?.GetStarted == null || btnPlayGetStart.Visibility != ViewStates.Invisible)
            {
                return;
            }

            if (isOnGetStarted)
            {
                isOnGetStarted = false;
                if (castHelper != null && castHelper.OnRemoteMedia)
                {
                    var ibFull = rlMediaController.FindViewById<ImageButton>(Resource.Id.ibFull);
                    ibFull.Visibility = ViewStates.Visible;
                    castHelper?.Release();
                    remoteMediaController?.DisposeController();
                }
            }

            if (playedDuration != null && totalDuration != null)
            {
                int mTotalDuration = (int)totalDuration / 1000;
                LogAnalytics(getStarted.GetStarted.Title, "GetStartedVideo", playedDuration.Value, mTotalDuration);
            }

            ReleasePlayer();

            ivLoading.Visibility = btnPlayGetStart.Visibility = ivGetStartedThumbnail.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Resets the news tile if it was started. Unlike the other tiles, the full-screen button
        /// is not shown again when casting ends here.
        /// </summary>
        private void StopNews(int? playedDuration = null, int? totalDuration = null)
        {
            if (dorvefenNews?.News == null || btnPlayDorvefenNews.Visibility != ViewStates.Invisible)
            {
                return;
            }
            if (isOnNews)
            {
                isOnNews = false;
                if (castHelper != null && castHelper.OnRemoteMedia)
                {
                    castHelper?.Release();
                    remoteMediaController?.DisposeController();
                }
            }

            if (playedDuration != null && totalDuration != null)
            {
                int mTotalDuration = (int)totalDuration / 1000;
                LogAnalytics(dorvefenNews.News.Title, "DORVEFENNewsVideo", playedDuration.Value, mTotalDuration);
            }

            ReleasePlayer();

            btnPlayDorvefenNews.Visibility = ivDorvefenNews.Visibility = ivLoadingNews.Visibility = ivDorvefenNewsThumbnail.Visibility = ViewStates.Visible;
        }

        #endregion

        /// <summary>
        /// Finishes this screen only when the message's role type is 2; other values are ignored.
        /// </summary>
        private void CloseThis(CloseSessionMessage obj)
        {
            if (obj.UserRoleType == 2)
            {
                Finish();
            }
        }

        #region Utilities
        /// <summary>
        /// Returns true when the alarm app's package info can be read with its activities. A
        /// NameNotFoundException means the app is missing and gives false.
        /// </summary>
        private bool IsAppInstalled()
        {
            try
            {
                var pi = PackageManager.GetPackageInfo("com.fenvetro.alarm.android",
                    PackageInfoFlags.Activities);
                // This is true whenever the activities array is non-null, because ToList never
                // returns null.
                return pi.Activities.ToList() != null;
            }
            catch (PackageManager.NameNotFoundException)
            {
            }

            return false;
        }

        /// <summary>
        /// Checks which video has a paused state
        /// </summary>
        private void CheckIfVideosPlaying()
        {
            // Restarts each tile flagged as playing before a pause or cast. The cast binding is
            // set only when the route button exists. A new controller is built, and PreparePlayer
            // creates a player that seeks to the saved PlayerPosition and plays. Each flag is
            // cleared after use.
            if (videoWasPlaying && simpleExoPlayerViewGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Visible;
                if (mediaRouteButtonGetStarted != null)
                {
                    mediaRouteButtonGetStarted.Visibility = ViewStates.Visible;
                    SetExoVideoUri(getStarted.GetStarted.FormattedTitle, getStarted.GetStarted.CDNObjectName, getStarted.GetStarted.ThumbnailUrl, simpleExoPlayerViewGetStarted, flGetStartedRoot, rlMediaController, mediaRouteButtonGetStarted);
                }  
                wmcGetStart = new Support.ExoMediaController(this, rlVidFrame, simpleExoPlayer, simpleExoPlayerViewGetStarted, getStarted.GetStarted.MobileCDNObjectName, getStarted.GetStarted.Title, getStarted.GetStarted.CDNObjectName, getStarted.GetStarted.ThumbnailUrl,false);
                PreparePlayer(true, simpleExoPlayerViewGetStarted, flGetStartedRoot, wmcGetStart);
                videoWasPlaying = false;
            }

            // The TV tile restarts the prerequisite when the dashboard data has one, otherwise the
            // TV item.
            if (dorvefenTvVideoWasPlaying && simpleExoPlayerViewDorvefenTv != null)
            {
                pbTv.Visibility = ViewStates.Visible;
                if (viewModel.AllDashboardData != null && viewModel.AllDashboardData.PreRequisite != null)
                {
                    if (mediaRouteButtonTv != null)
                    {
                        mediaRouteButtonTv.Visibility = ViewStates.Visible;
                        SetExoVideoUri(dorvefenTv.PreRequisite.FormattedTitle, dorvefenTv.PreRequisite.CDNObjectName, dorvefenTv.PreRequisite.ThumbnailUrl, simpleExoPlayerViewDorvefenTv, flDorvefenTvRoot, rlMediaControllerTv, mediaRouteButtonTv);
                    }
                        
                    wmcTv = new Support.ExoMediaController(this, rlVidFrameDorvefenTv, simpleExoPlayer, simpleExoPlayerViewDorvefenTv, dorvefenTv.PreRequisite.MobileCDNObjectName, dorvefenTv.PreRequisite.FormattedTitle, dorvefenTv.PreRequisite.CDNObjectName, dorvefenTv.PreRequisite.ThumbnailUrl,false);
                }
                else
                {
                    if (mediaRouteButtonTv != null)
                    {
                        mediaRouteButtonTv.Visibility = ViewStates.Visible;
                        SetExoVideoUri(dorvefenTv.TV.FormattedName, dorvefenTv.TV.CDNObjectName, dorvefenTv.TV.ThumbnailUrl, simpleExoPlayerViewDorvefenTv, flDorvefenTvRoot, rlMediaControllerTv, mediaRouteButtonTv);
                    }

                    wmcTv = new Support.ExoMediaController(this, rlVidFrameDorvefenTv, simpleExoPlayer, simpleExoPlayerViewDorvefenTv, dorvefenTv.TV.MobileCDNObjectName, dorvefenTv.TV.FormattedName, dorvefenTv.TV.CDNObjectName, dorvefenTv.TV.ThumbnailUrl,false);
                }
                PreparePlayer(true, simpleExoPlayerViewDorvefenTv, flDorvefenTvRoot, wmcTv);
                dorvefenTvVideoWasPlaying = false;
            }

            // The news tile restarts from MobileVideoUrl, with VideoUrl for casting.
            if (newsVideoWasPlaying && simpleExoPlayerViewDorvefenNews != null)
            {
                pbNews.Visibility = ViewStates.Visible;
                if (mediaRouteButtonNews != null)
                {
                    mediaRouteButtonNews.Visibility = ViewStates.Visible;
                    SetExoVideoUri(dorvefenNews.News.Title, dorvefenNews.News.VideoUrl, dorvefenNews.News.ThumbnailUrl, simpleExoPlayerViewDorvefenNews, flDorvefenNewsRoot, rlMediaControllerNews, mediaRouteButtonNews);
                }
                    
                wmcNews = new Support.ExoMediaController(this, rlVidFrameDorvefenNews, simpleExoPlayer, simpleExoPlayerViewDorvefenNews, dorvefenNews.News.MobileVideoUrl, dorvefenNews.News.Title, dorvefenNews.News.VideoUrl, dorvefenNews.News.ThumbnailUrl,false);
                PreparePlayer(true, simpleExoPlayerViewDorvefenNews, flDorvefenNewsRoot, wmcNews);
                newsVideoWasPlaying = false;
            }

            // Each custom view is searched for its own controls. The content always comes from
            // customTileItem.
            foreach (var v in listCustomChildView)
            {
                var simpleExoPlayerViewCustom = v.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
                var rlVidFrameCustom = v.FindViewById<RelativeLayout>(Resource.Id.rlVidFrame);
                var pbCustom = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                var flCustomRoot = v.FindViewById<FrameLayout>(Resource.Id.flGetStartedRoot);
                var mediaRouteButtonCustom = v.FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
                var rlMediaControllerCustom = v.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);

                if (customWasPlaying && simpleExoPlayerViewCustom != null)
                {
                    pbCustom.Visibility = ViewStates.Visible;
                    if (mediaRouteButtonCustom != null)
                    {
                        mediaRouteButtonCustom.Visibility = ViewStates.Visible;
                        SetExoVideoUri(customTileItem.Custom.Name, customTileItem.Custom.CDNObjectName, customTileItem.Custom.ThumbnailUrl, simpleExoPlayerViewCustom, flCustomRoot, rlMediaControllerCustom, mediaRouteButtonCustom);
                    }
                        
                    wmcCustom = new Support.ExoMediaController(this, rlVidFrameCustom, simpleExoPlayer, simpleExoPlayerViewCustom, customTileItem.Custom.MobileCDNObjectName, customTileItem.Custom.Name, customTileItem.Custom.CDNObjectName, customTileItem.Custom.ThumbnailUrl,false);
                    PreparePlayer(true, simpleExoPlayerViewCustom, flCustomRoot, wmcCustom);
                    customWasPlaying = false;
                }
            }


            // The nutrition tile restarts last.
            if (dorvefenNutVideoWasPlaying && simpleExoPlayerViewDorvefenNut != null)
            {
                pbNut.Visibility = ViewStates.Visible;
                if (mediaRouteButtonNut != null)
                {
                    mediaRouteButtonNut.Visibility = ViewStates.Visible;
                    SetExoVideoUri(dorvefenNut.Nutrition.FormattedTitle, dorvefenNut.Nutrition.VideoUrl, dorvefenNut.Nutrition.ImageUrl, simpleExoPlayerViewDorvefenNut, flDorvefenNutRoot, rlMediaControllerNut, mediaRouteButtonNut);
                }
                    
                wmcNut = new Support.ExoMediaController(this, rlVidFrameNut, simpleExoPlayer, simpleExoPlayerViewDorvefenNut, dorvefenNut.Nutrition.MobileVideoUrl, dorvefenNut.Nutrition.FormattedTitle, dorvefenNut.Nutrition.VideoUrl, dorvefenNut.Nutrition.ImageUrl,false);
                PreparePlayer(true, simpleExoPlayerViewDorvefenNut, flDorvefenNutRoot, wmcNut);
                dorvefenNutVideoWasPlaying = false;
            }

            // The same tail as the play handlers hides the spinners shown above until buffering
            // shows them again.
            if (VideoStartTime == DateTime.MinValue)
            {
                VideoStartTime = DateTime.Now;
            }

            if (pbTv != null)
            {
                pbTv.Visibility = ViewStates.Gone;
            }

            if (pbNews != null)
            {
                pbNews.Visibility = ViewStates.Gone;
            }

            if (pbNut != null)
            {
                pbNut.Visibility = ViewStates.Gone;
            }

            if (pbGetStarted != null)
            {
                pbGetStarted.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Reads the next alarm from the alarm app's own database. It opens that app's files
        /// directory through a package context and reads the Alarm table read-only. Among enabled,
        /// saved alarms later than now it takes the earliest, stores it in date and returns its
        /// short time. A missing file, no upcoming alarm or any exception returns an empty string.
        /// </summary>
        private string GetNextAlarm()
        {
            try
            {
                DateTime dtNext = default(DateTime);
                string dorvefenAlarm = "com.fenvetro.alarm.android";
                // Needs the alarm app installed; if it is not, the exception is caught below and
                // "" is returned.
                var context = CreatePackageContext(dorvefenAlarm, PackageContextFlags.IncludeCode);
                string path = context.FilesDir + "/fenvetroAlarm.sql";

                Java.IO.File file = new Java.IO.File(path);
                if (file.Exists() && !file.IsDirectory)
                {
                    // The database is opened read-only and the whole Alarm table is queried.
                    SQLiteDatabase db = SQLiteDatabase.OpenDatabase(path, null, DatabaseOpenFlags.OpenReadonly);
                    var cursor = db.Query("Alarm", null, null, null, null, null, null);
                    var columns = cursor.GetColumnNames();

                    Dictionary<string, int> dictionary = new Dictionary<string, int>();
                    // Only the five needed columns are mapped to their cursor indexes. A duplicate
                    // name would throw in Add and end in the catch.
                    for (int i = 0; i < columns.Length; i++)
                    {
                        string column = columns[i];
                        if (column == "Id" || column == "Enabled" || column == "Time" || column == "Frequency" || column == "IsSaved")
                        {
                            dictionary.Add(column, i);
                        }
                    }


                    // Rows are read only when all five columns were found.
                    if (dictionary.Count == 5)
                    {

                        var alarms = new ObservableCollection<Alarm>();
                        if (cursor.MoveToFirst())
                        {
                            do
                            {
                                // Time is stored as .NET ticks, and flags count as true when
                                // greater than 0.
                                alarms.Add(new Alarm()
                                {
                                    Id = cursor.GetInt(dictionary["Id"]),
                                    Enabled = cursor.GetShort(dictionary["Enabled"]) > 0,
                                    Time = new DateTime(cursor.GetLong(dictionary["Time"])),
                                    Frequency = cursor.GetString(dictionary["Frequency"]),
                                    IsSaved = cursor.GetShort(dictionary["IsSaved"]) > 0
                                });
                            } while (cursor.MoveToNext());
                        }
                        // Picks the earliest future alarm. For example, an enabled saved alarm
                        // tomorrow at 06:00 wins over one that is disabled or already past.
                        var nextAlarm = alarms.Where(a => a.Enabled && a.IsSaved && a.Time > DateTime.Now)
                                              .OrderBy(a => a.Time).FirstOrDefault();

                        if (nextAlarm != null)
                            dtNext = nextAlarm.Time;
                        else
                            return "";
                    }
                    // date is what the alarm text uses for its three-letter weekday.
                    date = dtNext;
                    return dtNext.ToShortTimeString();

                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Starts the given activity of the alarm app as a launcher entry in a new task, clearing
        /// any existing task of that app first.
        /// </summary>
        private void LaunchDORVEFENAlarm(string packageName, string Name)
        {
            var intent = new Intent(Intent.ActionMain);
            intent.AddCategory(Intent.CategoryLauncher);
            intent.SetComponent(new ComponentName(packageName, Name));
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            intent.PutExtra("com.fenvetro.android", 1);
            StartActivity(intent);
        }

        /// <summary>
        /// Sends one content event. The played time is formatted from seconds, and the completion
        /// percentage comes from CalculationHelper. Total time on screen is measured from
        /// VideoStartTime. Any exception is ignored, so analytics never interrupts playback.
        /// </summary>
        private void LogAnalytics(string itemName, string itemType, int playedDuration, int totalDuration)
        {
            try
            {
                // Measured from the static VideoStartTime, which is set once per process.
                var totalDurationWatched = DateTime.Now - VideoStartTime;
                var playedDurationTimeSpan = TimeSpan.FromSeconds(playedDuration);

                // Played and total are both in seconds here.
                var percentage = CalculationHelper.CalculateCompletedPercentage(playedDuration, totalDuration);

                // The "hh" format prints only the hours component, so 125 seconds shows
                // "00:02:05".
                analyticsService.LogContent(itemName, itemType, "Dashboard", playedDurationTimeSpan.ToString(@"hh\:mm\:ss"), percentage,
                    totalDurationWatched.ToString(@"hh\:mm\:ss"));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the App Center user id and attaches the email and nickname as custom properties.
        /// </summary>
        private void RegisterTraitsToAppCenter()
        {
            AppCenter.SetUserId(SecurityContext.UserId.ToString());
            var properties = new Microsoft.AppCenter.CustomProperties();

            properties.Set("UserEmail", SecurityContext.Email)
                       .Set("UserName", SecurityContext.Nickname);
            AppCenter.SetCustomProperties(properties);
        }

        /// <summary>
        /// Asks once how the user heard about the app. It returns when there is no referral list.
        /// Otherwise it shows a modal dialog whose continue button stays disabled until a choice is
        /// confirmed in a number-picker dialog, and continuing sends the chosen id. On failure a
        /// retry reopens the whole flow.
        /// </summary>
        private async Task ShowReferralDialog()
        {
            var referralViewModel = new ReferralViewModel();

            // A null list means nothing to ask, so no dialog is shown.
            var referralList = await referralViewModel.CheckUserReferral();
            if (referralList == null)
            {
                return;
            }

            // The names array keeps the list order, so a picker index also indexes referralList.
            var referralSourceNames = referralList.Select(x => x.Name).ToArray();
            var dialogReferralList = PopupHelper.ShowCustomDialog(this, Resource.Layout.dialog_referral_list, true);
            // Shared by the picker and continue handlers. It keeps the last confirmed index, so
            // reopening the picker starts there.
            var prevSelection = 0;
            dialogReferralList.SetCancelable(false);

            View viewOnClickNoDataView = dialogReferralList.FindViewById(Resource.Id.rlReferral);
            TextView tvReferralSources = dialogReferralList.FindViewById<TextView>(Resource.Id.tvReferralSources);
            Button btnContinue = dialogReferralList.FindViewById<Button>(Resource.Id.referral_dialog_button_continue);
            // Continue stays disabled until a source is confirmed with OK.
            btnContinue.Enabled = false;

            // Each tap on the field builds a new picker dialog; an empty names array shows a toast
            // instead.
            viewOnClickNoDataView.Click += (sender, eventArgs) =>
            {
                if (referralSourceNames == null || referralSourceNames.Length == 0)
                {
                    PopupHelper.ShowToast(this, "Error: No referral source to display.", ToastLength.Long);
                    return;
                }


                NumberPicker picker = null;
                AlertDialog alertDialog = null;
                LayoutInflater inflater = (LayoutInflater)GetSystemService(Context.LayoutInflaterService);

                // A custom one-button style is used for the picker dialog.
                var builder = new AlertDialog.Builder(this, Resource.Style.AlertDialogCustomOneButton);
                builder.SetTitle("HOW DID YOU HEAR ABOUT US?");

                builder.SetView(inflater.Inflate(Resource.Layout.dialog_referral_content, null));
                builder.SetCancelable(false);

                // picker is assigned after Show, before the user can press OK, so it is set when
                // this runs.
                builder.SetPositiveButton("OK", (a, args) =>
                {
                    prevSelection = picker.Value;

                    tvReferralSources.Text = referralSourceNames[prevSelection];
                    btnContinue.Enabled = true;
                });

                // Cancel dismisses and disposes the picker dialog without changing the selection.
                builder.SetNegativeButton("CANCEL", (i, args) =>
                {
                    alertDialog?.Dismiss();
                    alertDialog?.Dispose();
                });

                alertDialog = builder.Create();
                alertDialog.Show();

                // The platform's "alertTitle" id is looked up to center the dialog title.
                alertDialog.FindViewById<TextView>(Resources.GetIdentifier("alertTitle", "id",
                    "android")).Gravity = GravityFlags.Center;
                picker = (NumberPicker)alertDialog.FindViewById(Resource.Id.np);

                picker.MinValue = 0;
                // The range covers every name: four sources give 0 to 3.
                picker.MaxValue = referralSourceNames.Length - 1;
                picker.Value = prevSelection;
                picker.SetDisplayedValues(referralSourceNames.ToArray());
                picker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            };

            // Continue closes the referral dialog first, then sends the selection on a thread-pool
            // thread behind a loading dialog.
            btnContinue.Click += async (sender, eventArgs) =>
            {
                dialogReferralList?.Dismiss();
                dialogReferralList?.Dispose();

                PopupHelper.ShowLoadingDialog(this, "Loading");

                // The index confirmed in the picker selects the same entry in the original list.
                var selectedReferral = referralList[prevSelection];
                await Task.Run(() =>
                {
                    return referralViewModel.SendSelectedReferral(selectedReferral.Id);
                });

                PopupHelper.DismissLoadingDialog(this);

                // On failure the retry button calls this method again, rebuilding the whole
                // referral dialog.
                if (viewModel.HasException)
                {
                    PopupHelper.ShowAlertDialog(this, "", "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.", "Retry",
                        async (a, args)=> 
                        {
                            PopupHelper.DismissAlertDialog(this);
                            await ShowReferralDialog();
                        },
                        "Cancel",(c, args) =>
                        {
                            PopupHelper.DismissAlertDialog(this);
                        });
                }
            };
        }
        #endregion

        #region ExoVideoMethods


        /// <summary>
        /// Does not touch the local player, despite its name. It records the tile's player view,
        /// root and controller layout for cast use and obtains the CastHelper bound to the route
        /// button with the cast URL, title and image. Local playback uses contentUri, which the
        /// callers set separately.
        /// </summary>
        private void SetExoVideoUri(string title, string url, string imgUrl,
            SimpleExoPlayerView simpleExoPlayerView, ViewGroup root,
            ViewGroup mediaControllerLayout, MediaRouteButton mediaRouteButtonAndroidX)
        {
            simpleExoPlayerViewForCast = simpleExoPlayerView;
            rootForCast = root;
            mediaControllerLayoutForCast = mediaControllerLayout;
            // The title is passed twice, once in each of two title parameters.
            castHelper = CastHelper.GetInstance(this, mediaRouteButtonAndroidX, this.simpleExoPlayerViewForCast,
                this.mediaControllerLayoutForCast, this.rootForCast, url, title, title, imgUrl);
        }

        /// <summary>
        /// Sets up playback for one tile. A new track selector is built and handed to the
        /// controller. The player is created only when none exists, then registered for events,
        /// sought to PlayerPosition and prepared once. It is attached to the view with the
        /// controller settings, playWhenReady is applied and the analytic timer is made sure to
        /// run. Any exception ends preparation silently.
        /// </summary>
        private void PreparePlayer(bool playWhenReady, SimpleExoPlayerView simpleExoView, View anchor, Support.ExoMediaController wmc)
        {
            try
            {
                var bandwidthMeter = new DefaultBandwidthMeter();
                var trackSelectionFactory = new AdaptiveTrackSelection.Factory(bandwidthMeter);
                // The adaptive selection factory lets the selector switch quality with the
                // measured bandwidth.
                trackSelector = new DefaultTrackSelector(trackSelectionFactory);
                trackSelector.SetParameters(new DefaultTrackSelector.ParametersBuilder().Build());

                wmc.TrackSelector = trackSelector;
                // Reset so the first OnTracksChanged for this player always runs.
                lastSeenTrackGroupArray = null;

                // With an existing player, the tile's view is attached to it and no new source is
                // prepared.
                if (simpleExoPlayer == null)
                {
                    simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                    simpleExoPlayer.AddListener(this);
                    // Seeks before Prepare, so a resumed or cast-returned video starts at the
                    // saved position.
                    simpleExoPlayer.SeekTo(PlayerPosition);
                    playerNeedsPrepare = true;
                    wmc.SetSimpleExoPlayer(simpleExoPlayer);
                }

                simpleExoView.Visibility = ViewStates.Visible;

                var control = new Support.PlayerControlExo(simpleExoPlayer);
                // Prepare runs once per new player; the media source comes from contentUri.
                if (playerNeedsPrepare)
                {
                    simpleExoPlayer.Prepare(GetMediaSource());
                    playerNeedsPrepare = false;
                }

                simpleExoView.RequestFocus();
                simpleExoView.Player = simpleExoPlayer;
                simpleExoView.SubtitleView.Visibility = ViewStates.Visible;
                simpleExoView.ControllerHideOnTouch = true;
                simpleExoView.ControllerAutoShow = false;
                simpleExoView.ControllerShowTimeoutMs = 0;
                simpleExoView.UseArtwork = false;
                // The callers always pass true, so playback starts as soon as the player is ready.
                simpleExoPlayer.PlayWhenReady = playWhenReady;
                // The timer is started here as well, since playback can begin before OnResume
                // recreates it.
                if (analyticTimer == null)
                {
                    analyticTimer = new Timer(OnTickAnalytic, null, TimeSpan.FromSeconds(0),
                        TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the media source for contentUri. HLS URLs get an HLS source. Other URLs get an
        /// extractor source, using the local data source for paths under the app's files directory
        /// and the HTTP one otherwise. For example ".../index.m3u8" gives HLS, and a path under
        /// FilesDir gives a local extractor source.
        /// </summary>
        private IMediaSource GetMediaSource()
        {
            // contentType is recomputed here, so this value wins over the one the play handler
            // set.
            if (!contentUri.ToString().Contains("m3u8"))
            {
                contentType = Support.VideoPlayer.MediaContentType.Other;
            }
            else
            {
                contentType = Support.VideoPlayer.MediaContentType.Hls;
            }
            var bandwidthMeter = new DefaultBandwidthMeter();
            // The HTTP factory allows redirects between HTTP and HTTPS.
            var mediaDataSourceFactory = new DefaultHttpDataSourceFactory(Util.GetUserAgent(this, "Workout"), bandwidthMeter, 0, 0, true);
            // The default factory also handles file URIs, used for downloaded videos.
            var dataSourceFactory = new DefaultDataSourceFactory(this, Util.GetUserAgent(this, "Workout"));

            switch(contentType)
            {
                case Support.VideoPlayer.MediaContentType.Hls:
                    return new HlsMediaSource(contentUri, mediaDataSourceFactory, null, null);
                case Support.VideoPlayer.MediaContentType.Other:
                    var extractorsFactory = new DefaultExtractorsFactory();
                    // A URI containing the app's files path is treated as a local file.
                    if (contentUri.ToString().Contains(FilesDir.AbsolutePath))
                    {
                        return new ExtractorMediaSource(contentUri, dataSourceFactory, extractorsFactory, null, null);
                    }
                    return new ExtractorMediaSource(contentUri, mediaDataSourceFactory, extractorsFactory, null, null);
                default:
                    return new HlsMediaSource(contentUri, mediaDataSourceFactory, null, null);
            }
           
        }

        /// <summary>
        /// Saves the position, releases the player and clears the field, then abandons audio focus
        /// on one controller. It does nothing when no player exists.
        /// </summary>
        private void ReleasePlayer()
        {
            if (simpleExoPlayer != null)
            {
                // The position is saved before Release, since the player cannot report it
                // afterwards.
                PlayerPosition = simpleExoPlayer.CurrentPosition;
                simpleExoPlayer.Release();
                simpleExoPlayer = null;
                // Only the first non-null controller in the order TV, nutrition, news,
                // get-started, custom is released and cleared.
                if(wmcTv != null)
                {
                    wmcTv.AbandonAudio();
                    wmcTv = null;
                }
                else if(wmcNut != null)
                {
                    wmcNut.AbandonAudio();
                    wmcNut = null;
                }
                else if(wmcNews != null)
                {
                    wmcNews.AbandonAudio();
                    wmcNews = null;
                }
                else if(wmcGetStart != null)
                {
                    wmcGetStart.AbandonAudio();
                    wmcGetStart = null;
                }
                else if(wmcCustom != null)
                {
                    wmcCustom.AbandonAudio();
                    wmcCustom = null;
                }
            }
        }

        #region IPlayerEventListeners
        public virtual void OnLoadingChanged(bool p0)
        {
        }

        public virtual void OnPlaybackParametersChanged(PlaybackParameters p0)
        {
        }

        public virtual void OnPlayerError(ExoPlaybackException p0)
        {
        }

        /// <summary>
        /// Reacts to playback state changes; the playWhenReady argument is not used. Ended runs the
        /// completion handlers, idle and ready hide every spinner, and buffering shows every
        /// spinner unless the video is on a cast device.
        /// </summary>
        public void OnPlayerStateChanged(bool p0, int p1)
        {
            switch (p1)
            {
                // Spinners are hidden on every tile, not just the one playing.
                case Com.Google.Android.Exoplayer2.IPlayer.StateEnded:
                    if (pbTv != null)
                    {
                        pbTv.Visibility = ViewStates.Gone;
                    }

                    if (pbNews != null)
                    {
                        pbNews.Visibility = ViewStates.Gone;
                    }

                    if (pbNut != null)
                    {
                        pbNut.Visibility = ViewStates.Gone;
                    }

                    if (pbGetStarted != null)
                    {
                        pbGetStarted.Visibility = ViewStates.Gone;
                    }

                    foreach (var v in listCustomChildView)
                    {
                        var pbCustom = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                        if (pbCustom != null)
                        {
                            pbCustom.Visibility = ViewStates.Gone;
                        }
                    }
                    // The player is sought back to 0 before the handlers run; the first handler
                    // whose flag is set releases it.
                    simpleExoPlayer?.SeekTo(0);
                    // The handlers run in the order TV, news, nutrition, custom, and each returns
                    // early once the player is gone. Get-started has no completion handler here.
                    DorvefenTvVid_Completion(simpleExoPlayer, new EventArgs());
                    DorvefenNewsVid_Completion(simpleExoPlayer, new EventArgs());
                    DorvefenNutVid_Completion(simpleExoPlayer, new EventArgs());
                    Custom_Completion(simpleExoPlayer, new EventArgs());
                    break;
                // Idle only hides the spinners.
                case Com.Google.Android.Exoplayer2.IPlayer.StateIdle:
                    if (pbTv != null)
                    {
                        pbTv.Visibility = ViewStates.Gone;
                    }

                    if (pbNews != null)
                    {
                        pbNews.Visibility = ViewStates.Gone;
                    }

                    if (pbNut != null)
                    {
                        pbNut.Visibility = ViewStates.Gone;
                    }

                    if (pbGetStarted != null)
                    {
                        pbGetStarted.Visibility = ViewStates.Gone;
                    }

                    foreach (var v in listCustomChildView)
                    {
                        var pbCustom = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                        if (pbCustom != null)
                        {
                            pbCustom.Visibility = ViewStates.Gone;
                        }
                    }
                    break;
                // Playback becoming ready also sets VideoStartTime if it is still unset.
                case Com.Google.Android.Exoplayer2.IPlayer.StateReady:
                    if (VideoStartTime == DateTime.MinValue)
                    {
                        VideoStartTime = DateTime.Now;
                    }
                    if (pbTv != null)
                    {
                        pbTv.Visibility = ViewStates.Gone;
                    }

                    if (pbNews != null)
                    {
                        pbNews.Visibility = ViewStates.Gone;
                    }

                    if (pbNut != null)
                    {
                        pbNut.Visibility = ViewStates.Gone;
                    }

                    if (pbGetStarted != null)
                    {
                        pbGetStarted.Visibility = ViewStates.Gone;
                    }

                    foreach (var v in listCustomChildView)
                    {
                        var pbCustom = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                        if (pbCustom != null)
                        {
                            pbCustom.Visibility = ViewStates.Gone;
                        }
                    }
                    break;
                // Buffering sets VideoStartTime if unset, and shows spinners only for local
                // playback.
                case Com.Google.Android.Exoplayer2.IPlayer.StateBuffering:
                    if (VideoStartTime == DateTime.MinValue)
                    {
                        VideoStartTime = DateTime.Now;
                    }
                    // While casting, local spinners stay hidden.
                    if (castHelper == null || !castHelper.OnRemoteMedia)
                    {
                        if (pbTv != null)
                        {
                            pbTv.Visibility = ViewStates.Visible;
                        }

                        if (pbNews != null)
                        {
                            pbNews.Visibility = ViewStates.Visible;
                        }

                        if (pbNut != null)
                        {
                            pbNut.Visibility = ViewStates.Visible;
                        }

                        if (pbGetStarted != null)
                        {
                            pbGetStarted.Visibility = ViewStates.Visible;
                        }

                        foreach (var v in listCustomChildView)
                        {
                            var pbCustom = v.FindViewById<ProgressBar>(Resource.Id.pbCustom);
                            if (pbCustom != null)
                            {
                                pbCustom.Visibility = ViewStates.Visible;
                            }
                        }
                    }
                    break;
            }
        }

        public virtual void OnPositionDiscontinuity()
        {
        }

        public virtual void OnPositionDiscontinuity(int p0)
        {
        }

        public virtual void OnRepeatModeChanged(int p0)
        {
        }

        public virtual void OnSeekProcessed()
        {
        }

        public virtual void OnShuffleModeEnabledChanged(bool p0)
        {
        }

        public virtual void OnTimelineChanged(Timeline p0, Object p1)
        {
        }

        public virtual void OnTimelineChanged(Timeline p0, Object p1, int p2)
        {
        }

        /// <summary>
        /// Runs when the available tracks change. Repeats of the same array are skipped, and
        /// otherwise the first non-null controller in the fixed order is asked to check its track
        /// info.
        /// </summary>
        public void OnTracksChanged(Com.Google.Android.Exoplayer2.Source.TrackGroupArray p0,
            Com.Google.Android.Exoplayer2.Trackselection.TrackSelectionArray p1)
        {
            // Compared by reference with the last array seen.
            if (p0 == lastSeenTrackGroupArray)
            {
                return;
            }

            Com.Google.Android.Exoplayer2.Trackselection.MappingTrackSelector.MappedTrackInfo mappedTrackInfo =
               trackSelector.CurrentMappedTrackInfo;
            if (mappedTrackInfo != null)
            {
                mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.CDefaultBase.TrackTypeVideo);
                mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.CDefaultBase.TrackTypeAudio);
                // Same controller order as ReleasePlayer, so the controller checked here is the
                // one ReleasePlayer would clear.
                if (wmcTv != null)
                {
                    wmcTv.CheckTrackInfo();
                }
                else if(wmcNut != null)
                {
                    wmcNut.CheckTrackInfo();
                }
                else if(wmcNews != null)
                {
                    wmcNews.CheckTrackInfo();
                }
                else if(wmcGetStart != null)
                {
                    wmcGetStart.CheckTrackInfo();
                }
                else if(wmcCustom != null)
                {
                    wmcCustom.CheckTrackInfo();
                }
            }

            // Stored so the next callback with the same array returns early.
            lastSeenTrackGroupArray = p0;
        }

        #endregion


        /// <summary>
        /// Called when a cast session starts playing. It sets the active tile's was-playing flag,
        /// with news only for video items, so CheckIfVideosPlaying can resume it locally when
        /// casting stops. It then creates the remote controller, releases the local player, hides
        /// the tile's full-screen button and player view, and shows the controller layout.
        /// </summary>
        public void OnCastStarted()
        {
            // The flags are checked in the order TV, custom, nutrition, news, get-started, so only
            // the first one set is marked.
            if (isOnDorvefenTv)
            {
                dorvefenTvVideoWasPlaying = true;
            }
            else if (isOnCustom)
            {
                customWasPlaying = true;
            }
            else if (isOnNutrition)
            {
                dorvefenNutVideoWasPlaying = true;
            }
            else if (isOnNews)
            {
                if (!dorvefenNews.News.IsImage)
                {
                    newsVideoWasPlaying = true;
                }
            }
            else if (isOnGetStarted)
            {
                videoWasPlaying = true;
            }

            try
            {
                // The cast device is seeked to the local position before the local player is
                // released. Otherwise the remote video would start over. Only while that player
                // lives: the view keeps the released one, and each status update while playing
                // calls this again.
                if (simpleExoPlayer != null && this.simpleExoPlayerViewForCast.Player != null && simpleExoPlayerViewForCast.Player.CurrentPosition > 0)
                {
                    castHelper.SeekTo(simpleExoPlayerViewForCast.Player.CurrentPosition);
                }
                // The remote controller is bound to the root of the tile last set up by
                // SetExoVideoUri.
                remoteMediaController = new RemoteMediaController(this, rootForCast, this.castHelper);
                // Releasing also saves the local position in PlayerPosition.
                ReleasePlayer();
                // The controller layout and views are those recorded by SetExoVideoUri for the
                // active tile.
                mediaControllerLayoutForCast.FindViewById<ImageButton>(Resource.Id.ibFull).Visibility = ViewStates.Invisible;
                this.simpleExoPlayerViewForCast.Visibility = ViewStates.Invisible;
                this.mediaControllerLayoutForCast.Visibility = ViewStates.Visible;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Exception while sending a video. Exception : " + ex.Message);
            }
        }

        public virtual void OnCastPaused()
        {
        }

        /// <summary>
        /// Called when casting ends. On the UI thread it disposes the remote controller and stores
        /// the remote position in PlayerPosition. If the video did not finish, it stops the cast,
        /// shows the active tile's local player view again and calls CheckIfVideosPlaying, which
        /// resumes locally from that position.
        /// </summary>
        public void OnCastStopped(bool isCompleted)
        {
            this.RunOnUiThread(() =>
            {
                remoteMediaController?.DisposeController();
                // The remote position becomes the start point for the local player that
                // CheckIfVideosPlaying prepares.
                PlayerPosition = castHelper.GetRemotePlayerCurrentPosition();
                // A completed cast leaves the tile views as they are and does not resume locally.
                if (!isCompleted)
                {
                    castHelper.Stop();
                    if (isOnDorvefenTv)
                    {
                        rlMediaControllerTv.FindViewById<ImageButton>(Resource.Id.ibFull).Visibility =
                            ViewStates.Visible;
                        rlMediaControllerTv.Visibility = ViewStates.Invisible;
                        simpleExoPlayerViewDorvefenTv.Visibility = ViewStates.Visible;
                        simpleExoPlayerViewDorvefenTv.SetBackgroundColor(Color.Transparent);
                    }
                    else if (isOnNutrition)
                    {
                        rlMediaControllerNut.FindViewById<ImageButton>(Resource.Id.ibFull).Visibility =
                            ViewStates.Visible;
                        rlMediaControllerNut.Visibility = ViewStates.Invisible;
                        simpleExoPlayerViewDorvefenNut.Visibility = ViewStates.Visible;
                        simpleExoPlayerViewDorvefenNut.SetBackgroundColor(Color.Transparent);
                    }
                    else if (isOnNews)
                    {
                        rlMediaControllerNews.FindViewById<ImageButton>(Resource.Id.ibFull).Visibility =
                            ViewStates.Visible;
                        rlMediaControllerNews.Visibility = ViewStates.Invisible;
                        simpleExoPlayerViewDorvefenNews.Visibility = ViewStates.Visible;
                        simpleExoPlayerViewDorvefenNews.SetBackgroundColor(Color.Transparent);
                    }
                    else if (isOnGetStarted)
                    {
                        rlMediaController.FindViewById<ImageButton>(Resource.Id.ibFull).Visibility =
                            ViewStates.Visible;
                        rlMediaController.Visibility = ViewStates.Invisible;
                        simpleExoPlayerViewGetStarted.Visibility = ViewStates.Visible;
                        simpleExoPlayerViewGetStarted.SetBackgroundColor(Color.Transparent);
                    }
                    else if (isOnCustom)
                    {
                        foreach (var view in listCustomChildView)
                        {
                            var simpleExoPlayerViewCustom = view.FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerViewGetStarted);
                            var rlMediaControllerCustom = view.FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
                            rlMediaControllerCustom.FindViewById<ImageButton>(Resource.Id.ibFull).Visibility =
                                ViewStates.Visible;
                            rlMediaControllerCustom.Visibility = ViewStates.Invisible;
                            simpleExoPlayerViewCustom.Visibility = ViewStates.Visible;
                            simpleExoPlayerViewCustom.SetBackgroundColor(Color.Transparent);
                        }
                    }
                    // Resumes the tile flagged in OnCastStarted, seeking to the position taken
                    // from the cast device.
                    CheckIfVideosPlaying();
                }
            });
        }

        /// <summary>
        /// Returns the local player's position in milliseconds, or 0 when no player exists.
        /// </summary>
        public long GetLocalPlayerPosition()
        {
            return simpleExoPlayer == null ? 0 : simpleExoPlayer.CurrentPosition;
        }

        #endregion
    }
}
