/*
 * Hosts the measurements screen: on creation it wires the sidebar, header and drawer controls,
 * choosing them by screen size, then loads weight data on a worker thread and, back on the UI
 * thread, swaps a WeightView fragment into measurement_root. Each entry of the measurements menu
 * repeats that load-then-replace pattern with its own view-model call and fragment, all sharing
 * the one MeasurementsViewModel. Click handlers are attached in OnResume and detached in OnPause,
 * while the AlertMessage subscription lasts from OnCreate to OnDestroy. Header and sidebar
 * navigation run view-model commands and then finish this activity, except logout, which asks for
 * confirmation first.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Views;
using FragmentTransaction = AndroidX.Fragment.App.FragmentTransaction;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Because orientation, keyboard and screen-size changes are listed in ConfigurationChanges,
    /// Android does not recreate the activity for them, so OnCreate and its background load do not
    /// run again on rotation. SensorLandscape allows either landscape direction.
    /// </summary>
    [Activity(Label = "Measurements", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class MeasurementsView : MvxActivity
    {
        #region Constructors and Destructors
        public MeasurementsView()
        {

        }
        #endregion

        #region Fields
        /// <summary>
        /// Set from the MvvmCross ViewModel in OnCreate and shared by every fragment this activity
        /// shows, so all tabs read the data the last load left in it.
        /// </summary>
        private MeasurementsViewModel viewModel;
        /// <summary>
        /// Parallel to imageList: entry i is the label for icon i. Only the large-screen adapter
        /// receives these labels.
        /// </summary>
        private static readonly string[] stringList = new string[] { "WEIGHT", "MEASUREMENTS", "INJURIES & PAIN", "BLOOD PRESSURE", "BLOOD SUGAR", "A1C" };
        private static readonly int[] imageList = new int[] { Resource.Drawable.alt_btn_sb_weightbtn_icon, Resource.Drawable.alt_btn_sb_msrbtn_icon, Resource.Drawable.alt_btn_sb_injurybtn_icon, Resource.Drawable.alt_btn_sb_bloodpressurebtn_icon, Resource.Drawable.alt_btn_sb_bloodsugarbtn_icon, Resource.Drawable.alt_btn_sb_a1cbtn_icon };
        /// <summary>
        /// Resolved when the field is initialised, so the IoC container must be ready before this
        /// activity is constructed.
        /// </summary>
        private readonly IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        /// <summary>
        /// Keeping the token in a field keeps the subscription alive, because MvvmCross messenger
        /// subscriptions are weak by default; OnDestroy hands it back to unsubscribe.
        /// </summary>
        private MvxSubscriptionToken token;
        private IAnalyticsService analyticsService;
        private ListView lvMenuList;
        private ListView lvSidebarImageList;
        private ImageView ivProfPic;
        #endregion

        #region Properties
        /// <summary>
        /// Static, so the adapter outlives this activity instance until the next OnCreate replaces
        /// it; OnDestroy resets its selection for that reason.
        /// </summary>
        public static MeasurementsMenuAdapter MeasurementsMenuAdapter { get; private set; }
        #endregion

        #region Methods
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // The content view must be set before any FindViewById call below, or those lookups
            // return null.
            SetContentView(Resource.Layout.layout_measurements);

            // A later call in this method sets AdjustPan alone, and that later value is the one
            // that stays in effect.
            Window.SetSoftInputMode(SoftInput.AdjustPan | SoftInput.StateVisible);

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("Measurements");

            // Looked up for every user, but CreateExpiredText is only called for the Expired role;
            // other users leave the view as the layout defines it.
            tvExpired = FindViewById<TextView>(Resource.Id.tvExpired);
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                CreateExpiredText();
            }
            // Set before the sidebar CustomAdapter is built below, so the adapter sees this value
            // when it draws its rows.
            CustomAdapter.SelectedMenu = 3;

            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.SetSoftInputMode(SoftInput.AdjustPan);

            //Initialize Sidebar items
            ivProfPic = FindViewById<ImageView>(Resource.Id.imageViewProfPic);
            // Starts background work that uses viewModel and ivProfPic, so the image appears
            // later, on the UI thread.
            SetProfileBitmap(ivProfPic);
            lvSidebarImageList = FindViewById<ListView>(Resource.Id.listViewSB);
            // The sidebar reuses the static icon, pressed-icon and label lists kept on
            // BaseOActivity, so every screen shows the same sidebar.
            CustomAdapter arrayAdapter = new CustomAdapter(this, BaseOActivity.ImageList, BaseOActivity.ImageListPressed, BaseOActivity.StringList);
            lvSidebarImageList.Adapter = arrayAdapter;

            //Initialize Sidebar
            rlSidebar = FindViewById<RelativeLayout>(Resource.Id.rlsidebar);

            // init drawer object based on screen size.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                // Large screens have a single toggle button; normal screens have separate open and
                // close buttons. Whichever pair is not found stays null, and OnResume and OnPause
                // test for null before wiring them.
                btnLargeDrawer = FindViewById<Button>(Resource.Id.btnDrawerControl);
            }
            else
            {
                btnOpenDrawer = FindViewById<Button>(Resource.Id.open_menu);
                btnCloseDrawer = FindViewById<Button>(Resource.Id.close_menu);
            }

            // Accent color that marks the Measurements header button as the current screen on
            // larger layouts.
            Color menuDefButColor = Color.ParseColor("#f1511a");
            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMeasurements);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);

            // Modify some UI.
            ImageView imageView = FindViewById<ImageView>(Resource.Id.imageViewPhoto);
            // On larger layouts all five header buttons get the session font, and Measurements
            // gets its icon above the text plus the accent color. Normal layouts show the icon as
            // the button background instead.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                btnMsr.SetCompoundDrawablesWithIntrinsicBounds(null, ContextCompat.GetDrawable(this, Resource.Drawable.ic_btn_header_measure), null, null);
                btnMsr.SetTextColor(menuDefButColor);
            }
            else
            {
                btnMsr.SetBackgroundResource(Resource.Drawable.ic_btn_header_measure);
            }

            lvMenuList = FindViewById<ListView>(Resource.Id.listViewMenuList);

            // SubscribeOnMainThread delivers each AlertMessage on the UI thread, so OnAlert can
            // call Finish directly.
            token = messenger.SubscribeOnMainThread<AlertMessage>(OnAlert);


            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnLargeDrawer = FindViewById<Button>(Resource.Id.btnDrawerControl);
            }
            else
            {
                btnOpenDrawer = FindViewById<Button>(Resource.Id.open_menu);
                btnCloseDrawer = FindViewById<Button>(Resource.Id.close_menu);
            }

            // header image.
            BitmapFactory.Options bfo = new BitmapFactory.Options()
            {
                InSampleSize = 1,
                InScaled = false
            };
            // InScaled false keeps the header at its stored pixel size instead of scaling it to
            // screen density. The using blocks dispose the bitmap and drawable once this statement
            // ends.
            using (Bitmap headerBmp = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.header_image, bfo))
            using (Drawable header = new BitmapDrawable(this.Resources, headerBmp))
                imageView?.SetImageDrawable(header);

            // InSampleSize 2 halves each side, so a 1920x1080 background decodes to 960x540, a
            // quarter of the pixels.
            BitmapFactory.Options bgOptions = new BitmapFactory.Options()
            {
                InSampleSize = 2
            };

            // measurements list.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                rlRoot = FindViewById<RelativeLayout>(Resource.Id.measurement_root);
                // The larger layout gets an adapter with both icons and labels; the normal layout
                // below gets icons only.
                MeasurementsMenuAdapter = new MeasurementsMenuAdapter(this, imageList, stringList);
                lvMenuList.Adapter = MeasurementsMenuAdapter;

                using (Bitmap bmp = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.main_background, bgOptions))
                using (Drawable background = new BitmapDrawable(this.Resources, bmp))
                rlRoot.Background = background;
            }
            else
            {
                rlRoot = FindViewById<RelativeLayout>(Resource.Id.measurement_root_large);
                MeasurementsMenuAdapter = new MeasurementsMenuAdapter(this, imageList);
                lvMenuList.Adapter = MeasurementsMenuAdapter;
                rlRoot.SetBackgroundResource(Resource.Color.color_background);
            }
            // MvvmCross has created the view model before OnCreate runs; it is cast once here so
            // the handlers can use its typed commands and load methods.
            viewModel = (MeasurementsViewModel)ViewModel;
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                // With no network the root and menu are hidden and no load starts, so the loading
                // dialog is never shown on this path.
                rlRoot.Visibility = lvMenuList.Visibility = ViewStates.Invisible;
                PopupHelper.ShowAlertDialog(this, "Measurements", "Unable to load measurements.  Make sure you are connected to the internet and try again.", "OK");
            }
            else
            {
                // The transaction is begun on the UI thread and only filled and committed later,
                // in the continuation.
                var trans = SupportFragmentManager.BeginTransaction();

                PopupHelper.ShowLoadingDialog(this, "Loading");
                // The blocking load runs on a pool thread so the UI stays responsive. ContinueWith
                // runs whether or not that work threw, which is why the result is judged through
                // viewModel.HasException rather than the task.
                Task.Run(() =>
                {
                    viewModel.MeasurementsWeight();
                }).ContinueWith(task =>
                {
                    // Fragment transactions and dialogs must be touched on the UI thread, so the
                    // continuation hops back there.
                    RunOnUiThread(async () =>
                    {
                        // Here an error only shows the message; execution carries on and still
                        // adds the weight fragment unless the expectation-failed check below
                        // returns.
                        if (viewModel.HasException)
                        {
                            ErrorHandling.ShowErrorMessage("Measurements", this);
                        }
                        // On this flag the user is logged out, the security context cleared and
                        // the activity closed. The loading dialog is dismissed before return,
                        // because the dismissal at the end of this block is skipped.
                        if (SessionContext.HasExpectationFailed)
                        {
                            await viewModel.Logout();
                            SecurityContext.Clear();
                            Finish();
                            PopupHelper.DismissLoadingDialog(this);
                            return;
                        }

                        WeightView weightView = new WeightView
                        {
                            ViewModel = viewModel
                        };
                        trans.Replace(Resource.Id.measurement_root, weightView);
                        trans.AddToBackStack(null);
                        // CommitAllowingStateLoss lets the commit go through even if the activity
                        // state was saved while the load ran, where a plain Commit would throw.
                        trans.CommitAllowingStateLoss();
                        // Runs the commit at once, so the fragment is attached before the loading
                        // dialog goes away.
                        SupportFragmentManager.ExecutePendingTransactions();

                        PopupHelper.DismissLoadingDialog(this);
                    });
                });
            }
        }

        /// <summary>
        /// Removes every handler OnResume added, so handlers fire only while this activity is in
        /// the foreground and resume-pause cycles never stack duplicates.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            lvMenuList.ItemClick -= MenuList_ItemClick;
            // The header buttons are tested through btnStats alone; the other four are assumed to
            // be found or missing together with it.
            if (btnStats != null)
            {
                btnStats.Click -= BtnStats_Click;
                btnMsr.Click -= BtnMsr_Click;
                btnProgPic.Click -= BtnProgPic_Click;
                btnAchi.Click -= BtnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }
            if (btnOpenDrawer != null)
            {
                btnOpenDrawer.Click -= BtnOpenDrawer_Click;
                btnCloseDrawer.Click -= BtnCloseDrawer_Click;
            }
            if (btnLargeDrawer != null)
            {
                btnLargeDrawer.Click -= BtnLargeDrawer_Click;
            }
            lvSidebarImageList.ItemClick -= SidebarImageList_ItemClick;

            // ErrorHandling.Refresh is a shared event, so leaving this handler attached would
            // reload this screen while another one is showing.
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }

        /// <summary>
        /// Handlers are attached here, mirroring OnPause; each removal there matches one addition
        /// here.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            lvMenuList.ItemClick += MenuList_ItemClick;

            if (btnStats != null)
            {
                btnStats.Click += BtnStats_Click;
                btnMsr.Click += BtnMsr_Click;
                btnProgPic.Click += BtnProgPic_Click;
                btnAchi.Click += BtnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }
            if (btnOpenDrawer != null)
            {
                btnOpenDrawer.Click += BtnOpenDrawer_Click;
                btnCloseDrawer.Click += BtnCloseDrawer_Click;
            }
            if (btnLargeDrawer != null)
            {
                btnLargeDrawer.Click += BtnLargeDrawer_Click;
            }
            lvSidebarImageList.ItemClick += SidebarImageList_ItemClick;

            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        #region EventHandlers
        /// <summary>
        /// Raised only by the large-screen toggle button, the one case where btnLargeDrawer is
        /// found.
        /// </summary>
        private void BtnLargeDrawer_Click(object sender, EventArgs e)
        {
            OpenLargeDrawer();
        }

        private void BtnCloseDrawer_Click(object sender, EventArgs e)
        {
            CloseDrawer();
        }

        private void BtnOpenDrawer_Click(object sender, EventArgs e)
        {
            OpenDrawer();
        }
        #endregion

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Because the adapter is static, the reset still affects that adapter object after
            // this activity is gone.
            MeasurementsMenuAdapter.SelectedItem = 0;
            messenger.Unsubscribe<AlertMessage>(token);
        }

        private void BtnAchi_Click(object sender, System.EventArgs e)
        {
            // Each header button runs its navigation command and then finishes this activity, so
            // measurements screens do not pile up on the back stack.
            viewModel.ShowScorecard.Execute(null);
            Finish();
        }

        private void BtnMsr_Click(object sender, System.EventArgs e)
        {
            viewModel.ShowMeasureCommand.Execute(null);
            Finish();
        }

        private void BtnStats_Click(object sender, System.EventArgs e)
        {
            viewModel.ShowStatsCommand.Execute(null);
            Finish();
        }

        private void BtnProgPic_Click(object sender, EventArgs e)
        {
            viewModel.ShowProgressPicsCommand.Execute(null);
            Finish();
        }

        /// <summary>
        /// Shows the loading dialog, then picks a load-and-display pair by the tapped row. Each
        /// case loads on a pool thread, then on the UI thread either shows an alert, when
        /// HasException is set, or replaces measurement_root with the matching fragment, and
        /// dismisses the dialog in both outcomes.
        /// </summary>
        private void MenuList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            FragmentTransaction trans = SupportFragmentManager.BeginTransaction();

            PopupHelper.ShowLoadingDialog(this, "Loading");
            // Row positions are compared with NavigationHelper.MenuOnClick values cast to int.
            switch (e.Position)
            {
                case (int)NavigationHelper.MenuOnClick.WEIGHTS:
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsWeight();
                    }).ContinueWith(task =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (viewModel.HasException)
                            {
                                PopupHelper.ShowAlertDialog(this, "", "Unable to load weight measurements.\n Make sure you are connected to the internet and try again.", "OK");
                            }
                            else
                            {
                                WeightView weightView = new WeightView
                                {
                                    ViewModel = viewModel
                                };
                                trans.Replace(Resource.Id.measurement_root, weightView);
                                trans.AddToBackStack(null);
                                trans.CommitAllowingStateLoss();
                                SupportFragmentManager.ExecutePendingTransactions();
                            }
                            PopupHelper.DismissLoadingDialog(this);
                        });
                    });
                    break;
                case (int)NavigationHelper.MenuOnClick.MEASUREMENTS:
                    Task.Run(() =>
                    {
                        // The body-measurements tab loads CHEST data first.
                        viewModel.MeasurementsMeasurements(MVVM.Enums.MeasurementType.CHEST);
                    }).ContinueWith(task =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (viewModel.HasException)
                            {
                                PopupHelper.ShowAlertDialog(this, "", "Unable to load body measurements.\nMake sure you are connected to the internet and try again.", "OK");
                            }
                            else
                            {
                                MeasureView msrView = new MeasureView
                                {
                                    ViewModel = viewModel
                                };
                                trans.Replace(Resource.Id.measurement_root, msrView);
                                trans.AddToBackStack(null);
                                trans.CommitAllowingStateLoss();
                                SupportFragmentManager.ExecutePendingTransactions();
                            }
                            PopupHelper.DismissLoadingDialog(this);
                        });
                    });
                    break;
                case (int)NavigationHelper.MenuOnClick.INJURIES:
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsPain();
                    }).ContinueWith(task =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (viewModel.HasException)
                            {
                                PopupHelper.ShowAlertDialog(this, "", "Unable to load pain measurements.\nMake sure you are connected to the internet and try again.", "OK");
                            }
                            else
                            {
                                InjuryView injuryView = new InjuryView
                                {
                                    ViewModel = viewModel
                                };
                                trans.Replace(Resource.Id.measurement_root, injuryView);
                                trans.AddToBackStack(null);
                                trans.CommitAllowingStateLoss();
                                SupportFragmentManager.ExecutePendingTransactions();
                            }
                            PopupHelper.DismissLoadingDialog(this);
                        });
                    });
                    break;
                case (int)NavigationHelper.MenuOnClick.BLOODPRESSURE:
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsBloodPressure();
                    }).ContinueWith(task =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (viewModel.HasException)
                            {
                                PopupHelper.ShowAlertDialog(this, "", "Unable to load blood pressure measurements.\nMake sure you are connected to the internet and try again.", "OK");
                            }
                            else
                            {
                                BpView bpView = new BpView
                                {
                                    ViewModel = viewModel
                                };
                                trans.Replace(Resource.Id.measurement_root, bpView);
                                trans.AddToBackStack(null);
                                trans.CommitAllowingStateLoss();
                                SupportFragmentManager.ExecutePendingTransactions();
                            }
                            PopupHelper.DismissLoadingDialog(this);
                        });
                    });
                    break;
                case (int)NavigationHelper.MenuOnClick.BLOODSUGAR:
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsBloodSugar();
                    }).ContinueWith(task =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (viewModel.HasException)
                            {
                                PopupHelper.ShowAlertDialog(this, "", "Unable to load blood sugar measurements.\nMake sure you are connected to the internet and try again.", "OK");
                            }
                            else
                            {
                                BloodSugarView bloodSugarView = new BloodSugarView
                                {
                                    ViewModel = viewModel
                                };
                                trans.Replace(Resource.Id.measurement_root, bloodSugarView);
                                trans.AddToBackStack(null);
                                trans.CommitAllowingStateLoss();
                                SupportFragmentManager.ExecutePendingTransactions();
                            }
                            PopupHelper.DismissLoadingDialog(this);
                        });
                    });
                    break;
                case (int)NavigationHelper.MenuOnClick.A1C:
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsA1C();
                    }).ContinueWith(task =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (viewModel.HasException)
                            {
                                PopupHelper.ShowAlertDialog(this, "", "Unable to load A1C measurements.\nMake sure you are connected to the internet and try again.", "OK");
                            }
                            else
                            {
                                AOneCView aoneCView = new AOneCView
                                {
                                    ViewModel = viewModel
                                };
                                trans.Replace(Resource.Id.measurement_root, aoneCView);
                                trans.AddToBackStack(null);
                                trans.CommitAllowingStateLoss();
                                SupportFragmentManager.ExecutePendingTransactions();
                            }
                            PopupHelper.DismissLoadingDialog(this);
                        });
                    });
                    break;
            }
        }

        /// <summary>
        /// Every sidebar choice except logout finishes this activity once its command has run;
        /// logout keeps it open so the confirmation dialog has a window to show in.
        /// </summary>
        private void SidebarImageList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            MenuClick(e.Position);
            if (e.Position != (int)NavigationHelper.MenuOnClick.LOGOUT)
            {
                Finish();
            }
        }

        private void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            viewModel.ShowLeaderboardCommand.Execute(null);
            Finish();
        }

        /// <summary>
        /// Any AlertMessage received closes this activity, whatever it carries.
        /// </summary>
        private void OnAlert(AlertMessage obj)
        {
            Finish();
        }

        /// <summary>
        /// Repeats the initial weight load from OnCreate, including the
        /// logout-on-expectation-failed path, but skips the network check made there.
        /// </summary>
        private void ErrorHandling_Refresh(object sender, bool e)
        {
            FragmentTransaction trans = SupportFragmentManager.BeginTransaction();

            PopupHelper.ShowLoadingDialog(this, "Loading");
            Task.Run(() =>
            {
                viewModel.MeasurementsWeight();
            }).ContinueWith(task =>
            {
                RunOnUiThread(async () =>
                {
                    if (viewModel.HasException)
                    {
                        ErrorHandling.ShowErrorMessage("Measurements", this);
                    }
                    if (SessionContext.HasExpectationFailed)
                    {
                        await viewModel.Logout();
                        SecurityContext.Clear();
                        Finish();
                        PopupHelper.DismissLoadingDialog(this);
                        return;
                    }

                    WeightView weightView = new WeightView
                    {
                        ViewModel = viewModel
                    };
                    trans.Replace(Resource.Id.measurement_root, weightView);
                    trans.AddToBackStack(null);
                    trans.CommitAllowingStateLoss();
                    SupportFragmentManager.ExecutePendingTransactions();

                    PopupHelper.DismissLoadingDialog(this);
                });
            });
        }

        /// <summary>
        /// Also public so other code can drive the sidebar. The drawer is closed first for every
        /// option but logout, and the sidebar selection is set to the option before the matching
        /// navigation command runs.
        /// </summary>
        public void MenuClick(int option)
        {
            if (option != (int)NavigationHelper.MenuOnClick.LOGOUT)
            {
                CloseDrawer();
            }

            CustomAdapter.SelectedMenu = option;

            switch (option)
            {
                case (int)NavigationHelper.MenuOnClick.DASHBOARD:
                    analyticsService.LogScreen("Dashboard");
                    viewModel.ShowDashboardCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.WORKOUTS:
                    viewModel.ShowWorkoutCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.MYPROGRAM:
                    viewModel.ShowMyProgramCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.SCORECARD:
                    viewModel.ShowScorecard.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.TV:
                    viewModel.ShowDdptvCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.MEALCALENDER:
                    viewModel.ShowNutritionCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.GUIDE:
                    viewModel.ShowGuideCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.MESSAGES:
                    viewModel.ShowMessagesCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.SETTINGS:
                    viewModel.ShowSettingsCommand.Execute(null);
                    break;
                case (int)NavigationHelper.MenuOnClick.LOGOUT:
                    // Greets the user by nickname, or by name when the nickname is null or empty.
                    string user = string.IsNullOrEmpty(SecurityContext.Nickname) ? SecurityContext.Name : SecurityContext.Nickname;
                    // The keyboard is hidden so it does not cover the dialog.
                    LayoutMethods.HideSoftInput(this, null);
                    // Choosing No closes the dialog with no action. Choosing Yes resets the
                    // sidebar selection, disposes and drops the cached profile bitmap, then awaits
                    // logout before clearing the security context.
                    PopupHelper.ShowAlertDialog(this, "", "Hey " + user + "!\nDo you want to logout ?\nThis will clear your workout calendar.", "No", null, "Yes", async (s, de) =>
                    {
                        CustomAdapter.SelectedMenu = 0;
                        if (Session.ProfilePicture != null)
                        {
                            Session.ProfilePicture.Dispose();
                            Session.ProfilePicture = null;
                        }
                        await viewModel.Logout();
                        SecurityContext.Clear();
                    });
                    break;
            }
        }

        /// <summary>
        /// Styles and shows the expired-account banner. It uses tvExpired, so it must run after
        /// OnCreate has looked that view up.
        /// </summary>
        public void CreateExpiredText()
        {
            tvExpired.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvExpired.SetTextColor(Color.DarkRed);
            tvExpired.SetPadding(10, 10, 10, 10);

            // Text grows with screen class: 20sp on normal, 30sp on large, 40sp on every other
            // class.
            if (Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                tvExpired.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 20.0f);
            }
            else if (Session.ScreenLayout == ScreenLayout.SizeLarge)
            {
                tvExpired.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 30.0f);
            }
            else
            {
                tvExpired.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 40.0f);
            }

            tvExpired.Gravity = GravityFlags.CenterHorizontal;
            tvExpired.Text = "Your account has expired. Visit www.accounts.example to manage your account.";

            // Set layout

            // Phone
            try
            {
                // The cast throws InvalidCastException when the banner's parent is not a
                // FrameLayout; the catch then applies the equivalent RelativeLayout rule to pin
                // the banner to the bottom.
                FrameLayout.LayoutParams param = (FrameLayout.LayoutParams)tvExpired.LayoutParameters;
                param.Width = ViewGroup.LayoutParams.MatchParent;
                param.Height = ViewGroup.LayoutParams.WrapContent;
                param.Gravity = GravityFlags.Bottom;
                tvExpired.LayoutParameters = param;
            }
            // Tablet
            catch (Exception ex)
            {
                RelativeLayout.LayoutParams param = (RelativeLayout.LayoutParams)tvExpired.LayoutParameters;
                param.Width = ViewGroup.LayoutParams.MatchParent;
                param.Height = ViewGroup.LayoutParams.WrapContent;
                param.AddRule(LayoutRules.AlignParentBottom);
                tvExpired.LayoutParameters = param;
            }

            tvExpired.Visibility = ViewStates.Visible;
            tvExpired.SetBackgroundResource(Resource.Color.color_background);
        }

        /// <summary>
        /// Toggles the large-screen sidebar between open and collapsed using isClosed. The widths
        /// are in dp, turned into pixels by display density: at density 2.0 the extra-large open
        /// width of 300dp becomes 600px.
        /// </summary>
        private void OpenLargeDrawer()
        {
            ViewGroup.LayoutParams relativeParams = rlSidebar.LayoutParameters;
            ResizeWidthAnimation anim = null;

            // Extra-large screens use 300dp open and 65dp collapsed; other non-normal screens use
            // 225dp and 50dp.
            if (Session.ScreenLayout == ScreenLayout.SizeXlarge)
            {
                if (isClosed == true)
                {
                    anim = new ResizeWidthAnimation(rlSidebar, (int)(300 * this.Resources.DisplayMetrics.Density));
                    isClosed = false;
                }
                else
                {
                    anim = new ResizeWidthAnimation(rlSidebar, (int)(65 * this.Resources.DisplayMetrics.Density));
                    isClosed = true;
                }
            }
            else
            {
                if (isClosed == true)
                {
                    anim = new ResizeWidthAnimation(rlSidebar, (int)(225 * this.Resources.DisplayMetrics.Density));
                    isClosed = false;
                }
                else
                {
                    anim = new ResizeWidthAnimation(rlSidebar, (int)(50 * this.Resources.DisplayMetrics.Density));
                    isClosed = true;
                }
            }

            // Each resize animates over 250 ms.
            anim.Duration = 250;
            rlSidebar.StartAnimation(anim);
            rlSidebar.LayoutParameters = relativeParams;
        }

        /// <summary>
        /// Normal-screen open: animates the sidebar to 150dp and hides the open button, which
        /// CloseDrawer shows again.
        /// </summary>
        private void OpenDrawer()
        {
            ResizeWidthAnimation anim = new ResizeWidthAnimation(rlSidebar, (int)(150 * this.Resources.DisplayMetrics.Density));
            anim.Duration = 250;
            rlSidebar.StartAnimation(anim);
            btnOpenDrawer.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Closes without animation. On normal screens the sidebar drops to zero width; on larger
        /// ones it snaps to the same collapsed widths OpenLargeDrawer uses. isClosed is not
        /// touched, so the next toggle click acts on its earlier value.
        /// </summary>
        private void CloseDrawer()
        {
            if (Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                ViewGroup.LayoutParams relativeParams = rlSidebar.LayoutParameters;
                relativeParams.Width = 0;
                rlSidebar.LayoutParameters = relativeParams;
                btnOpenDrawer.Visibility = ViewStates.Visible;
            }
            else
            {
                ViewGroup.LayoutParams relativeParams = rlSidebar.LayoutParameters;

                if (Session.ScreenLayout == ScreenLayout.SizeXlarge)
                {
                    relativeParams.Width = (int)(65 * this.Resources.DisplayMetrics.Density);
                }
                else
                {
                    relativeParams.Width = (int)(50 * this.Resources.DisplayMetrics.Density);
                }
                rlSidebar.LayoutParameters = relativeParams;
            }
        }

        /// <summary>
        /// Runs on a pool thread and has three paths: bytes already cached in SecurityContext are
        /// decoded; otherwise a download is tried, and downloaded bytes are stored in the user's
        /// Login record; if nothing downloads, a bundled placeholder is used and its PNG bytes are
        /// cached. The bitmap is set on the UI thread, cropped round to the image view's width.
        /// </summary>
        private void SetProfileBitmap(ImageView ivProfile)
        {
            Task.Run(async () =>
            {
                BitmapFactory.Options options = new BitmapFactory.Options();
                // First pass, bounds only: the decode fills OutWidth and OutHeight without
                // allocating pixels, so CalculateInSampleSize can pick a factor before the real
                // decode.
                options.InJustDecodeBounds = true;

                if (SecurityContext.ProfilePicture == null)
                {
                    SecurityContext.ProfilePicture = await DownloadHelper.GetProfileImage();
                    if (SecurityContext.ProfilePicture != null)
                    {
                        Login login = viewModel.DBService.GetItem<Login>(x => x.UserName == SecurityContext.UserName);
                        // The picture is shown only when a Login row exists for this user name;
                        // with no row, the download is cached but nothing is displayed.
                        if (login != null)
                        {
                            login.ProfilePicture = SecurityContext.ProfilePicture;
                            viewModel.DBService.InsertUpdateItem(login);

                            Bitmap profPic = null;
                            // Returns no bitmap, since InJustDecodeBounds is still true; it only
                            // fills the option sizes read on the next line.
                            profPic = BitmapFactory.DecodeByteArray(SecurityContext.ProfilePicture, 0, SecurityContext.ProfilePicture.Length, options);
                            options.InSampleSize = CalculateInSampleSize(options, 100, 100);
                            options.InJustDecodeBounds = false;
                            profPic = BitmapFactory.DecodeByteArray(SecurityContext.ProfilePicture, 0, SecurityContext.ProfilePicture.Length, options);

                            RunOnUiThread(() =>
                            {
                                ivProfile.SetImageBitmap(RoundedImageView.GetCroppedBitmap(profPic, ivProfPic.LayoutParameters.Width));
                            });
                        }
                    }
                    else
                    {
                        Bitmap profPic;
                        profPic = await BitmapFactory.DecodeResourceAsync(Resources, Resource.Drawable.profile_circle, options);
                        options.InSampleSize = CalculateInSampleSize(options, 100, 100);
                        options.InJustDecodeBounds = false;
                        profPic = await BitmapFactory.DecodeResourceAsync(Resources, Resource.Drawable.profile_circle, options);

                        RunOnUiThread(() =>
                        {
                            ivProfile.SetImageBitmap(RoundedImageView.GetCroppedBitmap(profPic, ivProfPic.LayoutParameters.Width));
                        });

                        // Caching the placeholder's bytes means later calls take the cached-bytes
                        // path and do not try the download again. PNG is lossless, so the quality
                        // argument of 0 has no effect.
                        using (MemoryStream stream = new MemoryStream())
                        {
                            profPic.Compress(Bitmap.CompressFormat.Png, 0, stream);
                            SecurityContext.ProfilePicture = stream.ToArray();
                            stream.Close();
                            stream.Dispose();
                        }
                    }
                }
                else
                {
                    // Same two-pass decode as the other paths, applied to the cached bytes.
                    Bitmap profPic = BitmapFactory.DecodeByteArray(SecurityContext.ProfilePicture, 0, SecurityContext.ProfilePicture.Length, options);
                    options.InSampleSize = CalculateInSampleSize(options, 100, 100);
                    options.InJustDecodeBounds = false;
                    profPic = BitmapFactory.DecodeByteArray(SecurityContext.ProfilePicture, 0, SecurityContext.ProfilePicture.Length, options);

                    RunOnUiThread(() =>
                    {
                        ivProfile.SetImageBitmap(RoundedImageView.GetCroppedBitmap(profPic, ivProfPic.LayoutParameters.Width));
                    });
                }

            });
        }

        /// <summary>
        /// Returns the largest power of two that keeps both halved sides above the requested size.
        /// For a 400x300 image and 100x100 requested, the halves are 200 and 150; at 1 both exceed
        /// 100, so it doubles to 2; then 200/2 is 100, not above 100, so 2 is returned. An image
        /// already within the request returns 1.
        /// </summary>
        private int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            double inSampleSize;
            float totalPixels = options.OutHeight;
            float totalReqPixelsCap = options.OutWidth;

            inSampleSize = 1;

            if (totalPixels > reqHeight || totalReqPixelsCap > reqWidth)
            {
                int halfHeight = (int)(totalPixels / 2);
                int halfWidth = (int)(totalReqPixelsCap / 2);
                // Both sides must stay above the request, so the loop stops as soon as either
                // halved side would reach the requested size.
                while ((halfHeight / inSampleSize) > reqHeight && (halfWidth / inSampleSize) > reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return (int)inSampleSize;
        }
        #endregion

        #region Variables
        /// <summary>
        /// Resized by the drawer methods through its layout parameters or a width animation.
        /// </summary>
        private RelativeLayout rlSidebar;
        /// <summary>
        /// Set in OnCreate to one of two root layouts, depending on screen class.
        /// </summary>
        private RelativeLayout rlRoot;
        private Button btnLargeDrawer;
        private Button btnCloseDrawer;
        private Button btnOpenDrawer;
        private Button btnProgPic;
        private Button btnAchi;
        private Button btnMsr;
        private Button btnStats;
        private Button btnLeaderboard;
        private TextView tvExpired;
        /// <summary>
        /// Starts true, so the first large-screen toggle takes the opening branch.
        /// </summary>
        private bool isClosed = true;
        #endregion
    }
}
