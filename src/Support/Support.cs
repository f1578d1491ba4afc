using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Widget;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Trackselection;
using FenveTro.Android.Views;

namespace FenveTro.Android.Support
{
    /// <summary>
    /// Stateless queries grouped by topic; nothing is cached, so each call reads the current system
    /// state.
    /// </summary>
    public static class DeviceStatusHelper
    {
        public static class Battery
        {
            /// <summary>
            /// Registering a null receiver for the sticky battery-changed broadcast returns its
            /// last intent without subscribing to later ones. Each Battery method calls this again
            /// rather than sharing one intent.
            /// </summary>
            static Intent GetBatteryIntent(Context context)
            {
                var filter = new IntentFilter(Intent.ActionBatteryChanged);
                return context.RegisterReceiver(null, filter);
            }

            public static int GetCurrentBatteryLevel(Context context)
            {
                var intent = GetBatteryIntent(context);
                // The raw level extra is returned as is, or -1 when the intent has no level.
                return intent.GetIntExtra(global::Android.OS.BatteryManager.ExtraLevel, -1);
            }

            public static bool IsCharging(Context context)
            {
                var intent = GetBatteryIntent(context);
                var status = intent.GetIntExtra(global::Android.OS.BatteryManager.ExtraStatus, -1);
                // Only the Charging status gives true; any other status, a full battery included,
                // gives false, as does a missing status (-1).
                return status == (int) global::Android.OS.BatteryStatus.Charging;
            }

            public static bool IsBatteryLow(Context context)
            {
                // Compares the raw level with 20, so 19 gives true and 20 gives false; a missing
                // level (-1) also counts as low.
                return GetCurrentBatteryLevel(context) < 20;
            }
        }

        public static class DeviceType
        {
            public static bool IsTvDevice(Context context)
            {
                var uiModeManager = (UiModeManager) context.GetSystemService(Context.UiModeService);
                // True only when the UI mode type is television; other mode types, such as desk or
                // car, give false.
                return uiModeManager.CurrentModeType == global::Android.Content.Res.UiMode.TypeTelevision;
            }
        }
    }

    /// <summary>
    /// Class handling media controller for exo player
    /// </summary>
    public class ExoMediaController : Java.Lang.Object, global::Android.Media.AudioManager.IOnAudioFocusChangeListener, IPlayerEventListener, TextureView.ISurfaceTextureListener
    {
        /// <summary>
        /// Must be an Activity for the secure-flag methods, the subtitle dialog and the fullscreen
        /// launch, which all cast it.
        /// </summary>
        Context context;
        public View viewParent;
        public View btnSubtitle, btnFullscreen;
        /// <summary>
        /// Captured once in the constructor and restored when leaving in-place fullscreen. Only one
        /// of the two is set: the frame params for a DashboardView host, the relative params
        /// otherwise.
        /// </summary>
        readonly RelativeLayout.LayoutParams oldParams;
        readonly FrameLayout.LayoutParams oldParamsFrame;
        SimpleExoPlayer simpleExoPlayer;
        SimpleExoPlayerView simpleExoPlayerView;
        /// <summary>
        /// Rebuilt whenever the player changes; read only for the current position handed to the
        /// VideoPlayer activity.
        /// </summary>
        PlayerControlExo playerControlExo;
        /// <summary>
        /// Passed on unchanged as intent extras when the fullscreen button opens the VideoPlayer
        /// activity.
        /// </summary>
        string resUrl, title, chromecastUrl, imageUrl;
        /// <summary>
        /// Assigned by the caller; CheckTrackInfo and the subtitle click both read its current
        /// mapped track info.
        /// </summary>
        public Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector TrackSelector { get; set; }
        public bool IsOnFullScreen = false;
        /// <summary>
        /// Records what ToggleControlsVisibility last did, not the view's real state;
        /// ShowController and HideController leave it alone. It starts false, so the first tap
        /// shows the controls.
        /// </summary>
        public bool IsControllerVisible = false;
        global::Android.Media.AudioManager audioManager;
        Button btnClose;
        /// <summary>
        /// Plays the heartbeat clip onto the ekg TextureView's surface while the side panels are
        /// visible.
        /// </summary>
        MediaPlayer ekgMedia;

        /// <summary>
        /// The order matters: layout params are saved before anything can resize the view,
        /// SetSimpleExoPlayer then attaches the listener, and Init wires the buttons last. The
        /// optional strings default to empty and are only used as extras for the VideoPlayer
        /// activity.
        /// </summary>
        public ExoMediaController(Context context, View viewParent, SimpleExoPlayer simpleExoPlayer, SimpleExoPlayerView simpleExoPlayerView, string res = "", string title = "", string chromecastUrl = "", string imageUrl = "", bool isOnFullScreen = false)
        {
            this.context = context;
            this.viewParent = viewParent;
            this.simpleExoPlayerView = simpleExoPlayerView;
            resUrl = res;
            this.title = title;
            this.chromecastUrl = chromecastUrl;
            this.imageUrl = imageUrl;
            this.IsOnFullScreen = isOnFullScreen;
            btnSubtitle = simpleExoPlayerView.FindViewById(Resource.Id.exo_subtitle);
            btnFullscreen = simpleExoPlayerView.FindViewById(Resource.Id.exo_fullscreen);

            // A DashboardView hosts the player in a FrameLayout and other screens in a
            // RelativeLayout; the as-cast yields null when the params are of the other type.
            if (context is DashboardView)
            {
                oldParamsFrame = viewParent.LayoutParameters as FrameLayout.LayoutParams;
            }
            else
            {
                oldParams = viewParent.LayoutParameters as RelativeLayout.LayoutParams;
            }

            SetSimpleExoPlayer(simpleExoPlayer);

            audioManager = (global::Android.Media.AudioManager)context.GetSystemService(Context.AudioService);
            Init();
        }

        /// <summary>
        /// FLAG_SECURE keeps the window out of screenshots and off non-secure displays; it is set
        /// while video plays.
        /// </summary>
        public void SetSecureFlags()
        {
            ((Activity)context).Window.SetFlags(global::Android.Views.WindowManagerFlags.Secure, global::Android.Views.WindowManagerFlags.Secure);
        }

        public void ClearSecureFlags()
        {
            ((Activity)context).Window.ClearFlags(global::Android.Views.WindowManagerFlags.Secure);
        }

        /// <summary>
        /// Pairs with DuckAudio; called when playback is paused, buffering or ended.
        /// </summary>
        public void AbandonAudio()
        {
            this.audioManager.AbandonAudioFocus(this);
            ClearSecureFlags();
        }

        public void DuckAudio()
        {
            // Requests transient focus that lets other apps keep playing at lower volume, and
            // secures the window for the time video plays.
            this.audioManager.RequestAudioFocus(this, global::Android.Media.Stream.Music, global::Android.Media.AudioFocus.GainTransientMayDuck);
            SetSecureFlags();
        }

        private void Init()
        {
            // The controller is enabled and shown automatically; taps on the parent then toggle it
            // through ToggleControlsVisibility.
            simpleExoPlayerView.UseController = true;
            simpleExoPlayerView.ControllerAutoShow = true;

            SetSubtitleButton();
            SetFullscreenButton();
            SetControllerVisibilityListener();
        }

        public void SetSimpleExoPlayer(SimpleExoPlayer simpleExoPlayer)
        {
            // A later player replaces the first, and the listener moves to it, so it is never
            // added twice.
            if (this.simpleExoPlayer == simpleExoPlayer)
                return;

            this.simpleExoPlayer?.RemoveListener(this as IPlayerEventListener);
            this.simpleExoPlayer = simpleExoPlayer;
            // Rebuilt for the new player even when null is passed, so the position read at
            // fullscreen always follows the current player.
            playerControlExo = new PlayerControlExo(simpleExoPlayer);

            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.AddListener(this as IPlayerEventListener);
            }
        }

        private void SetSubtitleButton()
        {
            if (btnSubtitle == null) return;
            // Removing the handler before adding it keeps exactly one subscription however many
            // times this runs.
            btnSubtitle.Click -= BtnSubtitle_Click;
            btnSubtitle.Click += BtnSubtitle_Click;
        }

        private void SetFullscreenButton()
        {
            if (btnFullscreen == null) return;

            // When built already in fullscreen the button is hidden and gets no handler, so it
            // cannot be toggled from there.
            if (!this.IsOnFullScreen)
            {
                btnFullscreen.Visibility = ViewStates.Visible;
                btnFullscreen.Click -= BtnFullscreen_Click;
                btnFullscreen.Click += BtnFullscreen_Click;
            }
            else
            {
                btnFullscreen.Visibility = ViewStates.Gone;
            }
        }

        private void SetControllerVisibilityListener()
        {
            viewParent.Touch -= ViewParent_Touch;
            viewParent.Touch += ViewParent_Touch;
        }

        /// <summary>
        /// Only the Up action toggles, so one tap toggles once rather than on both Down and Up.
        /// Marking every event handled, Down included, is what makes the parent receive the rest of
        /// the gesture.
        /// </summary>
        void ViewParent_Touch(object sender, View.TouchEventArgs args)
        {
            MotionEvent touchEvent = args.Event;
            MotionEventActions action = (MotionEventActions)touchEvent.Action;
            if (action == MotionEventActions.Up)
            {
                ToggleControlsVisibility();
            }

            args.Handled = true;
        }

        /// <summary>
        /// Check for subtitles available for currently playing content.
        /// </summary>
        public void CheckTrackInfo()
        {
            // Null until the player has mapped its tracks, for example before media is prepared;
            // the button then stays as it was.
            MappingTrackSelector.MappedTrackInfo mappedTrackInfo = TrackSelector.CurrentMappedTrackInfo;
            if (mappedTrackInfo == null)
                return;

            // Renderers with no track groups are skipped. For a text renderer the index is stored
            // on the subtitle button; if several text renderers exist, the last one wins.
            for (int i = 0; i < mappedTrackInfo.RendererCount; i++)
            {
                Com.Google.Android.Exoplayer2.Source.TrackGroupArray trackGroups = mappedTrackInfo.GetTrackGroups(i);
                if (trackGroups.Length == 0)
                    continue;

                int trackType;
                // Renderers other than video, audio and text are skipped; trackType only serves to
                // spot the text renderer.
                switch (simpleExoPlayer.GetRendererType(i))
                {
                    case C.TrackTypeVideo:
                        trackType = Resource.String.exo_track_selection_title_video;
                        break;
                    case C.TrackTypeAudio:
                        trackType = Resource.String.exo_track_selection_title_audio;
                        break;
                    case C.TrackTypeText:
                        trackType = Resource.String.exo_track_selection_title_text;
                        break;
                    default:
                        continue;
                }
                if (trackType.Equals(Resource.String.exo_track_selection_title_text))
                {
                    if (btnSubtitle != null)
                    {
                        // The tag is keyed by the button's own id, which BtnSubtitle_Click uses to
                        // read back the renderer index.
                        btnSubtitle.SetTag(btnSubtitle.Id, i);
                        btnSubtitle.Visibility = ViewStates.Visible;
                    }
                }
            }
        }

        public void BtnSubtitle_Click(object sender, EventArgs e)
        {
            // Any exception is swallowed. If CheckTrackInfo never tagged the button, unboxing the
            // null tag throws and the click does nothing.
            try
            {
                MappingTrackSelector.MappedTrackInfo mappedTrackInfo = TrackSelector.CurrentMappedTrackInfo;

                if (mappedTrackInfo != null)
                {
                    View v = (View)sender;
                    string title = "Caption Selection";
                    int rendererIndex = (int)v.GetTag(v.Id);
                    int rendererType = mappedTrackInfo.GetRendererType(rendererIndex);
                    // Adaptive selection is allowed for video, or for audio when no video renderer
                    // has tracks. For the text renderer reached from this button it is false.
                    bool allowAdaptiveSelections =
                        rendererType == C.TrackTypeVideo
                            || (rendererType == C.TrackTypeAudio
                            && mappedTrackInfo.GetTypeSupport(C.TrackTypeVideo)
                                    == MappingTrackSelector.MappedTrackInfo.RendererSupportNoTracks);
                    // The ExoPlayer UI helper returns a pair of the dialog and its
                    // TrackSelectionView; both options are set on the view before the dialog is
                    // shown.
                    Pair dialogPair = TrackSelectionView.GetDialog((Activity)context, title, TrackSelector, rendererIndex);
                    ((TrackSelectionView)dialogPair.Second).SetShowDisableOption(true);
                    ((TrackSelectionView)dialogPair.Second).SetAllowAdaptiveSelections(allowAdaptiveSelections);
                    ((Dialog)dialogPair.First).Show();
                }
            }
            catch (Exception)
            {
            }
        }

        public void BtnFullscreen_Click(object sender, EventArgs e)
        {
            // The flag flips in both branches, including the one that only starts another
            // activity.
            IsOnFullScreen = !IsOnFullScreen;

            // Exact type comparison, so a subclass of these screens takes the in-place branch.
            // These screens hand playback to the VideoPlayer activity, passing the position, or 0
            // when there is no player control.
            if (context.GetType() == typeof(DdptvDetailsView) || context.GetType() == typeof(NutritionVideoDetailsView) || context.GetType() == typeof(DashboardView))
            {
                Intent intent = new Intent(context, typeof(VideoPlayer));
                intent.PutExtra("title", title);
                intent.PutExtra("cast", chromecastUrl);
                intent.PutExtra("img", imageUrl);
                intent.PutExtra("fileRes", resUrl);
                intent.PutExtra("pos", playerControlExo?.CurrentPosition ?? 0);
                context.StartActivity(intent);
            }
            else
            {
                // The view's height against the screen height decides the direction. With a
                // 1920-pixel screen, a height of 600 means going fullscreen and the panels become
                // Invisible; a height of 1920 means restoring and the panels become Visible.
                DisplayMetrics metrics = context.Resources.DisplayMetrics;
                int screenHeight = metrics.HeightPixels;
                int screenWidth = metrics.WidthPixels;

                ViewStates viewStates = viewParent.LayoutParameters.Height != screenHeight ? ViewStates.Invisible : ViewStates.Visible;

                // linearLayout2 comes back only when a Bluetooth adapter exists and is enabled;
                // otherwise it stays Invisible.
                bool bEnabled = BluetoothAdapter.DefaultAdapter != null && BluetoothAdapter.DefaultAdapter.IsEnabled;

                // Panels are looked up among the parent's children; any the layout lacks are
                // skipped.
                View linearLayout1 = ((View)viewParent.Parent).FindViewById(Resource.Id.linearLayout1);
                if (linearLayout1 != null)
                {
                    linearLayout1.Visibility = viewStates;
                }

                View linearLayout2 = ((View)viewParent.Parent).FindViewById(Resource.Id.linearLayout2);
                if (linearLayout2 != null)
                {
                    linearLayout2.Visibility = bEnabled ? viewStates : ViewStates.Invisible;
                }

                View linearLayout3 = ((View)viewParent.Parent).FindViewById(Resource.Id.linearLayout3);
                if (linearLayout3 != null)
                {
                    linearLayout3.Visibility = viewStates;
                }

                View linearLayout5 = ((View)viewParent.Parent).FindViewById(Resource.Id.linearLayout5);
                if (linearLayout5 != null)
                {
                    linearLayout5.Visibility = viewStates;
                }

                View brainWaveLayout = ((View)viewParent.Parent).FindViewById(Resource.Id.brainWaveLayout);
                if (brainWaveLayout != null)
                {
                    brainWaveLayout.Visibility = viewStates;
                }

                TextureView ekg = ((View)viewParent.Parent).FindViewById<TextureView>(Resource.Id.ekg);

                if (ekg != null)
                {
                    ekg.Visibility = viewStates;

                    if (viewStates == ViewStates.Visible)
                    {
                        // A new MediaPlayer is made each time the panels reappear. Any earlier one
                        // is released before being replaced.
                        this.ekgMedia?.Release();
                        this.ekgMedia = MediaPlayer.Create(context, Session.GetResourceUri(context, Resource.Raw.Heartbeat));
                        this.ekgMedia.SeekTo(0);
                        this.ekgMedia.Start();
                        // The listener is set after the clip starts; OnSurfaceTextureAvailable
                        // attaches the clip's output once the texture exists.
                        ekg.SurfaceTextureListener = this as TextureView.ISurfaceTextureListener;
                    }
                }

                // Going fullscreen replaces the params with screen-sized ones of the same layout
                // type and draws the player above its siblings; going back restores the params
                // saved in the constructor.
                if (viewParent.LayoutParameters.Height != screenHeight)
                {
                    if (viewParent.LayoutParameters is RelativeLayout.LayoutParams)
                    {
                        viewParent.LayoutParameters = new RelativeLayout.LayoutParams(screenWidth, screenHeight);
                    }
                    // The checks run in sequence; once the params are replaced with RelativeLayout
                    // params the second check is false, so at most one replacement happens.
                    if (viewParent.LayoutParameters is FrameLayout.LayoutParams)
                    {
                        viewParent.LayoutParameters = new FrameLayout.LayoutParams(screenWidth, screenHeight);
                    }

                    viewParent.BringToFront();
                }
                else
                {
                    if (context is DashboardView)
                    {
                        viewParent.LayoutParameters = oldParamsFrame;
                    }
                    else
                    {
                        viewParent.LayoutParameters = oldParams;
                    }
                }
            }
        }

        public void ShowController()
        {
            simpleExoPlayerView.ShowController();
        }

        public void HideController()
        {
            // Unlike ToggleControlsVisibility, this also gives up audio focus; it leaves the
            // secure flag and IsControllerVisible alone.
            this.audioManager.AbandonAudioFocus(this);
            simpleExoPlayerView.HideController();
        }

        public void ToggleControlsVisibility()
        {
            if (this.IsControllerVisible)
            {
                simpleExoPlayerView.HideController();
            }
            else
            {
                simpleExoPlayerView.ShowController();
            }

            this.IsControllerVisible = !this.IsControllerVisible;
        }

        /// <summary>
        /// Focus changes from other apps are ignored; playback is not paused when focus is lost.
        /// </summary>
        public void OnAudioFocusChange([global::Android.Runtime.GeneratedEnum] global::Android.Media.AudioFocus focusChange)
        {
        }

        public void OnLoadingChanged(bool p0)
        {
        }

        public void OnPlaybackParametersChanged(PlaybackParameters p0)
        {
        }

        public void OnPlayerError(ExoPlaybackException p0)
        {
        }

        /// <summary>
        /// isVideoPlaying is the play-when-ready flag and p1 the playback state. With play
        /// requested and state Buffering, focus is first requested and then abandoned, leaving the
        /// secure flag cleared; each state change repeats the request or abandon.
        /// </summary>
        public void OnPlayerStateChanged(bool isVideoPlaying, int p1)
        {
            if (isVideoPlaying)
            {
                DuckAudio();
            }
            else
            {
                AbandonAudio();
            }

            switch (p1)
            {
                case Com.Google.Android.Exoplayer2.IPlayer.StateBuffering:
                    AbandonAudio();
                    break;

                case Com.Google.Android.Exoplayer2.IPlayer.StateEnded:
                    AbandonAudio();
                    break;

                case Com.Google.Android.Exoplayer2.IPlayer.StateIdle:
                case Com.Google.Android.Exoplayer2.IPlayer.StateReady:
                default:
                    break;
            }

        }

        public void OnPositionDiscontinuity(int p0)
        {
        }

        public void OnRepeatModeChanged(int p0)
        {
        }

        public void OnSeekProcessed()
        {
        }

        public void OnShuffleModeEnabledChanged(bool p0)
        {
        }

        public void OnTimelineChanged(Com.Google.Android.Exoplayer2.Timeline p0, Java.Lang.Object p1, int p2)
        {
        }

        public void OnTracksChanged(Com.Google.Android.Exoplayer2.Source.TrackGroupArray p0, Com.Google.Android.Exoplayer2.Trackselection.TrackSelectionArray p1)
        {
        }

        /// <summary>
        /// Relies on ekgMedia being created first, which BtnFullscreen_Click does before it sets
        /// this listener.
        /// </summary>
        public void OnSurfaceTextureAvailable(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            ekgMedia.SetSurface(new Surface(surface));
        }

        public bool OnSurfaceTextureDestroyed(global::Android.Graphics.SurfaceTexture surface)
        {
            // Returning true lets the TextureView release the SurfaceTexture; the media player is
            // not released here.
            return true;
        }

        public void OnSurfaceTextureSizeChanged(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
        }

        public void OnSurfaceTextureUpdated(global::Android.Graphics.SurfaceTexture surface)
        {
        }
    }

    /// <summary>
    /// Each check writes its result into a SessionContext flag. On Android 6.0 and later the user
    /// is asked with an explanation dialog first; earlier versions only get an error dialog.
    /// </summary>
    public static class PermissionHelper
    {
        /// <summary>
        /// Shared by the storage check and the storage request, so both use the same permission
        /// list.
        /// </summary>
        public static string[] externalStoragePermissions = new string[]
        {
                Manifest.Permission.WriteExternalStorage,
                Manifest.Permission.ReadExternalStorage
        };

        /// <summary>
        /// The codes tag requests so HandlePermissionRequestResult can tell which SessionContext
        /// flag to set and which message to show.
        /// </summary>
        public const int REQUESTCODE_PERMISSION_STORAGE = 174;
        public const int REQUESTCODE_PERMISSION_LOCATION = 175;
        public const int REQUESTCODE_PERMISSION_CALENDAR = 176;

        /// <summary>
        /// True only when every listed permission passes, and an empty list gives true. On Android
        /// 6.0 and later each one is checked at run time; earlier versions grant at install, so
        /// only the manifest declaration is checked. The package info is fetched on every version.
        /// </summary>
        public static bool CheckIfPermissionsGranted(Context context, string[] permissions)
        {
            var granted = true;

            var info = context.PackageManager.GetPackageInfo(context.PackageName, global::Android.Content.PM.PackageInfoFlags.Permissions);

            foreach (var permission in permissions)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    if (context.CheckSelfPermission(permission) != Permission.Granted)
                    {
                        granted = false;
                    }
                }
                else
                {
                    if (info?.RequestedPermissions == null || !info.RequestedPermissions.Contains(permission))
                    {
                        granted = false;
                    }
                }
            }

            return granted;
        }

        public static void CheckStoragePermissions(Activity activity, bool askForPermission = true)
        {
            if (!CheckIfPermissionsGranted(activity, PermissionHelper.externalStoragePermissions))
            {
                // The flag is set to false even when the caller asked not to prompt.
                FenveTro.MVVM.SessionContext.StoragePermissionGranted = false;

                if (!askForPermission)
                {
                    return;
                }

                // The system request runs only after the user taps the dialog button; the answer
                // comes back through the activity's permission-result callback with this request
                // code.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    PopupHelper.ShowAlertDialog(
                        activity,
                        "This app needs storage access",
                        "Please grant storage access so this app can take pictures.",
                        "Ok",
                        (de, ev) =>
                        {
                            activity.RequestPermissions(PermissionHelper.externalStoragePermissions, PermissionHelper.REQUESTCODE_PERMISSION_STORAGE);
                        });
                }
                else
                {
                    // Before Android 6.0 a missing permission means it is not declared, so only an
                    // error dialog is shown and nothing is requested.
                    PopupHelper.ShowAlertDialog(
                        activity,
                        "Error",
                        "No permission info found in manifest.",
                        "OK",
                        null,
                        string.Empty,
                        null,
                        string.Empty);
                }
            }
            else
            {
                FenveTro.MVVM.SessionContext.StoragePermissionGranted = true;
            }
        }

        public static void CheckLocationPermissions(Activity activity, bool askForPermission = true)
        {
            // Kept local and captured by the dialog callback, so the request asks for the same two
            // permissions that were checked.
            string[] locationPermissions = new string[]
            {
                Manifest.Permission.AccessCoarseLocation,
                Manifest.Permission.AccessFineLocation
            };

            if (!CheckIfPermissionsGranted(activity, locationPermissions))
            {
                FenveTro.MVVM.SessionContext.LocationPermissionGranted = false;

                if (!askForPermission)
                {
                    return;
                }

                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    PopupHelper.ShowAlertDialog(
                        activity,
                        "This app needs location access",
                        "Please grant location access so this app can detect bluetooth devices.",
                        "Ok",
                        (de, ev) =>
                        {
                            activity.RequestPermissions(locationPermissions, REQUESTCODE_PERMISSION_LOCATION);
                        });
                }
                else
                {
                    PopupHelper.ShowAlertDialog(
                        activity,
                        "Error",
                        "No permission info found in manifest.",
                        "OK",
                        null,
                        string.Empty,
                        null,
                        string.Empty);
                }
            }
            else
            {
                FenveTro.MVVM.SessionContext.LocationPermissionGranted = true;
            }
        }

        public static void CheckCalendarPermissions(Activity activity, bool askForPermission = true)
        {
            // Read and write are checked together; both must be granted for the flag to be true.
            string[] calendarPermissions = new string[]
            {
                Manifest.Permission.ReadCalendar,
                Manifest.Permission.WriteCalendar
            };

            if (!CheckIfPermissionsGranted(activity, calendarPermissions))
            {
                FenveTro.MVVM.SessionContext.CalendarPermissionGranted = false;

                if (!askForPermission)
                {
                    return;
                }
                
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    PopupHelper.ShowAlertDialog(
                        activity,
                        "This app needs calendar access",
                        "Manage your calendar permissions in device Settings >  Apps > OBBETIX Now > Permissions.",
                        "Ok",
                        (de, ev) =>
                        {
                            activity.RequestPermissions(calendarPermissions, REQUESTCODE_PERMISSION_CALENDAR);
                        });
                }
                else
                {
                    PopupHelper.ShowAlertDialog(
                        activity,
                        "Error",
                        "No permission info found in manifest.",
                        "OK",
                        null,
                        string.Empty,
                        null,
                        string.Empty);
                }
            }
            else
            {
                FenveTro.MVVM.SessionContext.CalendarPermissionGranted = true;
            }
        }

        /// <summary>
        /// Granted only when the array is non-empty and every entry is Granted; for example Granted
        /// and Denied gives false.
        /// </summary>
        public static bool HandlePermissionRequestResult(Activity context, int requestCode, Permission[] grantResults)
        {
            var granted = grantResults.Length > 0;

            var resultText = "";
            // An empty result array, which happens when a request is cancelled, counts as not granted.
            foreach (var result in grantResults)
            {
                if (result != Permission.Granted)
                {
                    granted = false;
                }
            }

            // Each known code updates its SessionContext flag and picks a message for the user; an
            // unknown code changes nothing.
            switch (requestCode)
            {
                case PermissionHelper.REQUESTCODE_PERMISSION_STORAGE:
                    FenveTro.MVVM.SessionContext.StoragePermissionGranted = granted;

                    if (granted)
                    {
                        resultText = "Storage access permission granted.";
                    }
                    else
                    {
                        resultText = "Storage services for DORVEFEN YOGA NOW must be active to take pictures and upload them.";
                    }
                    break;

                case PermissionHelper.REQUESTCODE_PERMISSION_LOCATION:
                    FenveTro.MVVM.SessionContext.LocationPermissionGranted = granted;
                    if (granted)
                    {
                        resultText = "Bluetooth result permission granted.";
                    }
                    else
                    {
                        resultText = "Location services for DORVEFEN YOGA NOW must be active to access your bluetooth heartrate monitor.";
                    }
                    break;
                
                case PermissionHelper.REQUESTCODE_PERMISSION_CALENDAR:
                    FenveTro.MVVM.SessionContext.CalendarPermissionGranted = granted;

                    if (granted)
                    {
                        resultText = "Calendar permission granted.";
                    }
                    else
                    {
                        resultText = "Calendar services for DORVEFEN YOGA NOW must be active to sync your workout program to your calendar app.";
                    }
                    break;
            }

            // A toast shows the result for known codes. For an unknown code no text is set and
            // false is returned whatever the grants were.
            if (!string.IsNullOrWhiteSpace(resultText))
            {
                Toast.MakeText(context, resultText, ToastLength.Long).Show();
                return granted;
            }

            return false;
        }
    }

    /// <summary>
    /// An EditText that keeps the keyboard's action key instead of a newline key.
    /// </summary>
    public class ActionEditText : EditText
	{
		public ActionEditText(Context context) : base(context)
		{
		}

		public ActionEditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ActionEditText(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		/// <summary>
		/// Used by the Android runtime when it wraps an existing Java instance.
		/// </summary>
		protected ActionEditText(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public override global::Android.Views.InputMethods.IInputConnection OnCreateInputConnection(global::Android.Views.InputMethods.EditorInfo outAttrs)
		{
			global::Android.Views.InputMethods.IInputConnection conn = base.OnCreateInputConnection(outAttrs);
			// Clearing NoEnterAction, which multi-line text fields set, makes the keyboard show
			// the configured action, such as Done, on the Enter key.
			outAttrs.ImeOptions &= ~global::Android.Views.InputMethods.ImeFlags.NoEnterAction;
			return conn;
		}
	}

    /// <summary>
    /// Plain data holder with no behaviour; Frequency is free text, and nothing here checks or
    /// parses it.
    /// </summary>
    public class Alarm
    {
        public int Id { get; set; }
        public bool Enabled { get; set; }
        public DateTime Time { get; set; }
        public string Frequency { get; set; }
        public bool IsSaved { get; set; }
    }
}
