/*
 * Shows a nutrition PDF in a dialog-styled activity, one page at a time. OnCreate loads the
 * details through the view model on a background task, then opens the document with MuPDF on the
 * UI thread and renders the first page into an image view. Horizontal flings (fed through
 * DispatchTouchEvent to the gesture detector) and D-pad left/right keys move currentPageNumber,
 * and OpenPdfPage clamps and renders it. The download button checks the network, estimates the
 * size, asks for confirmation, may raise the stored download limit, and then shows a downloading
 * fragment. Click and refresh handlers are attached in OnResume and detached in OnPause.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Com.Artifex.Mupdf.Fitz.Android;
using FenveTro.Android.Support;
using FenveTro.Android.Views;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Views;
using MvvmCross.Platforms.Android.Views;
using AndroidX.Fragment.App;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The dialog theme makes this activity float, and OnCreate shrinks the window to a little less
    /// than the display.
    /// </summary>
    [Activity(Label = "DORVEFEN YOGA", Theme = "@style/CustomDialogTheme")]
    public class NutritionPdfDetailsView : MvxActivity,
    GestureDetector.IOnGestureListener
    {
        private IAnalyticsService analyticsService;
        private RelativeLayout rootLayout;
        private View btnClose;
        private ImageButton downloadButton;
        private NutritionPdfDetailsViewModel viewModel;
        /// <summary>
        /// The dialog button handlers are kept in fields and created fresh on each download click.
        /// </summary>
        private EventHandler<DialogClickEventArgs> okHandler;
        private EventHandler<DialogClickEventArgs> exceedLimit;
        private EventHandler<DialogClickEventArgs> cancelHandler2;
        private EventHandler<DialogClickEventArgs> cancelHandler;
        /// <summary>
        /// These are static, so every instance shares them, and each OnCreate decodes them again
        /// and overwrites them.
        /// </summary>
        private static Bitmap Stored { get; set; }
        private static Bitmap NotStored { get; set; }
        private long usedSpace;
        private AlertDialog.Builder errorDialog;
        private Dialog builderLoading;
        private TextView txtLoading;
        private AnimationDrawable loadingViewAnim;
        /// <summary>
        /// Static, so opening a newer instance resets the start time that LogAnalytics measures
        /// from.
        /// </summary>
        private static DateTime startTime;

        /// <summary>
        /// Assigned on the UI thread only after the details load without error; OpenPdfPage reads
        /// its page count.
        /// </summary>
        Com.Artifex.Mupdf.Fitz.Document document;
        ImageView ivPdf;
        ScrollView svPdf;
        GestureDetector gestureDetector;
        /// <summary>
        /// Zero-based page index, starting at 0. OpenPdfPage pulls it back into the range 0 to page
        /// count minus one.
        /// </summary>
        int currentPageNumber;
        /// <summary>
        /// Swipe limits in pixels and pixels per second. A fling with x going from 400 to 250 (150
        /// &gt; 120), vertical drift under 250 and |velocityX| above 200 turns to the next page.
        /// </summary>
        const int SWIPE_MIN_DISTANCE = 120;
        const int SWIPE_MAX_OFF_PATH = 250;
        const int SWIPE_THRESHOLD_VELOCITY = 200;

        protected override async void OnCreate(Bundle bundle)
        {
            // The MvvmCross setup is made ready before base.OnCreate, where MvxActivity attaches
            // its view model.
            var setup = MvvmCross.Platforms.Android.Core.MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext);
            setup.EnsureInitialized();
            base.OnCreate(bundle);
            // Android requires window features to be requested before SetContentView.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_nutritionPdfdetails);
            analyticsService = MvvmCross.Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("NutritionPdfDetails");
            startTime = DateTime.Now;

            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.SetFlags(WindowManagerFlags.TranslucentStatus, WindowManagerFlags.TranslucentStatus);
            Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);
            ivPdf = FindViewById<ImageView>(Resource.Id.ivPdf);
            svPdf = FindViewById<ScrollView>(Resource.Id.svPdf);
            gestureDetector = new GestureDetector(this, this);

            viewModel = (NutritionPdfDetailsViewModel)base.ViewModel;
            // The loading overlay cannot be cancelled by touch or back, so it stays up until
            // DismissLoading runs.
            builderLoading = new Dialog(this, Resource.Style.DialogFullScreen);
            View viewLoading = LayoutInflater.Inflate(Resource.Layout.popup_loading, null);
            builderLoading.SetContentView(viewLoading);
            builderLoading.Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);
            builderLoading.SetCanceledOnTouchOutside(false);
            builderLoading.SetCancelable(false);
            txtLoading = viewLoading.FindViewById<TextView>(Resource.Id.txtLoading);
            var imgLoading = viewLoading.FindViewById<ImageView>(Resource.Id.imgLoading);
            imgLoading.SetBackgroundResource(Resource.Drawable.loading_spinner_anim);
            loadingViewAnim = (AnimationDrawable)imgLoading.Background;
            txtLoading.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // detailLayout and rootLayout below look up the same id, so both refer to one view. It
            // stays hidden until the data has loaded.
            var detailLayout = FindViewById<RelativeLayout>(Resource.Id.rootLayout);
            detailLayout.Visibility = ViewStates.Gone;
            // Used only to decode the pop_bg background: no subsampling and no density scaling.
            BitmapFactory.Options opts = new BitmapFactory.Options
            {
                InSampleSize = 1,
                InScaled = false
            };
            Stored = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.content_downloaded_icon);
            NotStored = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.arrow_downloaded_content);

            rootLayout = FindViewById<RelativeLayout>(Resource.Id.rootLayout);
            var lp = Window.Attributes;
            btnClose = this.FindViewById(Resource.Id.btnClose);
            downloadButton = FindViewById<ImageButton>(Resource.Id.nextButton);

            // Each window dimension is 50 px smaller than the display, for example 1080x1920 gives
            // 1030x1870.
            lp.Height = Resources.DisplayMetrics.HeightPixels - 50;
            lp.Width = Resources.DisplayMetrics.WidthPixels - 50;
            Window.Attributes = lp;

            ShowLoading("Loading");
            // The view model call runs on the thread pool; its results are read only after the
            // await.
            await Task.Run(() =>
            {
                this.viewModel.GetNutritionPdfDetails(this.viewModel.NutritionId);
            });
            RunOnUiThread(() =>
            {
                this.DismissLoading();
                // On error the layout stays hidden and no document is opened, so page turns have
                // nothing to render.
                if (this.viewModel.HasException)
                {
                    ErrorHandling.ShowErrorMessage("NutritionPdfDetails", this);
                    return;
                }
                detailLayout.Visibility = ViewStates.Visible;
                using (var background = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.pop_bg, opts))
                {
                    using (Drawable drawable = new BitmapDrawable(this.Resources, background))
                    {
                        detailLayout.Background = drawable;
                    }
                }

                // If a downloaded record already exists for this PDF's id, the button shows the
                // stored icon and is disabled.
                if (this.viewModel.DBService.Exists<NutritionDownloadedContent>(x => x.RemoteId == this.viewModel.NutritionPdf.Id))
                {
                    this.downloadButton.SetImageBitmap(Stored);
                    this.downloadButton.Enabled = false;
                }
                else
                    this.downloadButton.SetImageBitmap(NotStored);

                // With no VideoUrl the document is opened from the in-memory Content; otherwise it
                // is opened from the location given by VideoUrl.
                if (string.IsNullOrWhiteSpace(this.viewModel.NutritionPdf.VideoUrl))
                    document = Com.Artifex.Mupdf.Fitz.Document.OpenDocument(this.viewModel.NutritionPdf.Content, "");
                else
                    document = Com.Artifex.Mupdf.Fitz.Document.OpenDocument(this.viewModel.NutritionPdf.VideoUrl);

                // currentPageNumber is still 0 here, so the first page is shown.
                OpenPdfPage(currentPageNumber);
            });
        }
        protected override void OnResume()
        {
            base.OnResume();
            // Pairs with the removals in OnPause, so each handler is attached once while the
            // activity is in the foreground.
            btnClose.Click += btnClose_Click;
            downloadButton.Click += downloadButton_Click;
            ErrorHandling.Refresh += ErrorHandling_RefreshAsync;
        }

        protected override void OnPause()
        {
            base.OnPause();
            btnClose.Click -= btnClose_Click;
            downloadButton.Click -= downloadButton_Click;
            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Publishes that the detail is closed (false) before releasing the loading dialog,
            // animation and background.
            MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>().Publish(new MVVM.Messages.DetailOpenedMessage(this, false));
            builderLoading?.Dispose();
            loadingViewAnim?.Dispose();

            // The background is disposed and then cleared so the view no longer holds it.
            rootLayout.Background?.Dispose();
            rootLayout.Background = null;
            errorDialog?.Dispose();
            GC.Collect();
        }

        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            // The base dispatch always runs so child views still receive touches. The value
            // returned is the gesture detector's result, not the base result.
            base.DispatchTouchEvent(ev);
            return gestureDetector != null && gestureDetector.OnTouchEvent(ev);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Logs the viewing time before finishing.
            LogAnalytics();
            Finish();
        }

        private async void downloadButton_Click(object sender, EventArgs e)
        {
            // With no network, a message is shown and the button is left as it was.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                this.errorDialog = new AlertDialog.Builder(this, Resource.Style.AlertDialogCustom);
                this.errorDialog.SetMessage("Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.");
                this.errorDialog.SetPositiveButton("Ok", delegate { return; });
                if (!this.IsFinishing)
                {
                    RunOnUiThread(() =>
                    {
                        this.errorDialog.Show();
                    });
                }
                return;
            }

            // The button is disabled while the size is being fetched. Only the cancel handlers
            // below re-enable it here.
            RunOnUiThread(() =>
            {
                ShowLoading("Acquiring Pdf Details");
                this.downloadButton.Enabled = false;
            });
            var model = ((NutritionPdfDetailsViewModel)ViewModel).NutritionPdf;
            // Asks for the remote size of the image file and adds the length of the PDF content to
            // it.
            var task = DownloadSupport.CreateRemoteFileSizeTask(model.ImageUrl);
            long size = await task;
            var pdfSize = model.Content.Length;
            RunOnUiThread(() =>
            {
                DismissLoading();
            });
            // For example, a 200,000 byte image plus 1,000,000 of content gives an estimate of
            // 1,200,000.
            long fileSize = size + pdfSize;
            var dialogMessage = new AlertDialog.Builder(this, Resource.Style.AlertDialogCustom);
            dialogMessage.SetMessage(
                $"Are you sure you want to download this content to your device?\nThe estimated size is {DownloadHelper.SizeSuffix(fileSize)}.");
            // The used space is measured when the user confirms, not when the dialog opens.
            this.okHandler = async (s, de) =>
            {
                // The figure is the total size of the files under the downloaded content
                // directory.
                usedSpace = DownloadSupport.GetDirectorySize(MVVM.SessionContext.DownloadedContentBasePath);
                var downloadLimit = this.viewModel.DBService.GetItem<DownloadLimit>();

                // For example, 900 MB used plus 200 MB new against a 1000 MB limit triggers the
                // prompt. Confirming raises the limit to exactly 1100 MB.
                if ((usedSpace + fileSize) > downloadLimit.Limit)
                {
                    var exceedLimitDialog = new AlertDialog.Builder(this, Resource.Style.AlertDialogCustom);
                    exceedLimitDialog.SetMessage(
                        $"You are exceeding your DORVEFEN YOGA application limit of {DownloadHelper.SizeSuffix(downloadLimit.Limit)}. Do you want to increase your DORVEFEN YOGA application limit and continue with the download?");
                    this.exceedLimit = async (send, dec) =>
                    {
                        // The new limit is saved before the download starts.
                        downloadLimit.Limit = usedSpace + fileSize;
                        this.viewModel.DBService.InsertUpdateItem<DownloadLimit>(downloadLimit);
                        await Download();
                    };
                    exceedLimitDialog.SetPositiveButton("OK", this.exceedLimit);
                    this.cancelHandler2 = (send, dec) =>
                    {
                        this.downloadButton.Enabled = true;
                        this.downloadButton.SetImageBitmap(NotStored);
                    };
                    exceedLimitDialog.SetNegativeButton("Cancel", this.cancelHandler2);
                    exceedLimitDialog.Show();
                }
                else
                {
                    await Download();
                }
            };
            dialogMessage.SetPositiveButton("OK", this.okHandler);
            this.cancelHandler = (s, de) =>
            {
                RunOnUiThread(() =>
                {
                    this.downloadButton.Enabled = true;
                    this.downloadButton.SetImageBitmap(NotStored);
                });
            };
            dialogMessage.SetNegativeButton("Cancel", this.cancelHandler);
            dialogMessage.Show();
        }

        private async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            // Refreshing opens a new instance of this same view model and then finishes this one.
            await viewModel.NavigationService.Navigate<NutritionPdfDetailsViewModel>();
            Finish();
        }

        private void ShowLoading(string message = "Loading")
        {
            // The message is set before the dialog is shown. The spinner animation runs until
            // DismissLoading stops it.
            txtLoading.Text = message;
            builderLoading.Show();
            loadingViewAnim.Start();
        }
        private void DismissLoading()
        {
            if (builderLoading != null)
                builderLoading.Dismiss();
            // The animation is stopped even when the dialog is null.
            loadingViewAnim.Stop();
        }

        public bool OnDown(MotionEvent e)
        {
            // Returning true from OnDown lets GestureDetector go on to report the fling for this
            // gesture.
            return true;
        }

        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            // Any exception during the swipe is written to the console. The method always returns
            // false, so it never reports the fling as consumed.
            try
            {
                // Swipes that drift more than 250 px vertically are treated as scrolls, not page
                // turns.
                if (Math.Abs(e1.GetY() - e2.GetY()) > SWIPE_MAX_OFF_PATH)
                    return false;

                // right to left swipe
                if (e1.GetX() - e2.GetX() > SWIPE_MIN_DISTANCE && Math.Abs(velocityX) > SWIPE_THRESHOLD_VELOCITY)
                {
                    // The index changes before rendering, and OpenPdfPage pulls it back if it
                    // passes the last page.
                    currentPageNumber += 1;
                    OpenPdfPage(currentPageNumber);
                }
                else if (e2.GetX() - e1.GetX() > SWIPE_MIN_DISTANCE && Math.Abs(velocityX) > SWIPE_THRESHOLD_VELOCITY)
                {
                    currentPageNumber -= 1;
                    OpenPdfPage(currentPageNumber);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc);
            }

            return false;
        }

        public void OnLongPress(MotionEvent e)
        {
            return;
        }

        /// <summary>
        /// These callbacks do nothing except return a fixed value to the gesture detector.
        /// </summary>
        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            return true;
        }

        public void OnShowPress(MotionEvent e)
        {
            return;
        }

        public bool OnSingleTapUp(MotionEvent e)
        {
            return true;
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // Arrow keys turn pages only while the page image or its scroll view has focus;
            // otherwise the key goes to the base handling.
            if (!ivPdf.HasFocus && !svPdf.HasFocus)
                return base.OnKeyDown(keyCode, e);

            // Left goes one page back and right one page forward. Other keys leave the index as it
            // is.
            switch (keyCode)
            {
                case Keycode.DpadLeft:
                    currentPageNumber -= 1;
                    break;
                case Keycode.DpadRight:
                    currentPageNumber += 1;
                    break;
                default:
                    break;
            }

            // Runs for every key pressed while the page has focus, so other keys re-render the
            // current page.
            OpenPdfPage(currentPageNumber);

            // The key is still passed on to the base handling after the page changes.
            return base.OnKeyDown(keyCode, e);
        }

        private void OpenPdfPage(int pageNumber)
        {

            // An out-of-range index is clamped and nothing is redrawn, so the current page stays
            // on screen. With 5 pages, index 5 becomes 4 and -1 becomes 0.
            if (pageNumber < 0)
            {
                currentPageNumber = 0;
                return;
            }

            if (pageNumber >= document.CountPages())
            {
                currentPageNumber = document.CountPages() - 1;
                return;
            }

            Com.Artifex.Mupdf.Fitz.Page page = document.LoadPage(pageNumber);

            global::Android.Graphics.Point size = new global::Android.Graphics.Point();
            // FitPage builds a transform that fits the page to the full display size. DrawPage
            // renders it into a new bitmap.
            WindowManager.DefaultDisplay.GetSize(size);

            Com.Artifex.Mupdf.Fitz.Matrix ctm = AndroidDrawDevice.FitPage(page, size.X, size.Y);

            Bitmap bitmap = AndroidDrawDevice.DrawPage(page, ctm);

            ivPdf.SetImageBitmap(bitmap);
            // The scroll view returns to the top 100 ms after posting, so each page is shown from
            // its top.
            svPdf.PostDelayed(new Action(() =>
            {
                svPdf.SmoothScrollTo(0, 0);
            }), 100);
        }

        private async Task Download()
        {
            // The fragment transaction is started on the calling thread. The fragment is built on
            // the thread pool and shown on the UI thread.
            var viewModel = (NutritionPdfDetailsViewModel)ViewModel;
            var transaction = this.SupportFragmentManager.BeginTransaction();
            await Task.Run(() =>
            {
                // The fragment receives the base path, the view model, the download button and the
                // PDF type.
                DownloadingFragment downloadDialogFragment = new DownloadingFragment(this, MVVM.SessionContext.DownloadedContentBasePath, viewModel, this.downloadButton, NutritionType.PDF);
                this.RunOnUiThread(() =>
                {
                    downloadDialogFragment.Show(transaction, "download_dialog_fragment");
                });
            });
        }

        private void LogAnalytics()
        {
            try
            {
                // Elapsed time since startTime, formatted as hours, minutes and seconds, for
                // example 75 seconds gives 00:01:15. The completion value is always "100%".
                TimeSpan watched = DateTime.Now - startTime;
                analyticsService.LogContent(viewModel.NutritionPdf.Title, "DORVEFENNutritionPdf", "NutritionPdfDetails", watched.ToString(@"hh\:mm\:ss"), "100%", null);
            }
            catch (Exception)
            {
            }
        }
    }
}
