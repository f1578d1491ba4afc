/*
 * Shows how much space downloaded videos and nutrition items use, and lets the user set a download
 * storage limit by dragging a diamond slider or pressing the D-pad. OnCreate adds up the
 * downloaded item sizes from the database and measures free space with StatFs. It then places the
 * slider and the usage marker in proportion to that free space. The touch and key handlers share
 * the left, right and newLimitTouch fields: MoveSliderButton positions the slider and works out a
 * limit, and UpdateDownloadLimit saves it to the DownloadLimit record. Click and touch handlers
 * are attached in OnResume and removed in OnPause, and a confirmed Clear deletes every download.
 */
namespace FenveTro.Android.Views
{
    using System;
    using System.Collections.Generic;
    using FenveTro.Android.Adapters;
    using FenveTro.Android.Support;
    using FenveTro.MVVM;
    using FenveTro.MVVM.Helpers;
    using FenveTro.MVVM.Database;
    using FenveTro.MVVM.ViewModels;
    using AndroidX.AppCompat.App;
    using global::Android.App;
    using global::Android.OS;
    using global::Android.Views;
    using global::Android.Widget;
    using global::Android.Content;
    using global::Android.Runtime;
    using global::Android.Util;
    using MvvmCross;
    using MvvmCross.Platforms.Android.Views;
    using global::Android.Graphics;
    using MvvmCross.Binding.BindingContext;
    using Xamarin.Essentials;
    using MvvmCross.Commands;
    using global::Android.Content.PM;

    [Activity(Label = "Settings",ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class SettingsView : BaseOActivity
    {
        private ProgressBar downloadProgress;
        private TextView txtLimit;
        private TextView txtRemaining;
        private TextView txtCurrent;
        private FrameLayout prgLayout;
        private ImageView imgCurrent;
        /// <summary>
        /// Proposed pixel edges of the slider inside its frame, written by the touch and key
        /// handlers just before MoveSliderButton reads them.
        /// </summary>
        private int left;
        private int right;
        /// <summary>
        /// Stored limit as a whole percentage of availableSpace, used only to place the slider in
        /// OnCreate.
        /// </summary>
        private int limitPerc;
        private int width;
        /// <summary>
        /// Density-scaled offset taken off the raw screen X of a touch, so that the result is
        /// measured from the slider frame's left edge.
        /// </summary>
        private int diffleft;
        /// <summary>
        /// Largest left position that keeps the whole slider inside the frame; it is the divisor
        /// when a position is turned into a limit.
        /// </summary>
        private int maxLeft;
        /// <summary>
        /// Finger X inside the slider at touch down, so dragging keeps the grab point under the
        /// finger.
        /// </summary>
        private float _viewX;
        private long limit;
        private long dataSize;
        /// <summary>
        /// Free bytes on the root and external storage paths added together; 100% on the slider
        /// means this many bytes.
        /// </summary>
        private long availableSpace;
        private long internalStorage;
        private long externalStorage;
        /// <summary>
        /// Limit in bytes that the slider's current position stands for, held until it is saved.
        /// </summary>
        private long newLimitTouch;
        private SettingsViewModel vm;
        private Button btnDownloadNav;
        private Button btnSubs;
        private Button btnPref;
        private Button btnProfile;
        private Button btnClear;
        private Button btnSupport;
        private View btnSlider;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.panContent);
            analyticsService.LogScreen("Settings");
            analyticsService.LogScreen("MyDownloads");
            // Expired is checked first, so an expired user sees only the expiry text and never the
            // grace period text.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod == true)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }   
            vm = (SettingsViewModel)this.ViewModel;
            CustomAdapter.SelectedMenu = 8;                                  
            this.btnDownloadNav = (Button)FindViewById(Resource.Id.btnDownloadHome);
            this.btnSubs = (Button)FindViewById(Resource.Id.btnSubscriptionHome);
            this.btnPref = (Button)FindViewById(Resource.Id.btnPreferencesHome);
            this.btnProfile = (Button)FindViewById(Resource.Id.btnProfileHome);
            this.btnSupport = (Button)FindViewById(Resource.Id.btnSupportHome);
            // On screens that are not normal size, the download button gets a top icon and orange
            // text if it exists. On normal screens its background is replaced instead, and only
            // the first branch has a null check.
            if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
            {
                if (btnDownloadNav != null)
                {
                    btnDownloadNav.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.ContextCompat.GetDrawable(this, Resource.Drawable.panDLColor), null, null);
                    btnDownloadNav.SetTextColor(Color.ParseColor("#f1511a"));
                }
            }
            else
            {
                btnDownloadNav.SetBackgroundResource(Resource.Drawable.panDLColor);
            }
            btnDownloadNav.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnPref.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnProfile.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSupport.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            var tracker = new List<string>();
            tracker.Add("DOWNLOADS");        
            Color blueBlock = Color.ParseColor("#2ba9e0");
            Color greenBlock = Color.ParseColor("#8BC53F");
            Color redBlock = Color.ParseColor("#C41A2F");
            var appLayout = FindViewById<RelativeLayout>(Resource.Id.appLayout);
            var lblDownloadTop = FindViewById<TextView>(Resource.Id.txtDownloadTopText);
            var lblDownloadDesc = FindViewById<TextView>(Resource.Id.txtDescWarning);
            var lblManage = FindViewById<TextView>(Resource.Id.txtManage);
            var lblVersion = FindViewById<TextView>(Resource.Id.txtVersion);
            txtLimit = FindViewById<TextView>(Resource.Id.txtStorage1);
            txtRemaining = FindViewById<TextView>(Resource.Id.txtStorage2);
            txtCurrent = FindViewById<TextView>(Resource.Id.txtStorage3);
            imgCurrent = FindViewById<ImageView>(Resource.Id.imgDownloaded);
            btnSlider = FindViewById(Resource.Id.btnSlider);
            prgLayout = FindViewById<FrameLayout>(Resource.Id.downloadFrame);

            // StatFs free bytes are available blocks times block size, for example 500,000 blocks
            // of 4,096 bytes is about 2 GB.
            StatFs path = new StatFs(global::Android.OS.Environment.RootDirectory.AbsolutePath);
            StatFs sdPath = new StatFs(global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);

            internalStorage = path.AvailableBlocksLong * path.BlockSizeLong;
            externalStorage = sdPath.AvailableBlocksLong * sdPath.BlockSizeLong;
            availableSpace = internalStorage + externalStorage;

            downloadProgress = FindViewById<ProgressBar>(Resource.Id.download);
            btnClear = (Button)FindViewById(Resource.Id.clearDownloadsNav);

            lblDownloadTop.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblDownloadDesc.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblManage.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            this.txtLimit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            this.txtRemaining.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            this.txtCurrent.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            this.btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            this.btnDownloadNav.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            this.btnClear.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblVersion.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblDownloadTop.SetTextColor(blueBlock);
            lblManage.SetTextColor(blueBlock);
            this.txtLimit.SetTextColor(greenBlock);
            this.txtCurrent.SetTextColor(greenBlock);
            this.txtRemaining.SetTextColor(redBlock);
            lblDownloadDesc.Text = "MANAGE THE STORAGE LIMIT OF THIS APPLICATION BY\nADJUSTING THE DIAMOND BELOW";
            VersionTracking.Track();
            lblVersion.Text = "VERSION: " + VersionTracking.CurrentVersion;
            // Sizes of both kinds of downloaded item go into one total; empty tables leave
            // dataSize at 0.
            var downloads = databaseService.GetItems<DownloadedContent>();
            var booksDownload = databaseService.GetItems<NutritionDownloadedContent>();
            limit = databaseService.GetItem<DownloadLimit>().Limit;
            dataSize = 0;
            if (downloads.Count > 0)
            {
                foreach (DownloadedContent video in downloads)
                {
                    dataSize = dataSize + video.Size;
                }
            }
            if (booksDownload.Count > 0)
            {
                foreach (NutritionDownloadedContent book in booksDownload)
                {
                    dataSize = dataSize + book.Size;
                }
            }

            txtLimit.Text = DownloadHelper.SizeSuffix(dataSize) + " / " + DownloadHelper.SizeSuffix(limit);
            txtRemaining.Text = DownloadHelper.SizeSuffix(availableSpace) + "\nREMAINING STORAGE";
            txtCurrent.Text = DownloadHelper.SizeSuffix(dataSize) + "\nCURRENT USAGE";

            // Percentages are worked out in long arithmetic and then truncated, for example 3 GB
            // used of 12 GB free gives 300 / 12 = 25.
            int usage = (int)(((dataSize * 100) / availableSpace));
            limitPerc = (int)(((limit * 100) / availableSpace));

            // Slider left margin is that share of the progress bar's layout width, for example 40%
            // of 800 px gives 320 px.
            var sliderPosition = ((ViewGroup.MarginLayoutParams)downloadProgress.LayoutParameters).Width * limitPerc / 100;

            FrameLayout.LayoutParams params1 = (FrameLayout.LayoutParams)btnSlider.LayoutParameters;
            params1.LeftMargin = sliderPosition;
            btnSlider.LayoutParameters = params1;


            // The marker's margin is a fixed dp offset (75 on extra-large screens, 58 otherwise)
            // plus the usage share of the bar width in dp, converted back to pixels. For example,
            // an 800 px bar at density 2 is 400 dp, and 25% of that is 100 dp, so 158 dp gives 316
            // px.
            RelativeLayout.LayoutParams lParams = (RelativeLayout.LayoutParams)imgCurrent.LayoutParameters;
            if (Session.ScreenLayout == global::Android.Content.Res.ScreenLayout.SizeXlarge)
            {

                lParams.LeftMargin = (int)(((75 + (((ViewGroup.MarginLayoutParams)downloadProgress.LayoutParameters).Width
                     / Resources.DisplayMetrics.Density * usage / 100)) * Resources.DisplayMetrics.Density));
            }
            else
            {
                lParams.LeftMargin = (int)(((58 + (((ViewGroup.MarginLayoutParams)downloadProgress.LayoutParameters).Width
                     / Resources.DisplayMetrics.Density * usage / 100)) * Resources.DisplayMetrics.Density));
            }
            imgCurrent.LayoutParameters = lParams;
            downloadProgress.Progress = usage;
            // With Max at 100, the usage percentage maps directly onto the bar.
            downloadProgress.Max = 100;

            appLayout.SetBackgroundResource(Resource.Drawable.dark_gradient2);
            // A pending deep link may navigate away and finish this activity at once.
            if (SessionContext.DeepLinkingMessageContent != null)
            { ProcessDeepLinking(); }
            DisplayMetrics dm = Resources.DisplayMetrics;
            // These values come from declared layout widths, not measured sizes, and the slider
            // handlers depend on all three.
            width = prgLayout.LayoutParameters.Width;
            maxLeft = width - btnSlider.LayoutParameters.Width;

            // The touch offset is 115 dp on extra-large screens, which is not the marker's 75 dp
            // offset; on other screens both are 58 dp.
            if (Session.ScreenLayout == global::Android.Content.Res.ScreenLayout.SizeXlarge)
            { diffleft = (int)(115 * dm.Density); }
            else
            { diffleft = (int)(58 * dm.Density); }
        }

        /// <summary>
        /// Removes exactly the handlers OnResume adds, so each pause and resume cycle leaves every
        /// handler attached once.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            btnDownloadNav.Click -= btnDownloadNav_Click;
            this.btnSubs.Click -= btnSubs_Click;
            this.btnPref.Click -= btnPref_Click;
            this.btnProfile.Click -= btnProfile_Click;
            this.btnSupport.Click -= btnSupport_Click;
            this.btnClear.Click -= btnClear_Click;
            btnSlider.Touch -= btnSlider_Touch;
        }

        protected override void OnResume()
        {
            base.OnResume();
            btnDownloadNav.Click += btnDownloadNav_Click;
            this.btnSubs.Click += btnSubs_Click;
            this.btnPref.Click += btnPref_Click;
            this.btnProfile.Click += btnProfile_Click;
            this.btnSupport.Click += btnSupport_Click;
            this.btnClear.Click += btnClear_Click;
            btnSlider.Touch += btnSlider_Touch;
            // Closes the loading dialog that btnDownloadNav_Click shows before it navigates.
            this.RunOnUiThread(() => PopupHelper.DismissLoadingDialog(this));
        }

        /// <summary>
        /// Each navigation button runs its view model command and then finishes this activity, so
        /// this screen is closed rather than left underneath.
        /// </summary>
        private void btnSupport_Click(object sender, EventArgs e)
        {
            this.vm.ShowSupportCommand.Execute();
            this.Finish();
        }
        private void btnPref_Click(object sender, EventArgs e)
        {
            this.vm.ShowPreferencesCommand.Execute();
            this.Finish();
        }
        private void btnProfile_Click(object sender, EventArgs e)
        {
            this.vm.ShowProfileCommand.Execute();
            this.Finish();
        }
        /// <summary>
        /// If the subscription command throws, the exception text is shown in a toast with an "S "
        /// prefix. Finish is skipped in that case, so this screen stays open.
        /// </summary>
        private void btnSubs_Click(object sender, EventArgs e)
        {
            try
            {
                this.vm.ShowSubscriptionCommand.Execute();
                this.Finish();
            }
            catch(Exception ex)
            {
                
                Toast.MakeText(this, "S " + ex.ToString(), ToastLength.Long).Show();
            }
        }
        /// <summary>
        /// The loading dialog is shown before the command runs; OnResume dismisses it.
        /// </summary>
        private void btnDownloadNav_Click(object sender, EventArgs e)
        {
            this.RunOnUiThread(() => PopupHelper.ShowLoadingDialog(this, "Loading"));

            this.vm.ShowSettingsCommand.Execute();
            this.Finish();
        }

        /// <summary>
        /// Asks for confirmation first. Yes deletes the records of all three download types and the
        /// files, moves the usage marker back to its zero offset, and rewrites the usage and limit
        /// texts. No only closes the dialog.
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ClearMyDownloadsButton");
            AndroidX.AppCompat.App.AlertDialog.Builder alert = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.alertDialog);
            alert.SetMessage("Are you sure?");
            EventHandler<DialogClickEventArgs> yesFunction = (s, ev) =>
            {
                databaseService.DeleteItems<DownloadedContent>();
                databaseService.DeleteItems<NutritionDownloadedContent>();
                databaseService.DeleteItems<DownloadedTag>();
                DownloadSupport.DeleteAllFiles();
                RelativeLayout.LayoutParams lParams = (RelativeLayout.LayoutParams)imgCurrent.LayoutParameters;
                if (Session.ScreenLayout == global::Android.Content.Res.ScreenLayout.SizeXlarge)
                {
                    lParams.LeftMargin = (int)((75) * Resources.DisplayMetrics.Density);
                }
                else
                {
                    lParams.LeftMargin = (int)((58) * Resources.DisplayMetrics.Density);
                }
                imgCurrent.LayoutParameters = lParams;
                this.txtCurrent.Text = "0 MB" + "\nCURRENT USAGE";

                // The limit shown here is read fresh from the database, so it includes any slider
                // change saved earlier.
                this.txtLimit.Text = "0.0 MB/" + DownloadHelper.SizeSuffix(databaseService.GetItem<DownloadLimit>().Limit);
            };
            alert.SetPositiveButton("Yes", yesFunction);
            EventHandler<DialogClickEventArgs> noFunction = (s, ev) =>
            {

            };
            alert.SetNegativeButton("No", noFunction);
            alert.Show();
        }
        /// <summary>
        /// Touch down records the grab offset and seeds newLimitTouch with the saved limit. Each
        /// move turns the finger position into slider edges, for example RawX 500, _viewX 20 and
        /// diffleft 116 give left 364. MoveSliderButton then clamps and lays out the slider.
        /// </summary>
        private void btnSlider_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _viewX = e.Event.GetX();
                    newLimitTouch = databaseService.GetItem<DownloadLimit>().Limit;
                    break;
                case MotionEventActions.Move:
                    left = (int)(e.Event.RawX - _viewX - diffleft);
                    right = left + btnSlider.LayoutParameters.Width;
                    MoveSliderButton();
                    break;
                // The limit is saved only when the finger lifts, and newLimitTouch holds the value
                // from the last move. A tap with no move saves the stored limit again, as the
                // touch down reads it.
                case MotionEventActions.Up:
                    UpdateDownloadLimit(newLimitTouch);
                    break;
                default:
                    break;
            }
        }       

        /// <summary>
        /// When the slider has focus, D-pad left or right moves it by a tenth of the frame width
        /// and saves the resulting limit at once. Other keys, or any key while the slider lacks
        /// focus, go to the base class.
        /// </summary>
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            bool Handled = false;
            if (btnSlider.HasFocus)
            {
                int dist = width / 10;
                switch (keyCode)
                {
                    case Keycode.DpadLeft:
                        dist = dist * (-1);
                        Handled = true;
                        break;
                    case Keycode.DpadRight:
                        Handled = true;
                        break;
                    default:
                        break;
                }
                if (Handled)
                {
                    // Starts from the slider's current laid-out edges, so repeated presses add up,
                    // for example a 1000 px frame moves 100 px per press.
                    left = btnSlider.Left + dist;
                    right = btnSlider.Right + dist;
                    MoveSliderButton();
                    UpdateDownloadLimit(newLimitTouch);
                }
            }
            if (!Handled)
                return base.OnKeyDown(keyCode, e);
            return Handled;
        }

        /// <summary>
        /// Clamps the proposed edges to the frame and turns the position into a limit. A left edge
        /// below 0 means a limit of 0, a right edge past the width means all of availableSpace, and
        /// anything between is scaled in whole-percent steps. Layout places the view directly
        /// without changing its LayoutParameters.
        /// </summary>
        private void MoveSliderButton()
        {
            if (left < 0)
            {
                this.newLimitTouch = 0;
                this.btnSlider.Layout(0, btnSlider.Top, btnSlider.LayoutParameters.Width, btnSlider.Bottom);
            }
            else
            {
                if (right > width)
                {
                    this.newLimitTouch = availableSpace;
                    this.btnSlider.Layout(width - btnSlider.LayoutParameters.Width, btnSlider.Top, width, btnSlider.Bottom);
                }
                else
                {
                    // The percentage is truncated before scaling, for example left 364 of maxLeft
                    // 720 gives 50%, so 12 GB of free space yields a 6 GB limit.
                    this.newLimitTouch = ((availableSpace) * (left * 100 / maxLeft)) / 100;
                    this.btnSlider.Layout(left, btnSlider.Top, right, btnSlider.Bottom);
                }
            }
            // Shows the pending limit against the dataSize total that OnCreate computed.
            this.txtLimit.Text = DownloadHelper.SizeSuffix(dataSize) + " / " + DownloadHelper.SizeSuffix(newLimitTouch);
        }

        /// <summary>
        /// Reads the single DownloadLimit record, changes only its Limit, and writes it back
        /// through InsertUpdateItem.
        /// </summary>
        private void UpdateDownloadLimit(long newLimit)
        {
            DownloadLimit limit = this.databaseService.GetItem<DownloadLimit>();
            limit.Limit = newLimit;
            this.databaseService.InsertUpdateItem<DownloadLimit>(limit);
        }

        /// <summary>
        /// The deep link content is cleared on every path, so a link is acted on once. Matching
        /// ignores case, and an unknown or missing subsection leaves this screen open.
        /// </summary>
        private void ProcessDeepLinking()
        {
            if (SessionContext.DeepLinkingMessageContent.Subsection == null)
            {
                SessionContext.DeepLinkingMessageContent = null;
                return;
            }
            switch (SessionContext.DeepLinkingMessageContent.Subsection.ToLower())
            {
                case "profile":
                    SessionContext.DeepLinkingMessageContent = null;
                    this.vm.ShowProfileCommand.Execute();
                    this.Finish();
                    break;
                case "subscription":
                    SessionContext.DeepLinkingMessageContent = null;
                    this.vm.ShowSubscriptionCommand.Execute();
                    this.Finish();
                    break;
                case "preferences":
                    SessionContext.DeepLinkingMessageContent = null;
                    this.vm.ShowPreferencesCommand.Execute();
                    this.Finish();
                    break;
                default:
                    SessionContext.DeepLinkingMessageContent = null;
                    break;
            }
        }
    }
}
