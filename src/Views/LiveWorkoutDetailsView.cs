/*
 * Shows a live workout's details in a dialog-styled window and pairs a Bluetooth LE heart-rate
 * monitor while the user waits. OnCreate loads the workout through the view model on a background
 * task, then uses SessionContext.LiveWorkout to choose between a countdown, a start button and
 * warnings. A scan runs alongside: when it times out, the app either reconnects the monitor cached
 * in the local database or lists suitable devices, and a connected monitor streams readings next
 * to a looping EKG clip. A preview video plays through ExoPlayer, and its position survives pause
 * and resume. OnResume adds click and adapter handlers and OnPause removes them, so each
 * subscription added in one needs a matching removal in the other.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.ViewModels;
using MvvmCross.Plugin.Messenger;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Views;
using Android.Net;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Util;
using AVideoView = Com.Google.Android.Exoplayer2.UI.SimpleExoPlayerView;
using MediaContentType = FenveTro.Android.Support.VideoPlayer.MediaContentType;

namespace FenveTro.Android.Views
{
    [Activity(Label = "DORVEFEN YOGA", Theme = "@style/CustomDialogTheme", NoHistory = false)]
    public class LiveWorkoutDetailsView : BaseOActivity, ISurfaceHolderCallback,
        IPlayerEventListener, TextureView.ISurfaceTextureListener
    {
        /// <summary>
        /// Cast from base.ViewModel in OnCreate. Every workout load, access check, session start
        /// and pairing-reward call goes through this instance.
        /// </summary>
        LiveWorkoutDetailsViewModel viewModel;
        /// <summary>
        /// Built in Adapter_ScanTimeoutElapsed from the filtered device list and set as lvDevice's
        /// adapter. DeviceList_ItemClick indexes it with the clicked row position, so both must
        /// hold the same list. It stays null until a scan times out with no cached monitor.
        /// </summary>
        DevicesAdapter devicesAdapter;
        /// <summary>
        /// Plugin.BLE adapter taken from CrossBluetoothLE.Current. It does all scanning,
        /// connecting, disconnecting and connection events; bluetoothAdapter is used only for the
        /// presence and on/off checks.
        /// </summary>
        IAdapter adapter;
        /// <summary>
        /// The device the user tapped, or the cached monitor once it connects. When set,
        /// BtnReScan_Click disconnects only this device; Adapter_DeviceDisconnected clears it when
        /// its address matches the cached monitor.
        /// </summary>
        IDevice deviceToConnect;

        /// <summary>
        /// Created once, on the first PreparePlayer call, and kept after the player is released.
        /// Callers use ?. because it is null until the preview has been played.
        /// </summary>
        ExoMediaController workoutMediaController;
        AVideoView simpleExoView;
        DefaultTrackSelector trackSelector;
        /// <summary>
        /// Reset to null in PreparePlayer, so the first OnTracksChanged after a preparation always
        /// reaches the track check instead of returning early.
        /// </summary>
        TrackGroupArray lastSeenTrackGroupArray;

        /// <summary>
        /// Null whenever no player exists. ReleasePlayer sets it to null, and PreparePlayer and
        /// OnResume test for null before creating a new one.
        /// </summary>
        SimpleExoPlayer simpleExoPlayer;
        /// <summary>
        /// Its token goes only to the cached-monitor connect. BtnCancelHrm_Click cancels it and
        /// then replaces it, so a later connect does not receive a token that is already cancelled.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        IMvxMessenger messenger;
        /// <summary>
        /// Subscription to ErrorOccuredMessage made in OnCreate; OnDestroy unsubscribes it with
        /// this token.
        /// </summary>
        MvvmCross.Plugin.Messenger.MvxSubscriptionToken token3;
        /// <summary>
        /// Preview address parsed in OnCreate. It stays null when MobileCDNPreviewObjectName is
        /// blank, and in that case the play button is hidden, so the button cannot reach
        /// GetMediaSource.
        /// </summary>
        global::Android.Net.Uri contentUri;
        /// <summary>
        /// Platform default adapter, null on hardware without Bluetooth. OnCreate, OnResume,
        /// OnPause and the scan timeout all check it before touching scanning.
        /// </summary>
        BluetoothAdapter bluetoothAdapter;

        View btnClose;
        View btnReScan;
        Button btnPlay;
        Button btnStartSession;
        ImageButton ibPurchase;
        ImageView ivSearching;
        ImageView ivHrDetected;
        ImageView ivSmallHeart;
        ImageView ivBiggerHeart;
        ImageView ivCircleHeart;
        ImageView ivThumbnail;
        ImageView ivLoading;
        ListView lvDevice;
        TextView tvHr;
        TextView tvBpm;
        TextView tvDays;
        TextView tvHours;
        TextView tvMinutes;
        TextView tvSeconds;
        TextView tvWarning;
        TextView tvLiveNow;
        ProgressBar pbScan;
        ProgressBar pbVid;
        FrameLayout flVideo;
        TextureView vvEkg;
        /// <summary>
        /// Recreated on every StartEkgVideo call. OnResume and OnPause add and remove Completion on
        /// whichever instance exists at that moment.
        /// </summary>
        MediaPlayer vvEkgMedia;

        /// <summary>
        /// Countdown target read by OnTick and compared with the local clock. OnCreate sets it from
        /// EventStartTime, and OnResume replaces it with a time-zone-converted value when the
        /// zones' base offsets differ.
        /// </summary>
        DateTime startTime;
        /// <summary>
        /// System.Threading.Timer that calls OnTick once per second on a pool thread. Null means no
        /// countdown is running; OnCreate and OnResume create one only when it is null, and OnPause
        /// and OnTick dispose it and set it to null.
        /// </summary>
        Timer timer;
        /// <summary>
        /// Makes the low-battery dialog appear at most once per activity instance; after it has
        /// been shown, the next start attempt skips the battery test.
        /// </summary>
        bool IsBatteryLevelChecked = false;
        /// <summary>
        /// Set when a new player is created or after a playback error. PreparePlayer clears it
        /// after calling Prepare with a fresh media source.
        /// </summary>
        bool playerNeedsPrepare;
        bool videoCompleted;
        /// <summary>
        /// Saved by ReleasePlayer and applied by PreparePlayer with SeekTo. Video_Completion resets
        /// it to 0 so a replay starts at the beginning, and OnResume re-prepares the player,
        /// paused, only when it is above 0.
        /// </summary>
        long playerPosition;

        /// <summary>
        /// Static, so every instance of this activity shares one value; OnDestroy disposes whatever
        /// Handler is stored in it.
        /// </summary>
        public static Handler MessageHandler { get; set; }
        /// <summary>
        /// async void: everything before the first await runs during OnCreate, and the rest resumes
        /// on the UI thread once GetLiveWorkoutDetails returns, which can be after OnStart and
        /// OnResume have already run. This is why later steps check for a timer that OnResume may
        /// already have created.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.fragment_Live_Workout_Details);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            // The window uses a dialog theme; this keeps an outside tap from closing it, so the
            // user can leave only with close, back or a started session.
            SetFinishOnTouchOutside(false);
            analyticsService.LogScreen("LiveWorkoutDetails");

            simpleExoView = FindViewById<AVideoView>(Resource.Id.vvPreview);
            simpleExoView.UseController = false;
            adapter = CrossBluetoothLE.Current.Adapter;

            PopupHelper.ShowLoadingDialog(this, "Loading");

            messenger = MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // Runs on the main thread for every ErrorOccuredMessage published while this
            // activity's subscription is alive, whatever code published it, and shows one generic
            // alert.
            token3 = messenger.SubscribeOnMainThread<ErrorOccuredMessage>((obj) =>
            {
                PopupHelper.ShowAlertDialog(this, "", "We could not fulfil your request at the moment.", "OK");
            });

            WindowManagerLayoutParams windowLayoutParams = Window.Attributes;
            // Sizes the window 10 pixels short of the display in each direction; a 1080x1920
            // display gives a 1070x1910 window.
            windowLayoutParams.Height = Resources.DisplayMetrics.HeightPixels - 10;
            windowLayoutParams.Width = Resources.DisplayMetrics.WidthPixels - 10;
            Window.Attributes = windowLayoutParams;

            var flRoot = FindViewById<FrameLayout>(Resource.Id.flRoot);
            // The content stays hidden until the details load; on an exception it is never shown
            // and only the error message appears.
            flRoot.Visibility = ViewStates.Gone;

            var tvSessionTitle = FindViewById<TextView>(Resource.Id.tvSessionTitle);
            var tvFilters = FindViewById<TextView>(Resource.Id.tvFilters);
            var tvSessionDesc = FindViewById<TextView>(Resource.Id.tvSessionDesc);
            var tvDifficulty = FindViewById<TextView>(Resource.Id.tvDifficulty);
            var tvGreenTitle = FindViewById<TextView>(Resource.Id.tvSession);

            btnClose = FindViewById(Resource.Id.btnClose);
            btnPlay = FindViewById<Button>(Resource.Id.btnPlay);
            ivSearching = FindViewById<ImageView>(Resource.Id.ivSearching);
            ivHrDetected = FindViewById<ImageView>(Resource.Id.ivHrDetected);
            lvDevice = FindViewById<ListView>(Resource.Id.lvDevice);
            tvBpm = FindViewById<TextView>(Resource.Id.tvBpm);
            tvHr = FindViewById<TextView>(Resource.Id.tvHr);
            ivSmallHeart = FindViewById<ImageView>(Resource.Id.ivSmallHeart);
            ivBiggerHeart = FindViewById<ImageView>(Resource.Id.ivBiggerHeart);
            btnReScan = FindViewById(Resource.Id.btnRescanHRM);
            btnStartSession = FindViewById<Button>(Resource.Id.btnStartSession);
            flVideo = FindViewById<FrameLayout>(Resource.Id.flVideo);
            ivLoading = FindViewById<ImageView>(Resource.Id.ivLoading);
            vvEkg = FindViewById<TextureView>(Resource.Id.vvEkg);
            pbVid = FindViewById<ProgressBar>(Resource.Id.pbVid);
            ivCircleHeart = FindViewById<ImageView>(Resource.Id.ivCircleHeart);
            ibPurchase = FindViewById<ImageButton>(Resource.Id.ibPurchase);
            ivThumbnail = FindViewById<ImageView>(Resource.Id.ivThumbnail);
            pbScan = FindViewById<ProgressBar>(Resource.Id.pbScan);
            var rlCountdown = FindViewById<RelativeLayout>(Resource.Id.rlCountdown);
            tvDays = FindViewById<TextView>(Resource.Id.tvDays);
            tvHours = FindViewById<TextView>(Resource.Id.tvHours);
            tvMinutes = FindViewById<TextView>(Resource.Id.tvMinutes);
            tvSeconds = FindViewById<TextView>(Resource.Id.tvSeconds);
            var tvNextLive = FindViewById<TextView>(Resource.Id.tvNextLive);
            tvWarning = FindViewById<TextView>(Resource.Id.tvWarning);
            tvLiveNow = FindViewById<TextView>(Resource.Id.tvLiveNow);
            // Starts the idle EKG loop before the data arrives, so the animation plays behind the
            // loading dialog. It is started again once the details are shown.
            StartEkgVideo(Resource.Raw.ekg_video);

            tvGreenTitle.SetTextColor(Color.ParseColor("#2ba9e0"));

            cancellationTokenSource = new CancellationTokenSource();

            ibPurchase.SetImageBitmap(Session.PurchaseHrm);
            ivSearching.SetImageBitmap(Session.ScanningEllipse);
            ivCircleHeart.SetImageBitmap(Session.CircleHeart);
            ivSmallHeart.SetImageBitmap(Session.SmallHeart);
            ivBiggerHeart.SetImageBitmap(Session.BigHeart);
            ivHrDetected.SetImageBitmap(Session.HeartRateDetected);

            // Both countdown views start invisible; they are shown later only for an event that
            // has not started yet, on screens that are not normal size.
            if (tvNextLive != null)
                rlCountdown.Visibility = tvNextLive.Visibility = ViewStates.Invisible;

            tvSessionTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvFilters.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvDifficulty.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvSessionDesc.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            tvHr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvBpm.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnStartSession.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvWarning.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvLiveNow.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            pbScan.Animate();
            viewModel = (LiveWorkoutDetailsViewModel)base.ViewModel;

            PopupHelper.ShowLoadingDialog(this, "Loading");

            // Runs the load on a pool thread so the UI thread stays free. The result is read
            // afterwards through HasException and SessionContext.LiveWorkout.
            await Task.Run(() =>
            {
                viewModel.GetLiveWorkoutDetails(viewModel.VideoId);
            });

            PopupHelper.DismissLoadingDialog(this);

            // The checks that follow each end the screen early, in this order: unsupported app
            // version, failed expectation, finished program. The UI is filled in only if all of
            // them pass.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this);
            }


            if (SessionContext.HasExpectationFailed)
            {
                // The logout is awaited before SecurityContext is cleared, so it still runs with
                // the current credentials.
                await viewModel.Logout();

                SecurityContext.Clear();
                Finish();
                return;
            }

            if (SecurityContext.IsProgramFinished)
            {
                await NavigateTo<DashboardViewModel>(true);
                Finish();
                return;
            }

            if (viewModel.HasException)
            {
                ErrorHandling.ShowErrorMessage("LiveWorkoutDetails", this);
            }
            else
            {
                flRoot.Visibility = ViewStates.Visible;

                StartEkgVideo(Resource.Raw.ekg_video);

                // A blank preview name leaves contentUri null and hides the play button, so a
                // preview can only be started when an address exists.
                if (!string.IsNullOrWhiteSpace(SessionContext.LiveWorkout.MobileCDNPreviewObjectName))
                    contentUri = global::Android.Net.Uri.Parse(SessionContext.LiveWorkout.MobileCDNPreviewObjectName);
                else
                    btnPlay.Visibility = ViewStates.Invisible;

                // The warning appears whenever the user cannot watch; in the started case below,
                // the same flag also hides the start button.
                if (!SessionContext.LiveWorkout.CanWatch)
                {
                    tvWarning.Visibility = ViewStates.Visible;
                }

                //Has not started yet
                if (!SessionContext.LiveWorkout.EventStarted)
                {
                    btnStartSession.Visibility = ViewStates.Invisible;

                    // Normal-size screens skip the countdown; the Bluetooth setup below runs on
                    // every screen.
                    if (Session.ScreenLayout != ScreenLayout.SizeNormal)
                    {
                        //show countdown
                        rlCountdown.Visibility = tvNextLive.Visibility = ViewStates.Visible;

                        //start countdown
                        startTime = SessionContext.LiveWorkout.EventStartTime;
                        // OnResume may already have started a countdown before this continuation
                        // runs, and this check keeps a second timer from starting.
                        if (timer == null)
                            timer = new Timer(OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
                    }
                }
                else
                {
                    // Once the event has started the countdown is not used; instead, the live
                    // label appears and the start button is offered only to users who can watch.
                    btnStartSession.Visibility = !SessionContext.LiveWorkout.CanWatch ? ViewStates.Invisible : ViewStates.Visible;
                    tvLiveNow.Visibility = ViewStates.Visible;
                }
            }

            PopupHelper.DismissLoadingDialog(this);

            // Without Bluetooth hardware the whole monitor setup is skipped; OnResume shows the
            // alert for this case.
            if (bluetoothAdapter == null)
                return;

            if (!bluetoothAdapter.IsEnabled)
            {
                // While Bluetooth is off, the scanning indicators are hidden and no scan starts;
                // the user has to turn Bluetooth on and return to the screen.
                ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                PopupHelper.ShowAlertDialog(this, "", "Turn on Bluetooth to Allow FenveTro to Connect Accessories.", "OK", null);

            }
            else
            {
                // From Android 6 (API level M) on, BLE scan results need location permission
                // granted at run time, so scanning waits until that permission is granted.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    if (CheckSelfPermission(global::Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                    {
                        ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                        string[] PermissionsLocation =
                        {
                            global::Android.Manifest.Permission.AccessCoarseLocation,
                            global::Android.Manifest.Permission.AccessFineLocation
                        };

                        PopupHelper.ShowAlertDialog(this, "This app needs location access", "Please grant location access so this app can detect bluetooth devices.", "OK", (s, e) =>
                        {
                            // Request code 0 is the value OnRequestPermissionsResult checks before
                            // it starts scanning.
                            RequestPermissions(PermissionsLocation, 0);
                        });
                    }
                    else
                        StartScanning();
                }
                else
                {
                    StartScanning();
                }
            }
        }

        /// <summary>
        /// Runs every time the activity comes to the foreground, including right after OnCreate's
        /// synchronous part, before the details have loaded.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this);
            }

            // Each += here has a matching -= in OnPause; adding a handler again without removing
            // it would make it run twice per event.
            btnClose.Click += BtnClose_Click;
            vvEkgMedia.Completion += EkgVideo_Completion;
            btnPlay.Click += BtnPlay_Click;
            btnReScan.Click += BtnReScan_Click;
            btnStartSession.Click += BtnStartSession_Click;
            ibPurchase.Click += IbPurchase_Click;
            ErrorHandling.Refresh += ErrorHandling_Refresh;

            // LiveWorkout can still be null on the first resume, while the details are loading. A
            // countdown starts here only for an event that has not started, and only when none is
            // running.
            if (SessionContext.LiveWorkout != null && !SessionContext.LiveWorkout.EventStarted && timer == null)
            {
                //Adjust time to proper zone before counting down
                TimeZoneInfo deviceZone = TimeZoneInfo.Local;
                // Example: with an app zone of base +05:30 and a device zone of +01:00, a start of
                // 10:00 app time is 04:30 UTC and becomes 05:30 on the device, which is what
                // OnTick compares with DateTime.Now.
                TimeSpan checkZone = Session.AppTimeZone.BaseUtcOffset;

                // The start time is treated as being in the app's time zone, and it is converted
                // only when the base UTC offsets differ. The result is kept in startTime only, so
                // the shared LiveWorkout keeps the app-zone time for later resumes. Differences
                // caused by daylight saving are not covered, because only the base offsets are
                // compared.
                if (!checkZone.Equals(deviceZone.BaseUtcOffset))
                    startTime = TimeZoneInfo.ConvertTime(SessionContext.LiveWorkout.EventStartTime, Session.AppTimeZone, deviceZone);

                timer = new Timer(OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
            }

            if (bluetoothAdapter != null)
            {
                if (!bluetoothAdapter.IsEnabled)
                {
                    ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                    StartEkgVideo(Resource.Raw.ekg_video);
                }
                else
                {
                    // The list-click and adapter handlers are attached only while Bluetooth is on,
                    // matching OnPause, which removes them only in the same case.
                    WireupLocalHandlers();
                    WireupExternalHandlers();

                    // The EKG clip follows the connection state: the idle loop when no device is
                    // connected, and the continuous heart-rate loop when one already is.
                    if (adapter.ConnectedDevices.Count == 0)
                    {
                        StartEkgVideo(Resource.Raw.ekg_video);
                    }
                    else
                    {
                        StartEkgVideo(Resource.Raw.ekg_continuous_hr);
                    }
                }
            }
            else
            {
                ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                StartEkgVideo(Resource.Raw.ekg_video);
                PopupHelper.ShowAlertDialog(this, "", "Device does not support bluetooth", "OK", null);
            }

            // After a pause during preview playback, the player is rebuilt at the saved position
            // without auto-play. A preview that was never started, or that has finished, has
            // position 0 and is skipped.
            if (simpleExoPlayer == null && playerPosition > 0)
            {
                PreparePlayer(false);
            }
        }
        /// <summary>
        /// Undoes what OnResume set up: click handlers, adapter events, the countdown timer, the
        /// preview player and the EKG playback.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            btnClose.Click -= BtnClose_Click;
            btnPlay.Click -= BtnPlay_Click;
            btnStartSession.Click -= BtnStartSession_Click;
            vvEkgMedia.Completion -= EkgVideo_Completion;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;

            btnReScan.Click -= BtnReScan_Click;
            ibPurchase.Click -= IbPurchase_Click;

            if (bluetoothAdapter != null)
            {
                if (bluetoothAdapter.IsEnabled)
                {
                    // StopScanning is async void, so the scan can still be stopping after OnPause
                    // has returned.
                    StopScanning();
                    RemoveExternalHandlers();


                    if (lvDevice != null)
                        lvDevice.ItemClick -= DeviceList_ItemClick;
                }
            }

            // The countdown is not kept while paused; OnResume starts a new one if the event still
            // has not started.
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }

            // Shows the cover image over the video area while the player is released.
            ivLoading.Visibility = ViewStates.Visible;

            // ReleasePlayer saves the current position first, which is what OnResume uses to
            // restore playback.
            ReleasePlayer();
            StopEkgVideo();
            GC.Collect();
        }

        protected override async void OnDestroy()
        {
            base.OnDestroy();

            // Ends the error-alert subscription made in OnCreate.
            messenger.Unsubscribe<ErrorOccuredMessage>(token3);

            if (pbScan != null)
            {
                pbScan.Dispose();
                pbScan = null;
            }
            if (pbVid != null)
            {
                pbVid.Dispose();
                pbVid = null;
            }

            if (Session.FullScreenMessageHandler != null)
            {
                // DispatchMessage runs the target handler at once on this thread instead of
                // queueing the message.
                Session.FullScreenMessageHandler.DispatchMessage(new Message() { What = 1 });
            }

            // A scan that is still running is stopped, so it does not keep running after the
            // screen is gone.
            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }

            MessageHandler?.Dispose();

            // Tells messenger subscribers that the detail screen has closed, using false as the
            // flag.
            MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new DetailOpenedMessage(this, false));

            ReleasePlayer();
            RemoveExternalHandlers();

            GC.Collect();
        }

        /// <summary>
        /// Leaves like BtnClose_Click: every connected device is disconnected and the shared
        /// selection is cleared before Finish. base.OnBackPressed is not called.
        /// </summary>
        public override async void OnBackPressed()
        {
            //Disconnect Devices
            foreach (var connectedDevice in adapter.ConnectedDevices)
            {
                // A failure on one device is ignored, so the loop still tries to disconnect the
                // others.
                try
                {
                    await adapter.DisconnectDeviceAsync(connectedDevice);
                }
                catch (Exception exc)
                {}
            }

            // Clears the device and service kept in App.Current.State, so later code does not use
            // a link that is being closed.
            App.Current.State.SelectedDevice = null;
            App.Current.State.SelectedService = null;
            Finish();
        }

        /// <summary>
        /// Handles the answer to the location request made in OnCreate.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == 0)
            {
                // Only the first result is checked; it belongs to AccessCoarseLocation, the first
                // entry in the requested array, so granting coarse location alone is enough to
                // start scanning.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    StartScanning();
                    Toast b = Toast.MakeText(this, "Bluetooth result permission granted.", ToastLength.Long);
                    b.Show();
                }
                else
                {
                    // On denial the scanning indicators are hidden and no new request is made;
                    // scanning stays off until the permission is granted.
                    ivSearching.Visibility = ViewStates.Gone;

                    if (pbScan != null)
                        pbScan.Visibility = ViewStates.Gone;

                    Toast a = Toast.MakeText(this, "Location services for DORVEFEN YOGA NOW must be active to access your bluetooth heartrate monitor.", ToastLength.Long);
                    a.Show();
                }
            }
        }

        /// <summary>
        /// Reloads the screen: a fresh instance of this view model's activity is opened, then this
        /// one finishes.
        /// </summary>
        async void ErrorHandling_Refresh(object sender, bool e)
        {
            await NavigateTo<LiveWorkoutDetailsViewModel>(true);
            Finish();
        }

        /// <summary>
        /// Runs on a timer pool thread. The difference is computed there, and the view updates are
        /// posted to the UI thread.
        /// </summary>
        void OnTick(object state)
        {
            if (tvDays != null)
            {
                // Example: 1 day, 2 h, 3 min and 4 s before the start, the fields show 01, 02, 03
                // and 04. D2 only sets a minimum width, so 120 days shows as 120.
                TimeSpan timeDiff = startTime.Subtract(DateTime.Now);

                RunOnUiThread(() =>
                {
                    if (timeDiff.TotalSeconds >= 0)
                    {
                        tvDays.Text = timeDiff.Days.ToString("D2");
                        tvHours.Text = timeDiff.Hours.ToString("D2");
                        tvMinutes.Text = timeDiff.Minutes.ToString("D2");
                        tvSeconds.Text = timeDiff.Seconds.ToString("D2");
                    }

                    //Stop timer when countdown hits 0
                    if (timeDiff.TotalSeconds <= 0)
                    {
                        timer?.Dispose();
                        timer = null;
                    }
                });
            }
        }

        /// <summary>
        /// Given to the HRM loading dialog as its cancel action. It runs on a pool thread, cancels
        /// the pending cached connect and then restarts the search.
        /// </summary>
        void BtnCancelHrm_Click()
        {
            Task.Run(async () =>
            {
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                    // The old source has just been cancelled, so a new one is created; without it,
                    // the next cached connect would fail at once.
                    cancellationTokenSource = new CancellationTokenSource();
                    StopUpdates();

                    PopupHelper.DismissLoadingDialogHrm(this);

                    // A device chosen before the cancel is disconnected, then the rescan handler
                    // shows the scanning UI and starts a new scan.
                    if (deviceToConnect != null)
                    {
                        try
                        {
                            await adapter.DisconnectDeviceAsync(deviceToConnect);
                            BtnReScan_Click(btnReScan, new EventArgs());
                        }
                        catch (Exception exc)
                        {}
                    }
                }
            });
        }
        /// <summary>
        /// Example: on the first press with a low battery, the flag is set and the dialog is shown;
        /// its callback calls this method again with null arguments, the battery test is skipped,
        /// and the start goes ahead.
        /// </summary>
        async void BtnStartSession_Click(object sender, EventArgs e)
        {
            if (!IsBatteryLevelChecked && DeviceStatusHelper.Battery.IsBatteryLow(this))
            {

                IsBatteryLevelChecked = true;

                PopupHelper.ShowBatteryLowDialog(this, () =>
                {
                    BtnStartSession_Click(null, null);
                });

                return;
            }

            // When the event has not started, or the user cannot watch, the press acts as close:
            // devices are disconnected and the screen finishes.
            if (SessionContext.LiveWorkout.EventStarted)
            {
                if (SessionContext.LiveWorkout.CanWatch)
                {
                    // Trial users get a fresh access check on a pool thread, and only
                    // viewModel.LiveWorkoutDetails.CanWatch decides whether the session starts.
                    if (SecurityContext.UserRoleType == "Trial")
                    {
                        PopupHelper.ShowLoadingDialog(this, "Loading");
                        await Task.Run(() =>
                        {
                            //check if the user's trial has expired
                            viewModel.CheckAccessForLiveWorkout();
                        });
                        PopupHelper.DismissLoadingDialog(this);

                        if (viewModel.HasException)
                        {
                            PopupHelper.ShowAlertDialog(this, "", "Could not start workout.\nMake sure you are connected to the internet and try again.", "OK", null);
                        }
                        else
                        {
                            if (viewModel.LiveWorkoutDetails.CanWatch)
                            {
                                // The preview player is released, saving its position, before the
                                // session command runs; then the close message is published and
                                // this screen finishes.
                                ReleasePlayer();

                                viewModel.StartSession.Execute(null);

                                messenger.Publish(new CloseSessionMessage(this, 2));
                                Finish();
                            }
                            else
                            {
                                PopupHelper.ShowAlertDialog(this, "Subscription Error", "Could not start Live Workout\nYou have no access to start live workout.", "OK", null);
                                // Without access, the start button is hidden so the user cannot
                                // retry on this screen.
                                btnStartSession.Visibility = ViewStates.Invisible;
                            }
                        }

                    }
                    else
                    {
                        // Other roles only need a network connection. In this branch the screen is
                        // not finished after the session command runs.
                        if (DownloadSupport.IsNetworkAvailable(this))
                        {
                            ReleasePlayer();
                            viewModel.StartSession.Execute(null);
                        }
                        else
                        {
                            PopupHelper.ShowAlertDialog(this, "", "Could not start workout.\nMake sure you are connected to the internet and try again.", "OK", null);
                        }
                    }
                }
                else
                    BtnClose_Click(this, new EventArgs());
            }
            else
                BtnClose_Click(this, new EventArgs());
        }

        /// <summary>
        /// Returns to the scanning state: the cached monitor is removed under the condition
        /// described above, notifications stop, devices are disconnected, the UI is reset, and a
        /// scan starts whose timeout decides what happens next.
        /// </summary>
        async void BtnReScan_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("Re-scanHRMButton");

            // The cached monitor that ConnectCachedHrm would reconnect is deleted when it was
            // saved with an Id, whether or not its row has a UserId.
            if (databaseService.Count<HeartrateMonitor>() > 0)
            {
                var cachedDevice = databaseService.GetItem<HeartrateMonitor>();

                if (cachedDevice != null && cachedDevice.Id != 0)
                    databaseService.DeleteItem(cachedDevice);
            }
            //Disconnect Devices

            StopUpdates();

            IReadOnlyList<IDevice> devicesConnectedOnBtnRescan;

            // When the user has picked a device, only that device is disconnected; otherwise every
            // device the adapter reports as connected is.
            if (deviceToConnect != null)
            {
                var listDevices = new List<IDevice>() { deviceToConnect };
                devicesConnectedOnBtnRescan = listDevices;
            }
            else
            {
                devicesConnectedOnBtnRescan = adapter.ConnectedDevices;
            }

            foreach (var connectedDevice in devicesConnectedOnBtnRescan)
            {
                try
                {
                    await adapter.DisconnectDeviceAsync(connectedDevice);
                }
                catch (Exception exc)
                {}
            }


            // The views are reset on the UI thread, because this handler is also called from
            // pool-thread and event callbacks.
            RunOnUiThread(() =>
            {
                ivSearching.SetImageBitmap(Session.ScanningEllipse);
                ivHrDetected.Visibility = ViewStates.Invisible;
                btnReScan.Visibility = ViewStates.Invisible;
                lvDevice.Visibility = ViewStates.Invisible;
                ivSmallHeart.Visibility = ViewStates.Invisible;
                ivBiggerHeart.Visibility = ViewStates.Invisible;
                ivCircleHeart.Visibility = ViewStates.Invisible;
                ibPurchase.Visibility = ViewStates.Invisible;
                tvHr.Visibility = ViewStates.Invisible;
                tvBpm.Visibility = ViewStates.Invisible;
                pbScan.Visibility = ViewStates.Visible;
            });

            await adapter.StartScanningForDevicesAsync();
        }

        /// <summary>
        /// Starts the preview when there is a network connection, or when
        /// SessionContext.WorkoutDetails reports the workout as downloaded.
        /// </summary>
        void BtnPlay_Click(object sender, EventArgs e)
        {
            if (DownloadSupport.IsNetworkAvailable(this) || SessionContext.WorkoutDetails.IsDownloaded)
            {
                videoCompleted = false;

                // On normal-size screens the warning and live labels would overlap the video, so
                // they are hidden while it plays; Video_Completion shows the live label again.
                if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                    tvWarning.Visibility = tvLiveNow.Visibility = ViewStates.Invisible;

                pbVid.Visibility = ViewStates.Visible;

                btnPlay.Visibility = ViewStates.Invisible;
                ivThumbnail.Visibility = ViewStates.Invisible;
                // The cover shows the dark background colour until playback is ready;
                // OnPlayerStateChanged then hides it.
                ivLoading.SetImageResource(global::Android.Resource.Color.BackgroundDark);

                // A new player is built only when none exists; when one does, the press only
                // changes the views.
                if (simpleExoPlayer == null)
                {
                    PreparePlayer(true);
                }

            }
            else
                PopupHelper.ShowAlertDialog(this, "Workouts", "Could not start video.\nMake sure you are connected to the internet and try again.", "OK", null);
        }

        /// <summary>
        /// Every connected device is disconnected, with failures ignored, and the shared selection
        /// is cleared before Finish, the same steps as OnBackPressed.
        /// </summary>
        async void BtnClose_Click(object sender, EventArgs e)
        {
            foreach (var connectedDevice in adapter.ConnectedDevices)
            {
                try
                {
                    await adapter.DisconnectDeviceAsync(connectedDevice);
                }
                catch (Exception exc)
                {}
            }

            App.Current.State.SelectedDevice = null;
            App.Current.State.SelectedService = null;
            Finish();
        }

        void IbPurchase_Click(object sender, EventArgs e)
        {
            // Opens the purchase address from Session in whichever app handles ACTION_VIEW for it.
            Intent i = new Intent(Intent.ActionView, Session.GetPurchaseHrmUri(this));
            StartActivity(i);
        }
        #region BLUETOOTH STUFFS

        /// <summary>
        /// The tapped row's device is connected. Success is handled by Adapter_DeviceConnected
        /// through the adapter event; this method only handles failure.
        /// </summary>
        async void DeviceList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            System.Console.Write("ItemClick: " + devicesAdapter.Items[e.Position]);

            // The scan is stopped first so that its timeout does not rebuild the list while the
            // connection is in progress.
            StopScanning();

            lvDevice.ClearFocus();

            // The selection is posted so that it runs after the pending layout pass of the list.
            lvDevice.Post(() =>
            {
                lvDevice.SetSelection(e.Position);
            });

            lvDevice.SetItemChecked(e.Position, true);

            deviceToConnect = devicesAdapter.Items[e.Position];

            PopupHelper.ShowLoadingDialogHrm(this, "Connecting to " + deviceToConnect.Name, BtnCancelHrm_Click);
            try
            {
                // Both flags are on by default; above API level M the first flag is turned off and
                // the second stays on. The same choice is made in ConnectCachedHrm.
                ConnectParameters connectParams = new ConnectParameters(true, true);

                if (Build.VERSION.SdkInt > BuildVersionCodes.M)
                {
                    connectParams = new ConnectParameters(false, true);
                }

                await adapter.ConnectToDeviceAsync(devicesAdapter[e.Position], connectParams);
            }
            catch (Exception ex)
            {
                // On failure the dialog is closed, a toast is posted to the main looper, and the
                // rescan handler restarts the search.
                PopupHelper.DismissLoadingDialogHrm(this);
                Handler handler = new Handler(Looper.MainLooper);
                handler.Post(() =>
                {
                    Toast.MakeText(this, "An error occured.", ToastLength.Long).Show();
                });

                BtnReScan_Click(btnReScan, new EventArgs());
            }

            // The scan spinner is hidden whether the connect succeeded or not.
            if (pbScan != null)
                pbScan.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// D-pad centre plays the preview when the play button is visible and otherwise shows the
        /// player controls. The key is still passed to the base handler.
        /// </summary>
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.DpadCenter)
            {
                if (btnPlay != null && btnPlay.Visibility == ViewStates.Visible)
                {
                    btnPlay.PerformClick();
                }
                else
                {
                    workoutMediaController?.ShowController();
                }
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// async void, and any exception is swallowed. With no connected device it shows the
        /// indicators and scans; with one already connected it shows the detected state instead.
        /// </summary>
        async void StartScanning()
        {
            try
            {
                if (adapter == null) return;

                // When a scan is already running, only the idle EKG loop is restarted, so a second
                // scan is not started.
                if (adapter.IsScanning)
                {
                    StartEkgVideo(Resource.Raw.ekg_video);
                    return;
                }
                if (adapter.ConnectedDevices.Count == 0)
                {
                    RunOnUiThread(() =>
                    {
                        ivSearching.Visibility = pbScan.Visibility = ViewStates.Visible;
                    });
                    // The scan's result is handled in Adapter_ScanTimeoutElapsed once it times
                    // out.
                    await adapter.StartScanningForDevicesAsync();
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        ivSearching.SetImageBitmap(Session.HrDetected);
                        //Show re-scan
                        btnReScan.Visibility = ViewStates.Visible;

                        //Hide loader since we already have a connection
                        pbScan.Visibility = ViewStates.Gone;
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// async void; callers continue before the scan has stopped.
        /// </summary>
        async void StopScanning()
        {
            //Stop scanning for device
            if (adapter.IsScanning)
            {
                System.Console.WriteLine("Still scanning, stopping the scan and reseting the right button");
                await adapter.StopScanningForDevicesAsync();
            }
        }

        /// <summary>
        /// Called when a scan times out while the database holds a monitor. It connects to the
        /// first discovered device whose MAC address equals the stored DeviceAddress and shows the
        /// pairing reward on success.
        /// </summary>
        async Task ConnectCachedHrm()
        {
            if (adapter.DiscoveredDevices.Count > 0)
            {
                var hrmDevice = databaseService.GetItem<HeartrateMonitor>();

                foreach (var deviceFromDevicesDisc in adapter.DiscoveredDevices)
                {
                    //if device is not null
                    if (deviceFromDevicesDisc.NativeDevice != null)
                    {
                        var device = (BluetoothDevice)deviceFromDevicesDisc.NativeDevice;

                        // Devices are matched by hardware address, not by name, so a monitor that
                        // was renamed is still found.
                        if (device.Address.Equals(hrmDevice.DeviceAddress))
                        {
                            PopupHelper.ShowLoadingDialogHrm(this, "Connecting to " + deviceFromDevicesDisc.Name, BtnCancelHrm_Click);
                            try
                            {
                                ConnectParameters connectParams = new ConnectParameters(true, true);

                                if (Build.VERSION.SdkInt > BuildVersionCodes.M)
                                {
                                    connectParams = new ConnectParameters(false, true);
                                }
                                // This is the only connect call that passes the shared token, so
                                // BtnCancelHrm_Click can cancel it. After a cancel the source is
                                // replaced, so a later cached connect gets a fresh token.
                                await adapter.ConnectToDeviceAsync(deviceFromDevicesDisc, connectParams, cancellationTokenSource.Token);
                            }
                            catch (Exception ex)
                            {
                                PopupHelper.DismissLoadingDialogHrm(this);
                                RunOnUiThread(() =>
                                {
                                    Handler handler = new Handler(Looper.MainLooper);
                                    handler.Post(() =>
                                    {
                                        Toast.MakeText(this, "An error occured.", ToastLength.Long).Show();
                                    });
                                });

                                BtnReScan_Click(btnReScan, new EventArgs());
                                return;
                            }

                            // The loading dialog and the pairing reward are reached only when the
                            // connect call did not throw, because the catch returns.
                            PopupHelper.DismissLoadingDialog(this);

                            // deviceToConnect is set only after a successful connect, so a later
                            // rescan disconnects only this device.
                            deviceToConnect = deviceFromDevicesDisc;

                            if (pbScan != null)
                            {
                                RunOnUiThread(() =>
                                {
                                    pbScan.Visibility = ViewStates.Gone;
                                });
                            }

                            // The pairing reward is requested only for users who have not paired a
                            // monitor before and only while online.
                            if (!SecurityContext.PairedHRM && DownloadSupport.IsNetworkAvailable(this))
                            {
                                PopupHelper.ShowLoadingDialog(this, "");
                                await Task.Run(() =>
                                {
                                    viewModel.EarnPointsForHRMPairing();
                                });
                                PopupHelper.DismissLoadingDialog(this);
                            }
                            return;
                        }

                    }

                }

            }

            // Reached when nothing was discovered or no address matched. Retry keeps the cached
            // row, so the next timeout tries the same address; Rescan deletes every stored
            // monitor, so the next timeout lists devices instead.
            PopupHelper.ShowAlertDialog(this, "", "Could not connect to the previously used heart rate monitor", "Retry", async (se, de) =>
             {
                 ivSearching.SetImageBitmap(Session.ScanningEllipse);
                 btnReScan.Visibility = ViewStates.Invisible;
                 pbScan.Visibility = ViewStates.Visible;
                 lvDevice.Visibility = ViewStates.Invisible;
                 ivSmallHeart.Visibility = ViewStates.Invisible;
                 ivBiggerHeart.Visibility = ViewStates.Invisible;
                 ibPurchase.Visibility = ViewStates.Invisible;
                 ivCircleHeart.Visibility = ViewStates.Invisible;
                 await adapter.StartScanningForDevicesAsync();
             }, "Rescan", async (se, de) =>
             {
                 databaseService.DeleteItems<HeartrateMonitor>();
                 ivSearching.SetImageBitmap(Session.ScanningEllipse);
                 btnReScan.Visibility = ViewStates.Invisible;
                 pbScan.Visibility = ViewStates.Visible;
                 lvDevice.Visibility = ViewStates.Invisible;
                 ivSmallHeart.Visibility = ViewStates.Invisible;
                 ivBiggerHeart.Visibility = ViewStates.Invisible;
                 ibPurchase.Visibility = ViewStates.Invisible;
                 ivCircleHeart.Visibility = ViewStates.Invisible;
                 await adapter.StartScanningForDevicesAsync();
             });

        }

        /// <summary>
        /// Fire-and-forget on a pool thread: the value handler is removed and notifications are
        /// stopped for the selected service. It does nothing when no service is selected, and
        /// callers go on before it finishes.
        /// </summary>
        void StopUpdates()
        {
            Task.Run(async () =>
            {
                if (App.Current.State.SelectedService != null)
                {
                    var characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));
                    characteristic.ValueUpdated -= Characteristic_ValueUpdated;
                    await characteristic.StopUpdatesAsync();
                }
            });
        }
        #endregion

        #region EXTERNAL HANDLERS
        /// <summary>
        /// Attached to DeviceConnectionLost. The heart-rate views are always reset; the chosen
        /// device is disconnected and forgotten only when its address equals the cached monitor's.
        /// </summary>
        async void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            try
            {
                RunOnUiThread(() =>
                {
                    tvHr.Visibility = ViewStates.Invisible;
                    tvBpm.Visibility = ViewStates.Invisible;
                    ivBiggerHeart.Visibility = ViewStates.Invisible;
                    ivSmallHeart.Visibility = ViewStates.Invisible;
                    ivSearching.SetImageBitmap(Session.NoHrm);
                });

                // deviceToConnect may be null when the lost device was never chosen here;
                // deviceToDC is then null and the cleanup below is skipped.
                var deviceToDC = (BluetoothDevice)deviceToConnect?.NativeDevice;
                var cachedDevice = databaseService.GetItem<HeartrateMonitor>();

                if (deviceToDC != null && cachedDevice.DeviceAddress.Equals(deviceToDC.Address))
                {
                    try
                    {
                        await adapter.DisconnectDeviceAsync(deviceToConnect);
                    }
                    catch (Exception exc)
                    {}

                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;

                    deviceToConnect = null;

                    StartEkgVideo(Resource.Raw.ekg_video);
                }

                // The shared selection is cleared whether or not the address matched.
                App.Current.State.SelectedService = null;
                App.Current.State.SelectedDevice = null;
            }
            catch (Exception exc)
            {
                System.Console.Write(exc.Message);
            }

        }

        /// <summary>
        /// Raised for every successful connect, from either the list or the cached path. It shows
        /// the detected state, stores the monitor, selects the service and subscribes to the
        /// characteristic.
        /// </summary>
        async void Adapter_DeviceConnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            RunOnUiThread(() =>
            {
                lvDevice.Visibility = ViewStates.Invisible;

                ivSearching.SetImageBitmap(Session.HrDetected);
                ivHrDetected.Visibility = ViewStates.Invisible;
                btnReScan.Visibility = ViewStates.Visible;
                pbScan.Visibility = ViewStates.Gone;
                tvHr.Visibility = ViewStates.Visible;
                tvBpm.Visibility = ViewStates.Visible;
            });

            // The scan is stopped so its timeout does not replace the connected state with a
            // device list.
            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }

            var device = (BluetoothDevice)e.Device.NativeDevice;
            //Cache the Connected HRM
            if (device != null)
            {
                HeartrateMonitor hrm;

                // When a row already exists, the new one is written with Id 1, which matches
                // BtnReScan's Id != 0 test; otherwise it is written with the current user's id and
                // no Id set.
                if (databaseService.Count<HeartrateMonitor>() > 0)
                {
                    hrm = new HeartrateMonitor()
                    {
                        DeviceAddress = device.Address,
                        DeviceName = device.Name,
                        Id = 1
                    };
                }
                else
                {
                    hrm = new HeartrateMonitor()
                    {
                        DeviceAddress = device.Address,
                        DeviceName = device.Name,
                        UserId = SecurityContext.UserId
                    };
                }

                databaseService.InsertUpdateItem(hrm);
            }

            StartEkgVideo(Resource.Raw.ekg_continuous_hr);
            App.Current.State.SelectedDevice = e.Device;

            try
            {
                // A failed service lookup keeps the device as deviceToConnect, so the rescan
                // disconnects only this device and starts a new search.
                App.Current.State.SelectedService = await e.Device.GetServiceAsync(Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb"));
            }
            catch (Exception exc)
            {
                deviceToConnect = e.Device;
                BtnReScan_Click(btnReScan, new EventArgs());
            }

            if (App.Current.State.SelectedService != null)
            {
                var characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));

                try
                {
                    // If notifications cannot start, the device is disconnected, the shared
                    // selection and deviceToConnect are cleared, and the idle EKG loop returns.
                    await characteristic.StartUpdatesAsync();
                }
                catch (Exception exc)
                {
                    try
                    {
                        await adapter.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
                    }
                    catch (Exception exce)
                    {}

                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;
                    deviceToConnect = null;
                    StartEkgVideo(Resource.Raw.ekg_video);
                }

                // StopUpdates removes this subscription again before a rescan.
                characteristic.ValueUpdated += Characteristic_ValueUpdated;
            }


            // Closes the HRM dialog opened by DeviceList_ItemClick or ConnectCachedHrm.
            PopupHelper.DismissLoadingDialogHrm(this);

            if (!SecurityContext.PairedHRM && DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowLoadingDialog(this, "");
                await Task.Run(() =>
                {
                    viewModel.EarnPointsForHRMPairing();
                });
                PopupHelper.DismissLoadingDialog(this);
            }
        }

        /// <summary>
        /// Raised on the BLE callback thread for each notification. The value is captured before
        /// posting, and the byte at index 1 is shown as the reading, so a value of [0, 72] displays
        /// 72.
        /// </summary>
        void Characteristic_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs args)
        {
            var bytes = args.Characteristic.Value;

            // Values shorter than two bytes are ignored and leave the last reading on screen.
            if (bytes.Length > 1)
            {
                RunOnUiThread(() =>
                {
                    var bpm = bytes[1];

                    var toShow = bpm.ToString();

                    // The bigger heart switches visibility on every update, so the heart pulses
                    // once per reading.
                    if (ivBiggerHeart.Visibility == ViewStates.Visible)
                        ivBiggerHeart.Visibility = ViewStates.Invisible;
                    else
                        ivBiggerHeart.Visibility = ViewStates.Visible;

                    ivSmallHeart.Visibility = ViewStates.Visible;
                    ivSmallHeart.SetImageBitmap(Session.SmallHeart);
                    tvHr.Text = toShow;
                });
            }
        }

        /// <summary>
        /// Runs at the end of each scan. A stored monitor leads to ConnectCachedHrm, which is not
        /// awaited; otherwise the discovered devices are filtered into the pick list.
        /// </summary>
        void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                pbScan.Visibility = ViewStates.Gone;
                btnReScan.Visibility = ViewStates.Visible;
            });

            if (bluetoothAdapter != null)
            {
                if (bluetoothAdapter.IsEnabled)
                {
                    if (databaseService.Count<HeartrateMonitor>() > 0)
                    {
                        ConnectCachedHrm();
                    }
                    else
                    {
                        //if NO cached HRM on database
                        var devicesList = new List<IDevice>();
                        // Kept only when all of these hold: the class is Health or Uncategorized,
                        // the type is LE only, and the name is not blank. A named Health LE device
                        // is listed, while a dual-mode or unnamed device is left out.
                        foreach (var deviceFromDevicesDisc in adapter.DiscoveredDevices)
                        {
                            var device = (BluetoothDevice)deviceFromDevicesDisc.NativeDevice;
                            if (device.BluetoothClass != null)
                            {
                                if (device.BluetoothClass.MajorDeviceClass == MajorDeviceClass.Health || device.BluetoothClass.MajorDeviceClass == MajorDeviceClass.Uncategorized)
                                {
                                    if (device.Type == BluetoothDeviceType.Le)
                                    {
                                        if (!string.IsNullOrWhiteSpace(deviceFromDevicesDisc.Name))
                                        {
                                            devicesList.Add(deviceFromDevicesDisc);
                                        }
                                    }
                                }
                            }
                        }

                        RunOnUiThread(() =>
                        {
                            // With no candidates, the no-monitor image and the purchase button are
                            // shown instead of a list.
                            if (devicesList.Count == 0)
                            {
                                ivSearching.SetImageBitmap(Session.NoHrm);
                                ivCircleHeart.Visibility = ViewStates.Visible;
                                ibPurchase.Visibility = ViewStates.Visible;
                                return;
                            }

                            // The row order here is the order DeviceList_ItemClick uses to index
                            // devicesAdapter.
                            devicesAdapter = new DevicesAdapter(this, devicesList.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList());
                            lvDevice.Adapter = devicesAdapter;
                            lvDevice.Visibility = ViewStates.Visible;
                            ivSearching.SetImageBitmap(Session.SelectToPair);
                            ivHrDetected.Visibility = ViewStates.Visible;
                            if (ivSmallHeart.Visibility == ViewStates.Visible)
                            {
                                ivSmallHeart.Visibility = ViewStates.Invisible;
                            }
                        });
                    }

                }
                else
                {
                    // Bluetooth was turned off during the scan: the adapter handlers are removed,
                    // so connection events stop arriving until a later resume with Bluetooth on
                    // adds them again.
                    RunOnUiThread(() =>
                    {
                        ivSearching.Visibility = ViewStates.Invisible;
                        btnReScan.Visibility = ViewStates.Invisible;
                    });
                    RemoveExternalHandlers();
                    PopupHelper.ShowAlertDialog(this, "", "Please check your bluetooth connection.", "OK", null);
                }
            }
        }
        #endregion

        /// <summary>
        /// A new track selector is built on each call, while the player and controller are created
        /// only when missing. The player seeks to the saved position and is prepared with a new
        /// media source only when a preparation is pending.
        /// </summary>
        private void PreparePlayer(bool playWhenReady)
        {
            var bandwidthMeter = new DefaultBandwidthMeter();
            var videoTrackSelectionFactory = new AdaptiveTrackSelection.Factory(bandwidthMeter);
            trackSelector = new DefaultTrackSelector(videoTrackSelectionFactory);
            trackSelector.SetParameters(new DefaultTrackSelector.ParametersBuilder().Build());
            lastSeenTrackGroupArray = null;

            if (simpleExoPlayer == null)
            {
                simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                simpleExoPlayer.AddListener(this);

                // The seek happens before Prepare, so playback starts at the position
                // ReleasePlayer saved, or at 0 for a fresh preview or a replay.
                simpleExoPlayer.SeekTo(playerPosition);

                //initialize the player
                playerNeedsPrepare = true;

                PlayerControlExo playerControlExo = new PlayerControlExo(simpleExoPlayer);
            }

            if (workoutMediaController == null)
            {
                workoutMediaController = new ExoMediaController(this, flVideo, simpleExoPlayer, simpleExoView, "","","","", false);
            }

            workoutMediaController.TrackSelector = trackSelector;

            if (playerNeedsPrepare)
            {
                simpleExoPlayer.Prepare(GetMediaSource());
                playerNeedsPrepare = false;
            }

            // false is passed from OnResume, so a resumed preview waits paused at its old
            // position; true is passed from the play button, which starts playback as soon as it
            // can.
            simpleExoPlayer.PlayWhenReady = playWhenReady;

            simpleExoView.Player = simpleExoPlayer;
        }

        /// <summary>
        /// The media source is chosen from the address text. Example: an address containing m3u8
        /// gives an HLS source; any other address is read by an extractor, through the local data
        /// source when it contains FilesDir's path and over HTTP otherwise.
        /// </summary>
        IMediaSource GetMediaSource()
        {
            MediaContentType mediaType;

            if (!contentUri.ToString().Contains("m3u8"))
                mediaType = MediaContentType.Other;
            else
                mediaType = MediaContentType.Hls;

            var bandwidthMeterA = new DefaultBandwidthMeter();
            IDataSourceFactory mediaDataSourceFactory = new DefaultHttpDataSourceFactory(Util.GetUserAgent(this, "Workout"), bandwidthMeterA, 0, 0, true);
            IDataSourceFactory dataSourceFactory = new DefaultDataSourceFactory(this, Util.GetUserAgent(this, "Workout"));

            switch (mediaType)
            {
                case MediaContentType.Hls:
                    return new Com.Google.Android.Exoplayer2.Source.Hls.HlsMediaSource(contentUri, mediaDataSourceFactory, null, null);
                case MediaContentType.Other:
                    var extractorsFactory = new Com.Google.Android.Exoplayer2.Extractor.DefaultExtractorsFactory();
                    if (contentUri.ToString().Contains(this.FilesDir.AbsolutePath))
                        return new ExtractorMediaSource(contentUri, dataSourceFactory, extractorsFactory, null, null);
                    else
                        return new ExtractorMediaSource(contentUri, mediaDataSourceFactory, extractorsFactory, null, null);
                default:
                    // Only Hls and Other are ever assigned above, so this branch is not reached.
                    return new Com.Google.Android.Exoplayer2.Source.Hls.HlsMediaSource(contentUri, mediaDataSourceFactory, null, null);
            }
        }

        /// <summary>
        /// The position is saved before release so that the next PreparePlayer call can seek back
        /// to it. A null player marks the released state.
        /// </summary>
        private void ReleasePlayer()
        {
            if (simpleExoPlayer != null)
            {
                playerPosition = simpleExoPlayer.CurrentPosition;
                simpleExoPlayer.Release();
                simpleExoPlayer = null;
            }
        }

        /// <summary>
        /// The player is rebuilt with the same play-when-ready state, passing through ReleasePlayer
        /// so the position is kept.
        /// </summary>
        public void OnAudioCapabilitiesChanged(Com.Google.Android.Exoplayer2.Audio.AudioCapabilities audioCapabilities)
        {
            if (simpleExoPlayer == null)
            {
                return;
            }

            bool resumeAtivityPlayer = simpleExoPlayer.PlayWhenReady;
            ReleasePlayer();
            PreparePlayer(resumeAtivityPlayer);
        }

        public void SurfaceChanged(global::Android.Views.ISurfaceHolder holder, global::Android.Graphics.Format format, int width, int height)
        { }

        /// <summary>
        /// The surface is attached only when a player exists; with no player there is nothing to
        /// attach.
        /// </summary>
        public void SurfaceCreated(global::Android.Views.ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.SetVideoSurface(holder.Surface);
            }
        }

        public void SurfaceDestroyed(global::Android.Views.ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.ClearVideoSurface();
                simpleExoPlayer.ClearVideoSurfaceHolder(holder);
            }
        }

        public void OnLoadingChanged(bool p0)
        { }

        /// <summary>
        /// The toast is posted to the main looper, and the flag makes the next PreparePlayer call
        /// prepare a fresh media source. The controls are shown so the user can act.
        /// </summary>
        public void OnPlayerError(Com.Google.Android.Exoplayer2.ExoPlaybackException p0)
        {
            if (p0 != null)
            {
                Handler handler = new Handler(Looper.MainLooper);

                handler.Post(() =>
                {
                    Toast.MakeText(this, "An error occured. Please try again.", ToastLength.Long).Show();
                });
            }

            playerNeedsPrepare = true;
            workoutMediaController?.ShowController();
        }

        /// <summary>
        /// Only states 2, 3 and 4 are handled: 2 shows the video spinner, 3 hides the spinner and
        /// the cover, and 4 shows the controls and runs Video_Completion.
        /// </summary>
        public void OnPlayerStateChanged(bool p0, int p1)
        {
            if (p1 == 4)
                workoutMediaController?.ShowController();

            switch (p1)
            {
                case 2:
                    {
                        pbVid.Visibility = ViewStates.Visible;
                    }
                    break;
                case 4:
                    {
                        pbVid.Visibility = ViewStates.Gone;
                        Video_Completion(simpleExoPlayer, new EventArgs());
                    }
                    break;
                case 3:
                    pbVid.Visibility = ViewStates.Gone;
                    ivLoading.Visibility = ViewStates.Invisible;
                    break;
                default:
                    break;
            }
        }

        public void OnPositionDiscontinuity()
        { }

        public void OnPlaybackParametersChanged(Com.Google.Android.Exoplayer2.PlaybackParameters p0)
        { }

        public void OnRepeatModeChanged(int p0)
        { }

        public void OnPositionDiscontinuity(int p0)
        { }

        public void OnSeekProcessed()
        { }

        public void OnShuffleModeEnabledChanged(bool p0)
        { }

        public void OnTimelineChanged(Com.Google.Android.Exoplayer2.Timeline p0, Java.Lang.Object p1, int p2)
        { }

        public void OnTracksChanged(Com.Google.Android.Exoplayer2.Source.TrackGroupArray p0, Com.Google.Android.Exoplayer2.Trackselection.TrackSelectionArray p1)
        {
            // The same track group array as the last call means nothing changed, so the track
            // check is skipped.
            if (p0 == lastSeenTrackGroupArray)
            {
                return;
            }
            var mappedTrackInfo = ((MappingTrackSelector)trackSelector)?.CurrentMappedTrackInfo;

            if (mappedTrackInfo != null)
            {
                mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.C.TrackTypeVideo);
                mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.C.TrackTypeAudio);

                // The controller's track check runs only once the selector has mapped track info.
                workoutMediaController.CheckTrackInfo();
            }



            lastSeenTrackGroupArray = p0;
        }

        #region HELPERS
        /// <summary>
        /// Resets the preview to its replay state: the live label comes back, fullscreen is left,
        /// the player is released, and the position goes back to 0 so the next play starts from the
        /// beginning.
        /// </summary>
        void Video_Completion(object sender, EventArgs e)
        {
            if (Session.ScreenLayout == ScreenLayout.SizeNormal && SessionContext.LiveWorkout.EventStarted)
            {
                tvLiveNow.Visibility = ViewStates.Visible;
            }

            //automatically exit fullscreen
            if (flVideo.LayoutParameters.Height == Resources.DisplayMetrics.HeightPixels)
            {
                workoutMediaController.BtnFullscreen_Click(this, new EventArgs());
            }

            //if currently playing, then release the player
            if (simpleExoPlayer != null)
            {
                ReleasePlayer();
            }

            playerPosition = 0;
            ivLoading.SetImageDrawable(null);
            ivLoading.SetImageResource(Resource.Drawable.ic_replay_grey);

            ivLoading.Visibility = ivThumbnail.Visibility = btnPlay.Visibility = ViewStates.Visible;

            videoCompleted = true;
        }

        /// <summary>
        /// Restarts the EKG clip from the beginning each time it completes.
        /// </summary>
        void EkgVideo_Completion(object sender, EventArgs e)
        {
            vvEkgMedia.SeekTo(0);
            vvEkgMedia.Start();
        }

        void WireupLocalHandlers()
        {
            lvDevice.ItemClick += DeviceList_ItemClick;
        }

        /// <summary>
        /// These three adapter events drive the monitor flow; RemoveExternalHandlers removes the
        /// same three.
        /// </summary>
        void WireupExternalHandlers()
        {
            adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnected += Adapter_DeviceConnected;
            adapter.DeviceConnectionLost += Adapter_DeviceDisconnected;
        }

        void RemoveExternalHandlers()
        {
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnected -= Adapter_DeviceConnected;
            adapter.DeviceConnectionLost -= Adapter_DeviceDisconnected;
        }

        /// <summary>
        /// Safe to call from any thread, because the work is posted with RunOnUiThread. It does
        /// nothing when the layout has no vvEkg view.
        /// </summary>
        void StartEkgVideo(int resourceId)
        {
            if (vvEkg == null)
                return;

            RunOnUiThread(() =>
            {
                vvEkg.SurfaceTextureListener = this;
                // A new MediaPlayer replaces the previous one on every call, and the previous one
                // is released. It starts when the texture is available.
                vvEkgMedia?.Release();
                vvEkgMedia = MediaPlayer.Create(this, resourceId);
                StopEkgVideo();
                // When the texture is already available, playback starts at once; otherwise the
                // TextureView calls OnSurfaceTextureAvailable later, since this activity is its
                // listener.
                if (vvEkg.IsAvailable)
                    OnSurfaceTextureAvailable(vvEkg.SurfaceTexture, vvEkg.Width, vvEkg.Height);
            });
        }

        /// <summary>
        /// Does nothing when no EKG view exists or the clip is not playing; otherwise the stop is
        /// posted to the UI thread.
        /// </summary>
        void StopEkgVideo()
        {

            if (vvEkg == null)
                return;

            if (!vvEkgMedia.IsPlaying)
                return;

            RunOnUiThread(() =>
            {
                vvEkgMedia.Stop();
            });
        }
        #endregion

        #region Events for video
        /// <summary>
        /// Called by the TextureView or directly by StartEkgVideo. It binds the current MediaPlayer
        /// to the texture and plays the clip in a loop, cropped to fill the view.
        /// </summary>
        public void OnSurfaceTextureAvailable(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            vvEkgMedia.SetSurface(new Surface(surface));
            vvEkgMedia.Looping = true;
            vvEkgMedia.SetVideoScalingMode(global::Android.Media.VideoScalingMode.ScaleToFitWithCropping);
            vvEkgMedia.SeekTo(0);
            vvEkgMedia.Start();
        }

        public bool OnSurfaceTextureDestroyed(global::Android.Graphics.SurfaceTexture surface)
        {
            // Returning true lets the TextureView release the SurfaceTexture itself.
            return true;
        }

        public void OnSurfaceTextureSizeChanged(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        { }

        public void OnSurfaceTextureUpdated(global::Android.Graphics.SurfaceTexture surface)
        { }
        #endregion
    }
}
