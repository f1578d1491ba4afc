/*
 * Runs a timed workout screen that counts seconds and adds up estimated calories. When a Bluetooth
 * heart-rate monitor is connected, it also streams readings into a colour-coded label and a
 * scrolling OxyPlot chart. A one-second thread timer drives OnTick, which advances the view
 * model's Duration, saves every 60 ticks and adds calories, using the average of buffered
 * heart-rate samples while a monitor is connected. The lifecycle methods share the flags
 * isDestroying, isBackgrounded and startedService: OnPause hands counting to a background service
 * when a monitor is connected, or to a 180-tick pause timer when none is, and OnResume undoes that
 * hand-off. Adapter events rescan and reconnect a lost monitor, and the session ends through the
 * Complete and Yes buttons or a close message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.Core.App;
using FenveTro.Android.Support;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using Microsoft.AppCenter.Crashes;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using OxyPlot.Xamarin.Android;
using OxyPlot;
using OxyPlot.Series;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Android.Media;
using FenveTro.MVVM.Messages;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Listing orientation, keyboard and screen-size changes keeps rotation from recreating the
    /// activity, so timers and Bluetooth subscriptions survive it. SingleTask makes a notification
    /// tap reach the running instance through OnNewIntent instead of starting a second one.
    /// </summary>
    [Activity(Label = "DORVEFEN YOGA", ScreenOrientation = ScreenOrientation.SensorLandscape, LaunchMode = global::Android.Content.PM.LaunchMode.SingleTask, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.KeyboardHidden | global::Android.Content.PM.ConfigChanges.ScreenSize)]
    public class CustomWorkoutSessionView : MvxActivity
    {
        /// <summary>
        /// Cast once from the MvvmCross ViewModel in OnCreate; holds the duration, calories and
        /// heart-rate data that the timer and the handlers update.
        /// </summary>
        CustomWorkoutSessionViewModel viewModel;
        private IAnalyticsService analyticsService;
        private IMvxMessenger messenger;
        /// <summary>
        /// Subscription for CloseSessionMessage; it is unsubscribed in OnDestroy through the same
        /// messenger.
        /// </summary>
        private MvxSubscriptionToken token;
        private IAdapter adapter;

        /// <summary>
        /// Raw heart-rate readings gathered while the workout timer runs, averaged in batches of
        /// eight. OnTick reads a copy of it from a timer thread for calorie estimates.
        /// </summary>
        private readonly List<int> heartRateArray = new List<int>();

        /// <summary>
        /// Chart series for heart-rate points; created in OnCreate only when a monitor is already
        /// connected, and it stays null otherwise.
        /// </summary>
        private LineSeries normalPointsSeries;

        /// <summary>
        /// Origin of the chart's time axis: each point's X value is the number of minutes elapsed
        /// since this moment.
        /// </summary>
        private DateTimeOffset currentTime;

        /// <summary>
        /// timer ticks every second while the workout runs. pauseTimer takes over after OnPause
        /// when no monitor is connected and the workout was running, and OnResume disposes it
        /// before restarting timer.
        /// </summary>
        private System.Threading.Timer timer = null, pauseTimer = null;

        /// <summary>
        /// isDestroying is set once ending is requested and keeps OnPause from starting background
        /// work. startedService tells OnResume that OnPause started the service. isBackgrounded is
        /// true between OnPause and OnResume. isNotified limits the lost-connection notification to
        /// one per stay in the background.
        /// </summary>
        bool isDestroying = false, startedService = false, isBackgrounded = false, isNotified = false;

        /// <summary>
        /// Static colours shared by all instances; green and red mark readings inside and above the
        /// target zone.
        /// </summary>
        private static global::Android.Graphics.Color gray = global::Android.Graphics.Color.ParseColor("#838383");
        private static global::Android.Graphics.Color green = global::Android.Graphics.Color.ParseColor("#3ffe00");
        private static global::Android.Graphics.Color red = global::Android.Graphics.Color.ParseColor("#d01113");
        private static global::Android.Graphics.Color dirtyWhite = global::Android.Graphics.Color.ParseColor("#cfcfcf");

        /// <summary>
        /// Zone bounds taken from the user's stored settings or from Defaults; every incoming
        /// reading is compared against them.
        /// </summary>
        private int? targetLB;
        private int? targetUB;
        /// <summary>
        /// Counts TimerPause callbacks; reaching 180 ends the background grace period, and the
        /// count is then reset to 0.
        /// </summary>
        private int pauseTick = 0;

        /// <summary>
        /// ARGB integers of the colours, cached so the reading handler can compare them with the
        /// label's current text colour before calling SetTextColor.
        /// </summary>
        private int redArgb, greenArgb, dirtyArgb;

        /// <summary>
        /// Kept after OnPause starts the service, so that OnResume, OnNewIntent and OnDestroy can
        /// stop that same service.
        /// </summary>
        Intent startServiceIntent;

        /// <summary>
        /// Both notifications use this one ID, so a newer notification replaces an older one that
        /// is still shown.
        /// </summary>
        private const int NOTIFICATION_ID = 1000;
        /// <summary>
        /// Must match the channel created in CreateNotificationChannel; on Android 8.0 and later,
        /// notifications are posted through that channel.
        /// </summary>
        private const string CHANNEL_ID = "location_notification";

        /// <summary>
        /// Makes the graph-button click reach analytics only once per activity instance.
        /// </summary>
        private bool isHrDetailsButtonClickLogged = false;

        /// <summary>
        /// Guards Adapter_DeviceConnected so a repeated connect event does not subscribe to
        /// readings again; it is cleared when the connection is lost or setup fails.
        /// </summary>
        private bool isDeviceConnected = false;

        private PlotView plotView;

        /// <summary>
        /// Created only when a monitor is connected at start; disposing it in OnDestroy unregisters
        /// it from the sensor manager.
        /// </summary>
        private ObservableSensorListener sensorListener;

        View btnComplete, btnYes, btnNo;
        View btnHrDetails;
        RelativeLayout rlStatsLayout, rlConfirmLayout;
        ImageView ivWarning, ivBlack, ivBlack2, btnStartVideo;
        TextView tvCal, tvRecon, tvPauseText, tvHr;

        /// <summary>
        /// Static, so it is shared across instances; it is reset in every OnCreate and read by
        /// LogAnalytics to measure the session length.
        /// </summary>
        private static DateTime WorkoutStartTime { get; set; }

        /// <summary>
        /// async void so the logout branch can be awaited; the steps before that await run inside
        /// the lifecycle call itself.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            // Ensures MvvmCross is initialised before base.OnCreate, which is where MvxActivity
            // attaches the view model read later through ViewModel.
            var mvxSetup = MvxAndroidSetupSingleton.EnsureSingletonAvailable(this.ApplicationContext);
            mvxSetup.EnsureInitialized();

            base.OnCreate(bundle);

            // Restores the flags written by OnSaveInstanceState; these key strings must match the
            // ones used there exactly.
            if (bundle != null)
            {
                isDestroying = bundle.GetBoolean("DestroyingView");
                isBackgrounded = bundle.GetBoolean("isBackgorunded");
            }

            // Keeps the screen awake and hides the status bar for the whole session.
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.AddFlags(WindowManagerFlags.Fullscreen);
            SetContentView(Resource.Layout.activity_video_player);
            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("CustomWorkoutSession");
            // Wall-clock start used by LogAnalytics, separate from the view model's Duration,
            // which grows only while a timer ticks.
            WorkoutStartTime = DateTime.Now;
            adapter = CrossBluetoothLE.Current.Adapter;
            var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);
            var tvActivitiesRemaining = FindViewById<TextView>(Resource.Id.tvActivitiesRemaining);
            btnHrDetails = FindViewById<Button>(Resource.Id.btnHrDetails);
            var tvSingleTap = FindViewById<TextView>(Resource.Id.tvDoubleTap);
            var tvOpen = FindViewById<TextView>(Resource.Id.tvOpen);
            tvHr = FindViewById<TextView>(Resource.Id.tvHR);

            tvRecon = FindViewById<TextView>(Resource.Id.tvRecon);
            tvPauseText = FindViewById<TextView>(Resource.Id.tvPauseText);
            tvCal = FindViewById<TextView>(Resource.Id.totalCal);
            plotView = FindViewById<PlotView>(Resource.Id.plotView);
            ivWarning = FindViewById<ImageView>(Resource.Id.ivWarning);
            btnComplete = FindViewById(Resource.Id.btnComplete);
            rlStatsLayout = FindViewById<RelativeLayout>(Resource.Id.rlStatsLayout);
            btnStartVideo = FindViewById<ImageView>(Resource.Id.btnStartVideo);
            ivBlack = FindViewById<ImageView>(Resource.Id.ivBlack);
            ivBlack2 = FindViewById<ImageView>(Resource.Id.ivBlack2);

            // Initialize colors
            redArgb = red.ToArgb();
            greenArgb = green.ToArgb();
            dirtyArgb = dirtyWhite.ToArgb();

            tvTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvSingleTap.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvHr.SetShadowLayer(25, 0, 0, global::Android.Graphics.Color.Black);
            tvOpen.SetTextColor(gray);
            tvOpen.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvActivitiesRemaining.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvActivitiesRemaining.SetTextColor(global::Android.Graphics.Color.White);
            tvSingleTap.SetTextColor(dirtyWhite);
            tvHr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvRecon.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvPauseText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            // These later calls override the white, gray and dirtyWhite text colours set just
            // above, so each of these labels ends up black.
            tvActivitiesRemaining.SetTextColor(global::Android.Graphics.Color.Black);
            tvSingleTap.SetTextColor(global::Android.Graphics.Color.Black);
            tvCal.SetTextColor(global::Android.Graphics.Color.Black);
            tvOpen.SetTextColor(global::Android.Graphics.Color.Black);
            tvTitle.SetTextColor(global::Android.Graphics.Color.Black);

            // A null stored bound falls back to Defaults, e.g. no stored lower bound gives
            // Defaults.TargetZoneLB.
            this.targetLB = (FenveTro.MVVM.SecurityContext.TargetHRZoneLB == null) ? Defaults.TargetZoneLB : FenveTro.MVVM.SecurityContext.TargetHRZoneLB;
            this.targetUB = (FenveTro.MVVM.SecurityContext.TargetHRZoneUB == null) ? Defaults.TargetZoneUB : FenveTro.MVVM.SecurityContext.TargetHRZoneUB;


            // Shown over the dimmed image whenever the workout is paused.
            tvPauseText.Text = "YOUR WORKOUT HAS BEEN PAUSED\n PUSH PLAY TO RESUME?";


            messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // SubscribeOnMainThread delivers CloseSessionMessage to CloseThis on the UI thread;
            // holding the token keeps the subscription alive until OnDestroy.
            token = messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis);

            viewModel = (CustomWorkoutSessionViewModel)ViewModel;
            // Shows the calories already held by the view model, truncated to a whole number, e.g.
            // 12.8 shows as 12.
            tvCal.Text = ((int)viewModel.TotalCaloriesBurned).ToString();
            tvCal.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // With no monitor connected at start, the label shows dashes and the chart and its
            // button stay hidden; OnTick estimates calories from time while no monitor is
            // connected.
            if (adapter.ConnectedDevices.Count == 0)
            {
                this.tvHr.Text = "--";
                plotView.Visibility = ViewStates.Invisible;
                if (this.btnHrDetails != null) this.btnHrDetails.Visibility = ViewStates.Invisible;
            }
            else
            {
                // Listens for linear-acceleration events at normal delay through a listener that
                // unregisters itself when disposed.
                SensorManager sensorManager = SensorManager.FromContext(this);
                var accelerationSensor = sensorManager.GetDefaultSensor(SensorType.LinearAcceleration);

                this.sensorListener = new ObservableSensorListener(sensorManager);
                sensorManager.RegisterListener(sensorListener, accelerationSensor, SensorDelay.Normal);

                currentTime = DateTimeOffset.Now;
                this.normalPointsSeries = new LineSeries { Color = OxyColors.White };
                sensorListener
                   .Buffer(8,1)
                   .Select(xs => xs.Average());

                    // Calls the connect handler directly for the monitor that is already
                    // connected, because the adapter events are attached only later, in OnResume.
                    // The chart model is then built around the new series.
                    this.Adapter_DeviceConnected(this, new DeviceEventArgs { Device = this.adapter.ConnectedDevices.FirstOrDefault() });
                    plotView.Model = SetPlotModel(this.normalPointsSeries);
                if (this.btnHrDetails != null) this.btnHrDetails.Visibility = ViewStates.Visible;
            }

            // When the session context reports a failed expectation, the user is logged out, the
            // security context is cleared and the activity finishes. The error message is shown in
            // either case.
            if (viewModel.HasException)
            {
                if (FenveTro.MVVM.SessionContext.HasExpectationFailed)
                {
                    await viewModel.Logout();
                    FenveTro.MVVM.SecurityContext.Clear();
                    this.Finish();
                }
                Android.Support.ErrorHandling.ShowErrorMessage("Custom Workout Session", this);
            }

            // Complete stays disabled until OnTick enables it on the first tick.
            this.btnComplete.Enabled = false;
            this.isNotified = false;

            //Set up channel
            CreateNotificationChannel();

        }

        /// <summary>
        /// Re-attaches the click and adapter handlers that OnPause detaches, and reverses whatever
        /// OnPause started while the activity was away.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            // Cleared first, so that a PerformClick below takes the resume branch of
            // BtnStartVideo_Click and not the overlay-only branch.
            this.isBackgrounded = false;

            #region On Click Listeners

            this.btnStartVideo.Click += BtnStartVideo_Click;
            this.btnComplete.Click += BtnComplete_Click;
            ErrorHandling.Refresh += ErrorHandling_Refresh;

            if (this.btnHrDetails != null)
            {
                this.btnHrDetails.Click += BtnHrDetails_Click;
            }

            #endregion

            #region startTimer && startServiceIntent

            // A live pauseTimer means OnPause ran with no monitor during a running workout and
            // fewer than 180 ticks have passed. The one-second workout timer takes over again at
            // once.
            if (pauseTimer != null)
            {
                pauseTimer.Dispose();
                pauseTimer = null;
                if (timer == null)
                {
                    timer = new System.Threading.Timer(OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
                }
            }

            #endregion

            // The background service ran because a monitor was connected at pause; it is stopped
            // so the activity can count again.
            if (this.startedService)
            {
                if (this.startServiceIntent != null)
                {
                    StopService(this.startServiceIntent);
                }
                this.startedService = false;
                // When Session.ServicePaused is set, the workout stays paused with the play icon
                // and overlay, and the flag is cleared.
                if (Session.ServicePaused)
                {
                    Session.ServicePaused = false;
                    RunOnUiThread(new Action(() =>
                    {
                        this.btnStartVideo.SetImageResource(Resource.Drawable.play);
                        ivBlack.Visibility = tvPauseText.Visibility = ViewStates.Visible;
                    }));
                }
                else
                {
                    // A monitor that is not disconnected resumes the workout by simulating a tap
                    // on play; the return ends this method before the steps below.
                    if (App.Current.State.SelectedDevice.State != DeviceState.Disconnected)
                    {
                        this.btnStartVideo.PerformClick();
                        return;
                    }
                    else
                    {
                        RunOnUiThread(new Action(() =>                        {
                            this.btnStartVideo.SetImageResource(Resource.Drawable.play);
                            ivBlack.Visibility = tvPauseText.Visibility = ViewStates.Visible;
                        }));
                    }
                }
            }

            // Attached here and detached in OnPause, TimerPause and OnDestroy; a failure here is
            // only written to the console.
            try
            {
                this.adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                this.adapter.DeviceConnected += Adapter_DeviceConnected;
                this.adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
            }
            catch (Exception ex)
            {
                System.Console.Write("------------------------------------------ERROR ----------------------" + ex.Message);
            }

            // Allows one new lost-connection notification during the next stay in the background.
            isNotified = false;
        }

        /// <summary>
        /// Stops the workout timer, then, depending on whether a monitor is connected, hands
        /// counting to the background service or to the pause timer.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            // Captured before the timer is disposed, so the no-monitor branch knows whether the
            // workout was running.
            bool wasRunning = this.timer != null;

            //Stop the timer and keep video paused
            if (this.timer != null)
            {
                this.timer.Dispose();
                this.timer = null;
            }

            //if watch is connected, then
            //start the service -- start the timer and watch if user resumes the video
            if (this.adapter.ConnectedDevices.Count > 0)
            {
                // Unless ending was requested, the service receives the current calories and
                // duration as extras, and startedService tells OnResume to stop it later.
                if (!isDestroying)
                {
                    this.startServiceIntent = new Intent(this, typeof(CustomWorkoutBgService));
                    this.startServiceIntent.SetAction("start");
                    this.startServiceIntent.PutExtra("cal", viewModel.TotalCaloriesBurned);
                    this.startServiceIntent.PutExtra("dur", viewModel.Duration);
                    StartService(this.startServiceIntent);
                    this.startedService = true;
                }
                else
                { // only unregister the events in case, the device is connected and user hits the back button from app.
                    this.adapter.DeviceConnected -= Adapter_DeviceConnected;
                    this.adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
                    this.adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
                }


            }
            else
            {
                // Only a running workout that is not being ended gets the pause timer, whose first
                // tick comes after one second.
                if (!isDestroying && wasRunning)
                {
                    //Start the timer for 180 secs for the user to resume the workout
                    this.pauseTimer = new System.Threading.Timer(TimerPause, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                }

                this.adapter.DeviceConnected -= Adapter_DeviceConnected;
                this.adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
                this.adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

                ErrorHandling.Refresh -= ErrorHandling_Refresh;
            }

            //common actions both on resume&pause
            this.btnStartVideo.Click -= BtnStartVideo_Click;
            this.btnComplete.Click -= BtnComplete_Click;

            if (this.btnHrDetails != null)
            {
                this.btnHrDetails.Click -= BtnHrDetails_Click;
            }

            // Set last; BtnStartVideo_Click and TimerPause read it to tell whether the activity is
            // off screen.
            isBackgrounded = true;
        }

        /// <summary>
        /// Tears the session down: detaches the adapter handlers, disconnects the selected monitor,
        /// stops scanning and the service, disposes the pause timer, and releases drawables and the
        /// message subscription. Being async void, the steps after the first await can finish after
        /// this callback has returned.
        /// </summary>
        protected override async void OnDestroy()
        {
            base.OnDestroy();

            this.adapter.DeviceConnected -= Adapter_DeviceConnected;
            this.adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            this.adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

            if (App.Current.State.SelectedDevice != null)
            {
                try
                {
                    // A failed disconnect is ignored; in that case the selected device and service
                    // are not cleared, because the assignments are skipped.
                    var device = App.Current.State.SelectedDevice;
                    await adapter.DisconnectDeviceAsync(device);
                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;
                }
                catch (Exception) { }
            }

            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }

            if (this.startServiceIntent != null)
                StopService(this.startServiceIntent);

            if (this.pauseTimer != null)
            {
                this.pauseTimer.Dispose();
                this.pauseTimer = null;
            }

            #region Remove Event Handlers & Dispose Object

            this.btnStartVideo.Click -= BtnStartVideo_Click;
            this.btnComplete.Click -= BtnComplete_Click;
            // btnYes and btnNo are assigned only once the confirmation panel has been opened,
            // hence the null check before their backgrounds are released.
            this.btnComplete.Background.Dispose();
            this.btnComplete.Background = null;

            messenger.Unsubscribe<CloseSessionMessage>(token);
            messenger = null;

            if (this.sensorListener != null)
            {
                this.sensorListener.Dispose();
                this.sensorListener = null;
            }

            if (this.btnYes != null)
            {
                this.btnYes.Background.Dispose();
                this.btnYes.Background = null;
                this.btnNo.Background.Dispose();
                this.btnNo.Background = null;
            }


            // Forces a garbage collection after the drawables and listener references have been
            // dropped.
            GC.Collect();

            #endregion

        }

        /// <summary>
        /// Writes the two flags under the same keys that OnCreate reads back.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutBoolean("DestroyingView", isDestroying);
            outState.PutBoolean("isBackgorunded", isBackgrounded);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// The empty override makes the back button do nothing, so the session is left through the
        /// end-session flow or a close message.
        /// </summary>
        public override void OnBackPressed()
        {
        }

        /// <summary>
        /// With SingleTask launch mode, notification taps arrive here. Only extras with
        /// stoptheservice set to true stop the background service; other extras return early.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent.Extras != null) // whether we have come here by tapping on intent from notification panel, as we send extras in intent, if any such notification.
            {
                var isStopService = intent.Extras.GetBoolean("stoptheservice", false);

                if (!isStopService)
                {
                    return;
                }
                if (startServiceIntent != null)
                {
                    StopService(startServiceIntent);
                }
            }
        }

        private void ErrorHandling_Refresh(object sender, bool e)
        {
        }

        #region On Click Event

        /// <summary>
        /// Toggles the stats panel between visible and invisible; the analytics click is logged
        /// only on the first press.
        /// </summary>
        private void BtnHrDetails_Click(object sender, EventArgs e)
        {
            if (!isHrDetailsButtonClickLogged)
            {
                isHrDetailsButtonClickLogged = true;
                analyticsService.LogClick("ClickHRGraphButton");
            }

            if (rlStatsLayout.Visibility == ViewStates.Visible) rlStatsLayout.Visibility = ViewStates.Invisible;
            else rlStatsLayout.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Cancels ending: restores the Complete and play buttons, clears isDestroying so OnPause
        /// hands off again, and hides the panel. The workout stays paused until play is tapped.
        /// </summary>
        private void BtnNo_Click(object sender, EventArgs e)
        {
            btnComplete.Visibility = btnStartVideo.Visibility = ViewStates.Visible;
            isDestroying = false;
            Animation anim = AnimationUtils.LoadAnimation(this, Resource.Animation.anim_appear);
            this.rlConfirmLayout.Animation = anim;
            this.rlConfirmLayout.Animation.Start();
            this.rlConfirmLayout.Visibility = ViewStates.Gone;
            btnYes.Click -= BtnYes_Click;
            btnNo.Click -= BtnNo_Click;
        }

        /// <summary>
        /// Confirms ending: hides the overlays, logs the session length, passes heart rates,
        /// duration and calories to EndWorkoutSession, and then runs EndWorkoutSessionCommand.
        /// </summary>
        private void BtnYes_Click(object sender, EventArgs e)
        {
            this.tvRecon.Visibility = ViewStates.Invisible;
            if(ivBlack2 != null) ivBlack2.Visibility = ViewStates.Invisible;

            ivBlack.Visibility = tvPauseText.Visibility = ViewStates.Invisible;
            Animation anim = AnimationUtils.LoadAnimation(this, Resource.Animation.anim_appear);
            this.rlConfirmLayout.Animation = anim;
            this.rlConfirmLayout.Animation.Start();
            this.rlConfirmLayout.Visibility = ViewStates.Invisible;
            btnYes.Click -= BtnYes_Click;
            btnNo.Click -= BtnNo_Click;
            LogAnalytics();

            viewModel.EndWorkoutSession(viewModel.HeartRates, viewModel.Duration, viewModel.TotalCaloriesBurned, 1, 
            Defaults.CompleteCustomWRWithoutHRM, Defaults.CompleteCustomWRWithHRM);
            viewModel.EndWorkoutSessionCommand.Execute();
        }

        /// <summary>
        /// Pauses a running timer and opens the confirmation panel. isDestroying is set first, so
        /// leaving the app while the panel is open starts neither the service nor the pause timer.
        /// </summary>
        private void BtnComplete_Click(object sender, EventArgs e)
        {
            if (timer != null)
            {
                //pausing the video
                this.timer.Dispose();
                this.timer = null;
                btnStartVideo.SetImageResource(Resource.Drawable.play);

            }

            isDestroying = true;

            // The panel's views are looked up on first use and kept in fields, which OnDestroy
            // checks before releasing their backgrounds.
            rlConfirmLayout = FindViewById<RelativeLayout>(Resource.Id.rlConfirmLayout);

            Animation anim = AnimationUtils.LoadAnimation(this, Resource.Animation.anim_appearup);
            this.rlConfirmLayout.Animation = anim;
            this.rlConfirmLayout.Animation.Start();
            this.rlConfirmLayout.Visibility = ViewStates.Visible;

            btnYes = FindViewById(Resource.Id.btnYes);
            btnNo = FindViewById(Resource.Id.btnNo);

            TextView tvConfirmText = FindViewById<TextView>(Resource.Id.tvConfirmText);

            // InSampleSize 4 decodes the splash at a quarter of its width and height, e.g.
            // 2000x1200 becomes 500x300; InScaled false skips density scaling.
            BitmapFactory.Options bitmapOptions = new BitmapFactory.Options();
            bitmapOptions.InSampleSize = 4;
            bitmapOptions.InScaled = false;

            using (Bitmap bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.equipmentsplash, bitmapOptions))
            using (Drawable drawable = new BitmapDrawable(Resources, bitmap))

                rlConfirmLayout.Background = drawable;

            tvConfirmText.Text = "Are you sure you want to \n end this workout session?";
            tvConfirmText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            // Handlers are attached on each opening, and BtnYes_Click and BtnNo_Click both detach
            // both of them, so openings do not stack handlers.
            btnYes.Click += BtnYes_Click;
            btnNo.Click += BtnNo_Click;

            btnComplete.Visibility = btnStartVideo.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Play/pause toggle with three outcomes. While backgrounded, it only redraws the paused
        /// overlay. With no timer, it starts ticking at once and hides the overlay. With a running
        /// timer, it disposes the timer and shows the overlay.
        /// </summary>
        private void BtnStartVideo_Click(object sender, EventArgs e)
        {
            BitmapFactory.Options bitmapOptions = new BitmapFactory.Options();
            bitmapOptions.InSampleSize = 4;
            bitmapOptions.InScaled = false;

            using (Bitmap bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.equipmentsplash, bitmapOptions))
            using (Drawable drawable = new BitmapDrawable(Resources, bitmap))
                ivBlack.Background = drawable;

            if (isBackgrounded)
            {
                this.btnStartVideo.SetImageResource(Resource.Drawable.play);
                Animation anim = AnimationUtils.LoadAnimation(this, Resource.Animation.anim_appearup);
                this.ivBlack.Animation = anim;
                this.ivBlack.Animation.Start();

                ivBlack.Visibility = tvPauseText.Visibility = ViewStates.Visible;

            }
            else if (timer == null)
            {
                //resuming the video
                timer = new System.Threading.Timer(OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
                btnStartVideo.SetImageResource(Resource.Drawable.pause);
                ivBlack.Visibility = tvPauseText.Visibility = ViewStates.Invisible;
            }
            else
            {
                //pausing the video
                this.timer.Dispose();
                this.timer = null;
                btnStartVideo.SetImageResource(Resource.Drawable.play);
                Animation anim = AnimationUtils.LoadAnimation(this, Resource.Animation.anim_appearup);
                this.ivBlack.Animation = anim;
                this.ivBlack.Animation.Start();

                ivBlack.Visibility = tvPauseText.Visibility = ViewStates.Visible;
            }

            if(ivBlack2 != null) ivBlack2.Visibility = ViewStates.Invisible;

        }

        #endregion

        /// <summary>
        /// Called once a second from timer or from TimerPause on a thread-pool thread, so view
        /// changes go through RunOnUiThread.
        /// </summary>
        private void OnTick(object state)
        {
            // Enables Complete on each tick where Duration is not negative, which turns it on at
            // the first tick.
            if (viewModel.Duration >= 0)
            {
                RunOnUiThread(new Action(() =>
                {
                    btnComplete.Enabled = true;
                }));

            }

            // Duration counts ticks, and the data is saved when it reaches a multiple of 60, e.g.
            // at 60 and at 120.
            viewModel.Duration++;
            if(viewModel.Duration > 0 && viewModel.Duration % 60 == 0) viewModel.SaveWorkoutData();

            //if no device is connected, we will estimate calories based on duration
            if (adapter.ConnectedDevices.Count == 0)
            {
                CalculateCaloriesBurned();

                //if user is on HR Details screen
                if (normalPointsSeries != null && plotView.Visibility == ViewStates.Visible)
                {
                    // The series exists only if a monitor was connected at OnCreate, so this
                    // branch plots zero-value points after that monitor drops. Once more than 50
                    // points are held, the oldest is removed and the bottom axis minimum moves to
                    // its time, so the chart holds 51 points.
                    if (normalPointsSeries.Points.Count > 50)
                    {
                        plotView.Model.Axes[1].Minimum = normalPointsSeries.Points[0].X;
                        normalPointsSeries.Points.RemoveAt(0);
                    }

                    normalPointsSeries.Points.Add(new DataPoint((DateTimeOffset.Now - currentTime).TotalMinutes, 0));
                    RunOnUiThread(new Action(() =>
                    {
                        plotView.InvalidatePlot();
                    }));
                }
            }
            else
            {
                // Averages a copy of the buffered readings, truncated to int, e.g. 70, 73 and 75
                // give 72; an empty buffer falls back to the time-only estimate.
                if (heartRateArray != null && heartRateArray.Count > 0)
                {
                    var hrList = heartRateArray.ToList();
                    if (hrList != null && hrList.Count > 0)
                    {
                        CalculateCaloriesBurned((int)hrList.Average());
                    }
                    else
                    {
                        CalculateCaloriesBurned();
                    }
                }
                else
                {
                    CalculateCaloriesBurned();
                }
            }
        }

        /// <summary>
        /// If no devices were found or the selected monitor is absent, it rescans. If the monitor
        /// was discovered, it reconnects by id. After a failed reconnect that leaves the monitor
        /// disconnected, it disconnects, posts a toast and rescans, so the cycle repeats across
        /// timeouts.
        /// </summary>
        private async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            if (this.adapter.DiscoveredDevices.Count == 0)
            {
                //INFO: This keeps scanning for devices -- to find the device that is out of the range and possibly came back again.
                await this.adapter.StartScanningForDevicesAsync();
            }
            else if (this.adapter.DiscoveredDevices.Contains(App.Current.State.SelectedDevice))
            {
                try
                {
                    await this.adapter.ConnectToKnownDeviceAsync(App.Current.State.SelectedDevice.Id);

                    RunOnUiThread(new Action(() =>
                    {
                        tvRecon.Visibility = ViewStates.Gone;
                    }));
                }
                catch (Exception)
                {
                    if (App.Current.State.SelectedDevice?.State == DeviceState.Disconnected)
                    {
                        var dev = App.Current.State.SelectedDevice;
                        try
                        {
                            await this.adapter.DisconnectDeviceAsync(dev);
                        }
                        catch (Exception) { }

                        RunOnUiThread(new Action(() =>
                        {
                            // The toast is posted through a handler on the main looper, inside an
                            // action that already runs on the UI thread.
                            Handler finishCancelTimerMsgHandler = new Handler(Looper.MainLooper);
                            finishCancelTimerMsgHandler.Post(new Action(() =>
                            {
                                global::Android.Widget.Toast.MakeText(this, "There was a problem reconnecting to the heart rate monitor. We will keep trying.", ToastLength.Long).Show();
                            }));
                        }));

                        //INFO: Anyway we did discover the device the first time
                        //then we connected & may have got disconnect or whatever was the reason
                        //now we just will rescan till we find the device as its in the list
                        await this.adapter.StartScanningForDevicesAsync();
                    }
                }

            }
            else
            {
                await this.adapter.StartScanningForDevicesAsync();
            }

        }

        /// <summary>
        /// Clears the connected flag so a later DeviceConnected sets up streaming again, hides the
        /// graph button and shows a reconnecting message. It then disconnects and rescans;
        /// exceptions are only written to the console.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            isDeviceConnected = false;
            if (this.btnHrDetails != null)
            {
                RunOnUiThread(new Action(() =>
                {
                    this.btnHrDetails.Visibility = ViewStates.Invisible;
                }));
            }

            //lost the connection, but we have to come back when the connection happens.
            //we will not nullify selecteddevice object
            try
            {
                if(isBackgrounded && !isNotified)
                {
                    var noBackgroundBluetoothNotificationUri =
                    Session.GetResourceUri(this, Resource.Raw.no_background_bluetooth_5s);

                    // TimeSpan.Milliseconds is only the millisecond component, so this request
                    // code always falls between 0 and 999.
                    int uniqueID = (DateTime.Now - DateTime.MinValue).Milliseconds;

                    // for notification when connection lost
                    var notification = new NotificationCompat.Builder(this, CHANNEL_ID)
                                        .SetAutoCancel(true)
                                        .SetContentTitle("Lost HRM Connection")
                                        .SetSound(noBackgroundBluetoothNotificationUri)
                                        .SetContentIntent(BuildIntentToShowWorkoutActivity(uniqueID))
                                        .SetSmallIcon(Resource.Mipmap.ic_launcher)
                                        .SetContentText("Your HRM seems to be disconnected! Get back to app Monkey!");

                    var mNotificationManager = NotificationManagerCompat.From(this);
                    mNotificationManager.Notify(NOTIFICATION_ID, notification.Build());
                    isNotified = true;
                }
                RunOnUiThread(new Action(() =>
                {
                    tvRecon.Text = "Connection to the heart rate monitor has been lost. Trying to reconnect...";
                    tvRecon.Visibility = ViewStates.Visible;
                }));


                await this.adapter.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
                await this.adapter.StartScanningForDevicesAsync();
            }
            catch (Exception ex)
            {

                System.Console.Write(ex.Message);
            }
        }

        /// <summary>
        /// Sets up heart-rate streaming once per connection: stops scanning, takes the first
        /// service named "Heart Rate" and subscribes to updates of the characteristic with a fixed
        /// GUID. A failure clears the flag and calls the scan-timeout logic directly to try again.
        /// </summary>
        private async void Adapter_DeviceConnected(object sender, DeviceEventArgs e)
        {
            if (this.isDeviceConnected)
            {
                // Already registered as a heart rate device, but discovered as novel service
                // we just want to the change of connection state and nothing else
                return;
            }

            this.isDeviceConnected = true;
            if (this.btnHrDetails != null)
            {
                RunOnUiThread(() =>
                {
                    this.btnHrDetails.Visibility = ViewStates.Visible;
                });
            }

            try
            {

                if (this.adapter.IsScanning)
                {
                    await this.adapter.StopScanningForDevicesAsync();
                }


                IReadOnlyList<IService> servicesList;
                servicesList = await e.Device.GetServicesAsync();


                // If no service matches, SelectedService keeps whatever value it already held.
                foreach (IService service in servicesList)
                {
                    if (service.Name == "Heart Rate")
                    {
                        App.Current.State.SelectedService = await e.Device.GetServiceAsync(service.Id);
                        break;
                    }
                }


                if (App.Current.State.SelectedService != null)
                {

                    ICharacteristic characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));

                    // Updates are started before the ValueUpdated handler is attached.
                    await characteristic.StartUpdatesAsync();

                    characteristic.ValueUpdated += (o, args) =>
                    {
                        // Readings shorter than two bytes are ignored; the byte at index 1, an
                        // unsigned value from 0 to 255, becomes the displayed heart rate.
                        var bytes = args.Characteristic.Value;
                        if (bytes.Length > 1)
                        {
                            RunOnUiThread(new Action(() =>
                            {
                                var tmp = bytes[1].ToString();
                                tvHr.Text = tmp.ToString();


                                //taking avg every 8 seconds, we are keeping the seconds heartbeat, so we need to convert it to minute,
                                // so will update once in 8 seconds == (60/8 == every minute for which we have to multiply with duration in min to get cal )
                                double fdbk = double.Parse(tvHr.Text);
                                // Samples are buffered only while the workout timer runs; a zero
                                // reading stays out of the buffer and is plotted at the lower
                                // bound.
                                if (this.timer != null)
                                {
                                    if (fdbk > 0) heartRateArray.Add((int)(fdbk));
                                    else fdbk = this.targetLB.Value; // just in case we get 0 heart beat from adapter.
                                    // Every eighth sample is averaged and truncated, e.g. 70 to 77
                                    // average 73.5 and give 73; UpdateHeartRate runs on a task
                                    // whose continuation clears the buffer.
                                    if (heartRateArray.Count == 8)
                                    {
                                        int avg = (int)heartRateArray.Average();
                                        Task.Run(() => viewModel.UpdateHeartRate(avg)).ContinueWith(task => heartRateArray.Clear()); // clearing the array take time to free memory so we would pass it to task to clear and diassociate the reference to object from array.

                                    }


                                }


                                // At or above targetUB, the label turns red with the warning
                                // shown; at or above targetLB, green; below that, white. For
                                // example, with bounds 120 and 160, readings of 165, 140 and 100
                                // give red, green and white.
                                var heartRate = double.Parse(tvHr.Text);
                                if (heartRate >= this.targetUB)
                                {
                                    RunOnUiThread(new Action(() =>
                                    {
                                        this.ivWarning.Visibility = ViewStates.Visible;
                                        if (this.tvHr.CurrentTextColor != this.redArgb)
                                        {
                                            tvHr.SetTextColor(red);
                                        }
                                    }));
                                }
                                else if (heartRate >= this.targetLB)
                                {
                                    RunOnUiThread(new Action(() =>
                                    {
                                        this.ivWarning.Visibility = ViewStates.Invisible;
                                        if (this.tvHr.CurrentTextColor != this.greenArgb)
                                        {
                                            tvHr.SetTextColor(green);
                                        }
                                    }));
                                }
                                else
                                {
                                    RunOnUiThread(new Action(() =>
                                    {
                                        this.ivWarning.Visibility = ViewStates.Invisible;
                                        if (this.tvHr.CurrentTextColor != this.dirtyArgb)
                                        {
                                            tvHr.SetTextColor(global::Android.Graphics.Color.White);
                                        }
                                    }));
                                }

                                //start updating the plot.
                                //adds the point in cycle to last; first point removed from first
                                if (normalPointsSeries.Points.Count > 50)
                                {
                                    plotView.Model.Axes[1].Minimum = normalPointsSeries.Points[0].X;
                                    normalPointsSeries.Points.RemoveAt(0);
                                }

                                normalPointsSeries.Points.Add(new DataPoint((DateTimeOffset.Now - currentTime).TotalMinutes, fdbk));
                                plotView.InvalidatePlot();

                            }));

                        }
                    };
                }
            }
            catch (Exception)
            {
                // Reconnection is retried through the same path that scan timeouts use.
                this.isDeviceConnected = false;
                Adapter_ScanTimeoutElapsed(sender, e);
            }

        }

        /// <summary>
        /// Builds the tap-back intent for a notification: ClearTop plus the stoptheservice extra,
        /// which OnNewIntent reads. UpdateCurrent replaces the extras of an existing pending intent
        /// with the same request code.
        /// </summary>
        private PendingIntent BuildIntentToShowWorkoutActivity(int ms)
        {
            var notificationIntent = new Intent(this, typeof(CustomWorkoutSessionView));
            notificationIntent.SetFlags(ActivityFlags.ClearTop);
            notificationIntent.PutExtra("stoptheservice", true);

            var pendingIntent = PendingIntent.GetActivity(this, ms, notificationIntent, PendingIntentFlags.UpdateCurrent);

            return pendingIntent;
        }

        /// <summary>
        /// Only messages with UserRoleType 1 finish the activity; isDestroying is set first, so the
        /// OnPause that follows does not start the service.
        /// </summary>
        private void CloseThis(CloseSessionMessage obj)
        {
            if (obj.UserRoleType == 1)
            {
                isDestroying = true;
                this.Finish();
            }
        }

        /// <summary>
        /// Notification channels exist only on Android 8.0 (API 26) and later, so earlier versions
        /// return here.
        /// </summary>
        private void CreateNotificationChannel()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }

            // Android keeps a channel's sound and importance once it is created, so changing these
            // settings later needs a new CHANNEL_ID.
            var channel = new NotificationChannel(CHANNEL_ID, "Local notifications", NotificationImportance.High)
            {
                Description = "HRM lost connection notification"
            };

            var soundURI = Session.GetResourceUri(this, Resource.Raw.no_background_bluetooth_5s);

            var attributes = new AudioAttributes.Builder()
                                .SetContentType((AudioContentType.Sonification))
                                .SetUsage(AudioUsageKind.Notification)
                                .Build();

            channel.SetSound(soundURI, attributes);
            channel.LockscreenVisibility = NotificationVisibility.Public;
            channel.EnableLights(true);
            channel.LightColor = (int)global::Android.Graphics.Color.Blue;

            NotificationManager notificationManager =
                      (NotificationManager)GetSystemService(global::Android.Content.Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Builds the chart: translucent bands below, inside and above the target zone with grey
        /// lines at both bounds, drawn below the series, plus a fixed heart-rate axis, a time axis
        /// and the given series.
        /// </summary>
        private PlotModel SetPlotModel(LineSeries nPointsSeries)
        {
            var pm = new PlotModel
            {
                //transparent makes it better
                Background = OxyColors.Transparent,
                LegendTextColor = OxyColors.DimGray,
            };
            this.normalPointsSeries.Smooth = false;
            this.normalPointsSeries.Color = OxyColors.White;
            pm.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Blue),
                MinimumY = 0,
                MaximumY = FenveTro.MVVM.SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB,
                Layer = AnnotationLayer.BelowSeries,
                Text = ""
            });

            pm.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = FenveTro.MVVM.SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB,
                Color = OxyColors.DimGray,
                LineStyle = LineStyle.Solid,
                Selectable = false,
                Text = FenveTro.MVVM.SecurityContext.TargetHRZoneLB != null
                    ? FenveTro.MVVM.SecurityContext.TargetHRZoneLB.ToString()
                    : Defaults.TargetZoneLB.ToString(),
            });

            pm.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Green),
                Text = "TARGET ZONE",
                Font = Session.FontDcc.ToString(),
                FontSize = 32.0d,
                TextColor = OxyColor.FromAColor(80, OxyColors.LightGray),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                //fromy then toy
                MinimumY = FenveTro.MVVM.SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB,
                MaximumY = FenveTro.MVVM.SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB,
                Layer = AnnotationLayer.BelowSeries,
            });

            pm.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = FenveTro.MVVM.SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB,
                Color = OxyColors.DimGray,
                LineStyle = LineStyle.Solid,
                Selectable = false,
                Text = FenveTro.MVVM.SecurityContext.TargetHRZoneUB != null
                    ? FenveTro.MVVM.SecurityContext.TargetHRZoneUB.ToString()
                    : Defaults.TargetZoneUB.ToString(),
            });

            pm.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Red),
                MinimumY = FenveTro.MVVM.SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB,
                MaximumY = 250,
                Layer = AnnotationLayer.BelowSeries,
            });

            // The axis held in xAxis sits on the left and spans heart rates from 40 to the upper
            // bound plus 20, e.g. 160 gives 180; zoom and pan are disabled.
            LinearAxis xAxis = new LinearAxis
            {
                MajorStep = 20,
                Maximum = (FenveTro.MVVM.SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB) + 20,
                MaximumPadding = 0,
                Minimum = 40,
                MinimumPadding = 0,
                MinorStep = 5,
                IsZoomEnabled = false,
                Position = AxisPosition.Left,
                IsPanEnabled = false,
            };
            pm.Axes.Add(xAxis);


            // Added second, so it is Axes[1], the axis whose minimum the point-trimming code moves
            // forward; it carries minutes since currentTime.
            LinearAxis yAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsZoomEnabled = false,
                IsPanEnabled = false,

            };

            // With a monitor connected, ticks fall every 0.1 minute, i.e. every six seconds.
            if (adapter.ConnectedDevices.Count > 0)
            {
                yAxis.MajorStep = 0.1;
                yAxis.MinorStep = 0.1;
            }
            pm.Axes.Add(yAxis);

            pm.PlotAreaBorderColor = OxyColors.DimGray;
            pm.TextColor = OxyColors.DimGray;

            pm.Series.Add(nPointsSeries);

            return pm;
        }

        //*** SENSOR EVENT LISTENER
        private class ObservableSensorListener : Java.Lang.Object, ISensorEventListener, IObservable<float>
        {
            /// <summary>
            /// Relays each forwarded sensor value to every subscriber.
            /// </summary>
            private readonly Subject<float> sensorEvent = new Subject<float>();
            private IDisposable inner;

            /// <summary>
            /// The disposable created here unregisters this listener from the given sensor manager
            /// when it is disposed.
            /// </summary>
            public ObservableSensorListener(SensorManager sm)
            {
                this.inner = Disposable.Create(() => sm.UnregisterListener(this));
            }

            public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy)
            {
            }

            public void OnSensorChanged(SensorEvent e)
            {
                // Only the first component of each event's values is forwarded.
                this.sensorEvent.OnNext(e.Values[0]);
            }

            public IDisposable Subscribe(IObserver<float> observer)
            {
                return this.sensorEvent.Subscribe(observer);
            }

            /// <summary>
            /// new hides Java.Lang.Object.Dispose, so this runs only through an
            /// ObservableSensorListener reference, as in OnDestroy. Swapping in Disposable.Empty
            /// makes a second call a no-op.
            /// </summary>
            public new void Dispose()
            {
                this.inner.Dispose();
                this.inner = Disposable.Empty;
            }
        }

        /// <summary>
        /// Adds one step of calories per call. With an average heart rate, the gender's heart-rate
        /// formula gets age, weight and a duration of 1; without one, a weight-only estimate is
        /// used. A gender matching neither case leaves 0, which is never added.
        /// </summary>
        private void CalculateCaloriesBurned(int? avgHr = null)
        {
            double caloriesBurned = 0d;

            switch (FenveTro.MVVM.SecurityContext.Gender.GetValueOrDefault())
            {
                case (int)UserGender.Male:
                {
                    // Unset age and weight fall back to the Defaults values.
                    int hr = avgHr ?? 0;
                    var pm = new FenveTro.MVVM.Models.CaloriesBurnedParams();
                    if (avgHr != null)
                    {
                        pm.AvgHeartRate = hr;
                        pm.Age = FenveTro.MVVM.SecurityContext.Age == null ? FenveTro.MVVM.Constants.Defaults.DefaultAge : (FenveTro.MVVM.SecurityContext.Age.Value);
                        pm.Duration = 1;
                        pm.Weight = FenveTro.MVVM.SecurityContext.CurrentWeight == null ? FenveTro.MVVM.Constants.Defaults.DefaultWeightInLbs : FenveTro.MVVM.SecurityContext.CurrentWeight.Value;
                        caloriesBurned = FenveTro.MVVM.Helpers.CalculationHelper.CaloriesBurnedForMale(pm);
                    }
                    else
                    {
                        pm.Duration = 1;
                        pm.Weight = FenveTro.MVVM.SecurityContext.CurrentWeight == null ? FenveTro.MVVM.Constants.Defaults.DefaultWeightInLbs : FenveTro.MVVM.SecurityContext.CurrentWeight.Value;
                        caloriesBurned = FenveTro.MVVM.Helpers.CalculationHelper.EstimatedCaloriesBurnedForMale(pm);
                    }
                    break;
                }
                case (int)UserGender.Female:
                {
                    int hr = avgHr ?? 0;
                    var pf = new FenveTro.MVVM.Models.CaloriesBurnedParams();
                    if (avgHr != null)
                    {
                        pf.AvgHeartRate = hr;
                        pf.Age = FenveTro.MVVM.SecurityContext.Age == null ? FenveTro.MVVM.Constants.Defaults.DefaultAge : (FenveTro.MVVM.SecurityContext.Age.Value);
                        pf.Duration = 1;
                        pf.Weight = FenveTro.MVVM.SecurityContext.CurrentWeight == null ? FenveTro.MVVM.Constants.Defaults.DefaultWeightInLbs : FenveTro.MVVM.SecurityContext.CurrentWeight.Value;
                        caloriesBurned = FenveTro.MVVM.Helpers.CalculationHelper.CaloriesBurnedForFemale(pf);
                    }
                    else
                    {
                        pf.Duration = 1;
                        pf.Weight = FenveTro.MVVM.SecurityContext.CurrentWeight == null ? FenveTro.MVVM.Constants.Defaults.DefaultWeightInLbs : FenveTro.MVVM.SecurityContext.CurrentWeight.Value;
                        caloriesBurned = FenveTro.MVVM.Helpers.CalculationHelper.EstimatedCaloriesBurnedForFemale(pf);
                    }
                    break;
                }
            }

            // Positive amounts are added on the UI thread, so the total and the label change
            // together.
            RunOnUiThread(new Action(() =>
            {
                if (caloriesBurned > 0)
                {
                    viewModel.TotalCaloriesBurned += caloriesBurned;
                    tvCal.Text = ((int)viewModel.TotalCaloriesBurned).ToString();
                }
            }));

        }

        /// <summary>
        /// Runs each second while the app is away with no monitor connected. The first 180
        /// callbacks each run OnTick, so the workout keeps counting for about three minutes. The
        /// 181st stops both timers, marks the session paused, detaches the adapter handlers and
        /// posts a paused notification.
        /// </summary>
        private void TimerPause(object state)
        {
            if (this.pauseTick < 180)
            {
                this.pauseTick = this.pauseTick + 1;
                OnTick(null);
            }
            else
            {
                //workout has been paused for duration
                //stop the pause watcher timer -- 
                if (this.pauseTimer != null)
                {
                    this.pauseTimer.Dispose();
                    this.pauseTimer = null;
                }
                if (this.timer != null)
                {
                    this.timer.Dispose();
                    this.timer = null;
                }

                RunOnUiThread(new Action(() =>
                {
                    //only call within the acitvity.
                    if (this.isBackgrounded)
                    {
                        // With isBackgrounded true, this call takes the backgrounded branch and
                        // only redraws the paused overlay.
                        BtnStartVideo_Click(this, new EventArgs());
                    }

                }));

                this.pauseTick = 0;
                // Records the pause in Session.ServicePaused, which OnResume checks and clears
                // after a stay with the background service started.
                Session.ServicePaused = true;

                this.adapter.DeviceConnected -= Adapter_DeviceConnected;
                this.adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
                this.adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

                // we will push notify that workout has been paused - the video is either is foregroung or in background,
                // once user comes to app, we go to onresume and since startedservice field is false, play action will be executed.

                int uniqueId = (DateTime.Now - DateTime.MinValue).Milliseconds;

                // Uses NOTIFICATION_ID, so it replaces any lost-connection notification still
                // shown; a tap returns here through OnNewIntent.
                var notification = new NotificationCompat.Builder(this, CHANNEL_ID)
                                    .SetContentTitle("DORVEFEN YOGA NOW")
                                    .SetContentIntent(BuildIntentToShowWorkoutActivity(uniqueId))
                                    .SetSmallIcon(Resource.Mipmap.ic_launcher)
                                    .SetContentText("Your workout has been paused.");

                var mNotificationManager = NotificationManagerCompat.From(this);
                mNotificationManager.Notify(NOTIFICATION_ID, notification.Build());
                //we have informed the user that video has been paused for 3 minutes.
            }
        }

        /// <summary>
        /// Logs the time since WorkoutStartTime as hh:mm:ss, e.g. 1 h 5 min 9 s gives 01:05:09; any
        /// exception from the analytics call is swallowed.
        /// </summary>
        private void LogAnalytics()
        {
            try
            {
                var diff = DateTime.Now - WorkoutStartTime;
                analyticsService.LogContent("Custom Workout", "DORVEFENCustomWorkout", "CustomWorkoutSession", null, null, diff.ToString(@"hh\:mm\:ss"));
            }
            catch (Exception) { }
        }
    }
}
