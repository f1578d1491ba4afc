/*
 * Runs a live workout video in a WebView and times it, while reading a Bluetooth heart rate
 * monitor and adding up calories burned. The play button starts a one-second timer; each tick adds
 * a second to the view model's played duration, saves every sixty seconds and adds a calorie
 * increment. That increment uses the averaged heart-rate readings if there are any and an estimate
 * if there are none. Heart-rate bytes arrive through a characteristic update handler, which
 * colours the display against target zone bounds and buffers readings for the view model. Adapter
 * events drive reconnection: a lost connection or scan timeout leads to rescanning and
 * reconnecting to the device stored in App.Current.State. Ending the session goes through a
 * confirmation layout, analytics logging and the view model's end-session call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.App;
using FenveTro.MVVM;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using FenveTro.MVVM.ViewModels;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Full-screen landscape activity, kept to a single instance, that handles size and orientation
    /// changes itself instead of being recreated; it also acts as the layout listener that sizes
    /// the embedded player.
    /// </summary>
    [Activity(
        Label = "DORVEFEN YOGA",
        ScreenOrientation = ScreenOrientation.SensorLandscape,
        LaunchMode = LaunchMode.SingleInstance,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation,
        NoHistory = false)]
    public class LiveWorkoutSessionView : MvxActivity, ViewTreeObserver.IOnGlobalLayoutListener
    {
        /// <summary>
        /// Shared by the channel created in CreateNotificationChannel and the pause notification
        /// builder, so both must use the same id.
        /// </summary>
        private static readonly string CHANNEL_ID = "location_notification";

        protected IDevice _deviceToConnect;
        /// <summary>
        /// Heart rate text colours: red at or above the upper zone bound, green at or above the
        /// lower bound, dirtyWhite below it.
        /// </summary>
        static global::Android.Graphics.Color green = global::Android.Graphics.Color.ParseColor("#3ffe00");
        static global::Android.Graphics.Color red = global::Android.Graphics.Color.ParseColor("#d01113");
        static global::Android.Graphics.Color dirtyWhite = global::Android.Graphics.Color.ParseColor("#cfcfcf");

        /// <summary>
        /// Last per-tick calorie increment, written by CalculateCaloriesBurned and added to the
        /// view model total when positive.
        /// </summary>
        private double caloriesBurned;

        private View btnYes;
        private View btnNo;
        private ImageView btnComplete;
        private ImageView btnPlay;
        private WebView webView;

        private LiveWorkoutSessionViewModel viewModel;
        private IAnalyticsService analyticsService;

        /// <summary>
        /// Exists only while the workout is playing; BtnPlay_Click creates it and disposes it, and
        /// OnDestroy and BtnComplete_Click also dispose it.
        /// </summary>
        private Timer timer;
        private IMvxMessenger messenger;
        private MvxSubscriptionToken token;
        private IAdapter adapter;
        /// <summary>
        /// Held so OnDestroy can unregister the accelerometer listener; it stays null when no
        /// Bluetooth device was connected at creation.
        /// </summary>
        private ObservableSensorListener sensorListener;
        /// <summary>
        /// Seconds played, seeded from the view model so a recreated activity keeps counting from
        /// the saved total.
        /// </summary>
        private int playedDuration;
        private bool liveWorkoutPlaying;
        /// <summary>
        /// Set while the end-of-workout confirmation is shown and reset when the user declines; it
        /// is kept across instance state.
        /// </summary>
        private bool isDestroying;
        private Button btnOpenPopup;
        private Button btnClosePopup;
        private ImageView imgWarning;
        private TextView txtCal;
        private TextView txtSessionHrText;
        private TextView txtHr;
        private TextView txtRecon;
        private RelativeLayout confirmLayout;
        private RelativeLayout calLayout;
        private RelativeLayout relativeLayout1;
        /// <summary>
        /// Stops OnGlobalLayout from rebuilding the player once a landscape size has been seen;
        /// OnPause clears it so the player is rebuilt after resuming.
        /// </summary>
        private bool measured;
        /// <summary>
        /// Heart-rate readings from the monitor taken while playing; once eight are held their
        /// average goes to the view model and the list is emptied.
        /// </summary>
        private readonly List<int> heartRateArray = new List<int>();
        private bool isBackgrounded;
        /// <summary>
        /// Controls whether OnPause posts the paused notification; BtnYes_Click turns it off so
        /// ending the session does not announce a pause.
        /// </summary>
        public bool showPause = true;

        /// <summary>
        /// Static, so it holds the time the most recent instance was created; LogAnalytics measures
        /// wall-clock session length from it.
        /// </summary>
        static DateTime StartTime { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            // MvvmCross setup has to be complete before base.OnCreate, because the base activity
            // creates the view model that is cast further down.
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext).EnsureInitialized();
            base.OnCreate(bundle);

            // A recreated activity restores whether the confirmation was open and whether the
            // video was playing.
            if (bundle != null)
            {
                isDestroying = bundle.GetBoolean("DestroyingView");
                liveWorkoutPlaying = bundle.GetBoolean("liveWorkoutPlaying");
            }

            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.AddFlags(WindowManagerFlags.Fullscreen);

            SetContentView(Resource.Layout.LiveWorkoutSessionView);

            this.analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            this.analyticsService.LogScreen("LiveWorkoutSession");
            StartTime = DateTime.Now;
            // The shared BLE adapter; its connected devices decide below whether heart rate
            // tracking starts.
            adapter = CrossBluetoothLE.Current.Adapter;
            webView = FindViewById<WebView>(Resource.Id.webView);
            txtHr = FindViewById<TextView>(Resource.Id.txtHr);
            imgWarning = FindViewById<ImageView>(Resource.Id.imgWarning);
            btnOpenPopup = FindViewById<Button>(Resource.Id.btnOpenPopup);
            btnClosePopup = FindViewById<Button>(Resource.Id.btnClosePopup);
            txtRecon = FindViewById<TextView>(Resource.Id.txtRecon);
            txtSessionHrText = FindViewById<TextView>(Resource.Id.txtSessionHrText);
            var txtSessionCalText = FindViewById<TextView>(Resource.Id.txtSessionCalText);

            txtCal = FindViewById<TextView>(Resource.Id.txtCal);
            calLayout = FindViewById<RelativeLayout>(Resource.Id.calLayout);

            btnPlay = FindViewById<ImageView>(Resource.Id.btnPlay);

            btnComplete = FindViewById<ImageView>(Resource.Id.btnComplete);

            txtHr.SetShadowLayer(25, 0, 0, global::Android.Graphics.Color.Black);

            txtRecon.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            txtSessionHrText?.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtHr?.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtSessionCalText?.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            this.messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // Another part of the app can close this session by sending CloseSessionMessage;
            // CloseThis filters it by role.
            token = messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis);

            this.viewModel = (LiveWorkoutSessionViewModel)this.ViewModel;
            // The timer keeps counting from the stored totals, and the calorie text shows the
            // stored total truncated to an integer.
            playedDuration = viewModel.TotalPlayedDuration;
            txtCal.Text = ((int)viewModel.TotalCaloriesBurned).ToString();

            relativeLayout1 = FindViewById<RelativeLayout>(Resource.Id.relativeLayout1);
            var webSettings = webView.Settings;
            webSettings.JavaScriptEnabled = true;
            webSettings.MediaPlaybackRequiresUserGesture = false;

            // The player is built in OnGlobalLayout, after the container has real measured
            // dimensions.
            relativeLayout1.ViewTreeObserver.AddOnGlobalLayoutListener(this);
            webView.Measure(webView.MeasuredHeight, webView.MeasuredWidth);

            // With no connected device the rate shows "--" and ticks use estimated calories; with
            // one, this code attaches to the first connected device right away instead of waiting
            // for the adapter event.
            if (adapter.ConnectedDevices.Count == 0)
                txtHr.Text = "--";
            else
            {
                // Registers a linear acceleration listener, which OnDestroy disposes and so
                // unregisters.
                var sm = SensorManager.FromContext(this);
                var hrs = sm.GetDefaultSensor(SensorType.LinearAcceleration);
                var hrl = sensorListener = new ObservableSensorListener(sm);
                sm.RegisterListener(hrl, hrs, SensorDelay.Normal);

                hrl.Buffer(8, 1)
                    .Select(xs => xs.Average());

                // Calls the connect handler by hand, so the heart rate characteristic subscription
                // is made the same way as for a device that connects later.
                Adapter_DeviceConnected(this, new DeviceEventArgs
                {
                    Device = adapter.ConnectedDevices.FirstOrDefault()
                });
            }

            // The channel has to exist before OnPause posts its notification on Android O and
            // later.
            CreateNotificationChannel();
        }

        /// <summary>
        /// Every handler attached here is detached in OnPause, so each resume and pause pair leaves
        /// each button with exactly one subscription.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            // The secure window flag keeps screenshots and screen recording out while the activity
            // is in the foreground; OnStop clears it.
            SetSecureFlags();

            this.btnComplete.Click += this.BtnComplete_Click;
            this.btnPlay.Click += this.BtnPlay_Click;

            // The popup buttons are attached only if the layout has btnOpenPopup, and
            // btnClosePopup is assumed to exist with it.
            if (btnOpenPopup != null)
            {
                this.btnOpenPopup.Click += this.BtnOpenPopup_Click;
                this.btnClosePopup.Click += this.BtnClosePopup_Click;
            }
            try
            {
                // Adapter events are detached before being attached on every resume, so repeated
                // resumes keep a single subscription.
                this.adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
                this.adapter.DeviceConnected -= Adapter_DeviceConnected;
                this.adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
                this.adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                this.adapter.DeviceConnected += Adapter_DeviceConnected;
                this.adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
            }
            catch (Exception ex)
            {
                System.Console.Write("------------------------------------------ERROR ----------------------" + ex.Message);
            }
            // Fresh clients on each resume keep navigation inside the WebView and let the player's
            // JavaScript and media run there.
            webView.SetWebViewClient(new WebViewClient());
            webView.SetWebChromeClient(new WebChromeClient());

            webView.Measure(webView.MeasuredHeight, webView.MeasuredWidth);

            isBackgrounded = false;
        }

        /// <summary>
        /// Pausing the activity also pauses the video and, if it was playing, toggles the play
        /// state so the timer stops counting background time.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            // Calls the pause() function defined in the HTML built by OnGlobalLayout.
            webView.LoadUrl("javascript:pause()");
            this.btnComplete.Click -= this.BtnComplete_Click;
            this.btnPlay.Click -= this.BtnPlay_Click;
            if (btnOpenPopup != null)
            {
                this.btnOpenPopup.Click -= this.BtnOpenPopup_Click;
                this.btnClosePopup.Click -= this.BtnClosePopup_Click;
            }
                        
            // Allows the next layout pass after resume to rebuild the player at the current size.
            measured = false;

            // BtnPlay_Click toggles, so calling it only when playing switches to paused and
            // disposes the timer.
            if (this.liveWorkoutPlaying)
            {
                BtnPlay_Click(this, new EventArgs());
            }

            if (webView != null)
                webView.StopLoading();
            
            isBackgrounded = true;
            // Milliseconds is only the millisecond part of the span, so time falls between 0 and
            // 999; it becomes the pending intent request code.
            var time = (DateTime.Now - DateTime.MinValue).Milliseconds;

            // Fixed id 1000 means a later pause notification replaces the earlier one rather than
            // stacking.
            if (showPause == true)
            {
                NotificationCompat.Builder builder =
                      new NotificationCompat.Builder(this, CHANNEL_ID)
                            .SetContentTitle("DORVEFEN YOGA NOW")
                      .SetContentIntent(BuildIntentToShowWorkoutActivity(time))
                      .SetSmallIcon(Resource.Drawable.dorvefen_icon_128)
                      .SetContentText("Your workout has been paused.");

                NotificationManagerCompat.From(this).Notify(1000, builder.Build());
            }

        }

        /// <summary>
        /// Async void: tear-down runs after base.OnDestroy, and the awaited disconnect and scan
        /// stop can finish after the activity is gone.
        /// </summary>
        protected override async void OnDestroy()
        {
            // The timer and sensor are released first so no tick or sensor event reaches the
            // destroyed views.
            base.OnDestroy();
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }

            if (sensorListener != null)
            {
                sensorListener.Dispose();
                sensorListener = null;
            }

            // The messenger subscription and adapter events are dropped so this instance no longer
            // gets close messages or BLE callbacks.
            messenger.Unsubscribe<CloseSessionMessage>(token);
            messenger = null;
            adapter.DeviceConnected -= Adapter_DeviceConnected;
            this.adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

            // Disconnects the monitor and clears the shared device and service, so the next
            // session starts without a stored connection; disconnect errors are ignored.
            if (App.Current.State.SelectedDevice != null)
            {
                try
                {
                    this._deviceToConnect = App.Current.State.SelectedDevice;
                    await this.adapter.DisconnectDeviceAsync(this._deviceToConnect);
                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;
                }
                catch (Exception)
                {
                }
            }
            // Scanning may still run from a reconnect attempt started by the adapter handlers.
            if (adapter.IsScanning)
                await adapter.StopScanningForDevicesAsync();

            GC.Collect();
        }

        /// <summary>
        /// Back presses do nothing; the session is left through the complete button or a
        /// CloseSessionMessage.
        /// </summary>
        public override void OnBackPressed()
        {
        }

        /// <summary>
        /// The background flag is saved under its own key next to the two flags that OnCreate reads
        /// back.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutBoolean("DestroyingView", isDestroying);
            outState.PutBoolean("liveWorkoutPlaying", liveWorkoutPlaying);
            outState.PutBoolean("isBackgorunded", isBackgrounded);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// Runs on every layout pass of relativeLayout1 and reloads the player until a landscape
        /// size is measured.
        /// </summary>
        public void OnGlobalLayout()
        {
            // Once a landscape size has been seen, later layout passes keep the loaded player.
            if (measured)
            {
                return;
            }

            // Pixels are divided by screen density to get the units the player uses; e.g. 1920 by
            // 1080 pixels at density 3.0 gives 640 by 360.
            var webWidth = (int)(relativeLayout1.MeasuredWidth / Resources.DisplayMetrics.Density);
            var webHeight = (int)(relativeLayout1.MeasuredHeight / Resources.DisplayMetrics.Density);

            // Only a positive, wider-than-tall size counts as final, so a portrait or zero-size
            // first pass leads to another attempt.
            if (webWidth > 0 && webWidth > webHeight)
            {
                measured = true;
            }

            // The page sizes the Vimeo player to the measured container, turns off autoplay and
            // controls, and defines the play() and pause() functions that the buttons and OnPause
            // call through javascript: URLs.
            var result = "<!DOCTYPE html><html><body style='padding: 0; margin: 0; background: black;'><div id='player'></div><script src='https://player.vimeo.com/api/player.js'></script><script>var options = {url: '" + viewModel.LiveWorkoutDetails.MobileCDNObjectName + "',width: " + webWidth.ToString() + ",height: " + webHeight.ToString() + ",autoplay: false,controls: false};var player = new Vimeo.Player('player', options);player.setVolume(1);function play() { player.play(); }function pause() { player.pause(); }</script></body></html>";
            webView.LoadData(result, "text/html", "UTF-8");
            // Reload runs after LoadData so the newly loaded page replaces the current player.
            webView.Reload();
        }

        /// <summary>
        /// Timer callback, once a second on a thread-pool thread while playing; the work moves to
        /// the UI thread because it touches the view model and views.
        /// </summary>
        private void OnTick(object state)
        {
            // playedDuration and the view model total always change together, so pausing and
            // resuming keeps one running count of seconds.
            RunOnUiThread(() =>
            {
                playedDuration++;

                viewModel.TotalPlayedDuration = playedDuration;

                // Saves each full minute of play: at 60, 120, 180 seconds and so on, but never at
                // 0.
                if (viewModel.TotalPlayedDuration > 0 && viewModel.TotalPlayedDuration % 60 == 0)
                {
                    this.viewModel.SaveWorkoutData();
                }
                // No connected monitor means no heart rate, so the tick uses the estimated calorie
                // formula.
                if (this.adapter.ConnectedDevices.Count == 0)
                {
                    this.CalculateCaloriesBurned(null);
                    return;
                }

                // Uses the average of the readings buffered since the last clear, truncated; e.g.
                // 72, 75 and 78 give 75.
                if (heartRateArray != null && heartRateArray.Count > 0)
                {
                    this.CalculateCaloriesBurned((int)heartRateArray.Average());
                    return;
                }

                this.CalculateCaloriesBurned(null);
            });
        }

        /// <summary>
        /// Toggles play state; the timer, button image and video play or pause all change together.
        /// </summary>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            if (this.liveWorkoutPlaying == false)
            {
                this.liveWorkoutPlaying = true;
                // A zero due time fires the first tick at once, so pressing play counts a second
                // straight away.
                if (timer == null)
                    timer = new Timer(OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));

                btnPlay.Background.Dispose();
                btnPlay.SetImageResource(Resource.Drawable.pauseRound);
                this.webView.LoadUrl("javascript:play()");
            }
            else
            {
                this.liveWorkoutPlaying = false;

                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }

                btnPlay.Background.Dispose();
                btnPlay.SetImageResource(Resource.Drawable.playRound);
                this.webView.LoadUrl("javascript:pause()");
            }
        }

        /// <summary>
        /// With any played time the user is asked to confirm ending; with none the dashboard opens
        /// at once and this activity finishes.
        /// </summary>
        private void BtnComplete_Click(object sender, EventArgs e)
        {
            int totalDuration = viewModel.TotalPlayedDuration;
            if (totalDuration > 0)
            {
                // Pauses first so the timer stops and the video halts while the confirmation is
                // open.
                if (this.liveWorkoutPlaying)
                {
                    BtnPlay_Click(this, new EventArgs());
                }

                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                    btnPlay.SetImageResource(Resource.Drawable.playRound);
                }


                isDestroying = true;

                // The confirmation layout flies in over the player and gets the dashband image as
                // its background.
                this.confirmLayout = FindViewById<RelativeLayout>(Resource.Id.endWorkoutMessageLayout);
                Animation animation = AnimationUtils.LoadAnimation(this, Resource.Animation.flyin);
                this.confirmLayout.Animation = animation;
                this.confirmLayout.Animation.Start();
                this.confirmLayout.Visibility = ViewStates.Visible;

                this.btnYes = this.FindViewById(Resource.Id.btnEWMYes);
                this.btnNo = this.FindViewById(Resource.Id.btnEWMNo);
                var confirmMessage = FindViewById<TextView>(Resource.Id.txtEWMMsg);

                // InSampleSize 4 decodes the image at a quarter of its width and height, one
                // sixteenth of the pixels.
                BitmapFactory.Options options = new BitmapFactory.Options
                {
                    InSampleSize = 4,
                    InScaled = false
                };

                using (Bitmap bitmap = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.dashband, options))
                using (Drawable drawable = new BitmapDrawable(this.Resources, bitmap))
                {
                    this.confirmLayout.Background = drawable;
                }
                confirmMessage.Text = "Are you sure you want to \n end this workout session?";
                confirmMessage.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                // These handlers are removed again by both BtnYes_Click and BtnNo_Click, so
                // opening the dialog again does not add duplicate subscriptions.
                this.btnYes.Click += this.BtnYes_Click;
                this.btnNo.Click += this.BtnNo_Click;
            }
            else
            {
                // Nothing was played, so there is no session to save.
                viewModel.ShowDashboardCommand.Execute();
                this.Finish();
            }
        }

        /// <summary>
        /// Confirms ending: logs analytics, hides the dialog, stops the player and ends the session
        /// through the view model.
        /// </summary>
        private void BtnYes_Click(object sender, EventArgs e)
        {
            this.LogAnalytics(viewModel.LiveWorkoutDetails.Title, "LiveWorkoutVideo", viewModel.TotalPlayedDuration, viewModel.LiveWorkoutDetails.Duration);

            this.txtRecon.Visibility = ViewStates.Invisible;

            Animation animation = AnimationUtils.LoadAnimation(this, Resource.Animation.flyout);
            this.confirmLayout.Animation = animation;
            this.confirmLayout.Animation.Start();
            this.confirmLayout.Visibility = ViewStates.Invisible;

            // Stops the current page and loads an empty URL so the video stops playing.
            if (webView != null)
            {
                webView.StopLoading();
                webView.LoadUrl("");
                webView.Reload();
            }

            this.btnYes.Click -= this.BtnYes_Click;
            this.btnNo.Click -= this.BtnNo_Click;

            this.txtRecon.Visibility = ViewStates.Invisible;

            this.txtRecon.Text = "";
            // Passes the heart rate list, played seconds and calorie total, along with the
            // constants this screen uses, with and without a heart rate monitor.
            viewModel.EndWorkoutSession(viewModel.HeartRates, viewModel.TotalPlayedDuration, viewModel.TotalCaloriesBurned, 2,
                            Defaults.CompleteLiveWRWithoutHRM,  
                            Defaults.CompleteLiveWRWithHRM, 0);

            this.viewModel.EndWorkoutSessionCommand.Execute();
            // OnPause will run as the session ends, and this stops it from posting the paused
            // notification.
            showPause = false;
        }

        /// <summary>
        /// Declines ending: closes the dialog and removes its handlers, leaving the workout paused.
        /// </summary>
        private void BtnNo_Click(object sender, EventArgs e)
        {
            isDestroying = false;
            Animation animation = AnimationUtils.LoadAnimation(this, Resource.Animation.flyout);
            this.confirmLayout.Animation = animation;
            this.confirmLayout.Animation.Start();
            this.confirmLayout.Visibility = ViewStates.Gone;
            this.btnYes.Click -= this.BtnYes_Click;
            this.btnNo.Click -= this.BtnNo_Click;
        }

        /// <summary>
        /// Hiding the calorie panel and its close button brings back the open button;
        /// BtnOpenPopup_Click does the reverse.
        /// </summary>
        private void BtnClosePopup_Click(object sender, EventArgs e)
        {
            calLayout.Visibility = btnClosePopup.Visibility =  ViewStates.Invisible;
            btnOpenPopup.Visibility = ViewStates.Visible;
        }

        private void BtnOpenPopup_Click(object sender, EventArgs e)
        {
            calLayout.Visibility = btnClosePopup.Visibility = ViewStates.Visible;
            btnOpenPopup.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Runs on the main thread through SubscribeOnMainThread.
        /// </summary>
        private void CloseThis(CloseSessionMessage obj)
        {
            // Only messages with UserRoleType 1 close this screen; others are ignored.
            if (obj.UserRoleType == 1)
            {
                Finish();
            }
        }

        /// <summary>
        /// Clears the secure flag that OnResume set, once the activity is no longer visible.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            ClearSecureFlags();
        }

        public void SetSecureFlags()
        {
            Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
        }

        public void ClearSecureFlags()
        {
            Window.ClearFlags(WindowManagerFlags.Secure);
        }

        /// <summary>
        /// Reconnect loop: after each scan timeout it scans again until the stored device is
        /// discovered, then tries to connect to it by Id.
        /// </summary>
        private async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            // Nothing found yet, so another scan starts, and that scan can time out and run this
            // handler again.
            if (this.adapter.DiscoveredDevices.Count == 0)
                await this.adapter.StartScanningForDevicesAsync();
            else
            {
                // Relies on the discovered list matching the stored device object; if it does not,
                // the else branch keeps scanning.
                if (adapter.DiscoveredDevices.Contains(App.Current.State.SelectedDevice))
                {
                    try
                    {
                        // When the connection succeeds, the reconnect message set by
                        // Adapter_DeviceConnectionLost is hidden.
                        await adapter.ConnectToKnownDeviceAsync(App.Current.State.SelectedDevice.Id);
                        RunOnUiThread(() =>
                        {
                            txtRecon.Visibility = ViewStates.Gone;
                        });
                    }
                    catch (Exception)
                    {
                        // A failed connect leads to a disconnect and a fresh scan, so the next
                        // timeout tries again; the toast tells the user retries continue.
                        if (App.Current.State.SelectedDevice != null)
                        {
                            try
                            {
                                await adapter.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
                            }
                            catch (Exception)
                            {
                            }
                            await this.adapter.StartScanningForDevicesAsync();
                        }
                        // The continuation after await may not run on the main thread, so the
                        // toast is posted to the main looper.
                        new Handler(Looper.MainLooper).Post(() =>
                        {
                            Toast.MakeText(this, "There was a problem reconnecting to the heart rate monitor. We will keep trying.", ToastLength.Long).Show();
                        });
                    }
                }
                else
                {
                    await this.adapter.StartScanningForDevicesAsync();
                }
            }
        }

        /// <summary>
        /// Shows the reconnect message, then drops the stale connection and starts scanning; the
        /// scan timeout handler then does the reconnecting.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            try
            {
                RunOnUiThread(() =>
                {
                    txtRecon.Text = "Connection to the heart rate monitor has been lost. Trying to reconnect...";
                    txtRecon.Visibility = ViewStates.Visible;
                });

                // Errors from disconnect or scan go to the console only, so the handler never
                // throws out of the adapter event.
                await this.adapter.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
                await this.adapter.StartScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
        }

        /// <summary>
        /// Finds the heart rate service on the device, stores it in shared state and subscribes to
        /// the characteristic updates that feed the display, zone colours and reading buffer.
        /// </summary>
        private async void Adapter_DeviceConnected(object sender, DeviceEventArgs e)
        {
            try
            {
                // Scanning stops once a device connects, which ends the reconnect loop in
                // Adapter_ScanTimeoutElapsed.
                if (adapter.IsScanning)
                    await this.adapter.StopScanningForDevicesAsync();
              
                // Matches services by their Name and takes the first one called "Heart Rate"; if
                // none matches, SelectedService keeps whatever value it had.
                var services = await e.Device.GetServicesAsync();
                foreach (var service in services)
                {
                    if (service.Name == "Heart Rate")
                    {
                        App.Current.State.SelectedService =
                              await e.Device.GetServiceAsync(service.Id);
                        break;
                    }
                }
                // Any failure inside is ignored, which leaves the heart rate display as it was.
                if (App.Current.State.SelectedService != null)
                {
                    try
                    {
                        var characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));
                        await characteristic.StartUpdatesAsync();
                        characteristic.ValueUpdated += delegate (object o, CharacteristicUpdatedEventArgs args)
                        {
                            var bytes = args.Characteristic.Value;
                            // Byte 1 is taken as the heart rate, so payloads of one byte or less
                            // are skipped.
                            if (bytes.Length > 1)
                            {
                                RunOnUiThread(() =>
                                {
                                    txtHr.Text = bytes[1].ToString();

                                    if (liveWorkoutPlaying)
                                    {
                                        // The zone bounds come from the user's settings, or the
                                        // defaults when those are null; e.g. with bounds 100 and
                                        // 160, a reading of 165 turns red with the warning, 120
                                        // turns green and 90 stays dirtyWhite.
                                        if (Convert.ToDouble(txtHr.Text) >= (SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB))
                                        {
                                            RunOnUiThread(() =>
                                            {
                                                imgWarning.Visibility = ViewStates.Visible;
                                                txtHr.SetTextColor(red);
                                            });
                                        }
                                        else if (Convert.ToDouble(txtHr.Text) >= (SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB))
                                        {
                                            RunOnUiThread(() =>
                                            {
                                                imgWarning.Visibility = ViewStates.Invisible;
                                                txtHr.SetTextColor(green);
                                            });
                                        }
                                        else
                                        {
                                            RunOnUiThread(() =>
                                            {
                                                imgWarning.Visibility = ViewStates.Invisible;
                                                txtHr.SetTextColor(dirtyWhite);
                                            });
                                        }

                                        // Zero readings are left out so they do not pull the
                                        // average down.
                                        if (Convert.ToDouble(txtHr.Text) > 0)
                                        {
                                            heartRateArray.Add((int)Convert.ToDouble(txtHr.Text));
                                        }


                                        // At exactly eight readings the truncated average is sent
                                        // to the view model on a background task and the buffer is
                                        // emptied afterwards; e.g. readings summing to 601 give
                                        // 75.
                                        if (heartRateArray.Count == 8)
                                        {
                                            int avg = (int)(heartRateArray.Average());
                                            Task.Run(() =>
                                            {
                                                viewModel.UpdateHeartRate(avg);
                                            }).ContinueWith(task =>
                                            {
                                                heartRateArray.Clear();
                                            });
                                        }
                                    }
                                });
                            }
                        };
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
            catch (Exception)
            {
                Adapter_ScanTimeoutElapsed(sender, e);
            }
        }

        /// <summary>
        /// Notification channels exist only from Android O, so earlier versions skip this and post
        /// notifications without one.
        /// </summary>
        private void CreateNotificationChannel()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }
            var channel = new NotificationChannel(CHANNEL_ID,
                "Local notifications", NotificationImportance.High)
            {
                Description = "HRM lost connection notification"
            };

            // High importance, the raw notif sound with notification usage, lock screen visibility
            // and a blue light set how the pause notification appears.
            var uri = Session.GetResourceUri(this, Resource.Raw.notif);
            var att = new AudioAttributes.Builder()
                                         .SetContentType(AudioContentType.Sonification)
                                         .SetUsage(AudioUsageKind.Notification)
                                         .Build();

            channel.SetSound(uri, att);
            channel.LockscreenVisibility = NotificationVisibility.Public;
            channel.EnableLights(true);
            channel.LightColor = (int)global::Android.Graphics.Color.Blue;

            // The channel id has to match CHANNEL_ID, which the pause notification builder in
            // OnPause also uses.
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Works out one tick's calories with Duration 1 and adds any positive result to the view
        /// model total and the on-screen count.
        /// </summary>
        private void CalculateCaloriesBurned(int? avgHr)
        {
            // A null gender counts as 0; each gender has an estimate used without an average heart
            // rate and a heart-rate formula used with one; missing age and weight fall back to
            // defaults.
            switch (SecurityContext.Gender ?? 0)
            {
                case 0
                    when avgHr == null:
                    caloriesBurned = CalculationHelper.EstimatedCaloriesBurnedForMale(new CaloriesBurnedParams
                    {
                        Duration = 1,
                        Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                    });
                    break;
                case 0:
                    caloriesBurned = CalculationHelper.CaloriesBurnedForMale(new CaloriesBurnedParams
                    {
                        Duration = 1,
                        AvgHeartRate = avgHr ?? 0,
                        Age = SecurityContext.Age ?? Defaults.DefaultAge,
                        Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                    });
                    break;
                case 1
                    when avgHr == null:
                    caloriesBurned = CalculationHelper.EstimatedCaloriesBurnedForFemale(new CaloriesBurnedParams
                    {
                        Duration = 1,
                        Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                    });
                    break;
                case 1:
                    caloriesBurned = CalculationHelper.CaloriesBurnedForFemale(new CaloriesBurnedParams
                    {
                        Duration = 1,
                        AvgHeartRate = avgHr ?? 0,
                        Age = SecurityContext.Age ?? Defaults.DefaultAge,
                        Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                    });
                    break;
            }
            RunOnUiThread(() =>
            {
                // Only positive increments are added, and the display shows the running total
                // truncated; e.g. 12.9 shows as 12.
                if (this.caloriesBurned > 0)
                {
                    viewModel.TotalCaloriesBurned += this.caloriesBurned;
                    txtCal.Text = ((int)viewModel.TotalCaloriesBurned).ToString();
                }
            });
        }

        /// <summary>
        /// The intent reopens this activity with ClearTop and a stoptheservice extra; UpdateCurrent
        /// replaces the extras of a pending intent that has the same request code.
        /// </summary>
        private PendingIntent BuildIntentToShowWorkoutActivity(int ms)
        {

            var notificationIntent = new Intent(this, typeof(LiveWorkoutSessionView));
            notificationIntent.SetAction("android.intent.action.MAIN");
            notificationIntent.SetFlags(ActivityFlags.ClearTop);
            notificationIntent.PutExtra("stoptheservice", true);

            // The ms request code tells apart pending intents that otherwise match.
            var pendingIntent = PendingIntent.GetActivity(this, ms, notificationIntent, PendingIntentFlags.UpdateCurrent);

            return pendingIntent;
        }

        /// <summary>
        /// Sends played time, completion percentage and wall-clock session length to analytics; any
        /// exception is ignored so ending a session never fails here.
        /// </summary>
        private void LogAnalytics(string itemName, string itemType, int playedDuration, int totalDuration)
        {
            try
            {
                var diffStartTime = DateTime.Now - StartTime;
                var elapseTimeSpan = TimeSpan.FromSeconds(playedDuration);
                var totalDurationTimeSpan = totalDuration;
                // totalDuration is multiplied by 60 and compared with played seconds; e.g. 900
                // seconds played of a 30-minute workout compares 900 with 1800, and 900 seconds
                // formats as 00:15:00.
                var completedPercentage = CalculationHelper.CalculateCompletedPercentage(playedDuration, totalDurationTimeSpan * 60);
                this.analyticsService.LogContent(itemName, itemType, "LiveWorkoutSession", elapseTimeSpan.ToString(@"hh\:mm\:ss"), completedPercentage, diffStartTime.ToString(@"hh\:mm\:ss"));
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Java-backed sensor listener that pushes each reading's first value into an observable
        /// stream; it derives from Java.Lang.Object so Android can call it.
        /// </summary>
        private class ObservableSensorListener : Java.Lang.Object, ISensorEventListener, IObservable<float>
        {
            readonly Subject<float> sensorEvent = new Subject<float>();
            IDisposable inner;

            public ObservableSensorListener(SensorManager sm)
            {
                // The unregister step is captured at construction, so disposing the listener
                // detaches it from the sensor manager it was built with.
                inner = Disposable.Create(() => sm.UnregisterListener(this));
            }

            public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy) { }

            /// <summary>
            /// Only Values[0] is passed on; readings before any subscription are dropped by the
            /// subject.
            /// </summary>
            public void OnSensorChanged(SensorEvent e) =>
             sensorEvent.OnNext(e.Values[0]);


            public IDisposable Subscribe(IObserver<float> observer) =>
                sensorEvent.Subscribe(observer);

            /// <summary>
            /// After the first call inner becomes an empty disposable, so disposing a second time
            /// does not unregister again.
            /// </summary>
            public void Dispose()
            {
                inner.Dispose();
                inner = Disposable.Empty;
            }
        }
    }
}
