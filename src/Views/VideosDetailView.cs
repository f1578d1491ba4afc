/*
 * Shows one workout in a dialog-styled activity: its details and download state, a preview video
 * played through ExoPlayer, a looping EKG clip on a TextureView, and a Bluetooth LE heart rate
 * monitor that the screen scans for, connects to and reads. OnCreate finds the views and either
 * starts scanning or asks for location permission. It then loads the workout on a worker thread
 * before DisplayUI fills the screen, while OnResume and OnPause attach and detach the click, focus
 * and adapter handlers in pairs. When a scan times out, the code reconnects a monitor whose
 * address is stored in the local database, or lists the found LE devices for the user to pick; a
 * new connection saves its address, switches the EKG clip and shows each reading from the
 * subscribed characteristic. The player, the EKG MediaPlayer, the chosen device and the shared App
 * selection are fields used by many handlers, so the lifecycle and rescan methods create and
 * release them.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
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
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using Com.Google.Android.Exoplayer2;
using Android.Util;
using System.Linq.Expressions;
using Xamarin.Essentials;
using FenveTro.MVVM.ViewModels;
using Android.Media;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Audio;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Util;
using Android.Graphics.Drawables;
using Android.Bluetooth;
using Android.Net;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Database;
using FenveTro.MVVM;
using FenveTro.MVVM.Helpers;
using Exception = System.Exception;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Opens as a dialog-themed activity; OnCreate makes its window 10 pixels smaller than the
    /// display in each direction and turns off finishing on outside touches. The class is its own
    /// surface callback, ExoPlayer event listener and TextureView listener, so the preview player
    /// and the EKG view call back into the methods near the end of the class.
    /// </summary>
    [Activity(Label = "FENVETRO", Theme = "@style/CustomDialogTheme")]
    public class VideosDetailView : BaseOActivity, ISurfaceHolderCallback, IPlayerEventListener, TextureView.ISurfaceTextureListener
    {
        /// <summary>
        /// Cast from the base class ViewModel in OnCreate once the Bluetooth setup has run. The
        /// handlers read WorkoutDetails, VideoId, HasException and CanWatch from it and call its
        /// loading, session and pairing methods.
        /// </summary>
        private VideosDetailViewModel viewModel { get; set; }
        /// <summary>
        /// Rebuilt at each scan timeout that finds matching devices and set as the list's adapter,
        /// so a list position in DeviceList_ItemClick indexes the same devices that are on screen.
        /// </summary>
        private DevicesAdapter devicesAdapter { get; set; }
        /// <summary>
        /// The monitor the user picked, the cached one found after a scan, or the first already
        /// connected device adopted by StartScanning. Rescan, cancel and a lost connection
        /// disconnect it and set it back to null.
        /// </summary>
        private IDevice deviceToConnect { get; set; }
        private BluetoothAdapter bluetoothAdapter { get; set; }
        /// <summary>
        /// Resolved from the IoC container in OnCreate; used to subscribe to error messages and to
        /// publish CloseSessionMessage when a session starts.
        /// </summary>
        private IMvxMessenger messenger = null;
        /// <summary>
        /// Holds the ErrorOccuredMessage subscription so OnDestroy can unsubscribe it.
        /// </summary>
        private MvxSubscriptionToken _token3;
        /// <summary>
        /// Track the current backgrounds of the video frame and the favorite button, so the focus
        /// handlers can flip each between two colors without reading the view back.
        /// </summary>
        private Color flVideoRelBackgroundColor = Color.Black;
        private Color btnFavoriteBackgroundColor = Color.Transparent;
        /// <summary>
        /// Its token goes to both connect calls. BtnCancelHrm_Click cancels it and puts a fresh
        /// source in its place, so the next connect attempt does not start already cancelled.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// The Plugin.BLE adapter behind scanning, discovery and connections. Its scan-timeout and
        /// connection events are attached in WireupExternalHandlers and detached in
        /// RemoveExternalHandlers.
        /// </summary>
        private Plugin.BLE.Abstractions.Contracts.IAdapter adapterBle;
        /// <summary>
        /// Created by the first PreparePlayer call and kept when the player is released; later
        /// players reach it through SetSimpleExoPlayer. Null until the preview is first played,
        /// which is why handlers use it with null checks.
        /// </summary>
        private ExoMediaController workoutMediaController = null;
        private SimpleExoPlayer simpleExoPlayer;
        private PlayerView simpleExoPlayerView;
        private DefaultTrackSelector trackSelector;
        /// <summary>
        /// Reset to null by PreparePlayer so that the first OnTracksChanged after a rebuild treats
        /// its track groups as new.
        /// </summary>
        private TrackGroupArray lastSeenTrackGroupArray;
        /// <summary>
        /// Chosen in DisplayUI and chosen again in GetMediaSource from whether the URI contains
        /// m3u8; it selects the HLS or the extractor media source.
        /// </summary>
        private VideoPlayer.MediaContentType contentType;
        private global::Android.Net.Uri contentUri;
        /// <summary>
        /// Playback position in milliseconds. ReleasePlayer stores it, PreparePlayer seeks the new
        /// player to it and Video_Completion resets it to 0. OnResume rebuilds a missing player
        /// only while it is above 0.
        /// </summary>
        private long playerPosition;
        public static int FLAG_ALLOW_NON_IDR_KEYFRAMES;
        public static Handler MessageHandler { get; set; }
        /// <summary>
        /// Bytes already used in the downloaded-content folder, measured when the user confirms a
        /// download and added to the new size for the limit check.
        /// </summary>
        private long usedSpace;
        /// <summary>
        /// True for a player that has not yet been given a media source, or after a playback error.
        /// PreparePlayer prepares and then clears it, so one media source is built per preparation.
        /// </summary>
        private bool playerNeedsPrepare;
        private bool videoCompleted;
        /// <summary>
        /// Set when the system saves instance state and cleared in OnResume. OnDestroy cancels
        /// running downloads only while it is false, so downloads survive a destroy that follows a
        /// state save.
        /// </summary>
        private bool isActivityBackgrounded;
        private View btnClose, btnReScan, btnPlay, btnFavorite;
        private Button btnStartSession, btnRemoveWorkout;
        private ImageButton ibDownload, ibPurchase;
        private ImageView ivSearching, ivHrDetected, ivSmallHeart, ivBiggerHeart, ivCircleHeart, ivLoading, ivThumbnail, img_addtomyprogram;
        private ListView lvDevice;
        private TextView tvHr, tvBpm;
        private ProgressBar pbScan;
        private ProgressBar pbVid;
        private TextureView vvEkg;
        /// <summary>
        /// Replaced by StartEkgVideo each time the clip changes, with the previous instance
        /// released first. OnResume and OnPause attach and detach its completion handler.
        /// </summary>
        private MediaPlayer vvEkgMedia;
        private FrameLayout flRoot;
        private FrameLayout flVideoRel;
        /// <summary>
        /// Download-button images decoded once per OnCreate. DisplayUI and the download dialogs
        /// switch between them to show whether the workout is stored on the device.
        /// </summary>
        private static Bitmap Stored { get; set; }
        private static Bitmap NotStored { get; set; }
        /// <summary>
        /// Set on the first start-session click that finds a low battery, so the warning dialog
        /// appears once per activity instance and its callback goes straight on to the session.
        /// </summary>
        private bool IsBatteryLevelChecked { get; set; }

        /// <summary>
        /// Builds the screen in a fixed order: layout and window, Bluetooth adapter, views and
        /// images, the EKG clip, then the permission and scan decision. Only after that does it
        /// load the workout on a worker thread. The version and program checks then run on the
        /// loaded state and may finish the activity before DisplayUI. Being async void, it returns
        /// to the framework at the first await, so OnStart and OnResume can run while the workout
        /// is still loading.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.VideoDetails);
            // Keeps the display on for as long as this window is shown, so long previews or scans
            // do not let the screen dim.
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            SetFinishOnTouchOutside(false);
            adapterBle = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
            // Low-latency scanning finds nearby monitors faster than the default mode, at the cost
            // of more power while the scan runs.
            adapterBle.ScanMode = ScanMode.LowLatency;
            simpleExoPlayerView = FindViewById<PlayerView>(Resource.Id.simpleExoPlayerView);
            // The built-in controls are turned off; ExoMediaController, created by PreparePlayer,
            // supplies the playback controls over the same view.
            simpleExoPlayerView.UseController = false;

            messenger = MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // Delivered on the main thread, so ErrorOccured can show its dialog directly.
            _token3 = messenger.SubscribeOnMainThread<ErrorOccuredMessage>(ErrorOccured);
            var lp = Window.Attributes;
            // Example: a 1080 x 1920 display gives a window 1070 wide and 1910 high.
            lp.Height = Resources.DisplayMetrics.HeightPixels - 10;
            lp.Width = Resources.DisplayMetrics.WidthPixels - 10;
            Window.Attributes = lp;

            Stored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.SavedBookmark);
            NotStored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.booknotstored);

            var tvVideoDetailsTitle = FindViewById<TextView>(Resource.Id.tvVideoDetailsTitle);
            var tvVideoDetailsSubTitle = FindViewById<TextView>(Resource.Id.tvVideoDetailsSubTitle);
            var tvVideoDetailsDescription = FindViewById<TextView>(Resource.Id.tvVideoDetailsDescription);
            var tvPlaybackVideoLabelLink = FindViewById<TextView>(Resource.Id.tvPlaybackVideoLabelLink);
            var tvDateViewing = FindViewById<TextView>(Resource.Id.tvDateViewing);
            btnClose = FindViewById(Resource.Id.btnClose);
            btnPlay = FindViewById(Resource.Id.btnPlay);
            ivSearching = FindViewById<ImageView>(Resource.Id.ivSearching);
            ivHrDetected = FindViewById<ImageView>(Resource.Id.ivHrDetected);
            lvDevice = FindViewById<ListView>(Resource.Id.lvDevice);
            tvBpm = FindViewById<TextView>(Resource.Id.tvBpm);
            tvHr = FindViewById<TextView>(Resource.Id.tvHr);
            ivSmallHeart = FindViewById<ImageView>(Resource.Id.ivSmallHeart);
            ivBiggerHeart = FindViewById<ImageView>(Resource.Id.ivBiggerHeart);
            btnReScan = FindViewById(Resource.Id.btnReScan);
            btnStartSession = FindViewById<Button>(Resource.Id.btnStartSession);
            flVideoRel = FindViewById<FrameLayout>(Resource.Id.flVideoRel);
            ivLoading = FindViewById<ImageView>(Resource.Id.ivLoading);
            pbVid = FindViewById<ProgressBar>(Resource.Id.pbVid);
            btnFavorite = FindViewById(Resource.Id.btnFavorite);
            ibDownload = FindViewById<ImageButton>(Resource.Id.ibDownload);
            ivCircleHeart = FindViewById<ImageView>(Resource.Id.ivCircleHeart);
            ibPurchase = FindViewById<ImageButton>(Resource.Id.ibPurchase);
            ivThumbnail = FindViewById<ImageView>(Resource.Id.ivThumbnail);
            pbScan = FindViewById<ProgressBar>(Resource.Id.pbScan);
            vvEkg = FindViewById<TextureView>(Resource.Id.vvEkg);
            // Starts the idle EKG clip before any monitor is connected. If the texture is not
            // ready yet, OnSurfaceTextureAvailable starts the clip once the texture appears.
            StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
            btnFavorite.Click += BtnFavorite_Click;
            cancellationTokenSource = new CancellationTokenSource();
            btnRemoveWorkout = FindViewById<Button>(Resource.Id.btnRemoveWorkout);
            tvDateViewing.SetTextColor(Color.ParseColor("#2ba9e0"));
            flRoot = FindViewById<FrameLayout>(Resource.Id.flRoot);
            // The content stays hidden until DisplayUI shows it with the loaded workout; if
            // loading reports an exception, it stays hidden.
            flRoot.Visibility = ViewStates.Gone;
            ibPurchase.SetImageBitmap(Session.PurchaseHrm);
            ivSearching.SetImageBitmap(Session.ScanningEllipse);
            ivCircleHeart.SetImageBitmap(Session.CircleHeart);
            ivSmallHeart.SetImageBitmap(Session.SmallHeart);
            ivBiggerHeart.SetImageBitmap(Session.BigHeart);
            ivHrDetected.SetImageBitmap(Session.HeartRateDetected);
            tvVideoDetailsTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvVideoDetailsSubTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvPlaybackVideoLabelLink.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvVideoDetailsDescription.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            tvHr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvBpm.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // Null on hardware with no Bluetooth. In that case no scan starts here and no message
            // is shown; OnResume reports the missing hardware when a network is available.
            bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            if (bluetoothAdapter != null)
            {
                // Three outcomes: with Bluetooth off, the turn-on prompt appears and no scan
                // starts; on API 23 or newer, a missing fine-location grant leads to an
                // explanation and a permission request before any scan; otherwise scanning starts
                // now.
                if (!bluetoothAdapter.IsEnabled)
                {
                    ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                    PopupHelper.ShowAlertDialog(this, "",
                            "Turn on Bluetooth to Allow FenveTro to Connect Accessories.", "OK", null, "", null, "", null);
                }
                else if ((int)Build.VERSION.SdkInt >= 23)
                {
                    if (CheckSelfPermission(global::Android.Manifest.Permission.AccessFineLocation) != global::Android.Content.PM.Permission.Granted)
                    {
                        ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                        // Both location permissions go in one request with code 0, the code
                        // OnRequestPermissionsResult checks. The request is made only when the
                        // user taps OK.
                        var PermissionsLocation = new string[] { global::Android.Manifest.Permission.AccessCoarseLocation, global::Android.Manifest.Permission.AccessFineLocation };
                        PopupHelper.ShowAlertDialog(this, "This app needs location access",
                                "Please grant location access so this app can detect bluetooth devices.", "OK", (de, ea) =>
                                {
                                    RequestPermissions(PermissionsLocation, 0);
                                }, "", null, "", null);
                    }
                    else
                    {
                        StartScanning();
                    }
                }
                else
                {
                    StartScanning();
                }
            }

            pbScan.Animate();

            viewModel = (VideosDetailViewModel)ViewModel;

            // GetVideo runs on a worker thread behind the loading dialog. The await resumes on the
            // UI thread, so the view calls after it can touch views directly.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            await Task.Run(() =>
            {
                viewModel.GetVideo(viewModel.VideoId);
            });
            PopupHelper.DismissLoadingDialog(this);         

            // OnResume runs the same version gate again. When the app version is not supported,
            // the user is logged out and nothing else in this method runs.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }
            else
            {
                if (!SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this);
                }
            }

            // A finished program sends the user to the dashboard and closes this screen before
            // DisplayUI, so the workout details are not shown in that case.
            if (SecurityContext.IsProgramFinished)
            {
                await NavigateTo<DashboardViewModel>(true);
                Finish();
                return;
            }

            DisplayUI();
            analyticsService.LogScreen("WorkoutDetails");
        }        

        /// <summary>
        /// Re-checks the app version and attaches the click, focus, refresh and Bluetooth handlers.
        /// When a network is available, it also picks the EKG clip from the Bluetooth state. Each
        /// handler attached here has a matching removal in OnPause.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            // Cleared so that a destroy following this resume cancels downloads again.
            isActivityBackgrounded = false;
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }
            else
            {
                if (!SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this);
                }
            }

            ErrorHandling.Refresh += ErrorHandling_RefreshAsync;

            if (btnClose != null)
            {
                btnClose.Click += BtnClose_Click;
            }

            if (simpleExoPlayerView != null)
            {
                simpleExoPlayerView.FocusChange += FlVideoRel_Focuschanged;
            }

            if (btnFavorite != null)
            {
                btnFavorite.FocusChange += FavoriteButton_Focuschanged;
            }

            if (vvEkg != null)
            {
                vvEkgMedia.Completion += EkgVideo_Completion;
            }

            if (btnPlay != null)
            {
                btnPlay.Click += BtnPlay_Click;
            }

            if (btnReScan != null)
            {
                btnReScan.Click += BtnReScan_Click;
            }

            if (btnStartSession != null)
            {
                btnStartSession.Click += BtnStartSession_ClickAsync;
            }

            if (ibDownload != null)
            {
                ibDownload.Click += IbDownload_Click;
            }

            if (ibPurchase != null)
            {
                ibPurchase.Click += IbPurchase_Click;
            }

            if (btnRemoveWorkout != null)
            {
                btnRemoveWorkout.Click += BtnRemoveWorkout_Click;
            }

            if (btnFavorite != null)
            {
                btnFavorite.Click += BtnFavorite_Click;
            }

            WireupLocalHandlers();
            WireupExternalHandlers();

            // Without a network this whole block is skipped, so the EKG clip and the Bluetooth
            // indicators stay as earlier code left them. With one: Bluetooth off or no connected
            // device plays N1, a connected device plays V5, and missing Bluetooth hardware hides
            // the scan indicators and tells the user.
            if (DownloadSupport.IsNetworkAvailable(this))
            {
                if (bluetoothAdapter != null)
                {
                    if (!bluetoothAdapter.IsEnabled)
                    {
                        if (ivSearching != null)
                        {
                            ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                        }

                        StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
                    }
                    else if (adapterBle.ConnectedDevices.Count == 0)
                    {
                        StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
                    }
                    else
                    {
                        StartEkgVideo(Resource.Raw.EKG_V5_blue_m3u8_);
                    }
                }
                else
                {
                    if (ivSearching != null)
                    {
                        ivSearching.Visibility = ViewStates.Invisible;
                    }

                    if (pbScan != null)
                    {
                        pbScan.Visibility = ViewStates.Invisible;
                    }

                    StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
                    PopupHelper.ShowAlertDialog(this, "",
                                    "Device does not support bluetooth", "OK", null, "", null, "", null);
                }
            }

            // PreparePlayer(false) seeks the new player to the saved position and leaves it paused
            // until Play is pressed.
            if (simpleExoPlayer == null && playerPosition > 0)
            {
                PreparePlayer(false);
            }
        }

        /// <summary>
        /// Method that executes when the current activity moves out of focus
        /// </summary>
        protected override void OnPause()
        {
            // Undoes OnResume: it detaches every handler that OnResume attached, stops an active
            // scan and stops the EKG clip. It then ends the preview through Video_Completion,
            // which releases the player and resets the position. The loading image is made visible
            // so it covers the video area while the activity is away.
            base.OnPause();

            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;

            if (btnClose != null)
            {
                btnClose.Click -= BtnClose_Click;
            }

            if (vvEkg != null)
            {
                vvEkgMedia.Completion -= EkgVideo_Completion;
            }

            if (btnPlay != null)
            {
                btnPlay.Click -= BtnPlay_Click;
            }

            if (btnStartSession != null)
            {
                btnStartSession.Click -= BtnStartSession_ClickAsync;
            }

            if (btnRemoveWorkout != null)
            {
                btnRemoveWorkout.Click -= BtnRemoveWorkout_Click;
            }

            if (btnReScan != null)
            {
                btnReScan.Click -= BtnReScan_Click;
            }

            if (ibDownload != null)
            {
                ibDownload.Click -= IbDownload_Click;
            }

            if (ibPurchase != null)
            {
                ibPurchase.Click -= IbPurchase_Click;
            }

            if (btnFavorite != null)
            {
                btnFavorite.Click -= BtnFavorite_Click;
                btnFavorite.FocusChange -= FavoriteButton_Focuschanged;
            }

            if (simpleExoPlayerView != null)
            {
                simpleExoPlayerView.FocusChange -= FlVideoRel_Focuschanged;
            }

            // Scanning is stopped only while Bluetooth is on; StopScanning also returns early when
            // no scan is running.
            if (bluetoothAdapter != null && bluetoothAdapter.IsEnabled)
            {
                StopScanning();
            }

            // Detached so scan-timeout and connection events no longer update this screen while it
            // is paused; OnResume attaches them again.
            RemoveExternalHandlers();

            if (lvDevice != null)
            {
                lvDevice.ItemClick -= DeviceList_ItemClick;
            }

            StopEkgVideo();
            if (ivLoading != null)
            {
                ivLoading.Visibility = ViewStates.Visible;
            }

            // The null sender and args work here because Video_Completion reads neither. It leaves
            // playerPosition at 0, so the next play starts from the beginning.
            Video_Completion(null, null);
            System.GC.Collect();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // The flag keeps OnDestroy from cancelling downloads when the system destroys the
            // activity after saving its state.
            isActivityBackgrounded = true;
        }

        /// <summary>
        /// Tears down in this order: message subscription, progress bars, full-screen handler
        /// notice, scanning, a DetailOpenedMessage with false, the player, downloads unless
        /// backgrounded, and the adapter handlers. When a scan is running, the stop is awaited, so
        /// everything after it runs later on the UI thread, after base.OnDestroy has already
        /// returned.
        /// </summary>
        protected override async void OnDestroy()
        {
            base.OnDestroy();

            if (messenger != null && _token3 != null)
            {
                messenger.Unsubscribe<ErrorOccuredMessage>(_token3);
            }

            // Disposed and set to null; the null checks on pbScan elsewhere skip a disposed bar.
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
                // DispatchMessage runs the handler's message code on this thread at once, instead
                // of queuing the message the way SendMessage would.
                Session.FullScreenMessageHandler.DispatchMessage(new Message() { What = 1 });
            }
            
            if (adapterBle.IsScanning)
            {
                await adapterBle.StopScanningForDevicesAsync();
            }

            // Tells subscribers that the detail screen is no longer open.
            MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new DetailOpenedMessage(this, false));

            // Stores the current position before the player is released.
            ReleasePlayer();
            // Cancel downloads if app is not set to background
            if (!isActivityBackgrounded)
            {
                DownloadSupport.CancelAllDownloads(this);
            }            

            RemoveExternalHandlers();
            System.GC.Collect();
        }

        /// <summary>
        /// Disconnects every connected device, ignoring disconnect failures, then clears the
        /// selected device and service in the shared App state and finishes. Finish replaces the
        /// default back handling, and BtnClose_Click follows the same steps.
        /// </summary>
        public override async void OnBackPressed()
        {
            foreach (var connectedDevice in adapterBle.ConnectedDevices)
            {
                try
                {
                    await adapterBle.DisconnectDeviceAsync(connectedDevice);
                }
                catch (Exception)
                {
                }
            }

            App.Current.State.SelectedDevice = null;
            App.Current.State.SelectedService = null;

            Finish();
        }

        /// <summary>
        /// Handles the location request made from the OnCreate dialog. Only grantResults[0], the
        /// coarse location result because that permission is listed first, decides the outcome: for
        /// example, [Granted, Denied] counts as granted and starts the scan. An empty result, which
        /// Android can return when the request is interrupted, counts as denied.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {

            if (requestCode == 0)
            {

                if (grantResults.Length > 0 && grantResults[0] == global::Android.Content.PM.Permission.Granted)
                {

                    if (bluetoothAdapter != null)
                    {
                        if (!bluetoothAdapter.IsEnabled)
                        {
                            ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
                            PopupHelper.ShowAlertDialog(this, "",
                            "Turn on Bluetooth to Allow FenveTro to Connect Accessories.", "OK", null, "", null, "", null);
                        }
                        else
                        {
                            StartScanning();
                        }

                        // This toast appears whenever Bluetooth hardware exists, including when
                        // Bluetooth is off and no scan started.
                        var toast = Toast.MakeText(this, "Bluetooth result permission granted.", ToastLength.Long);
                        toast.Show();
                    }
                }
                else
                {
                    //Permission Denied :(
                    //Disabling location functionality
                    ivSearching.Visibility = ViewStates.Gone;

                    if (pbScan != null)
                    {
                        pbScan.Visibility = ViewStates.Gone;
                    }

                    // No scan starts after a denial. The indicators are set to Gone, so they also
                    // stop taking layout space, and the user is told that location access is
                    // needed for the monitor.
                    var toast = Toast.MakeText(this, "Location services for FENVETRO NOW must be active to access your bluetooth heartrate monitor.", ToastLength.Long);
                    toast.Show();
                }
            }
        }
        /// <summary>
        /// Method that evaluates if the previously viewed video needs to be refeshed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            // Check if everytime loading the same Workout needs to be refreshed.
            // This is for the indicator if the video has been viewed before
            await Task.Run(() => viewModel.GetVideo(viewModel.VideoId));
            // Runs on the UI thread after the await, so DisplayUI can update the views from the
            // freshly loaded workout, including the downloaded state and the preview URL.
            DisplayUI();
        }

        /// <summary>
        /// Event handler that get executed everytime EKG background video finishes playing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EkgVideo_Completion(object sender, EventArgs e)
        {
            // Restarts the clip from its first frame whenever the player reports completion.
            vvEkgMedia.SeekTo(0);
            vvEkgMedia.Start();
        }

        /// <summary>
        /// Event handler that cancels connnection to the HRM
        /// </summary>
        private async Task BtnCancelHrm_Click()
        {
            // Cancelling makes a pending connect throw TaskCanceledException in its caller, which
            // dismisses its dialog and rescans; a fresh source replaces the old one before
            // anything else awaits. After that, this method stops monitor updates, dismisses the
            // dialog, disconnects any chosen device and rescans. A failed disconnect skips that
            // rescan.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource = new CancellationTokenSource();
                await StopUpdates();
                PopupHelper.DismissLoadingDialogHrm(this);
                if (deviceToConnect != null)
                {
                    try
                    {
                        await adapterBle.DisconnectDeviceAsync(deviceToConnect);
                        BtnReScan_Click(btnReScan, new EventArgs());
                    }
                    catch (Exception)
                    {
                        // Do nothing
                    }
                }
            }
            
        }

        /// <summary>
        /// Starts the workout session, with up to two prompts first. The battery prompt shows only
        /// on the first click with a low battery; its callback calls this method again, and because
        /// the flag is then set, the call skips straight to the session logic. The session logic
        /// runs on a thread-pool task that is not awaited, so the click returns at once.
        /// </summary>
        private void BtnStartSession_ClickAsync(object sender, EventArgs e)
        {
            if (!IsBatteryLevelChecked && DeviceStatusHelper.Battery.IsBatteryLow(this))
            {
                IsBatteryLevelChecked = true;
                PopupHelper.ShowBatteryLowDialog(this, () => BtnStartSession_ClickAsync(null, null));
            }
            else
            {
                // A saved workout starts without the quick start question. Otherwise, for a
                // workout with quick start, Yes keeps its settings, and No turns quick start off
                // and sets its duration to 0 on SessionContext.WorkoutDetails before starting.
                _ = Task.Run(async () =>
                {
                    if (SessionContext.SavedWorkout != null)
                    {
                        await StartWorkoutSession();

                    }
                    else
                    {
                        if (viewModel.WorkoutDetails.HasQuickStart)
                        {
                            PopupHelper.ShowAlertDialog(this, "Quick Start Workout", "Do you want to skip the intro and start your workout immediately? Please check with your physician before doing this or any workout program.", "Yes", async (s, de) =>
                            {
                                await StartWorkoutSession();
                            }, "No", async (s, de) =>
                            {
                                SessionContext.WorkoutDetails.HasQuickStart = false;
                                SessionContext.WorkoutDetails.QuickStartDuration = 0;
                                await StartWorkoutSession();
                            }, "", null);
                        }
                        else
                        {
                            await StartWorkoutSession();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Event handler that get executed for the background of Video
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void FlVideoRel_Focuschanged(object sender, EventArgs e)
        {
            // FocusChange fires both when focus arrives and when it leaves, so each event toggles
            // the color: black becomes white when focus arrives, and white returns to black when
            // it leaves, as long as the two events stay paired.
            if (flVideoRelBackgroundColor == Color.Black)
            {
                flVideoRel.SetBackgroundColor(Color.White);
                flVideoRelBackgroundColor = Color.White;
            }
            else
            {
                flVideoRel.SetBackgroundColor(Color.Black);
                flVideoRelBackgroundColor = Color.Black;
            }
        }

        /// <summary>
        /// Event handler that get executed for the background of Favorite button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void FavoriteButton_Focuschanged(object sender, EventArgs e)
        {
            // Same toggle as the video frame: transparent becomes white when focus arrives, and
            // the next event sets it back to transparent.
            if (btnFavoriteBackgroundColor == Color.Transparent)
            {
                btnFavoriteBackgroundColor = Color.White;
            }
            else
            {
                btnFavoriteBackgroundColor = Color.Transparent;
            }

            btnFavorite.SetBackgroundColor(btnFavoriteBackgroundColor);
        }

        /// <summary>
        /// Event handler that get executed for the closing button object for this activity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnClose_Click(object sender, EventArgs e)
        {
            // Same teardown as back: every connected device is disconnected in turn, with failures
            // ignored, before the shared selection is cleared and the screen closes.
            foreach (var connectedDevice in adapterBle.ConnectedDevices)
            {
                try
                {
                    await adapterBle.DisconnectDeviceAsync(connectedDevice);
                }
                catch (Exception)
                {
                }
            }

            App.Current.State.SelectedDevice = null;
            App.Current.State.SelectedService = null;

            Finish();
        }

        /// <summary>
        /// Event handler that get executed for the rescan button object for this activity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnReScan_Click(object sender, EventArgs e)
        {
            // Also called after failed or cancelled connects, including from worker threads, which
            // is why the view changes below go through RunOnUiThread. Deleting the saved monitor
            // row first means the next scan timeout lists the found devices instead of
            // reconnecting the cached one; a row is deleted only when one with a nonzero Id comes
            // back.
            analyticsService.LogClick("Re-scanHRMButton", viewModel.WorkoutDetails.Title);
            var savedHrm = databaseService.GetItem<HeartrateMonitor>();
            if (savedHrm != null && savedHrm.Id != 0)
            {
                databaseService.DeleteItem(savedHrm);
            }

            // Updates are stopped before disconnecting so no further readings reach the heart-rate
            // views. With a chosen device, only that one is disconnected; otherwise every
            // connected device is. Either way the shared selection is cleared and the idle N1 clip
            // returns. When there is neither a chosen nor a connected device, the connection state
            // is left as it is.
            await StopUpdates();
            if (deviceToConnect != null)
            {
                try
                {
                    await adapterBle.DisconnectDeviceAsync(deviceToConnect);
                }
                catch (Exception)
                {
                }
                App.Current.State.SelectedDevice = null;
                App.Current.State.SelectedService = null;
                deviceToConnect = null;
                StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
            }
            else
            {
                if (adapterBle.ConnectedDevices.Count > 0)
                {
                    foreach (var connectedDevice in adapterBle.ConnectedDevices)
                    {
                        try
                        {
                            await adapterBle.DisconnectDeviceAsync(connectedDevice);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;
                    deviceToConnect = null;
                    StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
                }
            }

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

            // The scan is awaited, but its outcome arrives through Adapter_ScanTimeoutElapsed,
            // which either lists the found devices or tries the cached monitor.
            await adapterBle.StartScanningForDevicesAsync();
        }

        /// <summary>
        /// Event handler that get executed for the play button object for this activity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            // Playback needs a network or a downloaded workout. A player is created only when none
            // exists; if one remains, the click only changes the views. The spinner is hidden
            // right after PreparePlayer, and OnPlayerStateChanged shows it again while the player
            // buffers.
            if (DownloadSupport.IsNetworkAvailable(this) || SessionContext.WorkoutDetails.IsDownloaded)
            {
                videoCompleted = false;
                pbVid.Visibility = ViewStates.Visible;
                btnPlay.Visibility = ViewStates.Invisible;
                ivThumbnail.Visibility = ViewStates.Invisible;
                ivLoading.SetImageResource(global::Android.Resource.Color.BackgroundDark);
                if (simpleExoPlayer == null)
                {
                    PreparePlayer(true);
                }                

                pbVid.Visibility = ViewStates.Gone;
                ivLoading.Visibility = ViewStates.Gone;
            }
            else
            {
                PopupHelper.ShowAlertDialog(this, "Workouts", "Could not start video." +
                    "\nMake sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
            }
        }

        /// <summary>
        /// Event handler that get executed for the purchase button object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IbPurchase_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("PurchaseHRMButton");
            // Opens the purchase URI from Session through an ACTION_VIEW intent, which Android
            // hands to whichever app handles that URI.
            StartActivity(new Intent(Intent.ActionView, Session.GetPurchaseHrmUri(this)));
        }

        /// <summary>
        /// Event handler that get executed for the download button object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void IbDownload_Click(object sender, EventArgs e)
        {
            // A network is needed to read remote sizes and to download, so this check comes before
            // anything else.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "No internet connection.", "OK", null, "", null, "", null);
                return;
            }

            analyticsService.LogClick("DownloadWorkoutButton", viewModel.WorkoutDetails.Title);

            var model = SessionContext.WorkoutDetails;
            // The quality question appears only when a low-definition URL exists. Low-Def writes
            // the low URLs into the shared WorkoutDetails before StartDownloadProcess reads them,
            // writing the preview URL only when a low preview exists. High-Def keeps the URLs the
            // model already holds, and Cancel does nothing.
            if (!string.IsNullOrWhiteSpace(model.LowVideoUrl))
            {
                PopupHelper.ShowAlertDialog(this, "Download Content", "Which video quality would you like to download?",
                    "Cancel", null, "Low-Def", async (s, de) =>
                    {
                        if (!string.IsNullOrWhiteSpace(model.LowVideoPreviewUrl))
                        {
                            model.DownloadPreviewUrl = model.LowVideoPreviewUrl;
                        }
                        model.DownloadUrl = model.LowVideoUrl;
                        await StartDownloadProcess();
                    }, "High-Def", async (s, de) =>
                    {
                        await StartDownloadProcess();
                    });
            }
            else
            {
                await StartDownloadProcess();
            }
        }

        /// <summary>
        /// Event handler that get executed for the remove workout button object for this activity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnRemoveWorkout_Click(object sender, EventArgs e)
        {
            // On Yes, the downloaded workout is deleted, the workout is reloaded on a worker
            // thread, and DisplayUI runs again. DisplayUI rechecks the database and sets the
            // download and remove buttons from the result.
            PopupHelper.ShowAlertDialog(this, "Delete downloaded workout", "Are you sure you want to delete your downloaded workout?", "Yes", async (s, de) =>
            {
                viewModel.DeleteDownloadedWorkout(viewModel.WorkoutDetails.Id);
                PopupHelper.ShowLoadingDialog(this, "Loading");
                await Task.Run(() =>
                {
                    viewModel.GetVideo(viewModel.VideoId);
                });
                DisplayUI();
                PopupHelper.DismissLoadingDialog(this);
            }, "No", null, "", null);
        }

        /// <summary>
        /// Event handler for clicking the Favorite button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnFavorite_Click(object sender, EventArgs e)
        {
            // Only logs the click; the event name depends on whether the workout is currently a
            // favorite.
            analyticsService.LogClick(viewModel.WorkoutDetails.IsFavorite ? "RemoveWorkoutFavoriteButton" : "AddWorkoutFavoriteButton");
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // For TV remotes and D-pads: the center key presses a visible play button, and
            // otherwise brings up the player controller if one exists. The key still goes on to
            // the base handler.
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
        private void DisplayUI()
        {
            // Called after every workout load. A failed expectation logs the user out and closes
            // the screen, and a load exception shows the error and leaves the content hidden. Only
            // a load with neither problem reaches the code that shows flRoot.
            if (SessionContext.HasExpectationFailed)
            {
                viewModel.Logout();
                SecurityContext.Clear();
                Finish();
                return;
            }

            if (viewModel.HasException)
            {
                ErrorHandling.ShowErrorMessage("Videos Detail", this);
                return;
            }

            flRoot.Visibility = ViewStates.Visible;

            // The download state comes from the database, not the model: a DownloadedContent row
            // whose RemoteId equals this workout's Id disables the download button and shows the
            // remove button.
            var previouslyDownloaded = databaseService.Exists<DownloadedContent>(x => x.RemoteId == SessionContext.WorkoutDetails.Id);

            if (previouslyDownloaded)
            {
                ibDownload.SetImageBitmap(Stored);
                ibDownload.Enabled = false;
                btnRemoveWorkout.Visibility = ViewStates.Visible;
            }
            else
            {
                btnRemoveWorkout.Visibility = ViewStates.Gone;
                ibDownload.Enabled = true;
                ibDownload.SetImageBitmap(NotStored);
            }

            // The preview URL decides the media type. For example, a URL ending in index.m3u8
            // gives Hls unless the low-bandwidth flag is set, while one ending in .mp4 gives
            // Other. With no preview URL, the play button is hidden and contentUri keeps its
            // earlier value.
            if (!string.IsNullOrWhiteSpace(SessionContext.WorkoutDetails.MobileVideoPreviewUrl))
            {
                contentUri = global::Android.Net.Uri.Parse(SessionContext.WorkoutDetails.MobileVideoPreviewUrl);
                if (FenveTro.MVVM.SecurityContext.LowBandwidthMobile || !SessionContext.WorkoutDetails.MobileVideoPreviewUrl.Contains("m3u8"))
                {
                    contentType = VideoPlayer.MediaContentType.Other;
                }
                else
                {
                    contentType = VideoPlayer.MediaContentType.Hls;
                }
            }
            else
            {
                btnPlay.Visibility = ViewStates.Invisible;
            }

            // On a TV the start button takes focus, so D-pad navigation begins there.
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                btnStartSession.RequestFocus();
            }
        }

        /// <summary>
        /// Method that displays an dialog fragment whenever action is terminated due to error occured
        /// </summary>
        /// <param name="obj"></param>
        private void ErrorOccured(ErrorOccuredMessage obj)
        {
            // Every error message from the messenger shows the same generic network dialog; the
            // message contents are not read.
            PopupHelper.ShowAlertDialog(this, "", "We could not fulfil your request at the moment." +
                "\nMake sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
        }

        /// <summary>
        /// Event handler that starts scanning for bluetooth devices
        /// </summary>
        private void StartScanning()
        {
            // Does nothing while a scan is already running. Otherwise the posted block either
            // starts a scan, whose outcome comes through Adapter_ScanTimeoutElapsed, or, when the
            // adapter already has a connected device, adopts the first one and shows the detected
            // state without scanning.
            if (!adapterBle.IsScanning)
            {
                btnReScan.Visibility = ViewStates.Invisible;

                try
                {
                    RunOnUiThread(() =>
                    {
                        if (adapterBle.ConnectedDevices.Count == 0)
                        {
                            ivSearching.Visibility = pbScan.Visibility = ViewStates.Visible;
                            // The scan task is not awaited; its results are handled in the
                            // scan-timeout handler, not here.
                            _ = adapterBle.StartScanningForDevicesAsync();
                        }
                        else
                        {
                            deviceToConnect = adapterBle.ConnectedDevices.FirstOrDefault();
                            ivSearching.SetImageBitmap(Session.HrDetected);
                            if (pbScan != null)
                            {
                                pbScan.Visibility = ViewStates.Gone;
                            }
                            tvHr.Visibility = tvBpm.Visibility = ViewStates.Visible;
                        }
                    });
                }
                catch (Exception)
                {
                    // An exception reaching here shows the rescan button again so the user can
                    // retry.
                    btnReScan.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Event handler that stops scanning bluetooth devices
        /// </summary>
        private void StopScanning()
        {
            if (!adapterBle.IsScanning)
            {
                return;
            }

            // Not awaited, so the scan may still be stopping when this returns. OnDestroy, which
            // needs the stop to finish, awaits StopScanningForDevicesAsync directly.
            adapterBle.StopScanningForDevicesAsync();
        }

        private void ConnectCachedHrm()
        {
            // Runs on a thread-pool task so the connect wait does not block the UI thread. It
            // tries only the first discovered device whose native address equals the saved
            // monitor's address, and returns after that attempt succeeds or fails. With no saved
            // row, Equals(null) is false, so no device matches and the Retry or Rescan dialog
            // appears, as it does when nothing was discovered.
            _ = Task.Run(async () =>
            {
                if (adapterBle?.DiscoveredDevices?.Count > 0)
                {
                    var savedHrm = databaseService.GetItem<HeartrateMonitor>();

                    foreach (var discoveredDevice in adapterBle.DiscoveredDevices)
                    {
                        if (discoveredDevice.NativeDevice != null)
                        {
                            var nativeDevice = (BluetoothDevice)discoveredDevice.NativeDevice;

                            if (nativeDevice.Address != null)
                            {
                                if (nativeDevice.Address.Equals(savedHrm?.DeviceAddress))
                                {

                                    PopupHelper.ShowLoadingDialogHrm(this, "Connecting to " + discoveredDevice.Name, async () =>
                                    {
                                        await BtnCancelHrm_Click();
                                    });

                                    try
                                    {
                                        // The first flag is true only up to API 23: API 23 gets
                                        // (true, true), while API 24 and newer get (false, true).
                                        ConnectParameters connectParameters = new ConnectParameters(true, true);

                                        if ((int)Build.VERSION.SdkInt > 23)
                                        {
                                            connectParameters = new ConnectParameters(false, true);
                                        }

                                        await adapterBle.ConnectToDeviceAsync(discoveredDevice, connectParameters, cancellationTokenSource.Token);
                                    }
                                    catch (TaskCanceledException)
                                    {
                                        // Both a cancel and a connect failure dismiss the dialog
                                        // and restart scanning. Execution then returns, so
                                        // deviceToConnect is not set after a failure.
                                        PopupHelper.DismissLoadingDialogHrm(this);
                                        BtnReScan_Click(btnReScan, new EventArgs());
                                        return;
                                    }
                                    catch (Exception)
                                    {
                                        PopupHelper.DismissLoadingDialogHrm(this);
                                        BtnReScan_Click(btnReScan, new EventArgs());
                                        return;
                                    }

                                    // Reached only after a successful connect.
                                    PopupHelper.DismissLoadingDialogHrm(this);

                                    deviceToConnect = discoveredDevice;
                                    if (pbScan != null)
                                    {
                                        RunOnUiThread(() => {
                                            pbScan.Visibility = ViewStates.Gone;
                                        });
                                    }
                                    // Points for pairing are requested only when the user has not
                                    // paired a monitor before and a network is available.
                                    if (!FenveTro.MVVM.SecurityContext.PairedHRM && FenveTro.Android.Support.DownloadSupport.IsNetworkAvailable(this))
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
                }

                // Retry keeps the saved monitor row, so the next scan timeout tries the cached
                // device again. Rescan first deletes every saved monitor row, so the next timeout
                // lists devices instead.
                PopupHelper.ShowAlertDialog(this, "", "Could not connect to the previously used heart rate monitor", "Retry", async (se, de) =>
                {
                    ivSearching?.SetImageBitmap(Session.ScanningEllipse);
                    if (btnReScan != null)
                    {
                        btnReScan.Visibility = ViewStates.Invisible;
                    }

                    if (pbScan != null)
                    {
                        pbScan.Visibility = ViewStates.Visible;
                    }

                    if (lvDevice != null)
                    {
                        lvDevice.Visibility = ViewStates.Invisible;
                    }

                    if (ivSmallHeart != null)
                    {
                        ivSmallHeart.Visibility = ViewStates.Invisible;
                    }

                    if (ivBiggerHeart != null)
                    {
                        ivBiggerHeart.Visibility = ViewStates.Invisible;
                    }

                    if (ibPurchase != null)
                    {
                        ibPurchase.Visibility = ViewStates.Invisible;
                    }

                    if (ivCircleHeart != null)
                    {
                        ivCircleHeart.Visibility = ViewStates.Invisible;
                    }

                    await adapterBle?.StartScanningForDevicesAsync();
                }, "Rescan", async (se, de) =>
                {
                    databaseService?.DeleteItems<HeartrateMonitor>();

                    ivSearching?.SetImageBitmap(Session.ScanningEllipse);
                    if (btnReScan != null)
                    {
                        btnReScan.Visibility = ViewStates.Invisible;
                    }

                    if (pbScan != null)
                    {
                        pbScan.Visibility = ViewStates.Visible;
                    }

                    if (lvDevice != null)
                    {
                        lvDevice.Visibility = ViewStates.Invisible;
                    }

                    if (ivSmallHeart != null)
                    {
                        ivSmallHeart.Visibility = ViewStates.Invisible;
                    }

                    if (ivBiggerHeart != null)
                    {
                        ivBiggerHeart.Visibility = ViewStates.Invisible;
                    }

                    if (ibPurchase != null)
                    {
                        ibPurchase.Visibility = ViewStates.Invisible;
                    }

                    if (ivCircleHeart != null)
                    {
                        ivCircleHeart.Visibility = ViewStates.Invisible;
                    }

                    await adapterBle?.StartScanningForDevicesAsync();
                }, "", null);
            });
        }

        /// <summary>
        /// Method that stops receiving updates from the HRM bluetooth
        /// </summary>
        private async Task StopUpdates()
        {
            // Acts only when a service was selected. The handler is detached before updates stop,
            // so no late reading updates the views, and any failure, including a missing
            // characteristic, is ignored.
            if (App.Current.State.SelectedService != null)
            {
                try
                {
                    ICharacteristic characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));
                    characteristic.ValueUpdated -= Characteristic_ValueUpdated;
                    await characteristic.StopUpdatesAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Event handle that get executed upon finishing scanning for bluetooth devices
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {           
            // Raised by the adapter when a scan ends, on a thread the adapter chooses, so each
            // view change here is posted to the UI thread.
            RunOnUiThread(() =>
            {
                if (pbScan != null)
                {
                    pbScan.Visibility = ViewStates.Gone;
                }
            });

            // The condition means "no controller, or a controller that is not full screen"; the
            // rescan button stays hidden over a full-screen video.
            if ((workoutMediaController != null && !workoutMediaController.IsOnFullScreen) || workoutMediaController == null)
            {
                RunOnUiThread(() =>
                {
                    if (btnReScan != null)
                    {
                        btnReScan.Visibility = ViewStates.Visible;
                    }
                });
            }
            
            
            if (bluetoothAdapter != null)
            {
                if (bluetoothAdapter.IsEnabled)
                {
                    try
                    {
                        // A saved monitor row switches to reconnecting that monitor; otherwise the
                        // found devices are filtered for the picker.
                        if (databaseService?.Count<HeartrateMonitor>() > 0)
                        {
                            ConnectCachedHrm();
                        }
                        else
                        {
                            var devicesList = new List<IDevice>();
                            if (adapterBle?.DiscoveredDevices != null)
                            {
                                foreach (var b in adapterBle.DiscoveredDevices)
                                {
                                    if (b.NativeDevice != null)
                                    {
                                        BluetoothDevice nativeDevice = (BluetoothDevice)b.NativeDevice;

                                        if (nativeDevice.BluetoothClass != null)
                                        {
                                            var majorDeviceClass = nativeDevice.BluetoothClass.MajorDeviceClass;

                                            // Only named LE devices of the Health or Uncategorized
                                            // major class are kept. For example, a phone is
                                            // dropped by its class, an unnamed LE strap by its
                                            // blank name, and a dual-mode health device because
                                            // its type is Dual rather than Le.
                                            if (majorDeviceClass == MajorDeviceClass.Health ||
                                                majorDeviceClass == MajorDeviceClass.Uncategorized)
                                            {
                                                var type = nativeDevice.Type;
                                                if (type == BluetoothDeviceType.Le && !string.IsNullOrWhiteSpace(b.Name))
                                                {
                                                    devicesList.Add(b);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            RunOnUiThread(() =>
                            {
                                // With no match, the screen shows the no-monitor image, the rescan
                                // button and the purchase offer; with matches, it fills the list
                                // and asks the user to pick one.
                                if (devicesList.Count == 0)
                                {
                                    ivSearching?.SetImageBitmap(Session.NoHrm);
                                    btnReScan.Visibility = ViewStates.Visible;
                                    if (ivCircleHeart != null)
                                    {
                                        ivCircleHeart.Visibility = ViewStates.Visible;
                                    }

                                    if (ibPurchase != null)
                                    {
                                        ibPurchase.Visibility = ViewStates.Visible;
                                    }
                                }
                                else
                                {
                                    devicesAdapter = new DevicesAdapter(this,
                                        devicesList.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList());

                                    ivSearching?.SetImageBitmap(Session.SelectToPair);

                                    if (lvDevice != null)
                                    {
                                        lvDevice.Adapter = devicesAdapter;
                                        lvDevice.Visibility = ViewStates.Visible;
                                    }

                                    if (ivHrDetected != null)
                                    {
                                        ivHrDetected.Visibility = ViewStates.Visible;
                                    }

                                    if (ivSmallHeart != null && ivSmallHeart.Visibility == ViewStates.Visible)
                                    {
                                        ivSmallHeart.Visibility = ViewStates.Invisible;
                                    }

                                }
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
                else
                {
                    // Bluetooth was turned off during the scan: the indicators hide, the adapter
                    // handlers stay detached until the next OnResume attaches them, and the user
                    // is asked to check Bluetooth.
                    RunOnUiThread(() =>
                    {
                        if (ivSearching != null)
                        {
                            ivSearching.Visibility = ViewStates.Invisible;
                        }

                        if (btnReScan != null)
                        {
                            btnReScan.Visibility = ViewStates.Invisible;
                        }
                    });
                    RemoveExternalHandlers();
                    PopupHelper.ShowAlertDialog(this, "",
                     "Please check your bluetooth connection.", "OK", null, "", null, "", null);
                }
            }
        }

        /// <summary>
        /// Methods that executes upon loosing connection from HRM bluetooth
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            try
            {
                // The heart-rate views are hidden first, whichever device was lost.
                RunOnUiThread(() =>
                {
                    tvHr.Visibility = ViewStates.Invisible;
                    tvBpm.Visibility = ViewStates.Invisible;
                    ivBiggerHeart.Visibility = ViewStates.Invisible;
                    ivSmallHeart.Visibility = ViewStates.Invisible;
                    ivSearching.SetImageBitmap(Session.NoHrm);
                });

                var nativeDevice = (BluetoothDevice)deviceToConnect?.NativeDevice;

                // Only when the device in use matches the saved monitor's address is it
                // disconnected and the idle N1 clip restored. The shared selection is then cleared
                // in every case that gets this far. Any exception skips that clearing and only
                // writes its message to the console.
                if (nativeDevice != null)
                {
                    var savedHrm = databaseService.GetItem<HeartrateMonitor>();
                    if (savedHrm.DeviceAddress.Equals(nativeDevice.Address))
                    {
                        try
                        {
                            await adapterBle.DisconnectDeviceAsync(deviceToConnect);
                        }
                        catch (Exception)
                        {
                        }
                        App.Current.State.SelectedDevice = null;
                        App.Current.State.SelectedService = null;
                        deviceToConnect = null;
                        StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
                    }
                }

                App.Current.State.SelectedService = null;
                App.Current.State.SelectedDevice = null;
            }
            catch (Exception ex)
            {
                System.Console.Write(ex.Message);
            }
        }

        private void AdapterBle_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            // Disconnects go down the same path; the null args are fine because the handler never
            // reads them.
            Adapter_DeviceConnectionLost(sender, null);
        }

        /// <summary>
        /// Methods that executes upon succesfully connecting to HRM bluetooth
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Adapter_DeviceConnected(object sender, DeviceEventArgs e)
        {
            // Runs for each connection raised by the adapter while the handlers are attached. The
            // view reset is posted to the UI thread, and the rescan button returns only when a
            // controller exists and is not full screen.
            RunOnUiThread(() =>
            {
                lvDevice.Visibility = ViewStates.Invisible;
                ivSearching.SetImageBitmap(Session.HrDetected);
                ivHrDetected.Visibility = ViewStates.Invisible;
                pbScan.Visibility = ViewStates.Gone;
                tvHr.Visibility = ViewStates.Invisible;
                tvBpm.Visibility = ViewStates.Invisible;

                if (workoutMediaController != null && !workoutMediaController.IsOnFullScreen)
                {
                    btnReScan.Visibility = ViewStates.Visible;
                }

            });

            // A connected monitor ends the search, so a running scan is stopped before the device
            // is saved.
            if (adapterBle.IsScanning)
            {
                await adapterBle.StopScanningForDevicesAsync();
            }

            // NativeDevice is cast to BluetoothDevice, so the address and name stored below are
            // the platform's values.
            BluetoothDevice nativeDevice = (BluetoothDevice)e.Device.NativeDevice;

            HeartrateMonitor savedHrm;

            if (databaseService.Count<HeartrateMonitor>() > 0)
            {
                // When a monitor row already exists, Id = 1 makes InsertUpdateItem overwrite that
                // row instead of adding a second one. The overwritten row has no UserId.
                savedHrm = new HeartrateMonitor()
                {
                    DeviceAddress = nativeDevice.Address,
                    DeviceName = nativeDevice.Name,
                    Id = 1
                };
            }
            else
            {
                // The first saved monitor gets the current UserId.
                savedHrm = new HeartrateMonitor()
                {
                    DeviceAddress = nativeDevice.Address,
                    DeviceName = nativeDevice.Name,
                    UserId = FenveTro.MVVM.SecurityContext.UserId                    
                };
            }

            // The saved address is what ConnectCachedHrm and the connection-loss handler compare
            // against.
            databaseService.InsertUpdateItem(savedHrm);

            // The V5 clip replaces the idle one as soon as a monitor is connected; the disconnect
            // paths put N1 back.
            StartEkgVideo(Resource.Raw.EKG_V5_blue_m3u8_);
            App.Current.State.SelectedDevice = e.Device;

            try
            {
                // A failed service lookup leaves SelectedService at its earlier value, marks this
                // device as the one to drop and rescans, which disconnects it.
                App.Current.State.SelectedService = await e.Device.GetServiceAsync(Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb"));
            }
            catch (Exception)
            {
                deviceToConnect = e.Device;
                BtnReScan_Click(btnReScan, new EventArgs());
            }

            if (App.Current.State.SelectedService != null)
            {
                ICharacteristic characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(
                                                Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));
                try
                {
                    // If notifications cannot start, the device is disconnected and the shared
                    // state is reset along with the idle clip.
                    await characteristic.StartUpdatesAsync();
                }
                catch (Exception)
                {
                    try
                    {
                        await adapterBle.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
                    }
                    catch (Exception)
                    {
                    }

                    App.Current.State.SelectedDevice = null;
                    App.Current.State.SelectedService = null;
                    deviceToConnect = null;
                    StartEkgVideo(Resource.Raw.EKG_N1_blue_m3u8_);
                }

                characteristic.ValueUpdated += Characteristic_ValueUpdated;
            }

            // Closes the connecting dialog opened by DeviceList_ItemClick or ConnectCachedHrm.
            PopupHelper.DismissLoadingDialogHrm(this);

            if (!FenveTro.MVVM.SecurityContext.PairedHRM && DownloadSupport.IsNetworkAvailable(this))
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
        /// Methods that determine and evaluates HRM bluetooth readings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Characteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs args)
        {
            // Called for each notification after StartUpdatesAsync. Only the second byte is shown,
            // as a decimal number: a value of { 0x16, 0x48 } shows 72. Values of one byte or none
            // are ignored.
            byte[] bytes = args.Characteristic.Value;

            if (bytes.Length > 1)
            {
                RunOnUiThread(() =>
                {
                    var hrmValue = bytes[1].ToString();
                    // Toggling the bigger heart on each reading makes it blink once per
                    // notification.
                    if (ivBiggerHeart.Visibility == ViewStates.Visible)
                    {
                        ivBiggerHeart.Visibility = ViewStates.Invisible;
                    }
                    else
                    {
                        ivBiggerHeart.Visibility = ViewStates.Visible;
                    }

                    ivSmallHeart.Visibility = ViewStates.Visible;
                    tvHr.Visibility = ViewStates.Visible;
                    tvBpm.Visibility = ViewStates.Visible;
                    ivSmallHeart.SetImageBitmap(Session.SmallHeart);
                    tvHr.Text = hrmValue;
                });
            }
        }

        /// <summary>
        /// Event handler that handles evaluation for every clickable object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DeviceList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The scan stops as soon as a device is picked. The selection call is posted, so it
            // runs on a later pass of the UI loop, after the clear-focus request.
            analyticsService.LogClick("SelectHRMButton");
            StopScanning();
            lvDevice.ClearFocus();
            lvDevice.Post(() =>
            {
                lvDevice.SetSelection(e.Position);
            });

            lvDevice.SetItemChecked(e.Position, true);

            // The position indexes the adapter that backs the visible list, built at the last scan
            // timeout.
            deviceToConnect = devicesAdapter.Items[e.Position];

            PopupHelper.ShowLoadingDialogHrm(this, "Connecting to " + deviceToConnect.Name, async () =>
            {
                await BtnCancelHrm_Click();
            });

            try
            {
                ConnectParameters connectParameters = new ConnectParameters(true, true);

                if ((int)Build.VERSION.SdkInt > 23)
                {
                    connectParameters = new ConnectParameters(false, true);
                }

                // Saving and subscribing after a connect happen in Adapter_DeviceConnected.
                // Cancellation from BtnCancelHrm_Click and any connect failure both dismiss the
                // dialog and rescan.
                await adapterBle.ConnectToDeviceAsync(devicesAdapter[e.Position], connectParameters, cancellationTokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialogHrm(this);
                });
                BtnReScan_Click(btnReScan, new EventArgs());
            }
            catch (Exception)
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialogHrm(this);
                });
                BtnReScan_Click(btnReScan, new EventArgs());
            }


            // Reached on success and on failure alike.
            if (pbScan != null)
            {
                pbScan.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Methods that prepares exo player for the workout preview video
        /// </summary>
        /// <param name="playWhenReady"></param>
        private void PreparePlayer(bool playWhenReady)
        {
            // Each call builds a new bandwidth meter and adaptive track selector with default
            // parameters. A player is created only when none exists, then seeded with the saved
            // position and marked for preparation. The controller is created once and receives the
            // latest selector on every call. Preparation happens once per new player or error, and
            // playWhenReady then decides between starting and pausing.
            DefaultBandwidthMeter bandwidthMeter = new DefaultBandwidthMeter();

            AdaptiveTrackSelection.Factory trackSelectionFactory = new AdaptiveTrackSelection.Factory(bandwidthMeter);
            trackSelector = new DefaultTrackSelector(trackSelectionFactory);

            trackSelector.SetParameters(new DefaultTrackSelector.ParametersBuilder().Build());
            lastSeenTrackGroupArray = null;

            if (simpleExoPlayer == null)
            {
                simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                simpleExoPlayer.AddListener(this);
                simpleExoPlayer.SeekTo(playerPosition);
                playerNeedsPrepare = true;

                PlayerControlExo exoPlayerControl = new PlayerControlExo(simpleExoPlayer);
                workoutMediaController?.SetSimpleExoPlayer(simpleExoPlayer);
            }

            if (workoutMediaController == null)
            {
                workoutMediaController = new ExoMediaController(this, flVideoRel, simpleExoPlayer, (SimpleExoPlayerView)simpleExoPlayerView, "", "", "", "", false);
            }

            workoutMediaController.TrackSelector = trackSelector;

            if (playerNeedsPrepare)
            {
                simpleExoPlayer.Prepare(GetMediaSource());
                playerNeedsPrepare = false;
            }

            simpleExoPlayer.PlayWhenReady = playWhenReady;
            simpleExoPlayerView.Player = simpleExoPlayer;
        }

        /// <summary>
        /// Method that gets media source for exoplayer method
        /// </summary>
        /// <returns>IMedia source</returns>
        private IMediaSource GetMediaSource()
        {
            // The type is decided again from the URI alone: a URI containing m3u8 becomes an HLS
            // source over HTTP, and anything else becomes an extractor source.
            if (!contentUri.ToString().Contains("m3u8"))
            {
                contentType = VideoPlayer.MediaContentType.Other;
            }
            else
            {
                contentType = VideoPlayer.MediaContentType.Hls;
            }

            DefaultBandwidthMeter defaultBandwidthMeter = new DefaultBandwidthMeter();

            // HTTP sources use a user agent built from the app and Workout; the final true allows
            // redirects that switch between http and https.
            DefaultHttpDataSourceFactory dataSourceFactory =
                new DefaultHttpDataSourceFactory(Util.GetUserAgent(this, "Workout"),
                    defaultBandwidthMeter, 0, 0, true);

            DefaultDataSourceFactory mediaDataSourceFactory =
                new DefaultDataSourceFactory(this, Util.GetUserAgent(this, "Workout"));

            switch (contentType)
            {
                case VideoPlayer.MediaContentType.Hls:
                    return new HlsMediaSource(contentUri, dataSourceFactory, null, null);
                case VideoPlayer.MediaContentType.Other:
                    DefaultExtractorsFactory extractorsFactory = new DefaultExtractorsFactory();

                    // For Local Storage
                    if (contentUri.ToString().Contains(this.FilesDir.AbsolutePath))
                    {
                        // A path under the app's files directory, such as a downloaded workout,
                        // needs DefaultDataSourceFactory because it reads local files as well as
                        // network URIs; the HTTP factory fetches only over HTTP.
                        return new ExtractorMediaSource(contentUri, mediaDataSourceFactory, extractorsFactory, null, null);
                    }
                    else
                    {
                        return new ExtractorMediaSource(contentUri, dataSourceFactory, extractorsFactory, null, null);
                    }
                // Not reached for the two values set above; it falls back to HLS.
                default:
                    return new HlsMediaSource(contentUri, dataSourceFactory, null, null);
            }
        }

        /// <summary>
        /// Method that saves playtime of workout video upon closing exo player
        /// </summary>
        private void ReleasePlayer()
        {
            if (simpleExoPlayer != null)
            {
                // The position is read before Release because the released player is then dropped;
                // setting the field to null is what lets PreparePlayer build a new one.
                playerPosition = simpleExoPlayer.CurrentPosition;
                simpleExoPlayer.Release();
                simpleExoPlayer = null;
            }
        }

        public void SurfaceChanged(ISurfaceHolder holder, global::Android.Graphics.Format format, int width, int height)
        {
        }

        public void SurfaceCreated(ISurfaceHolder holder)
        {
            // Attaches the player to a new surface only when a player exists.
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.SetVideoSurface(holder.Surface);
            }
        }

        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                // Detaches the surface so the player stops rendering into one that is going away.
                simpleExoPlayer.ClearVideoSurface();
                simpleExoPlayer.ClearVideoSurfaceHolder(holder);
            }
        }

        public void OnAudioCapabilitiesChanged(AudioCapabilities audioCapabilities)
        {
            if (simpleExoPlayer == null)
            {
                return;
            }

            // Rebuilds the player and keeps its play-or-pause state. ReleasePlayer stores the
            // position, so the new player resumes from the same point.
            bool playWhenReady = simpleExoPlayer.PlayWhenReady;
            ReleasePlayer();
            PreparePlayer(playWhenReady);
        }

        public void OnLoadingChanged(bool p0)
        {

        }

        public void OnPlayerError(ExoPlaybackException p0)
        {
            if (p0 != null)
            {
                // The toast is posted through a main-looper Handler, so it shows on the UI thread
                // whichever thread reports the error.
                Handler mainHandler = new Handler(Looper.MainLooper);
                mainHandler.Post(() => Toast.MakeText(this, "An error occured. Please try again.", ToastLength.Long).Show());
            }

            // Marks the player for re-preparation and shows the controller so the user can act on
            // the failure.
            playerNeedsPrepare = true;
            workoutMediaController?.ShowController();
        }

        public void OnPlayerStateChanged(bool p0, int p1)
        {
            // p1 holds the player state. Buffering shows the spinner, and Ready hides the spinner
            // and the loading cover. Ended shows the controller, hides the spinner and ends
            // playback through Video_Completion, which releases the player.
            if (p1 == IPlayer.StateEnded)
            {
                workoutMediaController?.ShowController();
            }

            switch (p1)
            {
                case IPlayer.StateBuffering:
                    pbVid.Visibility = ViewStates.Visible;
                    break;
                case IPlayer.StateEnded:
                    pbVid.Visibility = ViewStates.Gone;
                    Video_Completion(simpleExoPlayer, new EventArgs());
                    break;
                case IPlayer.StateIdle:
                    break;
                case IPlayer.StateReady:
                    pbVid.Visibility = ViewStates.Gone;
                    ivLoading.Visibility = ViewStates.Invisible;
                    break;
                default:
                    break;
            }
        }

        public void OnPositionDiscontinuity()
        {
        }

        public void OnPlaybackParametersChanged(PlaybackParameters p0)
        {
        }

        public void OnRepeatModeChanged(int p0)
        {
        }

        public void OnPositionDiscontinuity(int p0)
        {
        }

        public void OnSeekProcessed()
        {
        }

        public void OnShuffleModeEnabledChanged(bool p0)
        {
        }

        private void Video_Completion(object sender, EventArgs e)
        {
            // A video frame as tall as the display is treated as full screen and switched back
            // through the controller's full-screen handler before the player is released.
            if (flVideoRel.LayoutParameters.Height == this.Resources.DisplayMetrics.HeightPixels)
            {
                workoutMediaController.BtnFullscreen_Click(this, new EventArgs());
            }

            if (simpleExoPlayer != null)
            {
                ReleasePlayer();
            }            

            // Resetting the position makes the next play start from the beginning, and the
            // end-of-workout image, the play button and the thumbnail replace the video.
            playerPosition = 0;
            ivLoading.SetImageDrawable(null);
            ivLoading.SetImageResource(Resource.Drawable.EndWorkout);
            ivLoading.Visibility = btnPlay.Visibility = ivThumbnail.Visibility = ViewStates.Visible;
            videoCompleted = true;
        }

        public void OnTimelineChanged(Timeline p0, Java.Lang.Object p1, int p2)
        {
        }

        public void OnTracksChanged(TrackGroupArray p0, TrackSelectionArray p1)
        {
            // Work is done only when a new track group array arrives. The controller then re-reads
            // the track info through CheckTrackInfo, and the array is remembered so repeats are
            // skipped.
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
        private async Task StartDownloadProcess()
        {
            var model = SessionContext.WorkoutDetails;
            // Disables the download button at once so a second tap cannot start another size
            // check; the cancel and error paths enable it again.
            RunOnUiThread(() =>
            {
                PopupHelper.ShowLoadingDialog(this, "Acquiring Video Details");
                ibDownload.Enabled = false;
            });
            try
            {
                // Sizes of the video, the image and, when set, the preview are requested in
                // parallel and summed. Example: 524,288,000 + 204,800 + 20,971,520 bytes gives
                // 545,464,320 bytes. A total of 0 is treated as an error and shows the same
                // message as an exception.
                var lUrls = new List<Task<long>>();
                var fileSizeTask = DownloadSupport.CreateRemoteFileSizeTask(model.DownloadUrl);
                var imageTask = DownloadSupport.CreateRemoteFileSizeTask(model.ImageUrl);
                Task<long> previewSizeTask = null;
                long fileSize = 0;

                lUrls.Add(fileSizeTask);
                lUrls.Add(imageTask);

                if (!string.IsNullOrEmpty(model.DownloadPreviewUrl))
                {
                    previewSizeTask = DownloadSupport.CreateRemoteFileSizeTask(model.DownloadPreviewUrl);
                    lUrls.Add(previewSizeTask);
                }

                var results = await Task.WhenAll(lUrls);

                foreach (var result in results)
                {
                    fileSize += result;
                }

                if (fileSize == 0)
                {
                    var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.CustomDialogTheme);
                    builder.SetMessage("There is an error with downloading video, please try again later.");
                    builder.SetPositiveButton("Ok", (s, de) =>
                    {
                        RunOnUiThread(() =>
                        {
                            ibDownload.Enabled = true;
                            ibDownload.SetImageBitmap(NotStored);
                            btnRemoveWorkout.Visibility = ViewStates.Gone;
                        });
                    });
                    builder.Show();

                    PopupHelper.DismissLoadingDialog(this);
                    return;
                }

                PopupHelper.DismissLoadingDialog(this);
                // The confirmation shows the summed size through SizeSuffix; OK checks that size
                // against the stored download limit before downloading.
                PopupHelper.ShowAlertDialog(this, "", string.Format("Are you sure you want to download this content to your device?" +
                    "\nThe estimated size is {0}.", DownloadHelper.SizeSuffix(fileSize)), "OK", async (s, de) =>
                    {
                        usedSpace = DownloadSupport.GetDirectorySize(SessionContext.DownloadedContentBasePath);
                        var downloadLimit = databaseService.GetItem<DownloadLimit>();

                        // The stored limit is compared against the downloaded content plus the new
                        // content; past it, the user is asked to raise it.
                        if (usedSpace + fileSize > downloadLimit.Limit)
                        {
                            PopupHelper.ShowAlertDialog(this, "", string.Format("You are exceeding your FENVETRO application limit of {0}. Do you want to increase your FENVETRO application limit and continue with the download?",
                                DownloadHelper.SizeSuffix(downloadLimit.Limit)), "OK", async (send, dec) =>
                                {
                                    // Raising the limit sets it to exactly the needed total: with
                                    // 1.5 GB used, 0.8 GB new and a 2 GB limit, the 2.3 GB total
                                    // exceeds the limit and becomes the new limit.
                                    downloadLimit.Limit = usedSpace + fileSize;
                                    databaseService.InsertUpdateItem(downloadLimit);
                                    RunOnUiThread(() =>
                                    {
                                        btnClose.Enabled = false;
                                        btnStartSession.Enabled = false;
                                    });
                                    model.ContentSize = fileSize;
                                    await Download();
                                }, "Cancel", (send, dec) =>
                                {
                                    ibDownload.Enabled = true;
                                    ibDownload.SetImageBitmap(NotStored);
                                    btnRemoveWorkout.Visibility = ViewStates.Gone;
                                }, "", null);
                            return;
                        }

                        // Close and start are disabled before Download; Download enables close
                        // again once the progress dialog is shown.
                        RunOnUiThread(() =>
                        {
                            btnClose.Enabled = false;
                            btnStartSession.Enabled = false;
                        });
                        model.ContentSize = fileSize;
                        await Download();
                    }, "Cancel", (s, de) =>
                    {

                        RunOnUiThread(() =>
                        {
                            ibDownload.Enabled = true;
                            ibDownload.SetImageBitmap(NotStored);
                            btnRemoveWorkout.Visibility = ViewStates.Gone;
                        });
                    }, "", null);
            }
            catch (Exception)
            {
                // Any failure while reading the sizes ends here; the dialog is closed and the
                // button enabled on the UI thread.
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    ibDownload.Enabled = true;
                    PopupHelper.ShowAlertDialog(this, "", "There is an error with downloading video, please try again later.", "OK", null, "", null, "", null);
                });
            }
        }

        /// <summary>
        /// Method that executes upon confirming to download cotent
        /// </summary>
        /// <returns></returns>
        private async Task Download()
        {
            // The transaction is started on the calling thread, the fragment is built on a worker
            // thread, and the fragment is shown through RunOnUiThread. It receives the download
            // button, the remove button, the progress frame and the start button.
            var transaction = SupportFragmentManager.BeginTransaction();

            await Task.Run(() => {
                var downloadDialogFragment = new DownloadingFragment(this, SessionContext.DownloadedContentBasePath, ibDownload, btnRemoveWorkout, FindViewById(Resource.Id.flProgress), btnStartSession);
                RunOnUiThread(() => {
                    downloadDialogFragment.Show(transaction, "download_dialog_fragment");
                });
            });

            // Disable user interaction while content is downloading
            RunOnUiThread(() => {
                // The start button is hidden as well as disabled, while close, which
                // StartDownloadProcess disabled, is enabled again so the screen can still be
                // closed.
                btnStartSession.Enabled = false;
                btnStartSession.Visibility = ViewStates.Invisible;
                btnClose.Enabled = true;
            });
        }

        /// <summary>
        /// This will start the workout session.
        /// Checks if app has permission to start workout.
        /// </summary>
        private async Task StartWorkoutSession()
        {
            // Offline with a downloaded workout, the session starts without calling
            // CheckAccessForWorkout. Otherwise access is checked on a worker thread, and the
            // session starts only when the check raises no exception, CanWatch is true, and a
            // network or a download is available.
            if (!DownloadSupport.IsNetworkAvailable(this) && SessionContext.WorkoutDetails.IsDownloaded)
            {
                viewModel.StartSession.Execute(null);
                messenger.Publish(new CloseSessionMessage(this, 2));
                Finish();
                return;
            }

            PopupHelper.ShowLoadingDialog(this, "Loading");
            await Task.Run(() =>
            {
                viewModel.CheckAccessForWorkout();
            });
            PopupHelper.DismissLoadingDialog(this);

            if (viewModel.HasException)
            {
                PopupHelper.ShowAlertDialog(this, "", "Could not start workout." +
                    "\nMake sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
                return;
            }
            if (viewModel.CanWatch)
            {
                if (DownloadSupport.IsNetworkAvailable(this) || SessionContext.WorkoutDetails.IsDownloaded)
                {
                    viewModel.StartSession.Execute(null);
                    messenger.Publish(new CloseSessionMessage(this, 2));
                    Finish();
                }
                else
                {
                    PopupHelper.ShowAlertDialog(this, "Subscription Error", "Could not start workout." +
                    "\nMake sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
                }
            }
            else
            {
                PopupHelper.ShowAlertDialog(this, "", "Could not start workout." +
                   "\nYou have no access to start this workout.", "OK", null, "", null, "", null);
            }
        }

        /// <summary>
        /// Method that wires up event handlers
        /// </summary>
        private void WireupExternalHandlers()
        {
            // Nothing is attached when the adapter is missing. The four events attached here are
            // the ones RemoveExternalHandlers detaches, and OnResume and OnPause call the pair.
            if (adapterBle == null)
            {
                return;
            }

            adapterBle.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
            adapterBle.DeviceConnected += Adapter_DeviceConnected;
            adapterBle.DeviceConnectionLost += Adapter_DeviceConnectionLost;
            adapterBle.DeviceDisconnected += AdapterBle_DeviceDisconnected;
        }

        /// <summary>
        /// Method that wires up clickable objects
        /// </summary>
        private void WireupLocalHandlers()
        {
            // The item click is removed in OnPause, so it is live only while the activity is
            // resumed.
            if (lvDevice == null)
            {
                return;
            }

            lvDevice.ItemClick += DeviceList_ItemClick;
        }

        /// <summary>
        /// Method that removes event handlers
        /// </summary>
        private void RemoveExternalHandlers()
        {
            // Called from OnPause, from OnDestroy and from the Bluetooth-off branch of the scan
            // timeout.
            if (adapterBle == null)
            {
                return;
            }

            adapterBle.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            adapterBle.DeviceConnected -= Adapter_DeviceConnected;
            adapterBle.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            adapterBle.DeviceDisconnected -= AdapterBle_DeviceDisconnected;
        }

        /// <summary>
        /// Method that initializes media player for EKG backgrounds
        /// </summary>
        /// <param name="resourceId"></param>
        private void StartEkgVideo(int resourceId)
        {
            // Returns when the texture view was not found. The rest is posted to the UI thread,
            // where a call made from the UI thread runs at once.
            if (vvEkg == null)
            {
                return;
            }

            // The old player is released; the new one starts in OnSurfaceTextureAvailable, called
            // at once when the texture is already available.
            RunOnUiThread(() =>
            {
                // The activity becomes the texture listener, so a texture that appears later still
                // starts the current player in OnSurfaceTextureAvailable.
                vvEkg.SurfaceTextureListener = this;

                vvEkgMedia?.Release();
                vvEkgMedia = MediaPlayer.Create(this, resourceId);
                vvEkgMedia.SeekTo(0);

                // A newly created player is not playing, so this stop returns early for it.
                StopEkgVideo();
                if (vvEkg.IsAvailable)
                {
                    OnSurfaceTextureAvailable(vvEkg.SurfaceTexture, vvEkg.Width, vvEkg.Height);
                }
            });
        }

        /// <summary>
        /// Method that stops media player for EKG backgrounds
        /// </summary>
        private void StopEkgVideo()
        {
            // Returns when the view is missing or nothing is playing. A stopped MediaPlayer must
            // be prepared again before it can start, so playback resumes only through
            // StartEkgVideo, which creates a new one.
            if (vvEkg == null || !vvEkgMedia.IsPlaying)
            {
                return;
            }

            RunOnUiThread(() =>
            {
                vvEkgMedia.Stop();
            });
        }

        public void OnSurfaceTextureAvailable(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            // Binds the current player to the texture, loops it, crops it to fill the view and
            // starts it from the first frame. The TextureView calls this when its texture appears,
            // and StartEkgVideo calls it directly when a texture already exists.
            vvEkgMedia.SetSurface(new global::Android.Views.Surface(surface));
            vvEkgMedia.Looping = true;
            vvEkgMedia.SetVideoScalingMode(VideoScalingMode.ScaleToFitWithCropping);
            vvEkgMedia.SeekTo(0);
            vvEkgMedia.Start();
        }

        public bool OnSurfaceTextureDestroyed(global::Android.Graphics.SurfaceTexture surface)
        {
            // Returning true lets the TextureView release the SurfaceTexture itself; the player is
            // not detached here.
            return true;
        }

        public void OnSurfaceTextureSizeChanged(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
        }

        public void OnSurfaceTextureUpdated(global::Android.Graphics.SurfaceTexture surface)
        {
        }
    }
}
