/*
 * An Android activity, shown as a fixed-size dialog window, that displays one recipe's details.
 * From it the user can switch the side image between an instructions tab and a nutrition tab, play
 * the recipe video full screen, toggle favorite and like, and download the recipe for offline use.
 * OnCreate sizes the window, loads the details off the UI thread and sets the download icon from
 * whether a downloaded record already exists. OnResume and OnPause attach and detach the click
 * handlers in pairs. Downloading runs from the button handler through StartDownloadProcess, which
 * sums remote file sizes and checks them against a stored limit, to Download, which shows a
 * progress fragment.
 */
using System;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.App;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Platforms.Android.Core;
using System.Threading.Tasks;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Services;
using FFImageLoading.Cross;
using MvvmCross;
using FenveTro.Android.Support;
using MvvmCross.Plugin.Messenger;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM;
using System.Collections.Generic;
using FenveTro.MVVM.Database;
using Android.Graphics.Drawables;
using FenveTro.MVVM.Helpers;
using Xamarin.Essentials;

namespace FenveTro.Android.Views
{
    [Activity(Label = "KORU FIT", Theme = "@style/CustomDialogTheme")]
    public class NutritionDetailsView : MvxActivity
    {
        /// <summary>
        /// Cast from the framework's ViewModel in OnCreate and read by every handler, so the
        /// handlers assume OnCreate has already run.
        /// </summary>
        NutritionDetailsViewModel viewModel;
        IAnalyticsService analyticsService;

        View btnPlay, btnClose, btnFav;
        Button btnNut, btnInst, btnLike;
        MvxCachedImageView ivRight;
        ScrollView sv2, svMain;
        ImageButton ibDownload;
        /// <summary>
        /// Tracks the shown tab on layouts other than Normal: true means instructions. It starts
        /// true, and it lets a click on the tab already shown do nothing.
        /// </summary>
        bool isInst = true;

        /// <summary>
        /// Request code matched in OnActivityResult to recognise the result of the full-screen
        /// player.
        /// </summary>
        const int REQ_CODE_VIDEO_FULL = 12539;
        /// <summary>
        /// Filled from the player's result extras. Both stay 0 if the video was never played, and
        /// BtnClose_Click passes them to LogAnalytics.
        /// </summary>
        long playerDuration = 0;
        long totalDuration = 0;
        /// <summary>
        /// Set in the download confirmation callback and read again in the nested limit callback,
        /// so both see the same measurement.
        /// </summary>
        long usedSpace;
        public static Handler MessageHandler { get; set; }
        /// <summary>
        /// Static icons for the download button: Stored marks content already on the device and
        /// NotStored marks content that can be downloaded. They are decoded again in each OnCreate.
        /// </summary>
        static Bitmap Stored { get; set; }
        static Bitmap NotStored { get; set; }
        /// <summary>
        /// Time the view opened. LogAnalytics subtracts it from the close time to report time spent
        /// on screen.
        /// </summary>
        static DateTime StartTime { get; set; }

        protected override async void OnCreate(Bundle bundle)
        {
            // Brings the MvvmCross setup up before base.OnCreate, which attaches the view model.
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext).EnsureInitialized();
            base.OnCreate(bundle);
            // Android requires window features to be requested before SetContentView.
            RequestWindowFeature(WindowFeatures.NoTitle);
            // Keeps the dialog-styled window open when the user touches outside it.
            SetFinishOnTouchOutside(false);

            SetContentView(Resource.Layout.NutritionDetail);

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("NutritionRecipeDetails");
            StartTime = DateTime.Now;

            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);

            var progressBar = FindViewById<ProgressBar>(Resource.Id.pbLoad);
            if (progressBar != null) progressBar.Visibility = ViewStates.Invisible;
            svMain = FindViewById<ScrollView>(Resource.Id.svMain);
            // This loading dialog stays up until the recipe details have been fetched and the
            // callback below dismisses it.
            PopupHelper.ShowLoadingDialog(this, "Loading");

            viewModel = (NutritionDetailsViewModel)ViewModel;

            Stored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.recipe_offline_check);
            NotStored = BitmapFactory.DecodeResource(Resources, Resource.Drawable.recipe_offline_icon);

            var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);
            var tvText = FindViewById<TextView>(Resource.Id.tvText);
            var tvTips = FindViewById<TextView>(Resource.Id.tvTips);
            var tvTime = FindViewById<TextView>(Resource.Id.tvTime);
            var tvHeadTitle = FindViewById<TextView>(Resource.Id.textViewHeading);
            var tvRight = FindViewById<TextView>(Resource.Id.textView);

            sv2 = FindViewById<ScrollView>(Resource.Id.svRight);
            ivRight = FindViewById<MvxCachedImageView>(Resource.Id.ivRight);

            btnPlay = FindViewById(Resource.Id.btnPlayNut);
            btnClose = FindViewById(Resource.Id.btnClose);
            btnNut = FindViewById<Button>(Resource.Id.btnNut);
            btnInst = FindViewById<Button>(Resource.Id.btnInst);
            btnLike = FindViewById<Button>(Resource.Id.btnLike);
            btnFav = FindViewById(Resource.Id.btnFav);

            tvTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvTips.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvTime.SetTypeface(Session.FontDaniel, TypefaceStyle.Normal);
            tvHeadTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvRight.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            ibDownload = FindViewById<ImageButton>(Resource.Id.ibDownload);
            ivRight.SetScaleType(ImageView.ScaleType.CenterCrop);
            var parms = Window.Attributes;
            // Window sizes are given in dp and multiplied by the display density. For example, a
            // Large layout at density 2.0 gets 1920 x 1486 px. Normal uses the full screen height
            // with a 528 dp width, and any other layout gets 720 x 572 dp.
            if (Session.ScreenLayout == ScreenLayout.Large)
            {
                parms.X = 20;
                parms.Height = (int)(743 * Resources.DisplayMetrics.Density);
                parms.Width = (int)(960 * Resources.DisplayMetrics.Density);
            }
            else if (Session.ScreenLayout == ScreenLayout.Normal)
            {
                parms.Height = Resources.DisplayMetrics.HeightPixels;
                parms.Width = (int)(528 * Resources.DisplayMetrics.Density);
            }
            else
            {
                parms.X = 20;
                parms.Height = (int)(572 * Resources.DisplayMetrics.Density);
                parms.Width = (int)(720 * Resources.DisplayMetrics.Density);
            }
            // The modified attributes take effect only when they are assigned back to the window.
            Window.Attributes = parms;

            // Details are fetched on a worker thread. HasException and NutritionRecipe are read
            // only after the fetch completes.
            await Task.Run(() => viewModel.GetRecipeDetails(viewModel.NutritionId));
            RunOnUiThread(() =>
            {
                PopupHelper.DismissLoadingDialog(this);
                if (viewModel.HasException)
                {
                    ErrorHandling.ShowErrorMessage("NutritionDetails", this);
                    return;
                }
                // If a downloaded record with this recipe's remote id exists, the button shows the
                // stored icon and is disabled, so the same recipe cannot be downloaded twice.
                if (viewModel.DBService.Exists<NutritionDownloadedContent>(x => x.RemoteId == viewModel.NutritionRecipe.Id))
                {
                    ibDownload.SetImageBitmap(Stored);
                    ibDownload.Enabled = false;
                }
                else
                {
                    ibDownload.SetImageBitmap(NotStored);
                }
            });
            // On TV devices the Close button takes initial focus for remote-control navigation.
            if (Xamarin.Essentials.DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                btnClose.RequestFocus();
            }
        }
        /// <summary>
        /// Handlers are added here and removed one for one in OnPause, so events reach this
        /// activity only while it is in the foreground and no handler is attached twice across
        /// pause and resume cycles.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            btnClose.Click += BtnClose_Click;
            btnPlay.Click += BtnPlay_Click;
            btnInst.Click += BtnInst_Click;
            btnNut.Click += BtnNut_Click;
            btnLike.Click += BtnLike_Click;
            btnFav.Click += BtnFav_Click;
            ibDownload.Click += IbDownload_Click;
            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }
        protected override void OnPause()
        {
            base.OnPause();
            btnClose.Click -= BtnClose_Click;
            btnPlay.Click -= BtnPlay_Click;
            btnLike.Click -= BtnLike_Click;
            btnInst.Click -= BtnInst_Click;
            btnNut.Click -= BtnNut_Click;
            btnFav.Click -= BtnFav_Click;
            ibDownload.Click -= IbDownload_Click;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }

        /// <summary>
        /// Signals the full-screen handler with message 1, releases the side image, announces that
        /// the detail view has closed, and clears the player's static handler.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (Session.FullScreenMessageHandler != null)
                Session.FullScreenMessageHandler.DispatchMessage(new Message { What = 1 });

            // The drawable is cleared before the view is disposed so that the image view no longer
            // holds its bitmap.
            if (ivRight != null)
            {
                ivRight.SetImageDrawable(null);
                ivRight.Dispose();
                ivRight = null;
            }

            if (MessageHandler != null)
            {
                MessageHandler.Dispose();
            }
            // Publishes DetailOpenedMessage with false so that subscribers know the detail view is
            // no longer open.
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new DetailOpenedMessage(this, false));

            VideoPlayer.MessageHandler = null;
            System.GC.Collect();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only the player's result is read. When the player returns no extras, the durations
            // keep their earlier values.
            if (requestCode == REQ_CODE_VIDEO_FULL)
            {
                // check your result value for this code here
                if (data?.Extras != null)
                {
                    playerDuration = data.Extras.GetLong(VideoPlayer.PlayedDuration);
                    totalDuration = data.Extras.GetLong(VideoPlayer.TotalDuration);
                }
            }
        }

        /// <summary>
        /// Needs a network connection. With no low-quality URL the download starts at once;
        /// otherwise the user picks a quality. Low-Def replaces VideoUrl with LowVideoUrl on the
        /// shared recipe before sizing, so both the size estimate and the download use the
        /// low-quality file. Cancel does nothing.
        /// </summary>
        private void IbDownload_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.",
                    "OK", null, "", null, "", null, -1);
                return;
            }

            if (string.IsNullOrWhiteSpace(viewModel.NutritionRecipe.LowVideoUrl))
            {
                StartDownloadProcess();
            }
            else
            {
                PopupHelper.ShowAlertDialog(this, "Download Content", "Which video quality would you like to download?",
                    "High-Def", (s, de) =>
                    {
                        StartDownloadProcess();
                    },
                    "Cancel", null,
                    "Low-Def", (s, de) =>
                    {
                        viewModel.NutritionRecipe.VideoUrl = viewModel.NutritionRecipe.LowVideoUrl;
                        StartDownloadProcess();
                    }, -1);
            }
        }

        private void BtnPlay_Click(object sender, EventArgs e)
        {
            // A recipe that is already downloaded plays without a connection; anything else needs
            // the network.
            if (!viewModel.NutritionRecipe.IsDownloaded && !DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.",
                    "OK", null, "", null, "", null, -1);
                return;
            }
            PlayInFullScreen();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            // Logs the player's durations before the view closes. They are treated as milliseconds
            // in LogAnalytics.
            LogAnalytics(viewModel.NutritionRecipe.Title, "KoruNutritionVideo", (int)playerDuration, (int)totalDuration);
            Finish();
        }

        /// <summary>
        /// Reloads the screen by navigating to a fresh instance of this view model and then closing
        /// this one.
        /// </summary>
        async void ErrorHandling_Refresh(object sender, bool e)
        {
            await viewModel.NavigationService.Navigate<NutritionDetailsViewModel>();
            Finish();
        }

        private async void BtnFav_Click(object sender, EventArgs e)
        {
            // The favorite command runs on a worker thread, and the view model's HasException flag
            // afterwards decides whether the error alert is shown.
            await Task.Run(() => viewModel.ToggleFavoriteCommand.Execute());
            if (viewModel.HasException)
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.",
                    "OK", null,
                    "", null,
                    "", null, -1);
            }
        }

        /// <summary>
        /// Liking needs a connection. The command runs only after the network check passes.
        /// </summary>
        private void BtnLike_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.",
                    "OK", null, "", null, "", null, -1);
                return;
            }
            viewModel.ToggleLikeCommand.Execute();
        }

        /// <summary>
        /// On Normal layouts the side panel sv2 and the main scroll view trade places. The first
        /// click shows the panel and moves this button left by the panel width plus 50 dp; for
        /// example, a 300 px panel at density 2.0 gives a margin of 400 px. The next click restores
        /// both. Other layouts only switch the tab image.
        /// </summary>
        private void BtnNut_Click(object sender, EventArgs e)
        {
            var btn = (Button)sender;

            if (Session.ScreenLayout == ScreenLayout.Normal)
            {
                // The other tab button's margin is reset so that only one button is offset at a
                // time.
                var btnInstLayoutParams = (RelativeLayout.LayoutParams)btnInst.LayoutParameters;
                btnInstLayoutParams.RightMargin = 0;
                btnInst.LayoutParameters = btnInstLayoutParams;

                var layoutParams = (RelativeLayout.LayoutParams)btn.LayoutParameters;
                if (btn.Id != btnNut.Id)
                {
                    sv2.Visibility = ViewStates.Visible;
                }
                else
                {
                    if (sv2.Visibility == ViewStates.Gone)
                    {
                        analyticsService.LogClick("NutritionsNutritionButton");

                        if (svMain != null) svMain.Visibility = ViewStates.Gone;
                        sv2.Visibility = ViewStates.Visible;

                        layoutParams.RightMargin = sv2.LayoutParameters.Width + (int)(Resources.DisplayMetrics.Density * 50);
                        btnNut.LayoutParameters = layoutParams;
                    }
                    else
                    {
                        if (svMain != null) svMain.Visibility = ViewStates.Visible;
                        sv2.Visibility = ViewStates.Gone;
                        layoutParams.RightMargin = 0;
                        btnNut.LayoutParameters = layoutParams;
                    }
                }
                // The Activated flags mark nutrition as the selected tab and instructions as not
                // selected.
                btnInst.Background.Dispose();
                btnInst.Activated = false;
                btnNut.Background.Dispose();
                btnNut.Activated = true;

                // The recipe's TabImageUrl records the tab now shown, and assigning ImagePath
                // makes the cached image view load that image.
                viewModel.NutritionRecipe.TabImageUrl = viewModel.NutritionRecipe.NutritionUrl;

                ivRight.ImagePath = viewModel.NutritionRecipe.TabImageUrl;


            }
            else
            {
                // The tab switches only when instructions are currently shown, so a repeated click
                // on the nutrition tab changes nothing.
                if (isInst)
                {
                    isInst = false;

                    btnInst.Background.Dispose();
                    btnInst.Activated = false;
                    btnNut.Background.Dispose();
                    btnNut.Activated = true;

                    viewModel.NutritionRecipe.TabImageUrl = viewModel.NutritionRecipe.NutritionUrl;

                    ivRight.ImagePath = viewModel.NutritionRecipe.TabImageUrl;

                }

            }
        }

        /// <summary>
        /// Mirror of BtnNut_Click for the instructions tab. It toggles the side panel on Normal
        /// layouts and otherwise switches the image only when the nutrition tab is showing.
        /// </summary>
        private void BtnInst_Click(object sender, EventArgs e)
        {
            var btn = (Button)sender;

            if (Session.ScreenLayout == ScreenLayout.Normal)
            {
                var btnNutLayoutParams = (RelativeLayout.LayoutParams)btnNut.LayoutParameters;
                btnNutLayoutParams.RightMargin = 0;
                btnNut.LayoutParameters = btnNutLayoutParams;

                var layoutParams = (RelativeLayout.LayoutParams)btn.LayoutParameters;
                if (btn.Id != btnInst.Id)
                {
                    sv2.Visibility = ViewStates.Visible;
                    layoutParams.RightMargin = 0;
                    btnNut.LayoutParameters = layoutParams;
                }
                else
                {
                    if (sv2.Visibility == ViewStates.Gone)
                    {
                        // Logged only when the panel opens, not when it closes.
                        analyticsService.LogClick("NutritionsInstructionsButton");

                        sv2.Visibility = ViewStates.Visible;
                        if (svMain != null) svMain.Visibility = ViewStates.Gone;

                        layoutParams.RightMargin = sv2.LayoutParameters.Width + (int)(Resources.DisplayMetrics.Density * 50);
                        btnInst.LayoutParameters = layoutParams;

                    }
                    else
                    {
                        if (svMain != null) svMain.Visibility = ViewStates.Visible;
                        sv2.Visibility = ViewStates.Gone;
                        layoutParams.RightMargin = 0;
                        btnInst.LayoutParameters = layoutParams;
                    }
                }

                btnInst.Activated = true;
                btnNut.Background.Dispose();
                btnNut.Activated = false;

                // Points the side image at the instructions image.
                viewModel.NutritionRecipe.TabImageUrl = viewModel.NutritionRecipe.InstructionsUrl;
                ivRight.ImagePath = viewModel.NutritionRecipe.TabImageUrl;

            }
            else
            {
                // Only a switch away from the nutrition tab does anything; isInst flips back to
                // true.
                if (isInst == false)
                {
                    isInst = true;

                    btnInst.Background.Dispose();
                    btnInst.Activated = true;
                    btnNut.Background.Dispose();
                    btnNut.Activated = false;

                    viewModel.NutritionRecipe.TabImageUrl = viewModel.NutritionRecipe.InstructionsUrl;

                    ivRight.ImagePath = viewModel.NutritionRecipe.TabImageUrl;
                }
            }

        }

        /// <summary>
        /// Starts the video player for a result. "fileRes" carries MobileVideoUrl and "cast"
        /// carries VideoUrl, and position 0 starts playback from the beginning. The played and
        /// total durations come back in OnActivityResult.
        /// </summary>
        private void PlayInFullScreen()
        {
            var intent = new Intent(this, typeof(VideoPlayer));

            var path = viewModel.NutritionRecipe.MobileVideoUrl;

            intent.PutExtra("title", viewModel.NutritionRecipe.Title);
            intent.PutExtra("cast", viewModel.NutritionRecipe.VideoUrl);
            intent.PutExtra("img", viewModel.NutritionRecipe.ImageUrl);
            intent.PutExtra("fileRes", path);
            intent.PutExtra("pos", 0);

            StartActivityForResult(intent, REQ_CODE_VIDEO_FULL);
        }
        /// <summary>
        /// The whole flow runs on a worker thread. The button is disabled first so that a second
        /// tap cannot start another download while sizes are being fetched or the dialogs are open.
        /// </summary>
        private void StartDownloadProcess()
        {
            Task.Run(async () => {
              try
              {
                PopupHelper.ShowLoadingDialog(this, "Acquiring Recipe Details");

                RunOnUiThread(() => ibDownload.Enabled = false);

                // Holds the recipe, not the view model; it is the same recipe object that the
                // viewModel field exposes.
                var vm = ((NutritionDetailsViewModel)ViewModel).NutritionRecipe;

                var fileSizeTasks = new List<Task<long>>();
                Task<long> taskVideo = null;

                // The video size is requested only when the recipe has a video URL. The image,
                // nutrition and instructions sizes are always requested, and all requests run in
                // parallel.
                if (!string.IsNullOrWhiteSpace(vm.VideoUrl))
                {
                    taskVideo = DownloadSupport.CreateRemoteFileSizeTask(vm.VideoUrl);
                }
                var taskImage = DownloadSupport.CreateRemoteFileSizeTask(vm.ImageUrl);
                var taskNutrition = DownloadSupport.CreateRemoteFileSizeTask(vm.NutritionUrl);
                var taskInstruction = DownloadSupport.CreateRemoteFileSizeTask(vm.InstructionsUrl);

                fileSizeTasks.Add(taskImage);
                fileSizeTasks.Add(taskNutrition);
                fileSizeTasks.Add(taskInstruction);

                long fileSize = 0;
                if (taskVideo != null) fileSizeTasks.Add(taskVideo);

                // Sizes are summed in bytes. For example, 1,000,000 + 200,000 + 300,000 +
                // 40,000,000 gives an estimate of 41,500,000. If any size request fails, WhenAll
                // throws and the catch below restores the button.
                var results = await Task.WhenAll(fileSizeTasks);

                foreach (var result in results)
                {
                    fileSize += result;
                }

                PopupHelper.DismissLoadingDialog(this);

                PopupHelper.ShowAlertDialog(this, "",
                    $"Are you sure you want to download this content to your device?\nThe estimated size is {DownloadHelper.SizeSuffix(fileSize)}.", "OK", async (s, de) =>
                    {
                        // Current usage is measured when the user confirms, not when sizing
                        // starts. For example, 900 MB used plus a 200 MB download against a 1000
                        // MB limit exceeds the limit and leads to the second prompt.
                        usedSpace = DownloadSupport.GetDirectorySize(SessionContext.DownloadedContentBasePath);
                        // Expects a stored DownloadLimit row, because its Limit is read directly.
                        var downloadLimit = viewModel.DBService.GetItem<DownloadLimit>();

                        if (usedSpace + fileSize > downloadLimit.Limit)
                        {
                            PopupHelper.ShowAlertDialog(this, "", $"You are exceeding your KORU FIT application limit of {DownloadHelper.SizeSuffix(downloadLimit.Limit)}. Do you want to increase your KORU FIT application limit and continue with the download?", "OK", async (send, dec) =>
                            {
                                // Accepting raises the limit to exactly the total needed, 1100 MB
                                // in the example above, and saves it before downloading.
                                downloadLimit.Limit = usedSpace + fileSize;
                                viewModel.DBService.InsertUpdateItem(downloadLimit);
                                // The recipe's Size is set to the estimate just before the
                                // download starts, in both branches.
                                vm.Size = fileSize;
                                await Download();
                            },
                            "Cancel", (send, dec) =>
                            {
                                // Declining the higher limit restores the button so that the user
                                // can try again.
                                ibDownload.Enabled = true;
                                ibDownload.SetImageBitmap(NotStored);
                            }, "", null,
                            -1);
                        }
                        else
                        {
                            vm.Size = fileSize;
                            await Download();
                        }
                    },
                    "Cancel", (s, de) =>
                    {
                        // Cancelling the confirmation re-enables the button and restores the
                        // not-stored icon on the UI thread.
                        RunOnUiThread(() =>
                        {
                            ibDownload.Enabled = true;
                            ibDownload.SetImageBitmap(NotStored);
                        });
                    }, "", null,
                    -1);

              }
              catch (Exception)
              {
                // This block covers the sizing phase. The dialog callbacks run later, when the
                // user taps, outside this try. It dismisses the loading dialog, restores the
                // button and shows the connection alert.
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    ibDownload.Enabled = true;
                    ibDownload.SetImageBitmap(NotStored);
                    PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.",
                        "OK", null, "", null, "", null, -1);
                });
              }
            });
        }
        /// <summary>
        /// Begins the fragment transaction, builds the download fragment on a worker thread with
        /// the base path, the view model, the download button and the Recipe type, and then shows
        /// the fragment on the UI thread.
        /// </summary>
        private async Task Download()
        {
            var transaction = SupportFragmentManager.BeginTransaction();

            await Task.Run(() =>
            {
                DownloadingFragment downloadDialogFragment = new DownloadingFragment(this, SessionContext.DownloadedContentBasePath, viewModel, ibDownload, MVVM.Enums.NutritionType.Recipe);

                RunOnUiThread(() =>
                 {
                     downloadDialogFragment.Show(transaction, "download_dialog_fragment");
                 });
            });
        }

        /// <summary>
        /// Reports played time, completion percentage and time on screen to analytics.
        /// playedDuration is read as milliseconds, so 90000 is formatted as 00:01:30. The hh format
        /// shows only the hours part, so whole days are left out. Any exception is swallowed so
        /// that closing always proceeds to Finish.
        /// </summary>
        private void LogAnalytics(string itemName, string itemType, int playedDuration, int totalDuration)
        {
            try
            {
                var endTime = DateTime.Now;
                var dateDifference = endTime - StartTime;
                var actualTime = playedDuration;

                var elapsedTime = TimeSpan.FromMilliseconds(actualTime);
                var totalTime = totalDuration;
                // The percentage comes from CalculationHelper, using the played and total
                // durations as given.
                var percentCompleted = CalculationHelper.CalculateCompletedPercentage(actualTime, totalTime);

                analyticsService.LogContent(itemName, itemType, "NutritionRecipeDetails",
                    elapsedTime.ToString(@"hh\:mm\:ss"),
                    percentCompleted,
                    dateDifference.ToString(@"hh\:mm\:ss"));
            }
            catch (Exception)
            {
            }
        }
    }
}
