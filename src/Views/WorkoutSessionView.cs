/*
 * Runs a full-screen workout session that plays the workout video locally through ExoPlayer or
 * hands it to a cast device, while reading heart rate from a connected Bluetooth LE monitor and
 * counting played seconds and calories. A one-second timer moves to the UI thread and counts a
 * workout second only when the local or remote playback position has moved past one second; every
 * 60 counted seconds it saves progress to the view model. Heart-rate notifications update the
 * on-screen rate, its zone colour, a rolling chart and an eight-reading buffer whose average goes
 * to the view model. PreparePlayer and ReleasePlayer work as a pair and carry the playback
 * position across pause, resume, audio changes, and the start and stop of casting. The Complete
 * button, the end of playback, a lost stream and a failing tick each end the session by calling
 * EndWorkoutSession and then EndWorkoutSessionCommand; the last two do so only after the user
 * confirms a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Hardware;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.MediaRouter.App;
using AndroidX.MediaRouter.Media;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Audio;
using Com.Google.Android.Exoplayer2.Drm;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Source.Hls.Playlist;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Util;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;
using Color = Android.Graphics.Color;
using Uri = Android.Net.Uri;
using MediaRouteButton = AndroidX.MediaRouter.App.MediaRouteButton;
using IAdapter = Plugin.BLE.Abstractions.Contracts.IAdapter;
using FenveTro.Android.Adapters;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Declaring orientation, keyboard and screen-size changes as handled keeps Android from
    /// recreating the activity when they happen, so the player, timer and Bluetooth subscriptions
    /// survive them; the screen is also held in landscape, following the sensor between the two
    /// landscape directions.
    /// </summary>
    [Activity(Label = "DORVEFEN YOGA",
           Theme = "@style/CastTheme",
           ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize,
           ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class WorkoutSessionView : MvxActivity, IPlayerEventListener, ICastHelperStateListener
    {
        #region Member Variables

        /// <summary>
        /// Raw heart-rate readings waiting to be averaged; the notification handler clears the list
        /// once it reaches eight entries, and OnWorkoutTick averages whatever it holds at that
        /// moment to compute calories.
        /// </summary>
        private readonly List<int> heartRateArray = new List<int>();
        private IAnalyticsService analyticsService;
        private WorkoutSessionViewModel viewModel;
        private PlotView plotView;
        private ObservableSensorListener sensorListener;
        private View btnHrDetails;
        private View btnComplete;
        private View btnResume;
        private RelativeLayout rlStats;
        private RelativeLayout rlMediaController;
        private RelativeLayout rl1;
        private ImageView ivWarning;
        private FrameLayout flVideo;
        private TextView tvCal;
        private TextView tvBpm;
        private TextView tvSessionHrText;
        private TextView tvHr;
        private TextView tvGHeader;
        private TextView tvRecon;
        private TextView allTime;
        private TextView nowTime;
        private TextView tvCalText;
        private TextView tvTotalTime;
        private ProgressBar vidProgress;
        /// <summary>
        /// Null whenever local playback is released (activity paused, cast started, session
        /// completed), so nearly every handler checks it before use.
        /// </summary>
        private SimpleExoPlayer simpleExoPlayer;
        private PlayerView simpleExoPlayerView;
        private ExoMediaController workoutMediaController;
        private CastHelper castHelper;
        private MediaRouteButton mediaRouteButtonAndroidX;
        private RemoteMediaController remoteMediaController;
        private DefaultTrackSelector trackSelector;
        private TrackGroupArray lastSeenTrackGroupArray;
        /// <summary>
        /// Set by StartVideo from MobileVideoUrl; PreparePlayer returns at once while it is null,
        /// so a workout with no mobile address never gets a local player.
        /// </summary>
        private Uri _contentUri;
        private VideoPlayer.MediaContentType contentType;
        private System.Threading.Timer timer;
        IMvxMessenger messenger;
        private MvxSubscriptionToken _token;
        LineSeries normalPointsSeries;
        /// <summary>
        /// Start of the chart's time axis: each point's X value is the number of minutes elapsed
        /// since this moment.
        /// </summary>
        DateTimeOffset currentTime;
        IAdapter adapter;
        /// <summary>
        /// True while the session is still running, so pausing or leaving the screen offers
        /// Complete and Resume; it is set to false on completion so OnPause and the ready state
        /// stop showing them again.
        /// </summary>
        private bool isPausing = true;
        /// <summary>
        /// StartVideo clears it when the source is HLS and no separate cast address exists;
        /// OnCreate reads it after StartVideo to decide whether to build the cast helper.
        /// </summary>
        private bool isCastingSupported = true;
        /// <summary>
        /// Tells PreparePlayer to give the player a new media source; it is set for each new player
        /// instance and after playback errors, and cleared right after Prepare.
        /// </summary>
        private bool _playerNeedsPrepare;
        /// <summary>
        /// Set by OnPlayerError when the source failure message contains "Unable to connect";
        /// OnPlayerStateChanged shows the offline-save dialog on idle only when this flag is set.
        /// </summary>
        private bool lostConnection;
        private bool isHrDetailsButtonClickLogged;
        /// <summary>
        /// Local playback position in milliseconds; ReleasePlayer stores it and PreparePlayer seeks
        /// back to it, so playback continues across each release and rebuild of the player.
        /// </summary>
        private long playerPosition;
        /// <summary>
        /// Counted workout seconds, one for each qualifying timer tick; it starts from the view
        /// model's saved total and is written back on every tick.
        /// </summary>
        private int playedDuration;
        /// <summary>
        /// Position seen on the previous tick; a tick counts only if the current position is
        /// different from it.
        /// </summary>
        private int oldDuration;       
        /// <summary>
        /// Current position in milliseconds, taken from the local or remote player on each tick; it
        /// is saved as the view model's player position every 60 counted seconds.
        /// </summary>
        private int duration;
        /// <summary>
        /// Media address given to the cast helper; it stays null when StartVideo finds no castable
        /// source.
        /// </summary>
        private string songUri;
        public bool btnResumeClicked;
        public bool btnCompleteClicked;
        /// <summary>
        /// Set when cast playback pauses; BtnResume_Click sends Resume to the remote controller
        /// only while this is true and the cast helper reports remote media.
        /// </summary>
        private bool isCasting;
        private static global::Android.Graphics.Color green = global::Android.Graphics.Color.ParseColor("#3ffe00");
        private static global::Android.Graphics.Color red = global::Android.Graphics.Color.ParseColor("#d01113");
        private static global::Android.Graphics.Color dirtyWhite = global::Android.Graphics.Color.ParseColor("#cfcfcf");
        public static global::Android.OS.Handler MessageHandler { get; set; }
        /// <summary>
        /// Wall-clock time recorded in OnCreate; LogAnalytics reports the real time elapsed since
        /// then alongside the played time.
        /// </summary>
        private static DateTime WorkoutStartTime { get; set; }

        #endregion

        #region Overriden Methods

        /// <summary>
        /// Attaches the Bluetooth and button handlers that OnPause detaches, so each foreground
        /// period holds exactly one set of subscriptions. It also restarts the one-second tick
        /// timer and, when a pause has released the player after some playback, rebuilds the player
        /// at the saved position without auto-playing.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            var packageManager = PackageManager;

            // With no monitor connected, normal-size phone screens hide every heart-rate label,
            // including the graph header, and remove the chart from the layout.
            if (adapter.ConnectedDevices.Count == 0 && Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                tvBpm.Visibility = tvHr.Visibility = tvSessionHrText.Visibility = tvGHeader.Visibility = ViewStates.Invisible;
                plotView.Visibility = ViewStates.Gone;
            }

            // The TV layout hides the same labels and the chart but keeps the graph header
            // visible.
            if (adapter.ConnectedDevices.Count == 0 && DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                tvBpm.Visibility = tvHr.Visibility = tvSessionHrText.Visibility = ViewStates.Invisible;
                plotView.Visibility = ViewStates.Gone;
            }

            // A failure while attaching the adapter events is only written to the console; the
            // button handlers below are attached either way.
            try
            {
                adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                adapter.DeviceConnected += Adapter_DeviceConnected;
                adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
                adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
            }
            catch (Exception ex)
            {
                System.Console.Write("------------------------------------------ERROR ----------------------" + ex.Message);
            }

            btnHrDetails.Click += BtnHrDetails_Click;
            btnComplete.Click += BtnComplete_Click;
            btnResume.Click += BtnResume_Click;
            flVideo.Click += FlVideo_Click;

            //if in background and following logic errors out, player should still work after reactivation
            if (simpleExoPlayer == null && playerPosition > 0)
            {
                PreparePlayer(false);                
            }

            // The timer fires at once and then every second on a thread-pool thread; the null
            // check stops a second timer from starting while one is still running.
            if (timer == null)
            {
                timer = new System.Threading.Timer(OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Tapping the video area brings back the player's on-screen controls after they have
        /// hidden themselves.
        /// </summary>
        private void FlVideo_Click(object sender, EventArgs e)
        {
            simpleExoPlayerView.ShowController();
        }

        /// <summary>
        /// Binds the views, resolves services, hooks up a heart-rate monitor that is already
        /// connected, starts the video and then sets up casting. The order matters: StartVideo
        /// decides songUri and whether casting is supported, and both are read when the cast helper
        /// is built at the end.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            //resumes app state if it was killed, fix for HR on reconnect, etc
            var mSetup = MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext);
            mSetup.EnsureInitialized();

            base.OnCreate(bundle);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.AddFlags(WindowManagerFlags.Fullscreen);

            var packageManager = PackageManager;

            // The TV and phone layouts expose the same view ids, so the same fields are bound
            // whichever layout is chosen; only the layout resource is different.
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                SetContentView(Resource.Layout.new_workout_session_tv);
                rl1 = FindViewById<RelativeLayout>(Resource.Id.relativelayout1);
                tvTotalTime = FindViewById<TextView>(Resource.Id.txtViewTotalTime);
                tvCalText = FindViewById<TextView>(Resource.Id.txtViewCalText);
                tvHr = FindViewById<TextView>(Resource.Id.txtViewHr);
                plotView = FindViewById<PlotView>(Resource.Id.plotview);
                ivWarning = FindViewById<ImageView>(Resource.Id.ivWarning);
                btnComplete = FindViewById<View>(Resource.Id.btnComplete);
                btnHrDetails = FindViewById<View>(Resource.Id.Button1);
                rlStats = FindViewById<RelativeLayout>(Resource.Id.relativelayoutstats);
                btnResume = FindViewById<View>(Resource.Id.imageButton1);
                tvRecon = FindViewById<TextView>(Resource.Id.txtViewRecon);
                tvBpm = FindViewById<TextView>(Resource.Id.txtViewBpm);
                tvSessionHrText = FindViewById<TextView>(Resource.Id.txtViewConnected);
                tvGHeader = FindViewById<TextView>(Resource.Id.txtViewGh2);
                tvCal = FindViewById<TextView>(Resource.Id.txtViewCal);
                rlMediaController = FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
                flVideo = FindViewById<FrameLayout>(Resource.Id.flVideo);
                simpleExoPlayerView = FindViewById<PlayerView>(Resource.Id.simpleExoPlayerView);
                mediaRouteButtonAndroidX = FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
                vidProgress = FindViewById<ProgressBar>(Resource.Id.pbVideoProgress);
            }
            else
            {
                SetContentView(Resource.Layout.new_workout_session);
                rl1 = FindViewById<RelativeLayout>(Resource.Id.relativelayout1);
                tvTotalTime = FindViewById<TextView>(Resource.Id.txtViewTotalTime);
                tvCalText = FindViewById<TextView>(Resource.Id.txtViewCalText);
                tvHr = FindViewById<TextView>(Resource.Id.txtViewHr);
                plotView = FindViewById<PlotView>(Resource.Id.plotview);
                ivWarning = FindViewById<ImageView>(Resource.Id.ivWarning);
                btnComplete = FindViewById<View>(Resource.Id.btnComplete);
                btnHrDetails = FindViewById<View>(Resource.Id.Button1);
                rlStats = FindViewById<RelativeLayout>(Resource.Id.relativelayoutstats);
                btnResume = FindViewById<View>(Resource.Id.imageButton1);
                tvRecon = FindViewById<TextView>(Resource.Id.txtViewRecon);
                tvBpm = FindViewById<TextView>(Resource.Id.txtViewBpm);
                tvSessionHrText = FindViewById<TextView>(Resource.Id.txtViewConnected);
                tvGHeader = FindViewById<TextView>(Resource.Id.txtViewGh2);
                tvCal = FindViewById<TextView>(Resource.Id.txtViewCal);
                rlMediaController = FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
                flVideo = FindViewById<FrameLayout>(Resource.Id.flVideo);
                simpleExoPlayerView = FindViewById<PlayerView>(Resource.Id.simpleExoPlayerView);
                mediaRouteButtonAndroidX = FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
                vidProgress = FindViewById<ProgressBar>(Resource.Id.pbVideoProgress);
            }

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("WorkoutSession");

            WorkoutStartTime = DateTime.Now;

            adapter = CrossBluetoothLE.Current.Adapter;
            isPausing = true;

            tvHr.SetShadowLayer(16, 0, 0, Color.Black);
            tvRecon.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvRecon.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvBpm.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvTotalTime.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvCalText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvSessionHrText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvCal.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvHr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvGHeader?.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // The subscription is weak and delivered on the main thread; the token is kept so
            // OnDestroy can unsubscribe, and CloseThis decides whether the message closes this
            // screen.
            _token = messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis, MvxReference.Weak);

            rl1.SetBackgroundColor(Color.Black);

            // Complete and Resume stay hidden until playback pauses or the activity pauses.
            btnComplete.Visibility = btnResume.Visibility = ViewStates.Invisible;

            viewModel = (WorkoutSessionViewModel)ViewModel;

            // Starting from the view model's saved position and counted seconds lets a recreated
            // activity continue from the last periodic save.
            playerPosition = viewModel.CurrentPlayerPosition;
            playedDuration = viewModel.TotalPlayedDuration;

            // With no connected monitor the rate shows "--", and neither the chart series nor the
            // sensor listener is created, so normalPointsSeries stays null and the chart code in
            // the tick and notification paths is skipped.
            if (adapter == null || adapter.ConnectedDevices == null || adapter.ConnectedDevices.Count == 0)
            {
                tvHr.Text = "--";
            }
            else
            {
                SensorManager sm = null;

                Sensor sensor = null;

                // A linear-acceleration listener is registered only when a monitor is connected;
                // OnDestroy disposes it, and disposing unregisters it from the sensor manager.
                sm = SensorManager.FromContext(this);

                sensor = sm.GetDefaultSensor(SensorType.LinearAcceleration);

                var hrListener = sensorListener = new ObservableSensorListener(sm);
                sm.RegisterListener(hrListener, sensor, SensorDelay.Normal);

                currentTime = DateTimeOffset.Now;

                normalPointsSeries = new LineSeries() { Color = OxyColors.White };

                hrListener.Buffer(8, 1).Select(xs => xs.Average()); 

                // Because the monitor is already connected, the DeviceConnected event will not
                // fire for it, so the handler is called directly to subscribe to its heart-rate
                // notifications; Count is above zero here, so FirstOrDefault returns a device.
                Adapter_DeviceConnected(this, new DeviceEventArgs()
                {
                    Device = adapter.ConnectedDevices.FirstOrDefault(),
                });

                // The model is built after the series exists so that the series is attached to it,
                // and later point additions redraw through plotView.
                plotView.Model = SetPlotModel(normalPointsSeries);
            }


            // StartVideo goes through RunOnUiThread, which runs at once when called on the UI
            // thread, so isCastingSupported and songUri are already set when the check below reads
            // them.
            StartVideo();

            if (isCastingSupported)
            {
                // The cast helper gets the local player view, the remote control bar and the video
                // frame so it can switch between them, plus songUri and the workout titles and
                // image for the cast device.
                castHelper = CastHelper.GetInstance(
                    this,
                    mediaRouteButtonAndroidX,
                    (SimpleExoPlayerView)simpleExoPlayerView,
                    rlMediaController,
                    flVideo,
                    songUri,
                    viewModel.WorkoutDetails.Title,
                    viewModel.WorkoutDetails.FormattedTitle,
                    SessionContext.WorkoutDetails.ImageUrl);               
            }
            else
            {
                mediaRouteButtonAndroidX.Visibility = ViewStates.Gone;
            }
        }
      
        /// <summary>
        /// Detaches the handlers attached in OnResume and stops the timer so no seconds are counted
        /// while the screen is hidden. If the session is still running it shows Complete and
        /// Resume, then releases the player, which stores its position for OnResume to rebuild
        /// from, and pauses any remote playback.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            btnHrDetails.Click -= BtnHrDetails_Click;
            btnComplete.Click -= BtnComplete_Click;
            btnResume.Click -= BtnResume_Click;

            adapter.DeviceConnected -= Adapter_DeviceConnected;
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;

            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }

            if (isPausing)
            {
                btnComplete.Visibility = btnResume.Visibility = ViewStates.Visible;
            }

            ReleasePlayer();

            castHelper?.Pause();
        }

        /// <summary>
        /// Tears down in order: the timer, the progress bar, the messenger subscription, the sensor
        /// listener and the adapter handlers; then it disconnects the selected monitor, clears it
        /// from app state, stops any scan, and releases the cast and local players. The method is
        /// async, so the steps after the first await finish after OnDestroy has already returned to
        /// Android.
        /// </summary>
        protected async override void OnDestroy()
        {
            base.OnDestroy();

            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }

            if (vidProgress != null)
            {
                vidProgress.Dispose();
                vidProgress = null;
            }

            messenger.Unsubscribe<CloseSessionMessage>(_token);
            messenger = null;

            sensorListener?.Dispose();
            sensorListener = null;

            adapter.DeviceConnected -= Adapter_DeviceConnected;
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;

            if (App.Current.State.SelectedDevice != null)
            {
                try
                {
                    var _selectedDevice = App.Current.State.SelectedDevice;

                    // Any exception from the disconnect is swallowed; when that happens the
                    // selected device and service are left set in app state.
                    await adapter.DisconnectDeviceAsync(_selectedDevice);

                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;
                }
                catch (Exception)
                {
                }
            }

            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }

            castHelper?.Release();

            ReleasePlayer();
            remoteMediaController?.DisposeController();

            System.GC.Collect();
        }

        /// <summary>
        /// The empty override turns off back navigation, so the session ends only through Complete,
        /// the end of playback or the end-session dialogs.
        /// </summary>
        public override void OnBackPressed()
        {
            //Do nothing
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Runs on the timer's thread-pool thread and moves its work to the UI thread. A tick
        /// counts as a workout second only when the position has moved since the last tick and is
        /// past 1000 ms. For local playback the player must also be ready and set to play; for
        /// remote playback the cast state must be Playing. Example: with oldDuration at 4000 and
        /// later positions of 5000 and then 5000 ms, only the first of those two ticks counts,
        /// because the second sees no movement.
        /// </summary>
        private void OnTick(object state)
        {
            RunOnUiThread(() =>
            {
                if (castHelper != null && castHelper.OnRemoteMedia == true)
                {
                    duration = (int)castHelper.GetRemotePlayerCurrentPosition();

                    if (castHelper.CastPlayerState == CastPlayerState.Playing)
                    {
                        if (oldDuration != duration && duration > 1000)
                        {
                            OnWorkoutTick();
                        }
                    }
                }
                else
                {
                    duration = simpleExoPlayer != null ? (int)simpleExoPlayer.CurrentPosition : 0;

                    if (simpleExoPlayer != null && simpleExoPlayer.PlaybackState == Player.StateReady && simpleExoPlayer.PlayWhenReady && oldDuration != duration && duration > 1000)
                    {
                        OnWorkoutTick();
                    }
                }

                // Updated on every tick, counted or not, so the next comparison is always against
                // the latest sample.
                oldDuration = duration;
            });
        }

        /// <summary>
        /// Adds one counted second, saves progress every 60 counted seconds and adds that second's
        /// calories, using the buffered heart-rate average when a monitor is connected. Without a
        /// monitor, it also feeds the chart from the displayed rate when the chart is visible.
        /// </summary>
        private void OnWorkoutTick()
        {
            RunOnUiThread(() =>
            {
                try
                {
                    playedDuration++;
                    viewModel.TotalPlayedDuration = playedDuration;

                    // Example: the count going from 59 to 60 triggers a save that stores the
                    // current position in milliseconds; counts 61 through 119 do not, and 120
                    // saves again.
                    if (viewModel.TotalPlayedDuration > 0 &&
                        viewModel.TotalPlayedDuration % 60 == 0)
                    {
                        viewModel.CurrentPlayerPosition = duration;

                        viewModel.SaveWorkoutData();
                    }

                    // No connected monitor: calories come from the weight-only estimate, and the
                    // chart, if it exists and is visible, gets a point parsed from the displayed
                    // rate text.
                    if (adapter.ConnectedDevices.Count == 0)
                    {
                        CalculateCaloriesBurned();

                        if (normalPointsSeries != null && plotView.Visibility == ViewStates.Visible)
                        {
                            // Keeps the chart at 51 points. When the series already holds 51, the
                            // bottom axis minimum moves to the oldest point's X before that point
                            // is removed, and then the new point is added. Axes[1] is the bottom
                            // axis because SetPlotModel adds the left axis first.
                            if (normalPointsSeries.Points.Count > 50)
                            {
                                plotView.Model.Axes[1].Minimum = normalPointsSeries.Points[0].X;
                                normalPointsSeries.Points.RemoveAt(0);
                            }

                            normalPointsSeries.Points.Add(new DataPoint((DateTimeOffset.Now - currentTime).TotalMinutes, double.Parse(tvHr.Text)));

                            RunOnUiThread(() =>
                            {
                                plotView.InvalidatePlot(true);
                            });
                        }
                    }
                    else
                    {
                        // Connected monitor: calories use the average of the readings buffered
                        // since the last flush at eight. Example: a buffer of 100, 110 and 120
                        // gives 110. An empty buffer, or an exception, falls back to the
                        // weight-only estimate.
                        try
                        {
                            if (heartRateArray != null && heartRateArray.Count > 0)
                            {
                                CalculateCaloriesBurned((int)heartRateArray.Average());

                                System.Console.WriteLine("Calculated with: " + heartRateArray.Average().ToString());
                            }
                            else
                            {
                                CalculateCaloriesBurned();

                                System.Console.WriteLine("Calculated with lower bound");
                            }
                        }
                        catch (Exception)
                        {
                            CalculateCaloriesBurned();

                            System.Console.WriteLine("Calculated with lower bound");
                        }
                    }
                }
                catch (Exception)
                {
                    // Any other failure in the tick stops counting by disposing the timer, then
                    // offers to end the session; confirming ends it with the workout's full
                    // duration, as the Complete button does.
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }

                    PopupHelper.ShowAlertDialog(this, "",
                                    "An unexpected error occured. The workout data is saved locally.",
                                    "Ok",
                                    (se, de) => {
                                        viewModel.Duration = viewModel.WorkoutDetails.Duration;

                                        viewModel.EndWorkoutSession(
                                        viewModel.HeartRates,
                                        viewModel.TotalPlayedDuration,
                                        viewModel.TotalCaloriesBurned,
                                        0,
                                        Defaults.CompleteWRWithoutHRM,
                                        Defaults.CompleteWRWithHRM,
                                        viewModel.Duration);
                                        viewModel.EndWorkoutSessionCommand.Execute();
                                    });
                }
            });
        }

        //All the necessary Event handlers to control content playback behavior
        private void BtnResume_Click(object sender, EventArgs e)
        {
            // Hides both buttons. If cast playback was paused, Resume is passed on to the remote
            // controller's play handler; otherwise local playback continues through PlayWhenReady,
            // and nothing happens if no local player exists.
            btnComplete.Visibility = btnResume.Visibility = ViewStates.Gone;
            btnResumeClicked = true;

            if(castHelper != null && castHelper.OnRemoteMedia && isCasting)
            {
                if(btnResume !=null)
                {
                    remoteMediaController?.BtnPlay_Click(btnResume, new EventArgs());
                }
            }
            else if (simpleExoPlayer != null)
            {                  
                simpleExoPlayer.PlayWhenReady = true;
            }
        }

        private void BtnComplete_Click(object sender, EventArgs e)
        {
            // Ends the session. Clearing isPausing stops any later pause from showing the buttons
            // again. The reported duration is always the workout's full duration, whatever the
            // counted seconds are, and the local player is released before analytics and the
            // end-session calls. Video_Completion also calls this method when playback finishes.
            btnCompleteClicked = true;

            tvRecon.Visibility = ViewStates.Invisible;
            tvRecon.Text = "";
            isPausing = false;
            btnComplete.Visibility = btnResume.Visibility = ViewStates.Gone;
           
            viewModel.Duration = viewModel.WorkoutDetails.Duration;

            if (simpleExoPlayer != null)
            {
                ReleasePlayer();
            }

            // Analytics gets the counted seconds and the full duration, and LogAnalytics works out
            // the completion percentage from them.
            LogAnalytics(viewModel.WorkoutDetails.Title, "DORVEFENWorkoutVideo", viewModel.TotalPlayedDuration, viewModel.Duration);
            viewModel.EndWorkoutSession(
                viewModel.HeartRates,
                viewModel.TotalPlayedDuration,
                viewModel.TotalCaloriesBurned,
                0, Defaults.CompleteWRWithoutHRM, Defaults.CompleteWRWithHRM, viewModel.Duration);
            viewModel.EndWorkoutSessionCommand.Execute();
        }

        private void BtnHrDetails_Click(object sender, EventArgs e)
        {
            // The click is logged only once per activity instance; every click after that just
            // toggles the panel.
            if (!isHrDetailsButtonClickLogged)
            {
                isHrDetailsButtonClickLogged = true;
                analyticsService.LogClick("ClickHRGraphButton");
            }

            if (rlStats.Visibility == ViewStates.Visible)
            {
                rlStats.Visibility = ViewStates.Invisible;
            }
            else
            {
                // When the stats panel is shown, it is raised first and then the button, so the
                // button stays above the panel and can hide it again.
                rlStats.BringToFront();
                btnHrDetails.BringToFront();
                rlStats.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Computes calories for one counted second (Duration = 1), adds them to the view model
        /// total and shows the total cut to an integer. With avgHr, the heart-rate formulas for the
        /// user's gender are used with age and weight; without it, the weight-only estimates are
        /// used. Missing age and weight fall back to defaults, and a null gender is treated as 0.
        /// </summary>
        private void CalculateCaloriesBurned(int? avgHr = null)
        {
            double caloriesBurned = 0;

            // If the gender value matches neither Male nor Female, caloriesBurned stays 0, and the
            // check below leaves the total untouched.
            switch (SecurityContext.Gender ?? 0)
            {
                case (int)Gender.Male:

                    if (avgHr != null)
                    {
                        caloriesBurned = CalculationHelper.CaloriesBurnedForMale(new CaloriesBurnedParams()
                        {
                            AvgHeartRate = avgHr.Value,
                            Age = SecurityContext.Age ?? Defaults.DefaultAge,
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs,
                            Duration = 1
                        });
                    }
                    else
                    {
                        caloriesBurned = CalculationHelper.EstimatedCaloriesBurnedForMale(new CaloriesBurnedParams()
                        {
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs,
                            Duration = 1
                        });
                    }
                    break;

                case (int)Gender.Female:

                    if (avgHr != null)
                    {
                        caloriesBurned = CalculationHelper.CaloriesBurnedForFemale(new CaloriesBurnedParams()
                        {
                            AvgHeartRate = avgHr.Value,
                            Age = SecurityContext.Age ?? Defaults.DefaultAge,
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs,
                            Duration = 1
                        });
                    }
                    else
                    {
                        caloriesBurned = CalculationHelper.EstimatedCaloriesBurnedForFemale(new CaloriesBurnedParams()
                        {
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs,
                            Duration = 1
                        });
                    }
                    break;
            }

            RunOnUiThread(() =>
            {
                // Only positive results are added. Example: a total of 12.7 plus 0.4 gives 13.1,
                // and the label shows "13".
                if (caloriesBurned > 0)
                {
                    viewModel.TotalCaloriesBurned += caloriesBurned;

                    tvCal.Text = ((int)viewModel.TotalCaloriesBurned).ToString();
                }
            });
        }

        /// <summary>
        /// Sends a content event with the counted seconds formatted as hours, minutes and seconds,
        /// the completion percentage, and the wall-clock time elapsed since OnCreate. Example: 3725
        /// played seconds is shown as "01:02:05". Any exception is suppressed, so analytics can
        /// never stop the session from ending.
        /// </summary>
        private void LogAnalytics(string itemName, string itemType, int playedDuration, int totalDuration)
        {
            try
            {
                var startTime = DateTime.Now - WorkoutStartTime;

                var totalDurationInSec = playedDuration;
                var ts = TimeSpan.FromSeconds(totalDurationInSec);

                var duration = totalDuration;
                var completed = CalculationHelper.CalculateCompletedPercentage(totalDurationInSec, duration);

                analyticsService.LogContent(itemName, itemType, "WorkoutSession", ts.ToString("hh\\:mm\\:ss"), completed, startTime.ToString("hh\\:mm\\:ss"));
            }
            catch (Exception)
            {
                //Suppressed
            }
        }

        /// <summary>
        /// Builds the heart-rate chart. Three translucent bands sit below the series: blue from 0
        /// up to the lower zone bound, green between the bounds with a "TARGET ZONE" label, and red
        /// from the upper bound to 250. A labelled grey line marks each bound. The bounds come from
        /// the user profile and fall back to defaults when null.
        /// </summary>
        private PlotModel SetPlotModel(LineSeries normalPointsSeries)
        {
            var plotModel = new PlotModel();
            plotModel.Background = OxyColors.Transparent;
            plotModel.LegendTextColor = OxyColors.DimGray;

            normalPointsSeries.Smooth = false;

            plotModel.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Blue),
                MinimumY = 0,
                MaximumY = SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB,
                Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                Text = ""
            });

            plotModel.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB,
                Color = OxyColors.DimGray,
                LineStyle = LineStyle.Solid,
                Selectable = false,
                Text = SecurityContext.TargetHRZoneLB != null ? SecurityContext.TargetHRZoneLB.ToString() : Defaults.TargetZoneLB.ToString()
            });

            plotModel.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Green),
                Text = "TARGET ZONE",
                Font = Session.FontDcc.ToString(),
                FontSize = 32,
                TextColor = OxyColor.FromAColor(80, OxyColors.LightGray),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                MinimumY = SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB,
                MaximumY = SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB,
                Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
            });

            plotModel.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB,
                Color = OxyColors.DimGray,
                LineStyle = LineStyle.Solid,
                Selectable = false,
                Text = SecurityContext.TargetHRZoneUB != null ? SecurityContext.TargetHRZoneUB.ToString() : Defaults.TargetZoneUB.ToString()
            });

            plotModel.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Red),
                MinimumY = SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB,
                MaximumY = 250,
                Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries
            });

            // The left heart-rate axis runs from 40 to 20 above the upper zone bound, with a major
            // step of 50 and no padding; example: an upper bound of 160 gives an axis from 40 to
            // 180. Zoom and pan are off on both axes.
            var x = new LinearAxis()
            {
                MajorStep = 50,
                Maximum = (SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB) + 20,
                MaximumPadding = 0,
                Minimum = 40,
                MinimumPadding = 0,
                MinorStep = 5,
                IsZoomEnabled = false,
                Position = AxisPosition.Left,
                IsPanEnabled = false,
            };

            plotModel.Axes.Add(x);

            // The bottom axis holds minutes since currentTime; OnWorkoutTick and the notification
            // handler move its minimum forward as old points are dropped.
            var x2 = new LinearAxis()
            {
                Position = AxisPosition.Bottom,
                IsZoomEnabled = false,
                IsPanEnabled = false,
            };

            // With a monitor connected, bottom-axis ticks fall every 0.1 minute, which is 6
            // seconds.
            if (adapter.ConnectedDevices.Count > 0)
            {
                x2.MajorStep = 0.1;
                x2.MinorStep = 0.1;
            }

            plotModel.Axes.Add(x2);

            plotModel.PlotAreaBorderColor = OxyColors.DimGray;
            plotModel.TextColor = OxyColors.DimGray;
            plotModel.Series.Add(normalPointsSeries);

            return plotModel;
        }

        #endregion

        #region Session Interaction

        /// <summary>
        /// The session finishes only when the message carries UserRoleType 1; any other value
        /// leaves the session open.
        /// </summary>
        private void CloseThis(CloseSessionMessage obj)
        {
            if (obj.UserRoleType == 1)
            {
                Finish();
            }
        }

        #endregion

        #region Heart Rate Analysis

        /// <summary>
        /// Stops any scan, finds the first service named "Heart Rate", stores it in app state and
        /// subscribes to notifications on the characteristic with the fixed GUID. If no such
        /// service is found, nothing is subscribed. A failure before the subscription is reported
        /// and then passed to Adapter_ScanTimeoutElapsed so it can rescan or reconnect.
        /// </summary>
        private async void Adapter_DeviceConnected(object sender, DeviceEventArgs e)
        {
            try
            {
                if (adapter.IsScanning)
                {
                    await adapter.StopScanningForDevicesAsync();
                }

                var services = await e.Device.GetServicesAsync(System.Threading.CancellationToken.None);
                foreach (var service in services)
                {
                    if (service.Name == "Heart Rate")
                    {
                        App.Current.State.SelectedService = await e.Device.GetServiceAsync(service.Id);
                        break;
                    }
                }

                if (App.Current.State.SelectedService != null)
                {
                    try
                    {
                        // A failure to get or start the characteristic is only reported here; this
                        // inner catch does not start a rescan.
                        var characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));

                        await characteristic.StartUpdatesAsync();

                        characteristic.ValueUpdated += (o, args) =>
                        {
                            // Notifications arrive off the UI thread; payloads of one byte or less
                            // are dropped, and the rest is handled on the UI thread.
                            var bytes = args.Characteristic.Value;
                            if (bytes.Length > 1)
                            {

                                RunOnUiThread(() =>
                                {
                                    string str1;

                                    // The byte at index 1 is shown as the heart-rate value and
                                    // parsed back from the label as the numeric reading.
                                    str1 = bytes[1].ToString();

                                    if (!string.IsNullOrEmpty(str1))
                                    {
                                        tvHr.Text = str1;

                                        double tempNum = double.Parse(tvHr.Text);

                                        // Readings are buffered only while something is playing.
                                        // For local playback, that means no remote media and a
                                        // player set to play. For cast playback, the cast player
                                        // must be playing, Complete hidden and no local player
                                        // present. A zero reading is not buffered; it is replaced
                                        // by the default lower zone bound for colouring and
                                        // charting.
                                        if (castHelper == null || castHelper.OnRemoteMedia == false)
                                        {
                                            if (simpleExoPlayer != null && simpleExoPlayer.PlayWhenReady)
                                            {
                                                if (tempNum > 0)
                                                {
                                                    heartRateArray.Add((int)tempNum);
                                                }
                                                else
                                                {
                                                    tempNum = Defaults.TargetZoneLB;
                                                }

                                                // At eight readings, the average cut to an integer
                                                // goes to the view model on a background task, and
                                                // the buffer is cleared in that task's continuation.
                                                // Example: eight readings summing to 1000 give 125.
                                                if (heartRateArray.Count == 8)
                                                {
                                                    var avg = (int)heartRateArray.Average();

                                                    Task.Run(() =>
                                                    {
                                                        viewModel.UpdateHeartRate(avg);

                                                    }).ContinueWith(task =>
                                                    {
                                                        heartRateArray.Clear();

                                                    });
                                                }
                                            }
                                        }
                                        else if (castHelper != null && castHelper.CastPlayerState == CastPlayerState.Playing && btnComplete.Visibility != ViewStates.Visible && simpleExoPlayer == null)
                                        {
                                            //video cast analytics
                                            if (tempNum > 0)
                                            {
                                                heartRateArray.Add((int)tempNum);
                                            }
                                            else
                                            {
                                                tempNum = Defaults.TargetZoneLB;
                                            }

                                            if (heartRateArray.Count == 8)
                                            {
                                                var avg = (int)heartRateArray.Average();

                                                Task.Run(() =>
                                                {
                                                    viewModel.UpdateHeartRate(avg);

                                                }).ContinueWith(task =>
                                                {
                                                    heartRateArray.Clear();

                                                });
                                            }
                                        }                                       
                                  
                                        // Colours the rate by zone. At or above the upper bound it
                                        // turns red and shows the warning icon; at or above the
                                        // lower bound it turns green; below that it is dirty
                                        // white. Example: with bounds 120 and 160, a reading of
                                        // 165 is red, 140 is green and 100 is dirty white.
                                        if (tempNum >= (SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB))
                                        {
                                            RunOnUiThread(() =>
                                            {
                                                ivWarning.Visibility = ViewStates.Visible;
                                                tvHr.SetTextColor(red);
                                            });
                                        }
                                        else if (tempNum >= (SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB))
                                        {
                                            RunOnUiThread(() =>
                                            {
                                                ivWarning.Visibility = ViewStates.Invisible;
                                                tvHr.SetTextColor(green);
                                            });
                                        }
                                        else
                                        {
                                            RunOnUiThread(() =>
                                            {
                                                ivWarning.Visibility = ViewStates.Invisible;
                                                tvHr.SetTextColor(dirtyWhite);
                                            });
                                        }

                                        // Uses the same 51-point window as OnWorkoutTick. The
                                        // series exists only if a monitor was connected when
                                        // OnCreate ran, so a monitor connected later updates the
                                        // label and colours but not the chart.
                                        if (normalPointsSeries != null && normalPointsSeries.Points != null &&
                                            normalPointsSeries.Points.Count > 50)
                                        {
                                            plotView.Model.Axes[1].Minimum = normalPointsSeries.Points[0].X;
                                            normalPointsSeries.Points.RemoveAt(0);
                                        }

                                        if (normalPointsSeries != null && normalPointsSeries.Points != null)
                                        {
                                            normalPointsSeries.Points.Add(new DataPoint((DateTimeOffset.Now - currentTime).TotalMinutes, tempNum));
                                        }

                                        plotView.InvalidatePlot(true);
                                    }
                                });
                            }
                        };
                    }
                    catch (Exception exc)
                    {
                        FenveTro.MVVM.Helpers.Logger.Report(exc);
                    }
                }
            }
            catch (Exception ex)
            {
                FenveTro.MVVM.Helpers.Logger.Report(ex);

                // Any failure that reaches this catch, including a failed service lookup, goes
                // through the scan-timeout path to reconnect or rescan.
                Adapter_ScanTimeoutElapsed(sender, e);
            }
        }

        /// <summary>
        /// Called when a scan times out or the connect handler fails. With nothing discovered it
        /// scans again. If the selected monitor is among the discovered devices, it reconnects by
        /// id and hides the reconnecting label; if that fails, it disconnects (ignoring errors),
        /// rescans when a device is still selected, and shows a toast. Otherwise it scans again,
        /// and the next timeout runs this method once more.
        /// </summary>
        private async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            if (adapter.DiscoveredDevices.Count == 0)
            {
                await adapter.StartScanningForDevicesAsync();
            }
            else if (adapter.DiscoveredDevices.Contains(App.Current.State.SelectedDevice))
            {
                try
                {
                    var scanResult = await adapter.ConnectToKnownDeviceAsync(App.Current.State.SelectedDevice.Id);

                    RunOnUiThread(() =>
                    {
                        tvRecon.Visibility = ViewStates.Gone;
                    });
                }
                catch (Exception)
                {
                    if (App.Current.State.SelectedDevice != null)
                    {
                        var selectedDevice = App.Current.State.SelectedDevice;

                        try
                        {
                            await adapter.DisconnectDeviceAsync(selectedDevice);
                        }
                        catch (Exception) { }

                        await adapter.StartScanningForDevicesAsync();
                    }

                    RunOnUiThread(() =>
                    {
                        // The toast is posted through a main-looper handler from inside
                        // RunOnUiThread, so it is shown after the UI work already queued.
                        var mainHandler = new global::Android.OS.Handler(Looper.MainLooper);
                        mainHandler.Post(() =>
                        {
                            Toast.MakeText(this, "There was a problem reconnecting to the heart rate monitor. We will keep trying.", ToastLength.Long).Show();
                        });
                    });
                }
            }
            else
            {
                await adapter.StartScanningForDevicesAsync();
            }
        }

        /// <summary>
        /// Shows the reconnecting label and starts a scan. The scan's timeout then leads to
        /// Adapter_ScanTimeoutElapsed, which reconnects once the selected monitor is discovered
        /// again. Errors are only written to the console.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            try
            {
                RunOnUiThread(() =>
                {
                    tvRecon.Visibility = ViewStates.Visible;
                });

                await adapter.StartScanningForDevicesAsync();
            }
            catch (Exception exc)
            {
                System.Console.Write(exc.Message);
                return;
            }
        }

        private void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            // A disconnect is handled exactly like a lost connection; null event args are passed
            // because that handler never reads them.
            Adapter_DeviceConnectionLost(sender, null);
        }
        #endregion

        #region Video Loader

        /// <summary>
        /// Works out the local source type, the cast source and the start position, then creates
        /// and auto-plays the player if none exists yet. It hides Complete and the loading spinner
        /// before playback starts.
        /// </summary>
        private void StartVideo()
        {
            RunOnUiThread(() =>
            {
                if (!string.IsNullOrWhiteSpace(viewModel.WorkoutDetails.MobileVideoUrl))
                {
                    _contentUri = Uri.Parse(viewModel.WorkoutDetails.MobileVideoUrl);

                    // Low-bandwidth mode, or an address without "m3u8", is treated as a
                    // progressive file; anything else is HLS.
                    if (SecurityContext.LowBandwidthMobile || !SessionContext.WorkoutDetails.MobileVideoUrl.Contains("m3u8"))
                    {
                        contentType = VideoPlayer.MediaContentType.Other;
                    }
                    else
                    {
                        contentType = VideoPlayer.MediaContentType.Hls;
                    }

                    // Cast source choice: the dedicated VideoUrl comes first; next the mobile
                    // address itself, if it is not being played as HLS; an HLS-only workout with
                    // no VideoUrl turns casting off.
                    if (!string.IsNullOrWhiteSpace(viewModel.WorkoutDetails.VideoUrl))
                    {
                        songUri = viewModel.WorkoutDetails.VideoUrl;
                    }
                    else if (SecurityContext.LowBandwidthMobile || !SessionContext.WorkoutDetails.MobileVideoUrl.Contains("m3u8"))
                    {
                        songUri = _contentUri.ToString();
                    }
                    else
                    {
                        isCastingSupported = false;
                    }
                }

                btnComplete.Visibility = ViewStates.Gone;
                vidProgress.Visibility = ViewStates.Gone;

                // Quick start replaces any restored position. QuickStartDuration is in seconds and
                // is turned into milliseconds; example: 90 becomes 90000.
                if (SessionContext.WorkoutDetails.HasQuickStart && SessionContext.WorkoutDetails.QuickStartDuration > 0)
                {
                    playerPosition = SessionContext.WorkoutDetails.QuickStartDuration * 1000;
                }

                if (simpleExoPlayer == null)
                {
                    PreparePlayer(true);
                }
            });
        }

        #endregion

        #region ExoPlayer

        private void PreparePlayer(bool playWhenReady)
        {
            // Without a content address there is nothing to play, and the player, the controller
            // and the track selector are left untouched.
            if (_contentUri == null)
            {
                return;
            }

            // A new adaptive track selector with default parameters is built on every call and
            // passed to the media controller below. Resetting lastSeenTrackGroupArray makes
            // OnTracksChanged check the tracks again for this player.
            var bandwidthMeter = new DefaultBandwidthMeter();
            var videoTrackSelectionFactory = new AdaptiveTrackSelection.Factory(bandwidthMeter);
            trackSelector = new DefaultTrackSelector(videoTrackSelectionFactory);
            trackSelector.SetParameters(
                new DefaultTrackSelector.ParametersBuilder().Build());
            lastSeenTrackGroupArray = null;

            if (simpleExoPlayer == null)
            {
                simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                // The activity registers as the player's listener, so player state changes, errors
                // and track changes reach the handlers further down.
                simpleExoPlayer.AddListener(this);
                _playerNeedsPrepare = true;
                var playerControlExo = new PlayerControlExo(simpleExoPlayer);
            }

            // ReleasePlayer clears the controller along with the player, so each new player gets a
            // new controller bound to it, with its fullscreen button hidden.
            if (workoutMediaController == null)
            {
                workoutMediaController = new ExoMediaController(
                    this,
                    flVideo,
                    simpleExoPlayer,
                    (SimpleExoPlayerView)simpleExoPlayerView,
                    _contentUri.ToString(),
                    viewModel.WorkoutDetails.FormattedTitle,
                    viewModel.WorkoutDetails.VideoUrl,
                    viewModel.WorkoutDetails.ImageUrl);

                workoutMediaController.btnFullscreen.Visibility = ViewStates.Gone;
            }

            workoutMediaController.TrackSelector = trackSelector;

            // Prepare runs only for a new player or after an error has set the flag, so a repeat
            // call on a live player just seeks and sets the play state.
            if (_playerNeedsPrepare)
            {
                simpleExoPlayer.Prepare(GetMediaSource());
                _playerNeedsPrepare = false;
            }

            // Example: after a pause that stored 125000 ms, the rebuilt player starts at 2:05,
            // paused when called from OnResume.
            simpleExoPlayer.SeekTo(playerPosition);
            simpleExoPlayer.PlayWhenReady = playWhenReady;
            simpleExoPlayerView.Player = simpleExoPlayer;
        }

        /// <summary>
        /// Works out the source type again from the address alone, so here an address containing
        /// "m3u8" is opened as HLS whatever the low-bandwidth setting. HLS uses an HLS source over
        /// HTTP. Other addresses use an extractor source that reads through the local data-source
        /// factory when the address contains the app's files-directory path, and through HTTP
        /// otherwise.
        /// </summary>
        private IMediaSource GetMediaSource()
        {
            if (!_contentUri.ToString().Contains("m3u8"))
            {
                contentType = VideoPlayer.MediaContentType.Other;
            }
            else
            {
                contentType = VideoPlayer.MediaContentType.Hls;
            }

            var bandwidthMeter = new DefaultBandwidthMeter();
            // Positional arguments: the user agent, the bandwidth listener, connect and read
            // timeouts of 0, and true to allow redirects between HTTP and HTTPS.
            var dataSourceFactory = new DefaultHttpDataSourceFactory(Util.GetUserAgent(this, "Workout"), bandwidthMeter, 0, 0, true);
            var dataSourceFactoryOffline = new DefaultDataSourceFactory(this, Util.GetUserAgent(this, "Workout"));

            switch (contentType)
            {
                case VideoPlayer.MediaContentType.Hls:
                    return new HlsMediaSource(_contentUri, dataSourceFactory, null, null);

                case VideoPlayer.MediaContentType.Other:
                    var extractorsFactory = new DefaultExtractorsFactory();
                    if (_contentUri.ToString().Contains(FilesDir.AbsolutePath))
                    {

                        return new ExtractorMediaSource(_contentUri, dataSourceFactoryOffline, extractorsFactory, null, null);
                    }
                    else
                    {
                        return new ExtractorMediaSource(_contentUri, dataSourceFactory, extractorsFactory, null, null);
                    }

                default:
                    return new HlsMediaSource(_contentUri, dataSourceFactory, null, null);
            }
        }

        private void ReleasePlayer()
        {
            // Stores the position before releasing, which is how pause, the start of casting and
            // audio changes pick up where playback stopped. Both the player and its controller are
            // dropped together, so PreparePlayer always rebuilds them as a pair.
            if (simpleExoPlayer != null)
            {
                playerPosition = simpleExoPlayer.CurrentPosition;
                simpleExoPlayer.Release();
                simpleExoPlayer = null;
                workoutMediaController.AbandonAudio();
                workoutMediaController = null;
            }
        }

        private void ShowControls()
        {
            // Controls are shown only when a player exists and the activity is not finishing.
            if (simpleExoPlayer != null && !IsFinishing)
            {
                simpleExoPlayerView.ShowController();
            }
        }

        #endregion

        #region Error Event Handlers

        /// <summary>
        /// Handles playback states the same way as OnPlayerStateChanged, except that on idle it
        /// offers the offline-save dialog without requiring lostConnection.
        /// </summary>
        public void OnStateChanged(bool playWhenReady, int playbackState)
        {
            if (playbackState == Player.StateEnded)
            {
                ShowControls();
            }

            switch (playbackState)
            {
                case Player.StateBuffering:

                    if ((castHelper == null || castHelper.OnRemoteMedia == false) && vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Visible;
                    }
                    break;

                case Player.StateEnded:

                    if (vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Gone;
                    }

                    Video_Completion(simpleExoPlayer, new EventArgs());
                    break;

                case Player.StateIdle:

                    if (vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Gone;
                    }

                    if (simpleExoPlayer != null && simpleExoPlayer.CurrentPosition > 1000 && (castHelper == null || castHelper.OnRemoteMedia == false) && viewModel.WorkoutDetails.IsDownloaded == false)
                    {
                        btnResume.Visibility = btnComplete.Visibility = ViewStates.Invisible;

                        PopupHelper.ShowAlertDialog(this, "",
                                        "Data from this workout will be stored locally\nuntil an internet connection is available.",
                                        "Ok",
                                        (se, de) => {
                                            viewModel.Duration = viewModel.WorkoutDetails.Duration;

                                            viewModel.EndWorkoutSession(
                                            viewModel.HeartRates,
                                            viewModel.TotalPlayedDuration,
                                            viewModel.TotalCaloriesBurned,
                                            0,
                                            Defaults.CompleteWRWithoutHRM,
                                            Defaults.CompleteWRWithHRM,
                                            viewModel.Duration);
                                            viewModel.EndWorkoutSessionCommand.Execute();
                                        });
                    }
                    break;

                case Player.StateReady:

                    if (vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Gone;
                    }

                    if (simpleExoPlayer != null && !simpleExoPlayer.PlayWhenReady)
                    {
                        if (isPausing)
                        {
                            btnComplete.Visibility = btnResume.Visibility = ViewStates.Visible;
                        }
                    }
                    else
                    {
                        btnComplete.Visibility = btnResume.Visibility = ViewStates.Gone;
                    }
                    break;
            }
        }

        public void OnError(Java.Lang.Exception e)
        {
            // Only DRM-support errors show a toast. Every error flags the player for a new prepare
            // and shows the controls, so the user can retry from them.
            if (e is UnsupportedDrmException)
            {
                PopupHelper.ShowToast(this, "An error occured. Please try again.");
            }

            _playerNeedsPrepare = true;
            ShowControls();
        }

        /// <summary>
        /// Rebuilds the player when audio output capabilities change; ReleasePlayer keeps the
        /// position, and the previous play/pause state is passed back in.
        /// </summary>
        public void OnAudioCapabilitiesChanged(AudioCapabilities audioCapabilities)
        {
            if (simpleExoPlayer == null)
            {
                return;
            }

            bool playWhenReady = simpleExoPlayer.PlayWhenReady;
            ReleasePlayer();
            PreparePlayer(playWhenReady);
        }

        /// <summary>
        /// Finished playback, local or a completed cast, is treated as pressing Complete; isPausing
        /// is cleared first so no later pause shows the buttons again.
        /// </summary>
        void Video_Completion(object sender, EventArgs e)
        {
            var heightSW = flVideo.LayoutParameters.Height;
            var heightSH = Resources.DisplayMetrics.HeightPixels;

            isPausing = false;
            BtnComplete_Click(this, new EventArgs());
        }

        public virtual void OnLoadingChanged(bool p0)
        {
            //Nothing to do yet            
        }

        public virtual void OnPlaybackParametersChanged(PlaybackParameters p0)
        {
            //Nothing to do yet
        }

        public void OnPlayerError(ExoPlaybackException p0)
        {
            // Only a source failure whose message contains "Unable to connect" marks the stream as
            // lost; any exception while reading that message is ignored.
            try
            {
                if (p0.SourceException.Message.Contains("Unable to connect"))
                {
                    lostConnection = true;
                }
            }
            catch (Exception)
            {
            }

            _playerNeedsPrepare = true;
            ShowControls();
        }

        /// <summary>
        /// Buffering shows the spinner unless media is playing remotely. The ended state shows the
        /// controls, hides the spinner and completes the session. Idle, after more than one second
        /// of playback, when not casting, with a lost connection and a workout that was not
        /// downloaded, offers to store the data locally and then ends the session with the full
        /// duration. Ready hides the spinner and sets the buttons from the play state.
        /// </summary>
        public void OnPlayerStateChanged(bool p0, int p1)
        {
            if (p1 == Com.Google.Android.Exoplayer2.Player.StateEnded)
            {
                ShowControls();
            }

            switch (p1)
            {
                case Com.Google.Android.Exoplayer2.Player.StateBuffering:

                    if ((castHelper == null || castHelper.OnRemoteMedia == false) && vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Visible;
                    }
                    break;

                case Com.Google.Android.Exoplayer2.Player.StateEnded:

                    if (vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Gone;
                    }

                    Video_Completion(simpleExoPlayer, new EventArgs());
                    break;

                case Com.Google.Android.Exoplayer2.Player.StateIdle:

                    if (vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Gone;
                    }

                    // The dialog is only offered for a streamed workout that had started playing,
                    // and the Complete and Resume buttons are hidden while it is open.
                    if (simpleExoPlayer != null && simpleExoPlayer.CurrentPosition > 1000 && (castHelper == null || castHelper.OnRemoteMedia == false) && lostConnection && viewModel.WorkoutDetails.IsDownloaded == false)
                    {
                        btnResume.Visibility = btnComplete.Visibility = ViewStates.Invisible;

                        PopupHelper.ShowAlertDialog(this, "",
                                        "Data from this workout will be stored locally\nuntil an internet connection is available.",
                                        "Ok",
                                        (se, de) => {
                                            viewModel.Duration = viewModel.WorkoutDetails.Duration;

                                            viewModel.EndWorkoutSession(
                                            viewModel.HeartRates,
                                            viewModel.TotalPlayedDuration,
                                            viewModel.TotalCaloriesBurned,
                                            0,
                                            Defaults.CompleteWRWithoutHRM,
                                            Defaults.CompleteWRWithHRM,
                                            viewModel.Duration);
                                            viewModel.EndWorkoutSessionCommand.Execute();
                                        });
                    }
                    break;

                case Com.Google.Android.Exoplayer2.Player.StateReady:

                    if (vidProgress != null)
                    {
                        vidProgress.Visibility = ViewStates.Gone;
                    }

                    // Ready but paused shows Complete and Resume while the session is still
                    // running; ready and playing, or no player at all, hides them.
                    if (simpleExoPlayer != null && !simpleExoPlayer.PlayWhenReady)
                    {
                        if (isPausing)
                        {
                            btnComplete.Visibility = btnResume.Visibility = ViewStates.Visible;
                        }
                    }
                    else
                    {
                        btnComplete.Visibility = btnResume.Visibility = ViewStates.Gone;
                    }
                    break;
            }
        }

        public virtual void OnRepeatModeChanged(int p0)
        {
            //Nothing to do yet
        }

        public virtual void OnTimelineChanged(Timeline p0, Java.Lang.Object p1)
        {
            //Nothing to do yet
        }

        public virtual void OnTimelineChanged(Timeline p0, Java.Lang.Object p1, int p2)
        {
            //Nothing to do yet
        }

        public void OnTracksChanged(TrackGroupArray p0, TrackSelectionArray p1)
        {
            // Compared by reference, so the check runs once for each new track group array. The
            // media controller is asked to check the track info only when mapped track info is
            // available.
            if (p0 != lastSeenTrackGroupArray)
            {
                MappingTrackSelector.MappedTrackInfo mappedTrackInfo = trackSelector.CurrentMappedTrackInfo;
                if (mappedTrackInfo != null)
                {
                    mappedTrackInfo.GetTypeSupport(C.TrackTypeVideo);
                    mappedTrackInfo.GetTypeSupport(C.TrackTypeAudio);
                    workoutMediaController.CheckTrackInfo();
                }
                lastSeenTrackGroupArray = p0;
            }
        }

        public virtual void OnPositionDiscontinuity()
        {
            //Nothing to do yet
        }
        public virtual void OnPositionDiscontinuity(int p0)
        {
            //Nothing to do yet
        }

        public virtual void OnSeekProcessed()
        {
            //Nothing to do yet
        }

        public virtual void OnShuffleModeEnabledChanged(bool p0)
        {
            //Nothing to do yet
        }

        /// <summary>
        /// Builds the remote controller and then releases the local player, which stores its
        /// position. It swaps the local player view for the remote control bar and hides the
        /// buttons and spinner, which remote playback does not use.
        /// </summary>
        public void OnCastStarted()
        {
            remoteMediaController = new RemoteMediaController(this, flVideo, castHelper);

            ReleasePlayer();

            simpleExoPlayerView.Visibility = ViewStates.Invisible;
            rlMediaController.Visibility = ViewStates.Visible;
            btnComplete.Visibility = ViewStates.Invisible;
            btnResume.Visibility = ViewStates.Invisible;

            if (vidProgress != null)
            {
                vidProgress.Visibility = ViewStates.Gone;
            }
        }

        public void OnCastPaused()
        {
            // A cast pause shows Complete and Resume and sets isCasting, so Resume is sent to the
            // remote controller.
            btnComplete.Visibility = ViewStates.Visible;
            btnResume.Visibility = ViewStates.Visible;
            isCasting = true;
        }

        /// <summary>
        /// Runs on the UI thread. A completed cast ends the session like the end of local playback.
        /// Otherwise the screen switches back to local playback: the remote controller is disposed,
        /// and a new local player is prepared, paused, at the remote position. Example: a remote
        /// position of 600000 ms gives a local player paused at 10:00.
        /// </summary>
        public void OnCastStopped(bool isCompleted)
        {
            RunOnUiThread(() =>
            {
                if (isCompleted)
                {
                    Video_Completion(btnComplete, new EventArgs());
                }
                else
                {
                    simpleExoPlayerView.Visibility = ViewStates.Visible;
                    rlMediaController.Visibility = ViewStates.Invisible;

                    remoteMediaController?.DisposeController();

                    ReleasePlayer();
                    // The remote position replaces the local position that ReleasePlayer has just
                    // stored.
                    playerPosition = castHelper.GetRemotePlayerCurrentPosition();
                    PreparePlayer(false);
                }
            });
        }

        public long GetLocalPlayerPosition()
        {
            // Returns 0 when no local player exists, for example while casting.
            if (simpleExoPlayer == null)
            {
                return 0;
            }
            else
            {
                return simpleExoPlayer.CurrentPosition;
            }
        }

        #endregion

        #region Observable Sensor Listener

        /// <summary>
        /// Turns sensor-manager callbacks into an IObservable of floats: each sensor event pushes a
        /// value into a Subject, and Subscribe passes observers straight to that Subject. The
        /// constructor stores an action that unregisters this listener from the manager, and
        /// Dispose runs it.
        /// </summary>
        class ObservableSensorListener : Java.Lang.Object, ISensorEventListener, IObservable<float>
        {
            IDisposable inner;
            readonly Subject<float> sensorEvent = new Subject<float>();

            public ObservableSensorListener(SensorManager sm)
            {
                inner = Disposable.Create(() =>
                {
                    sm.UnregisterListener(this);
                });
            }

            public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy) { }

            public void OnSensorChanged(SensorEvent e)
            {
                // Only Values[0], the first component of the event, is published.
                this.sensorEvent.OnNext(e.Values[0]);
            }

            public IDisposable Subscribe(IObserver<float> observer)
            {
                return this.sensorEvent.Subscribe(observer);
            }

            /// <summary>
            /// Unregisters from the sensor manager once; replacing the disposable with
            /// Disposable.Empty makes any later Dispose call do nothing.
            /// </summary>
            public void Dispose()
            {
                inner.Dispose();
                inner = Disposable.Empty;
            }
        }

        #endregion
    }
}
