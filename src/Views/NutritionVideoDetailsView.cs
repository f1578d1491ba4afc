/*
 * Shows the details of one nutrition video in a dialog-styled activity, plays it locally with
 * ExoPlayer, hands it to a cast session, and downloads it for offline use. OnCreate loads the
 * details on a worker thread through the view model. It then picks the local content URI, its
 * stream type and the URI for casting, depending on whether a downloaded record exists.
 * PreparePlayerAsync builds the player lazily and GetMediaSource chooses an HLS or extractor
 * source. ReleasePlayer saves the position first, so OnResume, OnCastStopped and audio changes can
 * rebuild the player at the same spot. Click handlers are attached in OnResume and detached in
 * OnPause, so they only fire while the activity is in the foreground.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AndroidX.MediaRouter.App;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Audio;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Util;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Security;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenveTro.Android.Views
{ 
    /// <summary>
    /// Serves as its own surface, player, audio-capabilities and cast listener; `this` is handed to
    /// each of those sources, so the callbacks in the regions below drive playback state.
    /// </summary>
    [Activity(Label = "DORVEFEN YOGA", Theme = "@style/CustomDialogTheme")]
    public class NutritionVideoDetailsView : MvxActivity, ISurfaceHolderCallback, IPlayerEventListener, AudioCapabilitiesReceiver.IListener, ICastHelperStateListener
    {
        public static Handler MessageHandler { get; set; }
        /// <summary>
        /// Set in OnCreate and read by LogAnalytics to measure time spent on the screen; being
        /// static, each new instance's OnCreate overwrites it.
        /// </summary>
        private static DateTime StartTime { get; set; }
        IAnalyticsService analyticsService;
        CastHelper castHelper;
        NutritionVideoDetailsViewModel viewModel;
        /// <summary>
        /// Created together with the player in PreparePlayerAsync and set to null with it in
        /// ReleasePlayer, so code that runs while a player exists can rely on it being non-null.
        /// </summary>
        ExoMediaController workoutMediaController;
        /// <summary>
        /// Built in SetVideoUri when a cast session starts and disposed when casting stops or the
        /// video completes on the remote device.
        /// </summary>
        RemoteMediaController remoteMediaController;
        AudioCapabilitiesReceiver audioCapabilitiesReceiver;
        View btnCancel, btnPlay, btnFav;
        /// <summary>
        /// Both icons are decoded in OnCreate: BmpStored marks content already in the local
        /// database, and BmpNotStored is restored whenever a download is cancelled or fails.
        /// </summary>
        static Bitmap BmpStored { get; set; }
        static Bitmap BmpNotStored { get; set; }
        ImageButton ibDownload;
        ImageView ivThumbnail;
        RelativeLayout rlMediaController, rlRoot;
        ProgressBar pbVid;
        SimpleExoPlayer simpleExoPlayer;
        SimpleExoPlayerView simpleExoPlayerView;
        /// <summary>
        /// URI passed to CastHelper, chosen in OnCreate; it stays null when no cast-capable URL is
        /// found.
        /// </summary>
        String songUri;
        /// <summary>
        /// playerNeedsPrepare is set when a new player is created or after a player error, and
        /// PreparePlayerAsync calls Prepare only while it is true.
        /// </summary>
        bool playerNeedsPrepare, playClicked = false;
        /// <summary>
        /// playerPosition is in milliseconds: ReleasePlayer stores it, VideoPlayer messages
        /// overwrite it, Video_Completion resets it to 0, and PreparePlayerAsync seeks to it.
        /// </summary>
        long usedSpace, playerPosition;
        global::Android.Net.Uri contentUri;
        /// <summary>
        /// Chosen in OnCreate from the URL, but GetMediaSource derives it again from contentUri
        /// before building the source.
        /// </summary>
        VideoPlayer.MediaContentType contentType;
        FrameLayout flFrame;
        DefaultTrackSelector trackSelector;
        /// <summary>
        /// Reset to null in PreparePlayerAsync, so the first OnTracksChanged for a new player
        /// always passes the comparison.
        /// </summary>
        TrackGroupArray lastSeenTrackGroupArray;
        ImageView ivDetailLoading;
        /// <summary>
        /// Starts true and is cleared in OnCreate when no URL usable for casting exists; it decides
        /// whether CastHelper is created or the route button hidden.
        /// </summary>
        bool isCastingSupported = true;
        MediaRouteButton mediaRouteButtonAndroidX;
       
        /// <summary>
        /// The MvvmCross setup is initialized before base.OnCreate, and the ViewModel cast only
        /// happens after base.OnCreate. Details load asynchronously, so the view stays hidden
        /// behind a loading dialog until they arrive.
        /// </summary>
        protected async override void OnCreate(Bundle bundle)
        {
            var setup = MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext);
            setup.EnsureInitialized();
            base.OnCreate(bundle);
            // Android requires window features to be requested before SetContentView, so this call
            // must stay ahead of it.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            viewModel = (NutritionVideoDetailsViewModel)ViewModel;
            // Keeps the dialog-themed activity open when the user taps outside it.
            SetFinishOnTouchOutside(false);
            SetContentView(Resource.Layout.view_nutritionvideodetails);

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("NutritionVideoDetails");
            StartTime = DateTime.Now;

            TextView tvDuration= FindViewById<TextView>(Resource.Id.textViewDuration);
            TextView tvDescription= FindViewById<TextView>(Resource.Id.workoutDescriptionDT);
            TextView tvTitle = FindViewById<TextView>(Resource.Id.workoutTitle);

            rlRoot = FindViewById<RelativeLayout>(Resource.Id.rlRoot);
            flFrame = FindViewById<FrameLayout>(Resource.Id.frame);
            rlMediaController = FindViewById<RelativeLayout>(Resource.Id.rlMediaController);

            btnPlay = this.FindViewById(Resource.Id.buttonContinue);
            btnCancel = this.FindViewById(Resource.Id.buttonCancel);
            btnFav = this.FindViewById(Resource.Id.buttonFav);
            ivThumbnail = FindViewById<ImageView>(Resource.Id.WorkoutBackgroundImageView);
            mediaRouteButtonAndroidX = FindViewById<MediaRouteButton>(Resource.Id.media_route_button);
            
            ibDownload = FindViewById<ImageButton>(Resource.Id.buttonDownload);
            ivDetailLoading = FindViewById<ImageView>(Resource.Id.ivDetailLoading);

            pbVid = FindViewById<ProgressBar>(Resource.Id.progressBar);
            // The progress bar stays hidden until BtnPlay_Click or a buffering state shows it.
            pbVid.Visibility = ViewStates.Invisible;
            simpleExoPlayerView = FindViewById<SimpleExoPlayerView>(Resource.Id.simpleExoPlayerView);

            BmpStored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.dcc_download);
            BmpNotStored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.dcc_download_active);
            // OnAudioCapabilitiesChanged rebuilds the player when audio output changes; the
            // receiver is unregistered in OnDestroy.
            audioCapabilitiesReceiver = new AudioCapabilitiesReceiver(this, this);
            audioCapabilitiesReceiver.Register();

            // Sizes the window to the full display, with a horizontal offset of 20 pixels.
            WindowManagerLayoutParams p = Window.Attributes;
            p.X = 20;
            p.Height = Resources.DisplayMetrics.HeightPixels;
            p.Width = Resources.DisplayMetrics.WidthPixels;
            Window.Attributes = p;

            tvDescription.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvDuration.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            // The root stays hidden until the details load without error; an error leaves it
            // hidden.
            rlRoot.Visibility = ViewStates.Gone;
            // A sample size of 1 with scaling off decodes the popup background at full resolution,
            // without density scaling.
            BitmapFactory.Options opts = new BitmapFactory.Options() { InSampleSize = 1, InScaled = false };
            PopupHelper.ShowLoadingDialog(this, "Loading");
            // The database/network fetch runs on the thread pool so the UI thread can keep showing
            // the loading dialog.
            await Task.Run(() =>
            {
                viewModel.GetNutritionVideoDetails(viewModel.NutritionId);
            });
            RunOnUiThread(() =>
            {
                PopupHelper.DismissLoadingDialog(this);

                // This return only leaves the lambda; the HasException check after it is what
                // stops the rest of OnCreate.
                if (viewModel.HasException)
                {
                    ErrorHandling.ShowErrorMessage("NutritionVideoDetails", this);
                    return;
                }
                else
                {
                    rlRoot.Visibility = ViewStates.Visible;

                    using (Bitmap bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_popupbackground, opts))
                    using (Drawable drawable = new BitmapDrawable(Resources, bitmap))
                    {
                        flFrame.Background = drawable;
                    }
             
                    // A downloaded-content row whose RemoteId matches the video Id means the video
                    // is already stored. The download button then shows the stored icon and is
                    // disabled.
                    if (viewModel.DBService.Exists<NutritionDownloadedContent>(x => x.RemoteId == viewModel.NutritionVideo.Id))
                    {
                        ibDownload.SetImageBitmap(BmpStored);
                        ibDownload.Enabled = false;

                        // Only a low-bandwidth mobile session with a URL lacking "m3u8" is marked
                        // Other; every other case is treated as HLS.
                        if (!String.IsNullOrWhiteSpace(viewModel.NutritionVideo.VideoUrl))
                        {
                            contentUri = global::Android.Net.Uri.Parse(viewModel.NutritionVideo.VideoUrl);

                            if (SecurityContext.LowBandwidthMobile && !viewModel.NutritionVideo.VideoUrl.Contains("m3u8"))
                            {
                                contentType = VideoPlayer.MediaContentType.Other;
                            }
                            else
                            {
                                contentType = VideoPlayer.MediaContentType.Hls;
                            }
                        }
                        
                        // The cast URI prefers VideoUrl. It falls back to MobileVideoUrl only on
                        // low-bandwidth mobile with a non-HLS URL; otherwise casting is turned
                        // off. For example, an empty VideoUrl with LowBandwidthMobile false hides
                        // the route button.
                        if (!String.IsNullOrWhiteSpace(viewModel.NutritionVideo.VideoUrl))
                        {
                            songUri = viewModel.NutritionVideo.VideoUrl;
                        }
                        else if (SecurityContext.LowBandwidthMobile && !string.IsNullOrWhiteSpace(viewModel.NutritionVideo.MobileVideoUrl) && !viewModel.NutritionVideo.MobileVideoUrl.Contains("m3u8"))
                        {
                            songUri = viewModel.NutritionVideo.MobileVideoUrl; 
                        }
                        else
                        {
                            isCastingSupported = false;
                        }

                        // For a downloaded video, DownloadUrl replaces whatever cast URI was
                        // chosen above, but only while a network is available.
                        if (viewModel.NutritionVideo.IsDownloaded && DownloadSupport.IsNetworkAvailable(this))
                        {
                             songUri = viewModel.NutritionVideo.DownloadUrl;
                        }
                    }
                    else
                    {
                        // A video that is not stored plays from MobileVideoUrl. The cast URI again
                        // prefers VideoUrl and otherwise reuses the mobile URI under the same
                        // low-bandwidth, non-HLS rule.
                        if (!string.IsNullOrWhiteSpace(viewModel.NutritionVideo.MobileVideoUrl))
                        {
                            contentUri = global::Android.Net.Uri.Parse(viewModel.NutritionVideo.MobileVideoUrl);

                            if (SecurityContext.LowBandwidthMobile && !viewModel.NutritionVideo.MobileVideoUrl.Contains("m3u8"))
                            {
                                contentType = VideoPlayer.MediaContentType.Other;
                            }
                            else
                            {
                                contentType = VideoPlayer.MediaContentType.Hls;
                            }

                            if (!String.IsNullOrWhiteSpace(viewModel.NutritionVideo.VideoUrl))
                            {
                                songUri = viewModel.NutritionVideo.VideoUrl;
                            }
                            else if (SecurityContext.LowBandwidthMobile && !viewModel.NutritionVideo.MobileVideoUrl.Contains("m3u8"))
                            {
                                songUri = contentUri.ToString();
                            }
                            else
                            {
                                isCastingSupported = false;
                            }
                        }
                        ibDownload.SetImageBitmap(BmpNotStored);
                    }
                }
            });

            // Skips cast setup when loading failed; the error message was already shown inside the
            // UI-thread lambda.
            if (viewModel.HasException)
            {
                return;
            }

            if (isCastingSupported)
            {
                // CastHelper receives the player view, controller container, frame and video
                // metadata, and reports session changes back through the Chromecast region
                // callbacks.
                castHelper = CastHelper.GetInstance(this, mediaRouteButtonAndroidX, simpleExoPlayerView, rlMediaController, flFrame, songUri, viewModel.NutritionVideo.Title, viewModel.NutritionVideo.FormattedTitle, viewModel.NutritionVideo.ImageUrl);
            }
            else
            {
                mediaRouteButtonAndroidX.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Handlers are detached here because OnResume adds them again; without this they would
        /// fire twice after a pause. The local player is released, which stores its position for
        /// OnResume.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            btnCancel.Click -= BtnCancel_Click;
            btnPlay.Click -= BtnPlay_Click;
            ibDownload.Click -= IbDownload_Click;
            btnFav.Click -= BtnFav_Click;
            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;
            ReleasePlayer();
            castHelper?.Release();
        }

        /// <summary>
        /// A new VideoPlayer.MessageHandler is installed on each resume, and each message's payload
        /// becomes the stored position. A player released by OnPause is rebuilt paused only when a
        /// position was saved. For example, pausing at 42000 ms brings the video back paused at
        /// 42000.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            btnCancel.Click += BtnCancel_Click;
            btnPlay.Click += BtnPlay_Click;
            ibDownload.Click += IbDownload_Click;
            btnFav.Click += BtnFav_Click;
            ErrorHandling.Refresh += ErrorHandling_RefreshAsync;

            VideoPlayer.MessageHandler = new Handler((Message message) =>
            {
                playerPosition = (int)message.Obj;
            });

            if (simpleExoPlayer == null && playerPosition > 0)
            {
                PreparePlayerAsync(false);     
            }   
        }

        /// <summary>
        /// Publishes DetailOpenedMessage with false to messenger subscribers and tells any
        /// full-screen handler to close. It then unregisters the audio receiver and clears the
        /// shared VideoPlayer handler so no messages reach this instance.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new DetailOpenedMessage(this, false));

            if (Session.FullScreenMessageHandler != null)
            {
                Session.FullScreenMessageHandler.DispatchMessage(new Message() { What = (int)Events.CLOSE });
            }

            audioCapabilitiesReceiver.Unregister();
            VideoPlayer.MessageHandler = null;
            castHelper?.Release();
            GC.Collect();
        }

        /// <summary>
        /// Raised by ErrorHandling's retry: navigates to a fresh instance of this view model, then
        /// closes the current one.
        /// </summary>
        async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
           await viewModel.NavigationService.Navigate<NutritionVideoDetailsViewModel>();
            Finish();
        }


        /// <summary>
        /// Playback is refused only when offline and the video is not downloaded, or no video is
        /// loaded. A player is created and started only if none exists yet.
        /// </summary>
        void BtnPlay_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this) && (viewModel.NutritionVideo == null || !viewModel.NutritionVideo.IsDownloaded))
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.", "OK");
                return;
            }

            btnPlay.Visibility = ViewStates.Invisible;
            pbVid.Visibility = ViewStates.Visible;
            ivDetailLoading.Visibility = ViewStates.Invisible;
            ivThumbnail.Visibility = ViewStates.Invisible;
            // Video_Completion swaps the icon back to play_icon when playback ends.
            ivDetailLoading.SetImageResource(global::Android.Resource.Drawable.StarBigOn);

            if (simpleExoPlayer == null)
            {
                PreparePlayerAsync(true);
            }
        }

        /// <summary>
        /// Analytics are logged only when a player exists, using its current position and duration
        /// in milliseconds.
        /// </summary>
        void BtnCancel_Click(object sender, EventArgs e)
        {
            if (simpleExoPlayer != null)
            {
                LogAnalytics(viewModel.NutritionVideo.Title, "DORVEFENNutritionVideo", (int)simpleExoPlayer.CurrentPosition, (int)simpleExoPlayer.Duration);
            }
            castHelper?.Release();
            Finish();
        }

        /// <summary>
        /// The favourite toggle runs on the thread pool; HasException is read after it finishes to
        /// decide whether to show the alert.
        /// </summary>
        async void BtnFav_Click(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                viewModel.ToggleFavoriteCommand.Execute();

            });
            if (viewModel.HasException)
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.", "OK");
            }
        }


        /// <summary>
        /// When a low-definition URL exists the user picks a quality. Low-Def overwrites VideoUrl
        /// with LowVideoUrl before StartDownloadProcess, so the size check and the download both
        /// use the low-definition file. Cancel does nothing.
        /// </summary>
        void IbDownload_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.", "OK");
                return;
            }

            if (!string.IsNullOrWhiteSpace(viewModel.NutritionVideo.LowVideoUrl))
            {
                PopupHelper.ShowAlertDialog(this, "Download Content", "Which video quality would you like to download?",
                    "High-Def", (s, de) =>
                    {
                        StartDownloadProcess();
                    }, "Cancel", null,
                    "Low-Def", (s, de) =>
                    {
                        viewModel.NutritionVideo.VideoUrl = viewModel.NutritionVideo.LowVideoUrl;
                        StartDownloadProcess();
                    });
            }
            else
            {
                StartDownloadProcess();
            }
        }

        /// <summary>
        /// The D-pad center key presses Play while it is visible and otherwise shows the player
        /// controls; the key is still passed on to the base class.
        /// </summary>
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.DpadCenter)
            {
                if((btnPlay != null) && (btnPlay.Visibility == ViewStates.Visible))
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
        /// Runs when casting starts: creates the remote controller, hides the local player view and
        /// shows the remote controls. ReleasePlayer then stores the local position. Exceptions are
        /// written to the console and dropped.
        /// </summary>
        private void SetVideoUri()
        {
            try
            {
                remoteMediaController = new RemoteMediaController(this, rlRoot, castHelper);
                if (!playClicked)
                {
                    btnPlay.Visibility = ViewStates.Invisible;
                    ivThumbnail.Visibility = ViewStates.Invisible;
                    ivDetailLoading.Visibility = ViewStates.Invisible;
                }

                simpleExoPlayerView.Visibility = ViewStates.Invisible;
                rlMediaController.Visibility = ViewStates.Visible;

                ReleasePlayer();
                Console.WriteLine("Loaded");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while sending a song. Exception : " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Fetches the remote video and image sizes concurrently and sums them; only a zero total
        /// is treated as failure. For example, 52428800 + 204800 bytes gives 52633600, shown
        /// through SizeSuffix in the confirmation. The download button stays disabled until a path
        /// re-enables it or the download starts.
        /// </summary>
        private async void StartDownloadProcess()
        {
            RunOnUiThread(() =>
            {
                PopupHelper.ShowLoadingDialog(this, "Acquiring Video Details");

                ibDownload.Enabled = false;
            });

            var remoteVideoSizeTask = DownloadSupport.CreateRemoteFileSizeTask(viewModel.NutritionVideo.VideoUrl);
            var remoteImageSizeTask = DownloadSupport.CreateRemoteFileSizeTask(viewModel.NutritionVideo.ImageUrl);
            var taskList = new List<Task<long>> { remoteVideoSizeTask, remoteImageSizeTask };
            long fileSize = 0;
            foreach (var size in await Task.WhenAll(taskList))
            {
                fileSize += size;
            }
            if (fileSize == 0)
            {
                AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.AlertDialogStyle);
                builder.SetMessage("There is an error with downloading video, please try again later.");
                builder.SetPositiveButton("Ok", (s, de) => {
                    RunOnUiThread(() => {
                        ibDownload.Enabled = true;
                        ibDownload.SetImageBitmap(BmpNotStored);
                    });
                });
                builder.Show();
                PopupHelper.DismissLoadingDialog(this);
                return;
            }
            PopupHelper.DismissLoadingDialog(this);
            PopupHelper.ShowAlertDialog(this, "", string.Format("Are you sure you want to download this content to your device?\nThe estimated size is {0}.", DownloadHelper.SizeSuffix(fileSize)),
                "Ok", async (s, de) =>
                {
                    // Compares space already used in the download folder plus the new size against
                    // the stored limit. For example, 900 MB used plus 200 MB against a 1 GB limit
                    // triggers the prompt, and accepting raises the limit to exactly 1100 MB.
                    usedSpace = DownloadSupport.GetDirectorySize(SessionContext.DownloadedContentBasePath);
                    var downloadLimit = viewModel.DBService.GetItem<DownloadLimit>();
                    if (usedSpace + fileSize > downloadLimit.Limit)
                    {
                        PopupHelper.ShowAlertDialog(this, "", $"You are exceeding your DORVEFEN YOGA application limit of {DownloadHelper.SizeSuffix(downloadLimit.Limit)}. Do you want to increase your DORVEFEN YOGA application limit and continue with the download?", "OK", async (send, dec) =>
                        {
                            downloadLimit.Limit = usedSpace + fileSize;
                            viewModel.DBService.InsertUpdateItem(downloadLimit);
                            viewModel.NutritionVideo.Size = fileSize;
                            await Download();
                        }, "Cancel", (send, dec) =>
                        {
                            ibDownload.Enabled = true;
                            ibDownload.SetImageBitmap(BmpNotStored);
                        }
                        );

                    }
                    else
                    {
                        // The summed size is stored on the video before downloading, in both the
                        // within-limit and raised-limit paths.
                        viewModel.NutritionVideo.Size = fileSize;
                        await Download();
                    }
                },
                "Cancel",
                (s, de) => {
                    RunOnUiThread(() => {
                        ibDownload.Enabled = true;
                        ibDownload.SetImageBitmap(BmpNotStored);
                    });
                }, "", null);
        }

        /// <summary>
        /// The fragment transaction is begun on the calling thread and the fragment is built on the
        /// thread pool. It is then shown on the UI thread, and it receives the download folder,
        /// view model and download button.
        /// </summary>
        private async Task Download()
        {
            var transaction = SupportFragmentManager.BeginTransaction();
            await Task.Run(() =>
            {
                var downloadDialogFragment = new DownloadingFragment(this, SessionContext.DownloadedContentBasePath, viewModel, ibDownload, NutritionType.Video);

                RunOnUiThread(() =>
                {
                    downloadDialogFragment.Show(transaction, "download_dialog_fragment");

                });
            });
        }

        /// <summary>
        /// Each call builds a new adaptive track selector. A player is created only when none
        /// exists, and creating one marks it as needing Prepare. The controller is created
        /// alongside it and always given the current track selector. The player then seeks to the
        /// saved position and plays only if playWhenReady is true.
        /// </summary>
        private async void PreparePlayerAsync(bool playWhenReady)
        {
            DefaultBandwidthMeter bandwidthMeter = new DefaultBandwidthMeter();
            AdaptiveTrackSelection.Factory trackSelectionFactory = new AdaptiveTrackSelection.Factory(bandwidthMeter);
            trackSelector = new DefaultTrackSelector(trackSelectionFactory);
            trackSelector.SetParameters(new DefaultTrackSelector.ParametersBuilder().Build());
            lastSeenTrackGroupArray = null;

            if (simpleExoPlayer == null)
            {
                simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                simpleExoPlayer.AddListener(this);
                playerNeedsPrepare = true;
                PlayerControlExo controlExo = new PlayerControlExo(simpleExoPlayer);
            }
            if (workoutMediaController == null)
            {
                workoutMediaController = new ExoMediaController(this, flFrame, simpleExoPlayer, simpleExoPlayerView, contentUri.ToString(), viewModel.NutritionVideo.FormattedTitle, viewModel.NutritionVideo.VideoUrl, viewModel.NutritionVideo.ImageUrl, false);
                // The fullscreen button is hidden because this screen is already shown at full
                // window size.
                workoutMediaController.btnFullscreen.Visibility = ViewStates.Gone;
            }
            workoutMediaController.TrackSelector = trackSelector;

            // For a downloaded video the details are reloaded first, and contentUri is rebuilt
            // from the refreshed VideoUrl before the media source is created.
            if (viewModel.NutritionVideo.IsDownloaded)
            {
                await Task.Run(() =>
                {
                    viewModel.GetNutritionVideoDetails(viewModel.NutritionId);
                });

                contentUri = global::Android.Net.Uri.Parse(viewModel.NutritionVideo.VideoUrl);
            }

            // Prepare runs once per player, or again after OnPlayerError sets the flag, so a
            // resumed existing player is not re-prepared.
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
        /// The stream type is re-derived from contentUri: any URI containing "m3u8" becomes HLS,
        /// and everything else an extractor source. Because contentType is set to one of those two
        /// values just above, the default branch is not reached from here.
        /// </summary>
        private IMediaSource GetMediaSource()
        {
            if (!contentUri.ToString().Contains("m3u8"))
            {
                contentType = VideoPlayer.MediaContentType.Other;
            }
            else
            {
                contentType = VideoPlayer.MediaContentType.Hls;
            }

            DefaultBandwidthMeter bandwidthMeter = new DefaultBandwidthMeter();
            // The HTTP factory passes 0 for both connect and read timeouts and allows
            // cross-protocol redirects; both factories use a user agent built from "Workout".
            DefaultHttpDataSourceFactory httpDataSourceFactory = new DefaultHttpDataSourceFactory(Util.GetUserAgent(this, "Workout"), bandwidthMeter, 0, 0, true);
            DefaultDataSourceFactory fileDataSourceFactory = new DefaultDataSourceFactory(this, Util.GetUserAgent(this, "Workout"));

            switch (contentType)
            {
                case VideoPlayer.MediaContentType.Hls:
                    return new HlsMediaSource(contentUri, httpDataSourceFactory, null, null);
                case VideoPlayer.MediaContentType.Other:

                    DefaultExtractorsFactory extractorsFactory = new DefaultExtractorsFactory();

                    // URIs under the app's FilesDir are read through the default data source
                    // (local files); all others go over HTTP.
                    if (contentUri.ToString().Contains(FilesDir.AbsolutePath))
                    {
                        return new ExtractorMediaSource(contentUri, fileDataSourceFactory, extractorsFactory, null, null);
                    }
                    else
                    {
                        return new ExtractorMediaSource(contentUri, httpDataSourceFactory, extractorsFactory, null, null);
                    }

                default:
                    return new HlsMediaSource(contentUri, httpDataSourceFactory, null, null);
            }
        }

        /// <summary>
        /// Stores the position before releasing, then sets player and controller to null. Repeated
        /// calls do nothing, and PreparePlayerAsync later builds fresh instances.
        /// </summary>
        private void ReleasePlayer()
        {
            if (simpleExoPlayer != null)
            {
                playerPosition = simpleExoPlayer.CurrentPosition;
                simpleExoPlayer.Release();
                simpleExoPlayer = null;
                workoutMediaController.AbandonAudio();
                workoutMediaController = null;
            }
        }

        /// <summary>
        /// Stops any remote session and returns the screen to its pre-play state. playerPosition is
        /// zeroed after ReleasePlayer has stored it, so the next play starts from the beginning.
        /// </summary>
        private void Video_Completion(object _player, EventArgs eventArgs)
        {
            if (castHelper != null && castHelper.OnRemoteMedia)
            {
                remoteMediaController.DisposeController();
                castHelper.Stop();
            }
            playClicked = false;
            ReleasePlayer();
            btnPlay.Visibility = ViewStates.Visible;
            ivThumbnail.Visibility = ViewStates.Visible;
            ivDetailLoading.SetImageResource(Resource.Drawable.play_icon);
            pbVid.Visibility = ViewStates.Invisible;
            playerPosition = 0;
        }

        /// <summary>
        /// Time spent is measured from StartTime, and played milliseconds become an hh:mm:ss
        /// string. For example, 90000 ms gives "00:01:30", and the percentage comes from
        /// CalculationHelper. Any exception is swallowed so analytics never stop the screen from
        /// closing.
        /// </summary>
        private void LogAnalytics(string itemName, string itemType, int playedDuration, int totalDuration)
        {
            try
            {
                TimeSpan timeSpent = DateTime.Now - StartTime;
                int value = playedDuration;
                TimeSpan timeCompleted = TimeSpan.FromMilliseconds(value);
                int d2 = totalDuration;
                string completedPercentage = CalculationHelper.CalculateCompletedPercentage(value, d2);

                analyticsService.LogContent(itemName, itemType, "NutritionVideoDetails",
                    timeCompleted.ToString("hh\\:mm\\:ss"), completedPercentage, timeSpent.ToString("hh\\:mm\\:ss"));
            }
            catch (Exception) { }
        }

        #region Exoplayer Events

        public void SurfaceChanged(ISurfaceHolder holder, global::Android.Graphics.Format format, int width, int height)
        {
            // Do nothing.
        }

        /// <summary>
        /// Attaches the new surface only while a player exists; surfaces created before playback
        /// are ignored.
        /// </summary>
        public void SurfaceCreated(ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.SetVideoSurface(holder.Surface);
            }
        }

        /// <summary>
        /// Detaches the surface from the player so it no longer renders to a destroyed surface.
        /// </summary>
        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
            if (simpleExoPlayer != null)
            {
                simpleExoPlayer.ClearVideoSurface();
                simpleExoPlayer.ClearVideoSurfaceHolder(holder);
            }
        }

        public virtual void OnLoadingChanged(bool p0)
        {
        }

        /// <summary>
        /// Marks the player as needing Prepare, so the next PreparePlayerAsync on it reloads the
        /// source. It then shows the controls so the user can retry.
        /// </summary>
        public void OnPlayerError(ExoPlaybackException p0)
        {
            if (p0 != null)
            {
                Toast.MakeText(ApplicationContext, "An error occured. Please try again.", ToastLength.Short).Show();
            }

            playerNeedsPrepare = true;
            workoutMediaController?.ShowController();
        }

        /// <summary>
        /// Buffering shows the progress bar and Ready hides it, along with the loading icon, but
        /// only when not playing on a cast device. Ended hides the bar and runs Video_Completion to
        /// reset the screen.
        /// </summary>
        public void OnPlayerStateChanged(bool playWhenReady, int playbackState)
        {
            switch (playbackState)
            {
                case Com.Google.Android.Exoplayer2.IPlayer.StateBuffering:
                    if (pbVid != null && (castHelper == null || !castHelper.OnRemoteMedia))
                    {
                        pbVid.Visibility = ViewStates.Visible;
                    }
                    break;
                case Com.Google.Android.Exoplayer2.IPlayer.StateEnded:
                    if (pbVid != null)
                    {
                        pbVid.Visibility = ViewStates.Gone;
                    }
                    Video_Completion(simpleExoPlayer, new EventArgs());
                    break;
                case Com.Google.Android.Exoplayer2.IPlayer.StateReady:
                        if (pbVid != null)
                        {
                            if (castHelper == null || !castHelper.OnRemoteMedia)
                            {
                                pbVid.Visibility = ViewStates.Gone;
                                ivDetailLoading.Visibility = ViewStates.Invisible;
                            }
                        }
                    break;
            }
        }

        public virtual void OnPlaybackParametersChanged(PlaybackParameters p0)
        {
        }

        public virtual void OnRepeatModeChanged(int p0)
        {
        }

        public virtual void OnPositionDiscontinuity()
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

        public virtual void OnTimelineChanged(Timeline p0, Java.Lang.Object p1)
        {
        }

        public virtual void OnTimelineChanged(Timeline p0, Java.Lang.Object p1, int p2)
        {
        }

        /// <summary>
        /// Acts only when the track group array differs by reference from the last one seen. When
        /// mapped track info is available, the controller re-checks its track options.
        /// </summary>
        public void OnTracksChanged(TrackGroupArray p0, TrackSelectionArray p1)
        {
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

        /// <summary>
        /// Rebuilds the player when audio output changes, keeping its play/pause flag;
        /// ReleasePlayer's stored position lets PreparePlayerAsync seek back to the same point.
        /// </summary>
        public void OnAudioCapabilitiesChanged(AudioCapabilities p0)
        {
            if (simpleExoPlayer == null)
            {
                // The player isn't set up yet.
                return;
            }

            bool playWhenReady = simpleExoPlayer.PlayWhenReady;
            ReleasePlayer();
            PreparePlayerAsync(playWhenReady);
        }

        #endregion

        #region Chromecast
        /// <summary>
        /// Switches the screen from local playback to remote controls through SetVideoUri.
        /// </summary>
        public void OnCastStarted()
        {
            SetVideoUri();
        }

        public virtual void OnCastPaused()
        {
        }

        /// <summary>
        /// Runs on the UI thread: restores the local player view, disposes the remote controller
        /// and releases any local player. A completed cast rebuilds the player paused. An
        /// interrupted cast takes the remote position, stops the session and resumes playing
        /// locally; for example, stopping at 120000 ms continues locally from 120000.
        /// </summary>
        public void OnCastStopped(bool isCompleted)
        {
            RunOnUiThread(() =>
            {
                simpleExoPlayerView.Visibility = ViewStates.Visible;

                remoteMediaController?.DisposeController();

                ReleasePlayer();
                rlMediaController.Visibility = ViewStates.Invisible;
                if (isCompleted)
                {
                    PreparePlayerAsync(false); 
                }
                else
                {
                    playerPosition = castHelper.GetRemotePlayerCurrentPosition();
                    castHelper?.Stop();
                    PreparePlayerAsync(true);
                }
            });
        }

        /// <summary>
        /// Returns 0 when no local player exists, otherwise the player's current position in
        /// milliseconds.
        /// </summary>
        public long GetLocalPlayerPosition()
        {
            if (simpleExoPlayer == null)
            {
                return 0;
            }
            return simpleExoPlayer.CurrentPosition;
        }
        #endregion
    }
}
