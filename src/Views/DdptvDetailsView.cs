/*
 * Shows the details of one video item and plays it locally or on a cast device. OnCreate loads the
 * details through the view model on a background task. Back on the UI thread it chooses the
 * playback address, the content type and the address handed to the cast helper, and decides
 * whether casting is offered. PreparePlayer builds the ExoPlayer lazily when Play is pressed.
 * ReleasePlayer tears it down but keeps its position in playerPosition, which the lifecycle
 * methods, the VideoPlayer message handler and the cast callbacks all read or write. The download
 * button totals the remote file sizes, checks them against a stored space limit and then opens a
 * downloading fragment, while player and cast events start and stop the view model's timer and
 * reset the screen when a video ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.MediaRouter.App;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Xamarin.Essentials;
using FragmentTransaction = AndroidX.Fragment.App.FragmentTransaction;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using FontCache = FenveTro.MVVM.FontCache;
using static Android.Views.View;
using static FenveTro.Android.Support.VideoPlayer;
using Exception = System.Exception;
using MvvmCross.Platforms.Android;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using AndroidX.AppCompat.Widget;
using FenveTro.Android.Adapters;
using FenveTro.MVVM.Services;
using Uri = Android.Net.Uri;
using MediaRouteButton = AndroidX.MediaRouter.App.MediaRouteButton;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The activity implements the surface, player event, audio capability and cast state callbacks
    /// itself. It registers with the player through AddListener(this) and passes itself to
    /// CastHelper.GetInstance, so all of those events arrive on this one object.
    /// </summary>
    [Activity(Theme = "@style/CustomDialogTheme", Label = "DORVEFEN YOGA")]
    public class DdptvDetailsView : MvxActivity, ISurfaceHolderCallback, Com.Google.Android.Exoplayer2.IPlayerEventListener,
        Com.Google.Android.Exoplayer2.Audio.AudioCapabilitiesReceiver.IListener, ICastHelperStateListener
    {
        DdptvDetailsViewModel viewModel;
        IAnalyticsService analyticsService;

        public static Handler MessageHandler { get; set; }

        Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector trackSelector;
        Com.Google.Android.Exoplayer2.Source.TrackGroupArray lastSeenTrackGroupArray;
        MediaRouteButton mediaRouteButtonAndroidX;
        CastHelper castHelper;
        /// <summary>
        /// Starts true and is only ever set to false, when loaded details give no address for a
        /// cast receiver. Nothing resets it, so once casting is turned off it stays off for the
        /// rest of this activity.
        /// </summary>
        bool isCastingSupported = true;
        RemoteMediaController remoteMediaController;

        /// <summary>
        /// The address the local player plays. It is set when details load, and GetMediaSource
        /// derives the content type from it again.
        /// </summary>
        Uri contentUri;
        MediaContentType contentType;
        ExoMediaController workoutMediaController;

        /// <summary>
        /// Bytes already used under the downloaded-content folder, sampled just before the limit
        /// check in StartDownloadProcess and reused if the user agrees to raise the limit.
        /// </summary>
        long usedSpace;
        /// <summary>
        /// Playback position in milliseconds, carried across player instances. ReleasePlayer stores
        /// the current position here and PreparePlayer seeks to it, so a pause and resume or a
        /// return from casting continues at the same point; Video_Completion sets it back to 0.
        /// </summary>
        long playerPosition = 0;
        /// <summary>
        /// Set when Play is pressed and cleared by Video_Completion. SetVideoUri only hides the
        /// play button, thumbnail and loading image while this is false.
        /// </summary>
        bool playClicked = false;
        /// <summary>
        /// True after a new player is created or after a player error, so the next PreparePlayer
        /// call passes a fresh media source to Prepare.
        /// </summary>
        bool playerNeedsPrepare;
        bool videoCompleted = false;
        /// <summary>
        /// Address handed to CastHelper. DownloadUrl is preferred; next comes the playback address
        /// when low-bandwidth mode is on and the address is not HLS; if neither applies, casting is
        /// switched off instead.
        /// </summary>
        string songUri;

        View btnCancel, btnPlay;
        ImageView ivDetailLoading;
        /// <summary>
        /// Decoded again on every OnCreate and kept in static properties; they mark the download
        /// button as stored (BmpStored) or not stored (BmpNotStored).
        /// </summary>
        static Bitmap BmpStored { get; set; }
        static Bitmap BmpNotStored { get; set; }
        /// <summary>
        /// Time the screen was created, used by LogAnalytics to compute how long the user stayed.
        /// </summary>
        static DateTime StartTime { get; set; }

        ImageButton ibDownload;
        ImageView ivThumbnail;
        FrameLayout flFrame;
        RelativeLayout rlMediaController;
        RelativeLayout rlLayout;
        RelativeLayout rlRoot;
        ProgressBar pbVid;
        Com.Google.Android.Exoplayer2.UI.PlayerView simpleExoPlayerView;

        Com.Google.Android.Exoplayer2.SimpleExoPlayer simpleExoPlayer;

        /// <summary>
        /// Flipped between white and transparent on each focus change of the cancel button, so the
        /// highlight tracks gaining and losing focus.
        /// </summary>
        Color btnCancelBackgroundColor;

        /// <summary>
        /// Sets up the window, finds the views, loads the details off the UI thread, then applies
        /// them on the UI thread. The loading dialog opened here is dismissed only in the success
        /// branch.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            // The MvvmCross setup must be ready before base.OnCreate, which attaches the ViewModel
            // that is cast and used further down.
            var setup = MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext);
            setup.EnsureInitialized();
            base.OnCreate(bundle);
            // Android requires window features to be requested before SetContentView.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SetContentView(Resource.Layout.activity_video_detail);
            PopupHelper.ShowLoadingDialog(this, "Loading");

            StartTime = DateTime.Now;

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("DDPTVVideoDetails");

            BmpStored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.qa_added);
            BmpNotStored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.qa_add);

            // The activity uses a dialog theme, so the window is stretched to the full display
            // size by hand.
            WindowManagerLayoutParams attributes = this.Window.Attributes;
            attributes.Height = Resources.DisplayMetrics.HeightPixels;
            attributes.Width = Resources.DisplayMetrics.WidthPixels;
            this.Window.Attributes = attributes;

            btnPlay = this.FindViewById(Resource.Id.btnPlay);
            // Play stays hidden until a playable address is found in the details.
            btnPlay.Visibility = ViewStates.Invisible;

            var tvDetailTitle = FindViewById<TextView>(Resource.Id.tvDetailsTitle);
            var tvDetailSummary = FindViewById<TextView>(Resource.Id.tvDetailsSummary);
            var tvDetailsInstructor = FindViewById<TextView>(Resource.Id.tvDetailsInstructor);
            flFrame = FindViewById<FrameLayout>(Resource.Id.BodyFrameLayout);
            rlLayout = FindViewById<RelativeLayout>(Resource.Id.rlLayout);
            ivThumbnail = FindViewById<ImageView>(Resource.Id.ivThumbnail);
            ivDetailLoading = FindViewById<ImageView>(Resource.Id.ivDetailLoading);
            pbVid = FindViewById<ProgressBar>(Resource.Id.pbVid);
            rlRoot = FindViewById<RelativeLayout>(Resource.Id.rlRoot);
            btnCancel = this.FindViewById(Resource.Id.btnCancel);
            ibDownload = FindViewById<ImageButton>(Resource.Id.ibDownload);

            simpleExoPlayerView = FindViewById<Com.Google.Android.Exoplayer2.UI.PlayerView>(Resource.Id.simpleExoPlayerView);
            rlMediaController = FindViewById<RelativeLayout>(Resource.Id.rlMediaController);

            tvDetailsInstructor.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvDetailSummary.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvDetailTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            mediaRouteButtonAndroidX = FindViewById<MediaRouteButton>(Resource.Id.mediaRouteButtonAndroidX);
            // The whole content is hidden until the details have been applied in the UI-thread
            // callback below.
            rlRoot.Visibility = ViewStates.Gone;

            viewModel = (DdptvDetailsViewModel)ViewModel;

            // GetVideoDetails runs off the UI thread; its results are read afterwards from
            // TvDetails and HasException.
            await Task.Run(() =>
            {
                viewModel.GetVideoDetails(viewModel.Id);
            });
                        
            RunOnUiThread(new Action(() =>
            {
                if (viewModel.HasException)
                {
                    ErrorHandling.ShowErrorMessage("DORVEFEN TV Details", this);
                }
                else
                {
                    // A local download is matched on RemoteId. Stored content plays from VideoUrl
                    // and the download button is disabled; otherwise MobileVideoUrl is used and
                    // the button stays enabled.
                    if (viewModel.DBService.Exists<DownloadedContent>(x => x.RemoteId == viewModel.TvDetails.Id))
                    {
                        ibDownload.SetImageBitmap(BmpStored);
                        ibDownload.Enabled = false;
                        if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.VideoUrl))
                        {
                            contentUri = Uri.Parse(viewModel.TvDetails.VideoUrl); 
                            // Example: with low-bandwidth mode on, an address without "m3u8" (such
                            // as an .mp4 file) gives Other, while any address containing "m3u8"
                            // gives Hls whatever the mode.
                            if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.VideoUrl.Contains("m3u8"))
                            {
                                contentType = MediaContentType.Other;
                            }
                            else
                            {
                                contentType = MediaContentType.Hls;
                            }

                            // Picks the cast address. DownloadUrl wins; with low-bandwidth mode on
                            // and a non-HLS stream the playback address itself is used; otherwise
                            // no cast address exists and casting is disabled.
                            if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.DownloadUrl))
                            {
                                songUri = viewModel.TvDetails.DownloadUrl;
                            }
                            else if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.VideoUrl.Contains("m3u8"))
                            {
                                songUri = contentUri.ToString();
                            }
                            else
                            {
                                isCastingSupported = false;
                            }

                            // When the details report a completed download and the network is up,
                            // DownloadUrl replaces whatever cast address was picked above.
                            if (viewModel.TvDetails.IsDownloaded && DownloadSupport.IsNetworkAvailable(this))
                            {
                                songUri = viewModel.TvDetails.DownloadUrl;
                            }

                            btnPlay.Visibility = ViewStates.Visible;
                        }
                    }
                    else
                    {
                        ibDownload.SetImageBitmap(BmpNotStored);

                        // For content not stored locally, Play appears only when a mobile video
                        // address exists.
                        if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.MobileVideoUrl))
                        {
                            btnPlay.Visibility = ViewStates.Visible;
                            contentUri = Uri.Parse(viewModel.TvDetails.MobileVideoUrl);
                            if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.MobileVideoUrl.Contains("m3u8"))
                            {
                                contentType = MediaContentType.Other;
                            }
                            else
                            {
                                contentType = MediaContentType.Hls;
                            }

                            if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.DownloadUrl))
                            {
                                songUri = viewModel.TvDetails.DownloadUrl;
                            }
                            else if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.MobileVideoUrl.Contains("m3u8"))
                            {
                                songUri = contentUri.ToString();
                            }
                            else
                            {
                                isCastingSupported = false;
                            }
                        }
                    }
                    rlRoot.Visibility = ViewStates.Visible;

                    // The cast helper receives the chosen songUri together with the title and
                    // image. Without a cast address the route button is removed from the layout.
                    if (isCastingSupported)
                    {
                        castHelper = CastHelper.GetInstance(this, mediaRouteButtonAndroidX, (Com.Google.Android.Exoplayer2.UI.SimpleExoPlayerView)simpleExoPlayerView, rlMediaController, flFrame, songUri,
                              viewModel.TvDetails.Title, viewModel.TvDetails.FormattedTitle, viewModel.TvDetails.ImageUrl);
                    }
                    else
                    {
                        mediaRouteButtonAndroidX.Visibility = ViewStates.Gone;
                    }
                    #region Background Image
                    // InSampleSize 1 decodes the pattern at full resolution. The blur background
                    // below uses 2, which halves width and height and leaves a quarter of the
                    // pixels.
                    BitmapFactory.Options opts = new BitmapFactory.Options
                    {
                        InSampleSize = 1,
                        InScaled = false
                    };

                    BitmapFactory.Options optsLayout = new BitmapFactory.Options
                    {
                        InSampleSize = 2,
                        InScaled = false
                    };

                    using (Bitmap newBackgroundBitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pattern_background, opts))
                    {
                        using (Drawable newBackgroundDrawable = new BitmapDrawable(Resources, newBackgroundBitmap))
                        {
                            rlRoot.Background = newBackgroundDrawable;
                        }
                    }

                    using (Bitmap newBackgroundBitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.screen_blur_background, optsLayout))
                    {
                        using (Drawable newBackgroundDrawable = new BitmapDrawable(Resources, newBackgroundBitmap))
                        {
                            rlLayout.Background = newBackgroundDrawable;
                        }
                    }
                    #endregion
                    PopupHelper.DismissLoadingDialog(this);
                }
            }));

            // On TV devices focus is moved to Play so the D-pad can reach it straight away.
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                btnPlay.RequestFocus();
            }
        }

        /// <summary>
        /// Event handlers are attached here and detached in OnPause, so they are only subscribed
        /// while the screen is in the foreground and are never doubled across resumes.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            btnCancel.Click += BtnCancel_Click;
            btnCancel.FocusChange += BtnCancel_Focussed;
            btnPlay.Click += BtnPlay_Click;
            ibDownload.Click += IbDownload_Click;
            ErrorHandling.Refresh += ErrorHandling_Refresh;

            // Message 4 adds its integer payload to PlayedDuration, and any other message takes
            // the payload as a new position in milliseconds. Either way the player is then rebuilt
            // or re-seeked, paused at playerPosition. Example: What 4 with Obj 30 adds 30 to
            // PlayedDuration.
            Handler messageHandler = new Handler(message =>
            {
                if (message.What == 4)
                {
                    viewModel.PlayedDuration += (int)message.Obj;
                }
                else
                {

                    playerPosition = (int)message.Obj;
                }

                PreparePlayer(false);
            });
            // Installed as the static VideoPlayer.MessageHandler for as long as this screen lives;
            // OnDestroy clears it.
            VideoPlayer.MessageHandler = messageHandler;
            // After OnPause has released the player, a saved position above 0 rebuilds it paused
            // at that point. A fresh screen at position 0 waits for Play instead.
            if (simpleExoPlayer == null)
            {
                if (playerPosition > 0)
                {
                    PreparePlayer(false);
                }
            }
        }

        /// <summary>
        /// Releasing here stores the current position in playerPosition so that OnResume can
        /// restore it.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            btnCancel.Click -= BtnCancel_Click;
            btnCancel.FocusChange -= BtnCancel_Focussed;
            btnPlay.Click -= BtnPlay_Click;
            ibDownload.Click -= IbDownload_Click;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
            ReleasePlayer();
            castHelper?.Release();
            remoteMediaController?.DisposeController();
        }

        /// <summary>
        /// Releases the player and the remote controller, announces through the messenger that the
        /// detail screen has closed, and frees the blurred layout background before forcing a
        /// garbage collection.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            ReleasePlayer();
            remoteMediaController?.DisposeController();
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new DetailOpenedMessage(this, false));
            if (rlLayout != null)
            {
                if (rlLayout.Background != null)
                {
                    rlLayout.Background.Dispose();
                    rlLayout.Background = null;
                }
            }

            if (Session.FullScreenMessageHandler != null)
            {
                // Handler.DispatchMessage runs the full-screen handler immediately on this thread
                // rather than queueing the message.
                Session.FullScreenMessageHandler.DispatchMessage(new Message { What = 1 });
            }

            VideoPlayer.MessageHandler = null;
            castHelper?.Release();

            GC.Collect();
        }

        /// <summary>
        /// Back goes through the cancel path, so analytics and the points check run before Finish.
        /// base.OnBackPressed is not called.
        /// </summary>
        public override void OnBackPressed()
        {
            BtnCancel_Click(btnCancel, new EventArgs());
        }

        /// <summary>
        /// Runs when ErrorHandling raises Refresh. It reloads the details and repeats the address,
        /// cast and background setup from OnCreate, but the stored-content check here compares Id
        /// rather than RemoteId.
        /// </summary>
        private async void ErrorHandling_Refresh(object sender, bool e)
        {
            await Task.Run(() =>
            {
                viewModel.GetVideoDetails(viewModel.Id);
            });
            
            RunOnUiThread(new Action(() =>
            {
                // The loading dialog is dismissed before the result is checked, so it closes on
                // error as well.
                PopupHelper.DismissLoadingDialog(this);

                if (viewModel.HasException)
                {
                    ErrorHandling.ShowErrorMessage("DORVEFEN TV Details", this);
                }
                else
                {
                    if (viewModel.DBService.Exists<DownloadedContent>(x => x.Id == viewModel.TvDetails.Id))
                    {
                        ibDownload.SetImageBitmap(BmpStored);
                        ibDownload.Enabled = false;
                        if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.VideoUrl))
                        {
                            contentUri = Uri.Parse(viewModel.TvDetails.VideoUrl);
                            if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.VideoUrl.Contains("m3u8"))
                            {
                                contentType = MediaContentType.Other;
                            }
                            else
                            {
                                contentType = MediaContentType.Hls;
                            }

                            if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.DownloadUrl))
                            {
                                songUri = viewModel.TvDetails.DownloadUrl;
                            }
                            else if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.VideoUrl.Contains("m3u8"))
                            {
                                songUri = contentUri.ToString();
                            }
                            else
                            {
                                isCastingSupported = false;
                            }

                            btnPlay.Visibility = ViewStates.Visible;
                        }
                    }
                    else
                    {
                        ibDownload.SetImageBitmap(BmpNotStored);

                        if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.MobileVideoUrl))
                        {
                            btnPlay.Visibility = ViewStates.Visible;
                            contentUri = Uri.Parse(viewModel.TvDetails.MobileVideoUrl);
                            if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.MobileVideoUrl.Contains("m3u8"))
                            {
                                contentType = MediaContentType.Other;
                            }
                            else
                            {
                                contentType = MediaContentType.Hls;
                            }

                            if (!string.IsNullOrWhiteSpace(viewModel.TvDetails.DownloadUrl))
                            {
                                songUri = viewModel.TvDetails.DownloadUrl;
                            }
                            else if (SecurityContext.LowBandwidthMobile && !viewModel.TvDetails.MobileVideoUrl.Contains("m3u8"))
                            {
                                songUri = contentUri.ToString();
                            }
                            else
                            {
                                isCastingSupported = false;
                            }
                        }
                    }
                    rlRoot.Visibility = ViewStates.Visible;

                    // Any previous cast helper is released before a new one is obtained with the
                    // refreshed cast address.
                    if (isCastingSupported)
                    {
                        castHelper?.Release();
                        castHelper = CastHelper.GetInstance(this, mediaRouteButtonAndroidX, (Com.Google.Android.Exoplayer2.UI.SimpleExoPlayerView)simpleExoPlayerView, rlMediaController, flFrame, songUri,
                             viewModel.TvDetails.Title, viewModel.TvDetails.FormattedTitle, viewModel.TvDetails.ImageUrl);
                    }

                    #region Background Image
                    BitmapFactory.Options opts = new BitmapFactory.Options
                    {
                        InSampleSize = 1,
                        InScaled = false
                    };

                    // Unlike OnCreate, the blur background here is decoded at full resolution
                    // (InSampleSize 1).
                    BitmapFactory.Options optsLayout = new BitmapFactory.Options
                    {
                        InSampleSize = 1,
                        InScaled = false
                    };
                    using (Bitmap newBackgroundBitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pattern_background, opts))
                    {
                        using (Drawable newBackgroundDrawable = new BitmapDrawable(Resources, newBackgroundBitmap))
                        {
                            rlRoot.Background = newBackgroundDrawable;
                        }
                    }

                    using (Bitmap newBackgroundBitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.screen_blur_background, optsLayout))
                    {
                        using (Drawable newBackgroundDrawable = new BitmapDrawable(Resources, newBackgroundBitmap))
                        {
                            rlLayout.Background = newBackgroundDrawable;
                        }
                    }
                    #endregion

                    // The media controller layout is looked up again so the field refers to the
                    // view currently in the layout.
                    rlMediaController = FindViewById<RelativeLayout>(Resource.Id.rlMediaController);
                }
            }));
        }

        /// <summary>
        /// Switches the screen to playback. A player is created only if none exists; an existing
        /// paused one, for example one rebuilt in OnResume, is simply told to play.
        /// </summary>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                // Offline playback is only expected for downloaded content; in other cases the
                // error message is shown.
                if (viewModel.TvDetails == null || !viewModel.TvDetails.IsDownloaded)
                {
                    ErrorHandling.ShowErrorMessage("DORVEFEN TV Details", this);
                }
            }

            videoCompleted = false;
            btnPlay.Visibility = ViewStates.Invisible;
            ivThumbnail.Visibility = ViewStates.Invisible;
            ivDetailLoading.SetImageResource(global::Android.Resource.Color.BackgroundDark);
            ivDetailLoading.Visibility = ViewStates.Invisible;
            pbVid.Visibility = ViewStates.Visible;

            // Recorded so SetVideoUri leaves the play controls alone once playback has started.
            playClicked = true;

            if (simpleExoPlayer == null)
            {
                PreparePlayer(true);
            }
            pbVid.Visibility = ViewStates.Gone;
            ivDetailLoading.Visibility = ViewStates.Gone;

            // PreparePlayer(true) has already asked for playback on a new player; this line covers
            // a player that already existed, and the view model timer starts with it.
            simpleExoPlayer.PlayWhenReady = true;
            viewModel.StartTimer();
        }

        /// <summary>
        /// Closes the screen. It logs position and duration (milliseconds cast to int) only while a
        /// local player exists, releases the cast session, and waits for the points check behind a
        /// loading dialog before Finish.
        /// </summary>
        private async void BtnCancel_Click(object sender, EventArgs e)
        {
            if (simpleExoPlayer != null)
            {
                LogAnalytics(viewModel.TvDetails.Title, "DDPTVVideo", (int)simpleExoPlayer.CurrentPosition, (int)simpleExoPlayer.Duration);
            }

            castHelper?.Release();
            PopupHelper.ShowLoadingDialog(this, "Checking earned points");
            await viewModel.CheckPointGain();
            PopupHelper.DismissLoadingDialog(this);
            Finish();
        }

        /// <summary>
        /// FocusChange fires both when focus is gained and when it is lost, so each event flips the
        /// background between white and transparent.
        /// </summary>
        private async void BtnCancel_Focussed(object sender, EventArgs e)
        {
            if (btnCancelBackgroundColor == Color.Transparent)
            {
                btnCancel.SetBackgroundColor(Color.White);
                btnCancelBackgroundColor = Color.White;
            }
            else
            {
                btnCancelBackgroundColor = Color.Transparent;
                btnCancel.SetBackgroundColor(Color.Transparent);
            }
        }

        /// <summary>
        /// Requires a network connection. When a low-quality file exists the user chooses a quality
        /// first; the low choice overwrites DownloadUrl, and DownloadPreviewUrl if a low preview
        /// exists, on the shared details object before the download starts.
        /// </summary>
        private async void IbDownload_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "No internet connection.", "OK");
            }
            else
            {
                var vm = ((DdptvDetailsViewModel)ViewModel).TvDetails;
                
                if (!string.IsNullOrWhiteSpace(vm.LowVideoUrl))
                {

                    PopupHelper.ShowAlertDialog(this, "Download Content",
                        "Which video quality would you like to download?",
                        "High-Def", async delegate
                        {
                            await StartDownloadProcess();
                        }, "Cancel", null, "Low-Def", async delegate
                        {
                            if (!string.IsNullOrWhiteSpace(vm.LowVideoPreviewUrl))
                            {
                                vm.DownloadPreviewUrl = vm.LowVideoPreviewUrl;
                            }

                            vm.DownloadUrl = vm.LowVideoUrl;
                            await StartDownloadProcess();
                        }, -1);
                }
                else
                {
                    await StartDownloadProcess();
                }
                
            }
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.DpadCenter)
            {
                ///Play button is shown in middle of the screen as default. When the user pressed on enter without interacting to screen first.
                ///All the mediaController buttons is not visible yet.
                ///DPAD center action is calling performclick on btnPlay. Because seeking isn't available when user didn't witness the videoplayer yet.
                if (btnPlay != null && btnPlay.Visibility == ViewStates.Visible)
                {
                    btnPlay.PerformClick();
                }
                else
                {
                    workoutMediaController?.ShowController();
                }
            }
            // The key is passed on to the base class whether or not it was handled above.
            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Asks for the remote size of the video, the image and an optional preview at the same
        /// time, sums them, and then walks the user through a confirmation and a space-limit check.
        /// The download button is disabled at the start and enabled again only on the error or
        /// cancel paths.
        /// </summary>
        private async Task StartDownloadProcess()
        {
            RunOnUiThread(() =>
            {
                PopupHelper.ShowLoadingDialog(this, "Acquiring video details");
                ibDownload.Enabled = false;
            });

            var vm = ((DdptvDetailsViewModel)ViewModel).TvDetails;
            
            var videoTask = DownloadSupport.CreateRemoteFileSizeTask(vm.DownloadUrl);
            var imgTask = DownloadSupport.CreateRemoteFileSizeTask(vm.ImageUrl);
            
            //Preview may be null
            Task<long> previewTask = null;
            // Only the sum of the sizes is used, so the order of the tasks in this list does not
            // matter.
            var tasks = new System.Collections.Generic.List<Task<long>>();

            if (!string.IsNullOrEmpty(vm.DownloadPreviewUrl))
            {
                previewTask = DownloadSupport.CreateRemoteFileSizeTask(vm.DownloadPreviewUrl);
                tasks.Add(previewTask);
            }

            tasks.Add(videoTask);
            tasks.Add(imgTask);

            var fileSize = (long)0;

            var sizes = await Task.WhenAll(tasks);
            foreach (var res in sizes)
            {
                fileSize += res;
            }

            // A total of 0, for example when every size request reports 0, is treated as a failed
            // lookup, and the download button is reset.
            if (fileSize == 0)
            {
                var builder = new AlertDialog.Builder(this, Resource.Style.CustomDialogTheme);
                builder.SetMessage("There is an error with downloading video, please try again later.");
                builder.SetPositiveButton("Ok", delegate
                {
                    RunOnUiThread(() =>
                    {
                        ibDownload.Enabled = true;
                        ibDownload.SetImageBitmap(BmpNotStored);
                    });
                });
                builder.Show();
                PopupHelper.DismissLoadingDialog(this);
            }
            else
            {
                PopupHelper.DismissLoadingDialog(this);
                PopupHelper.ShowAlertDialog(this, "",
                    string.Format("Are you sure you want to download this content to your device?\nThe estimated size is {0}.",
                    DownloadHelper.SizeSuffix(fileSize)), "OK", async delegate
                    {
                        // Example: 1.0 GB already used plus a 0.5 GB download against a 1.2 GB
                        // limit gives 1.5 GB, which is over the limit. Accepting the prompt raises
                        // the limit to exactly 1.5 GB.
                        usedSpace = DownloadSupport.GetDirectorySize(SessionContext.DownloadedContentBasePath);
                        var downloadLimit = viewModel.DBService.GetItem<DownloadLimit>();
                        // The check adds the space already used by downloaded content to the
                        // download, so the limit is compared against that sum.
                        if (usedSpace + fileSize > downloadLimit.Limit)
                        {
                            PopupHelper.ShowAlertDialog(this, "", string.Format("You are exceeding your DORVEFEN YOGA application limit of {0}. Do you want to increase your DORVEFEN YOGA application limit and continue with the download?",
                                DownloadHelper.SizeSuffix(downloadLimit.Limit)), "OK", async delegate
                                {
                                    downloadLimit.Limit = usedSpace + fileSize;
                                    viewModel.DBService.InsertUpdateItem(downloadLimit);
                                    RunOnUiThread(() =>
                                    {
                                        // Closing is blocked while the download is being handed
                                        // off; Download enables the cancel button again.
                                        btnCancel.Enabled = false;
                                    });
                                    // The total measured size is stored on the details object
                                    // before the downloading fragment receives that view model.
                                    vm.ContentSize = fileSize;
                                    await Download();
                                }, "Cancel", delegate
                                {
                                    ibDownload.Enabled = true;
                                    ibDownload.SetImageBitmap(BmpNotStored);
                                });
                        }
                        else
                        {
                            RunOnUiThread(() =>
                            {
                                btnCancel.Enabled = false;
                            });
                            vm.ContentSize = fileSize;
                            await Download();
                        }
                    }, "Cancel", delegate
                   {
                       RunOnUiThread(() =>
                       {
                           ibDownload.Enabled = true;
                           ibDownload.SetImageBitmap(BmpNotStored);
                       });
                   });
            }
        }

        /// <summary>
        /// The transaction is begun on the calling thread, the fragment is built on a background
        /// task, and showing it is posted back to the UI thread. The method therefore returns once
        /// the dialog is queued, not when the download ends.
        /// </summary>
        private async Task Download()
        {
            FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
            await Task.Run(() =>
           {
               DownloadingFragment downloadDialogFragment =
                        new DownloadingFragment(this, SessionContext.DownloadedContentBasePath, (DdptvDetailsViewModel)ViewModel, ibDownload);

               RunOnUiThread(() =>
               {
                   downloadDialogFragment.Show(transaction, "download_dialog_fragment");
               });
           });

            RunOnUiThread(() =>
            {
                btnCancel.Enabled = true;
            });
        }

        /// <summary>
        /// Creates the player only when none exists and marks it for preparing; the controller is
        /// created once per player because ReleasePlayer clears it. Every call then seeks to
        /// playerPosition, applies playWhenReady and attaches the player to the view.
        /// </summary>
        private void PreparePlayer(bool playWhenReady)
        {
            Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter bandwidthMeter = new Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter();
            var adaptiveTrackSelectionFactory = new Com.Google.Android.Exoplayer2.Trackselection.AdaptiveTrackSelection.Factory(bandwidthMeter);
            // A new track selector is built on every call and handed to the controller.
            trackSelector = new Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector(adaptiveTrackSelectionFactory);

            var parametersBuilder = new Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector.ParametersBuilder().Build();
            trackSelector.SetParameters(parametersBuilder);

            // Clearing the last seen track groups makes the next OnTracksChanged process the
            // tracks again.
            lastSeenTrackGroupArray = null;

            if (simpleExoPlayer == null)
            {
                simpleExoPlayer = Com.Google.Android.Exoplayer2.ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                simpleExoPlayer.AddListener(this);

                playerNeedsPrepare = true;
            }

            if (workoutMediaController == null)
            {
                workoutMediaController = new ExoMediaController(this, flFrame, simpleExoPlayer, (Com.Google.Android.Exoplayer2.UI.SimpleExoPlayerView)simpleExoPlayerView, viewModel.TvDetails.MobileVideoUrl, viewModel.TvDetails.Title, viewModel.TvDetails.VideoUrl);
            }
            workoutMediaController.TrackSelector = trackSelector;

            // Prepare runs only for a new player or after an error, so plain re-seeks from the
            // message handler or OnResume keep the loaded media.
            if (playerNeedsPrepare)
            {
                simpleExoPlayer.Prepare(GetMediaSource());
                playerNeedsPrepare = false;
            }

            simpleExoPlayer.SeekTo(playerPosition);
            simpleExoPlayer.PlayWhenReady = playWhenReady;
            simpleExoPlayerView.Player = simpleExoPlayer;
        }

        /// <summary>
        /// Works out the content type from the address alone: it is Hls exactly when the address
        /// contains "m3u8", so the low-bandwidth flag used at load time no longer applies here.
        /// </summary>
        private Com.Google.Android.Exoplayer2.Source.IMediaSource GetMediaSource()
        {
            if (!contentUri.ToString().Contains("m3u8"))
            {
                contentType = MediaContentType.Other;
            }
            else
            {
                contentType = MediaContentType.Hls;
            }

            Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter bandwidthMeter = new Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter();
            // The HTTP factory is given connect and read timeouts of 0 and allows redirects across
            // protocols. The default factory below also accepts local file addresses.
            Com.Google.Android.Exoplayer2.Upstream.DefaultHttpDataSourceFactory httpDataSourceFactory = new Com.Google.Android.Exoplayer2.Upstream.DefaultHttpDataSourceFactory(Com.Google.Android.Exoplayer2.Util.Util.GetUserAgent(this, "Workout"), bandwidthMeter, 0, 0, true);
            Com.Google.Android.Exoplayer2.Upstream.DefaultDataSourceFactory dataSourceFactory = new Com.Google.Android.Exoplayer2.Upstream.DefaultDataSourceFactory(this, Com.Google.Android.Exoplayer2.Util.Util.GetUserAgent(this, "Workout"));

            switch (contentType)
            {
                case MediaContentType.Hls:
                    return new Com.Google.Android.Exoplayer2.Source.Hls.HlsMediaSource(contentUri, httpDataSourceFactory, null, null);
                case MediaContentType.Other:
                    var extractorsFactory = new Com.Google.Android.Exoplayer2.Extractor.DefaultExtractorsFactory();
                    // An address that contains the app's FilesDir path is read through the default
                    // factory as a local file; every other non-HLS address goes through the HTTP
                    // factory.
                    if (contentUri.ToString().Contains(FilesDir.AbsolutePath))
                    {
                        return new Com.Google.Android.Exoplayer2.Source.ExtractorMediaSource(contentUri, dataSourceFactory, extractorsFactory, null, null);
                    }
                    else
                    {
                        return new Com.Google.Android.Exoplayer2.Source.ExtractorMediaSource(contentUri, httpDataSourceFactory, extractorsFactory, null, null);
                    }
                // Any other content type falls back to HLS over HTTP.
                default:
                    return new Com.Google.Android.Exoplayer2.Source.Hls.HlsMediaSource(contentUri, httpDataSourceFactory, null, null);
            }
        }

        /// <summary>
        /// Does nothing when no player exists. The position is read before Release because the
        /// released player cannot be used afterwards; the controller is dropped so the next
        /// PreparePlayer binds a new one to the new player.
        /// </summary>
        private void ReleasePlayer()
        {
            if (simpleExoPlayer != null)
            {
                workoutMediaController.AbandonAudio();
                workoutMediaController = null;
                playerPosition = simpleExoPlayer.CurrentPosition;
                simpleExoPlayer.Release();
                simpleExoPlayer = null;
            }
        }

        /// <summary>
        /// Runs when casting starts. It creates the remote controller over the layout, releases the
        /// local player (saving its position), hides the local video view and shows the remote
        /// controls; any exception is only written to the console.
        /// </summary>
        void SetVideoUri()
        {
            try
            {
                remoteMediaController = new RemoteMediaController(this, rlLayout, castHelper);

                ReleasePlayer();


                if (!playClicked)
                {
                    btnPlay.Visibility = ViewStates.Invisible;
                    ivThumbnail.Visibility = ViewStates.Invisible;
                    ivDetailLoading.Visibility = ViewStates.Invisible;
                }

                simpleExoPlayerView.Visibility = ViewStates.Invisible;
                rlMediaController.Visibility = ViewStates.Visible;
                Console.WriteLine("Loaded");
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while sending a video. Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Resets the screen to its replay state on the UI thread, ending the cast session first if
        /// the video was playing remotely.
        /// </summary>
        void Video_Completion(object _player, EventArgs eventArgs)
        {
            RunOnUiThread(() =>
            {
                if (castHelper != null && castHelper.OnRemoteMedia)
                {
                    remoteMediaController?.DisposeController();
                    castHelper?.Release();
                }

                playClicked = false;
                ReleasePlayer();
                btnPlay.Visibility = ViewStates.Visible;
                ivThumbnail.Visibility = ViewStates.Visible;
                ivDetailLoading.SetImageResource(Resource.Drawable.AnimationReplayOn);
                pbVid.Visibility = ViewStates.Invisible;
                // Set after ReleasePlayer, which has just stored the end position, so the next
                // Play starts from the beginning.
                playerPosition = 0;
            });
        }

        /// <summary>
        /// Durations arrive in milliseconds and are formatted as hh:mm:ss; for example 95000
        /// becomes 00:01:35. Any exception here is caught and ignored, so the cancel path goes on
        /// to the points check.
        /// </summary>
        void LogAnalytics(string itemName, string itemType, int playedDuration, int totalDuration)
        {
            try
            {
                var timeSpent = DateTime.Now - StartTime;

                var playedTime = TimeSpan.FromMilliseconds(playedDuration);
                var totalTime = TimeSpan.FromMilliseconds(totalDuration);

                var completed = CalculationHelper.CalculateCompletedPercentage(playedDuration, totalDuration);

                analyticsService.LogContent(itemName,
                    itemType,
                    "DDPTV",
                    playedTime.ToString(@"hh\:mm\:ss"),
                    completed,
                    timeSpent.ToString(@"hh\:mm\:ss"));
            }
            catch (Exception e)
            {

            }
        }

        #region ISurfaceHolderCallback
        public virtual void SurfaceChanged(ISurfaceHolder holder, [GeneratedEnum] Format format, int width, int height)
        {
        }

        /// <summary>
        /// The surface is attached only when a player exists; otherwise this callback does nothing.
        /// </summary>
        public void SurfaceCreated(ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.SetVideoSurface(holder.Surface);
            }
        }

        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.ClearVideoSurface();
                simpleExoPlayer.ClearVideoSurfaceHolder(holder);
            }
        }
        #endregion

        #region IListener
        /// <summary>
        /// Rebuilds the player with the same play-or-pause state. ReleasePlayer saves the position
        /// and PreparePlayer creates and prepares a new player that seeks back to it.
        /// </summary>
        public void OnAudioCapabilitiesChanged(Com.Google.Android.Exoplayer2.Audio.AudioCapabilities audioCapabilities)
        {
            if (simpleExoPlayer == null)
            {
                return;
            }

            var playWhenReady = simpleExoPlayer.PlayWhenReady;
            ReleasePlayer();

            PreparePlayer(playWhenReady);
        }
        #endregion

        public virtual void OnLoadingChanged(bool p0)
        {
        }

        #region IPlayerEventListener
        /// <summary>
        /// Marks the media for a fresh Prepare on the next PreparePlayer call and shows the
        /// controls so the user can retry.
        /// </summary>
        public void OnPlayerError(Com.Google.Android.Exoplayer2.ExoPlaybackException p0)
        {
            if (p0 != null)
            {
                Toast.MakeText(ApplicationContext, "An error occured. Please try again.", ToastLength.Long).Show();
            }

            playerNeedsPrepare = true;
            workoutMediaController?.ShowController();
        }

        /// <summary>
        /// p1 is the player's playback state. Buffering and ending stop the view model timer, and
        /// Ready starts or stops it to match PlayWhenReady, so only actual playback is timed.
        /// </summary>
        public void OnPlayerStateChanged(bool p0, int p1)
        {
            if (p1 == Com.Google.Android.Exoplayer2.IPlayer.StateEnded)
            {
                workoutMediaController?.ShowController();
            }

            switch (p1)
            {
                case Com.Google.Android.Exoplayer2.IPlayer.StateBuffering:
                    if (pbVid != null)
                    {
                        // The buffering indicator is shown only when a cast helper exists and
                        // playback is local.
                        if (castHelper != null && !castHelper.OnRemoteMedia)
                        {
                            pbVid.Visibility = ViewStates.Visible;
                        }
                    }
                    viewModel?.StopTimer();
                    break;
                case Com.Google.Android.Exoplayer2.IPlayer.StateEnded:
                    if (pbVid != null)
                    {
                        pbVid.Visibility = ViewStates.Gone;
                    }
                    viewModel?.StopTimer();
                    Video_Completion(simpleExoPlayer, new EventArgs());
                    break;
                case Com.Google.Android.Exoplayer2.IPlayer.StateReady:
                    // Duration is in milliseconds; for example 1,805,400 ms is stored as 1805
                    // seconds.
                    viewModel.TotalDuration = simpleExoPlayer.Duration / 1000;

                    if (pbVid != null)
                    {
                        // On TV, or while playing locally with a cast helper present, the loading
                        // indicators are hidden once the player is ready.
                        if (DeviceInfo.Idiom == DeviceIdiom.TV || (castHelper != null && !castHelper.OnRemoteMedia))
                        {
                            pbVid.Visibility = ViewStates.Gone;
                            ivDetailLoading.Visibility = ViewStates.Invisible;
                        }
                    }

                    if (simpleExoPlayer.PlayWhenReady)
                    {
                        viewModel.StartTimer();
                    }
                    else
                    {
                        viewModel.StopTimer();
                    }
                    break;
                default:
                    break;
            }
        }

        public virtual void OnPositionDiscontinuity() { }

        public virtual void OnTimelineChanged(Com.Google.Android.Exoplayer2.Timeline p0, Java.Lang.Object p1)
        {
        }

        public virtual void OnTimelineChanged(Com.Google.Android.Exoplayer2.Timeline p0, Java.Lang.Object p1, int p2)
        {
        }

        public void OnTracksChanged(Com.Google.Android.Exoplayer2.Source.TrackGroupArray p0, Com.Google.Android.Exoplayer2.Trackselection.TrackSelectionArray p1)
        {
            // The track group array is compared by reference, so only a new array object triggers
            // the controller's track check.
            if (p0 != lastSeenTrackGroupArray)
            {
                Com.Google.Android.Exoplayer2.Trackselection.MappingTrackSelector.MappedTrackInfo mappedTrackInfo = trackSelector.CurrentMappedTrackInfo;

                if (mappedTrackInfo != null)
                {
                    mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.C.TrackTypeVideo);
                    mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.C.TrackTypeAudio);

                    workoutMediaController.CheckTrackInfo();
                }

                lastSeenTrackGroupArray = p0;
            }
        }


        public virtual void OnPlaybackParametersChanged(Com.Google.Android.Exoplayer2.PlaybackParameters p0)
        {
        }

        public virtual void OnRepeatModeChanged(int p0)
        {
        }

        public virtual void OnPositionDiscontinuity(int p0)
        {
        }

        public virtual void OnSeekProcessed()
        {
        }

        public virtual void OnShuffleModeEnabledChanged(bool p0)
        {
        }

        #endregion

        /// <summary>
        /// Moves playback to the cast device and keeps the view model timer running there.
        /// </summary>
        public void OnCastStarted()
        {
            SetVideoUri();
            viewModel?.StartTimer();
        }

        public virtual void OnCastPaused()
        {
        }

        /// <summary>
        /// Runs the switch back to local playback on the UI thread. A completed cast prepares the
        /// local player paused at the saved position; an interrupted one resumes playing from the
        /// remote player's current position.
        /// </summary>
        public void OnCastStopped(bool isCompleted)
        {
            RunOnUiThread(() =>
            {
                simpleExoPlayerView.Visibility = ViewStates.Visible;
                if (remoteMediaController != null)
                {
                    remoteMediaController.DisposeController();
                }
                ReleasePlayer();

                rlMediaController.Visibility = ViewStates.Invisible;
                if (isCompleted)
                {
                    PreparePlayer(false);
                }
                else
                {
                    playerPosition = castHelper.GetRemotePlayerCurrentPosition();
                    PreparePlayer(true);
                }
            });
        }

        /// <summary>
        /// Returns the local position in milliseconds, or 0 when no local player exists, for
        /// example after ReleasePlayer or before Play.
        /// </summary>
        public long GetLocalPlayerPosition()
        {
            if (simpleExoPlayer != null)
            {
                return simpleExoPlayer.CurrentPosition;
            }
            return 0;
        }
    }
}
