/*
 * Base activity that gives the screens built on it their shared startup checks, collapsible side
 * menu, deep-link routing, background workout sync and logout. OnCreate initialises the MvvmCross
 * setup and stores any incoming link in SessionContext with CheckDeepLinkingContent. It then runs
 * a throttled version check, seeds a download limit once, registers the points message client, and
 * finally routes the stored link with ProcessDeepLinking, which may finish this activity. OnResume
 * rebuilds the side menu when the layout has one, repeats the throttled version check and syncs
 * cached workouts. State is shared through the static SessionContext, SecurityContext and
 * CustomAdapter.SelectedMenu values, so the link must be stored before it is routed and
 * baseViewModel must exist before any navigation runs.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Core;
using MvvmCross.ViewModels;
using Plugin.CurrentActivity;
using Plugin.DeviceInfo;
using static FenveTro.Android.Support.PopupHelper;
using AndroidX.Core.App;
using System.Linq.Expressions;
using System.Collections.Generic;
using FenveTro.MVVM.Helpers;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using System.IO;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Screens that inherit this activity get the side menu only if their layout contains the
    /// sidebar container, list and toggle views looked up in InitSideMenu; without them the menu
    /// code is skipped.
    /// </summary>
    public class BaseOActivity : MvxActivity
    {
        /// <summary>
        /// Static, so it is shared by every instance of this activity. OnCreate sets it before
        /// awaiting registration and RegisterSignalRService clears it in its finally block, so an
        /// activity created while a registration is still running skips starting a second one.
        /// </summary>
        private static bool isRegisteringSignalRService = false;

        /// <summary>
        /// Each value equals the row position of that entry in the side menu list.
        /// SideMenu_ItemClick matches the clicked position against these integers, so the order
        /// must stay aligned with ImageList, ImageListPressed and StringList, which hold ten
        /// entries each.
        /// </summary>
        public enum SideMenuItem
        {
            Dashboard = 0,
            MyProgram = 1,
            Workouts = 2,
            Tracker = 3,
            UserGuide = 4,
            Nutrition = 5,
            DDPTV = 6,
            Messages = 7,
            Settings = 8,
            Logout = 9
        }

        /// <summary>
        /// Drawables for the menu rows, indexed by SideMenuItem, passed to CustomAdapter as its
        /// first image array together with ImageListPressed.
        /// </summary>
        public static int[] ImageList { get; } = new int[]
        {
			Resource.Drawable.ic_0b_left_dashboard_select_icon,
			Resource.Drawable.ic_0c_left_my_program_select_icon,
			Resource.Drawable.ic_0f_workouts_select_icon,
			Resource.Drawable.ic_0_tracker_icon_white,
			Resource.Drawable.ic_10_userguide_select_icon,
			Resource.Drawable.ic_0__left_nutrition_select_icon,
			Resource.Drawable.ic_0__left_tvddp_select_icon,
			Resource.Drawable.ic_0__left_message_deselect_icon,
			Resource.Drawable.ic_0__left_setting_select_icon,
			Resource.Drawable.ic_right_window_closeupx_icon
		};

        /// <summary>
        /// Second image array for CustomAdapter, in the same row order as ImageList; the tracker
        /// and logout rows use the same drawable in both arrays.
        /// </summary>
        public static int[] ImageListPressed { get; } = new int[]
        {
			Resource.Drawable.ic_0a_left_dashboard_icon,
			Resource.Drawable.ic_0e_left_my_program_icon,
			Resource.Drawable.ic_0d_workouts_icon,
			Resource.Drawable.ic_0_tracker_icon_white,
			Resource.Drawable.ic_0f_userGuide_icon,
			Resource.Drawable.ic_0_left_nutrition_icon,
			Resource.Drawable.ic_tvddp_left_icon,
			Resource.Drawable.ic_09_left_message_icon,
			Resource.Drawable.ic_08_setting_icon,
			Resource.Drawable.ic_right_window_closeupx_icon
		};


        /// <summary>
        /// Row labels in SideMenuItem order. The setter is public, so a replacement array affects
        /// every menu built afterwards and must keep the same length and order as the image arrays.
        /// </summary>
        public static string[] StringList { get; set; } = new string[] { "DASHBOARD", "MY PROGRAM", "WORKOUTS", "TRACKER", "USER GUIDE", "NUTRITION", "DDP TV", "MESSAGES", "SETTINGS", "LOGOUT" };

        public IDatabaseService DbDeleteCalendar { get; set; }

        /// <summary>
        /// For retaining the deep linking pages on changing configuration (eg. rotating device)
        /// </summary>
        protected bool doSkipProcessDeepLinking;

        /// <summary>
        /// Starts true. ToggleSideMenu reads it to choose the target width and then flips it, so it
        /// records where the last animation was heading, not the measured width of the container.
        /// </summary>
        private bool isClosed = true;
        /// <summary>
        /// Set by InitSideMenu only when the layout has the sidebar container; OnPause reads it to
        /// know whether LlSideMenu was found. Once set it stays true for this activity instance.
        /// </summary>
        private bool isSideMenuAvailable;

        private global::Android.App.Activity context;

        private RelativeLayout RlSidebarContainer { get; set; }
        private ListView LlSideMenu;

        protected ImageView IvToggleSideMenu { get; set; }

        /// <summary>
        /// Taken from baseViewModel.DBService in OnCreate, so it is null until OnCreate has created
        /// the view model.
        /// </summary>
        protected IDatabaseService databaseService;

        protected IAnalyticsService analyticsService;

        protected ImageView IvProfilePicture { get; set; }

        protected TextView TvExpired { get; set; }

        /// <summary>
        /// Created directly in OnCreate rather than through navigation; it supplies the navigation
        /// service and the Show commands used by the menu and by deep-link routing.
        /// </summary>
        protected BaseViewModel baseViewModel;

        private CalendarHelper calendarHelper;
        private IDatabaseService dbService;

        /// <summary>
        /// Async void: at the first awaited call that has not completed, control returns to
        /// Android, so OnResume can run before the version check, SignalR registration and
        /// ProcessDeepLinking below have finished.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            // Runs before the IoC resolve below and before base.OnCreate, both of which need the
            // MvvmCross setup and its container to be initialised.
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext).EnsureInitialized();
            DbDeleteCalendar = Mvx.IoCProvider.Resolve<IDatabaseService>();
            base.OnCreate(bundle);

            // Deep linking
            CheckDeepLinkingContent();
            //end of it

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            baseViewModel = new BaseViewModel();
            databaseService = baseViewModel.DBService;


            // Fullscreen hides the status bar; AdjustPan pans the window when the soft keyboard
            // opens instead of resizing the layout.
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.SetSoftInputMode(SoftInput.AdjustPan);

            // Runs only when no check has succeeded yet or the last success is over 30 minutes
            // old: a success at 10:00 UTC skips the check at 10:20 and runs it again at 10:31.
            // CheckVersion stamps the time only on success, so a failed check is retried on every
            // create and resume while the network is up.
            if (!SessionContext.LastVersionCheck.HasValue || SessionContext.LastVersionCheck.Value.AddMinutes(30) < DateTime.UtcNow)
            {
                if (DownloadSupport.IsNetworkAvailable(this))
                {
                    await CheckVersion();
                }
            }

            // Seeds a limit only while the table is empty. The limit is one tenth of the free
            // bytes on the system root plus the external storage: 2 GB free plus 8 GB free stores
            // a limit of 1 GB.
            if (databaseService.Count<DownloadLimit>() == 0)
            {
                var path1 = global::Android.OS.Environment.RootDirectory.AbsolutePath;
                var stat = new global::Android.OS.StatFs(path1);

                var path2 = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
                var stat2 = new global::Android.OS.StatFs(path2);

                // Free bytes are available blocks times block size, computed in long so large
                // volumes do not overflow.
                var bytesAvailable = stat.AvailableBlocksLong * stat.BlockSizeLong;
                var bytesAvailableEx = stat2.AvailableBlocksLong * stat2.BlockSizeLong;
                long total = bytesAvailable + bytesAvailableEx;

                databaseService.InsertUpdateItem(new DownloadLimit() { Limit = (long)(total / 10) });
            }

            if (!isRegisteringSignalRService)
            {
                // Registers when the session is not marked as registered or has no connection id,
                // but only if no other instance is already registering.
                if (!SessionContext.IsRegisteredSignalRService || string.IsNullOrEmpty(SessionContext.SignalRConnectionId))
                {
                    // Set before the await so another activity created during the connection
                    // attempt sees the flag and skips registering.
                    isRegisteringSignalRService = true;
                    await RegisterSignalRService();
                }
            }

            // Runs last, after the awaited calls above, and may finish this activity once it has
            // started the target screen.
            ProcessDeepLinking();
        }

        /// <summary>
        /// Async void like OnCreate, so the version check and sync continue after Android considers
        /// the resume done.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();
            // The three permission groups are checked again on every resume, not only the first
            // time.
            PermissionHelper.CheckStoragePermissions(this, false);
            PermissionHelper.CheckLocationPermissions(this, false);
            PermissionHelper.CheckCalendarPermissions(this, false);

            // Looks the views up again and builds a new adapter on each resume.
            InitSideMenu();

            if (LlSideMenu != null)
            {
                // Removing before adding keeps exactly one subscription across repeated resumes;
                // delegates built from the same method and target compare equal, and removing one
                // that is not attached does nothing.
                LlSideMenu.ItemClick -= new EventHandler<AdapterView.ItemClickEventArgs>(SideMenu_ItemClick);
                LlSideMenu.ItemClick += new EventHandler<AdapterView.ItemClickEventArgs>(SideMenu_ItemClick);
            }

            if (IvToggleSideMenu != null)
            {
                IvToggleSideMenu.Click -= IvToggleSideMenu_Click;
                IvToggleSideMenu.Click += IvToggleSideMenu_Click;
            }


            if (!SessionContext.LastVersionCheck.HasValue || SessionContext.LastVersionCheck.Value.AddMinutes(30) < DateTime.UtcNow)
            {
                if (DownloadSupport.IsNetworkAvailable(this))
                {
                    await CheckVersion();
                }
            }

            // Starts after the version check has finished, so the sync does not overlap it.
            await SynchronizeWorkouts();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Detaches only when InitSideMenu found the list; OnResume attaches it again.
            if (isSideMenuAvailable)
            {
                LlSideMenu.ItemClick -= new EventHandler<AdapterView.ItemClickEventArgs>(SideMenu_ItemClick);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The toggle handler is detached here rather than in OnPause, so it stays attached
            // while the activity is paused.
            if (IvToggleSideMenu != null)
            {
                IvToggleSideMenu.Click -= IvToggleSideMenu_Click;
            }
        }

        /// <summary>
        /// Back does not close the screen; it opens the logout confirmation instead, and
        /// base.OnBackPressed is not called.
        /// </summary>
        public override void OnBackPressed()
        {
            PerformSideMenuClick(SideMenuItem.Logout);
        }

        /// <summary>
        /// Results go to PermissionHelper; the base implementation is not called.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            PermissionHelper.HandlePermissionRequestResult(this, requestCode, grantResults);
        }

        /// <summary>
        /// Awaits the navigation request before finishing, so the next screen is requested before
        /// this one closes; pass false to keep this activity on the stack.
        /// </summary>
        public async Task NavigateTo<TViewModel>(bool doFinish = true) where TViewModel : IMvxViewModel
        {
            await baseViewModel.NavigationService.Navigate<TViewModel>();
            if (doFinish) { Finish(); }
        }

        public async Task Close(IMvxViewModel viewModelToClose)
        {
            await baseViewModel.NavigationService.Close(viewModelToClose);
        }

        /// <summary>
        /// A touch that no child view consumed hides the soft keyboard; returning true marks the
        /// event as handled.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            LayoutMethods.HideSoftInput(this);
            return true;
        }

        // The session's client outlives the activity that attached this handler, so the handler
        // holds no activity and shows the toast on the current one.
        private static void HandleOnMessageReceived(object sender, PointsEarnedMessage message)
        {
            System.Console.WriteLine("got message from points signalR server: " + message.PointsValue + " " + message.PopupMessage);
            PopupHelper.ShowPointsToast(null, message.PointsValue, message.PopupMessage);
        }

        /// <summary>
        /// Opens the subscription screen and closes this one; attached to the expired notice by
        /// ShowAccountExpiredText.
        /// </summary>
        private void TvExpired_Click(object sender, EventArgs e)
        {
            baseViewModel.ShowSubscriptionCommand.Execute();
            this.Finish();
        }

        private void IvToggleSideMenu_Click(object sender, EventArgs e)
        {
            ToggleSideMenu();
        }

        /// <summary>
        /// Routes the link stored in SessionContext to a screen. The Section is lowercased before
        /// comparing, and each branch sets CustomAdapter.SelectedMenu to the SideMenuItem value of
        /// the target, except the live-workout case, which uses the dashboard's value. Any matched
        /// branch shows a loading dialog (the dashboard branch excepted), executes a Show command
        /// and then finishes this activity at the end of the method.
        /// </summary>
        private void ProcessDeepLinking()
        {
            if (doSkipProcessDeepLinking)
            {
                return;
            }
            if (SessionContext.DeepLinkingMessageContent != null)
            {
                if (baseViewModel == null)
                {
                    baseViewModel = new BaseViewModel();
                }
                // Only the dashboard, user guide and my program branches clear the deep link here.
                // The other sections leave it in SessionContext, so the screen they open can read
                // the subsection, content id or type. A section that matches no branch clears the
                // content and leaves this activity open, as no screen replaces it.
                if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("dashboard"))
                {
                    SessionContext.DeepLinkingMessageContent = null;
                    CustomAdapter.SelectedMenu = 0;
                    baseViewModel.ShowDashboardCommand.Execute();
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("workouts"))
                {
                    // A live workout needs a non-zero ContentId and a ContentType equal to live in
                    // any letter case; it opens the dashboard, not the workouts screen. For
                    // example /workouts/live/42 goes to the dashboard, while /workouts/video/42 or
                    // /workouts go to the workouts screen.
                    if (SessionContext.DeepLinkingMessageContent.ContentId != default(int) && SessionContext.DeepLinkingMessageContent.ContentType != null && SessionContext.DeepLinkingMessageContent.ContentType.ToLower().Equals("live"))
                    {
                        PopupHelper.ShowLoadingDialog(this, "Live workout loading...");
                        CustomAdapter.SelectedMenu = 0;
                        baseViewModel.ShowDashboardCommand.Execute();
                    }
                    else
                    {
                        PopupHelper.ShowLoadingDialog(this, "Workouts loading...");
                        CustomAdapter.SelectedMenu = 2;
                        baseViewModel.ShowWorkoutCommand.Execute();
                    }
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("tracker"))
                {
                    PopupHelper.ShowLoadingDialog(this, "Scorecard loading...");
                    CustomAdapter.SelectedMenu = 3;
                    baseViewModel.ShowScorecard.Execute();
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("settings"))
                {
                    PopupHelper.ShowLoadingDialog(this, "Settings loading...");
                    CustomAdapter.SelectedMenu = 8;
                    baseViewModel.ShowSettingsCommand.Execute();
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("nutritions"))
                {
                    PopupHelper.ShowLoadingDialog(this, "Nutritions loading...");
                    CustomAdapter.SelectedMenu = 5;
                    baseViewModel.ShowNutritionCommand.Execute();
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("ddptv"))
                {
                    PopupHelper.ShowLoadingDialog(this, "DDP TV loading...");
                    CustomAdapter.SelectedMenu = 6;
                    baseViewModel.ShowDdptvCommand.Execute();
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("userguide"))
                {
                    PopupHelper.ShowLoadingDialog(this, "User guide loading...");
                    CustomAdapter.SelectedMenu = 4;
                    SessionContext.DeepLinkingMessageContent = null;
                    baseViewModel.ShowGuideCommand.Execute();
                }
                else if (SessionContext.DeepLinkingMessageContent.Section.ToLower().Equals("myprogram"))
                {
                    PopupHelper.ShowLoadingDialog(this, "My program loading...");
                    CustomAdapter.SelectedMenu = 1;
                    SessionContext.DeepLinkingMessageContent = null;
                    baseViewModel.ShowMyProgramCommand.Execute();
                }
                else
                {
                    SessionContext.DeepLinkingMessageContent = null;
                    return;
                }
                // Reached only by the matched branches, because the unmatched branch returns
                // before it.
                Finish();
            }
        }

        /// <summary>
        /// Parses the launch intent's URI into a DeepLinkingContent, but only when no link is
        /// already pending, so an earlier link is not overwritten. The host must equal the expected
        /// value exactly; the comparison is case-sensitive.
        /// </summary>
        protected void CheckDeepLinkingContent()
        {
            if (SessionContext.DeepLinkingMessageContent == null)
            {
                if (Intent != null)
                {
                    if (Intent.Data != null)
                    {
                        if (Intent.Data.Host != null)
                        {
                            if (Intent.Data.Path != null)
                            {
                                if (Intent.Data.Host.Equals("fenvetronow"))
                                {
                                    // The path starts with a slash, so the first element is empty:
                                    // /tracker/history/7 splits into "", tracker, history, 7,
                                    // giving Length 4, Section tracker, Subsection history and
                                    // ContentDetail 7.
                                    var arr_path = Intent.Data.Path.Split('/');
                                    if (arr_path.Length > 1) // for section not to be null or empty
                                    {
                                        var deepLinkedContent = new DeepLinkingContent()
                                        {
                                            Section = arr_path[1],
                                        };

                                        // Sections not listed here, such as userguide or
                                        // myprogram, keep only Section, which ProcessDeepLinking
                                        // still routes by name.
                                        switch (deepLinkedContent.Section.ToLower())
                                        {
                                            case "tracker":
                                                // Tracker takes a subsection at Length 3, or a
                                                // subsection and detail at Length 4; a longer path
                                                // such as /tracker/a/b/c keeps neither.
                                                if (arr_path.Length == 3) // has subsection
                                                {
                                                    deepLinkedContent.Subsection = arr_path[2];
                                                }
                                                else if (arr_path.Length == 4) // has subsection and detail
                                                {
                                                    deepLinkedContent.Subsection = arr_path[2];
                                                    deepLinkedContent.ContentDetail = arr_path[3];
                                                }
                                                break;
                                            // Settings takes only a subsection; /settings/a/b has
                                            // Length 4 and keeps no subsection.
                                            case "settings":
                                                if (arr_path.Length == 3) // has subsection
                                                {
                                                    deepLinkedContent.Subsection = arr_path[2];
                                                }
                                                break;
                                            // Unlike the other sections, the third part is stored
                                            // as the numeric ContentId, not as a Subsection.
                                            case "ddptv":
                                                if (arr_path.Length == 3) // has subsection
                                                {
                                                    // An id that is not a number leaves the default id.
                                                    deepLinkedContent.ContentId = int.TryParse(arr_path[2], out int ddptvId) ? ddptvId : default(int);
                                                }
                                                break;
                                            // Dashboard, like settings, keeps a subsection only
                                            // when the path has exactly three parts.
                                            case "dashboard":
                                                if (arr_path.Length == 3) // has subsection
                                                {
                                                    deepLinkedContent.Subsection = arr_path[2];
                                                }
                                                break;
                                            case "workouts":
                                            case "nutritions":
                                                // Both sections need exactly a type and an id:
                                                // /workouts/live/42 sets ContentType live and
                                                // ContentId 42, while /workouts/live keeps neither.
                                                if (arr_path.Length == 4) // has content type and id
                                                {
                                                    deepLinkedContent.ContentType = arr_path[2];
                                                    deepLinkedContent.ContentId = int.TryParse(arr_path[3], out int contentId) ? contentId : default(int);
                                                }
                                                break;
                                        }

                                        // Stored even when no optional part matched, so
                                        // ProcessDeepLinking can still route on the section alone.
                                        SessionContext.DeepLinkingMessageContent = deepLinkedContent;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The calendar operations each build a new CalendarHelper from baseViewModel and this
        /// activity. Being async void, callers cannot await them or learn when they finish.
        /// </summary>
        public async void AddWholeProgramToCalendar()
        {
            CalendarHelper calendarHelper = new CalendarHelper(baseViewModel, this);
            await calendarHelper.SelectDefaultCalendar();
        }

        public async void SyncWorkoutsChangesInDashboard()
        {
            CalendarHelper calendarHelper = new CalendarHelper(baseViewModel, this);
            await calendarHelper.SyncWorkoutsChangesInDashboard();
        }

        public async void AddWorkoutFromProgramToCalendar(ProgramWeekEditModel result)
        {
            CalendarHelper calendarHelper = new CalendarHelper(baseViewModel, this);
            await calendarHelper.AddWorkoutFromProgramToCalendar(result);
        }

        /// <summary>
        /// Clears the stored CalendarEventTag by reading the single ETag row, setting the tag to an
        /// empty string and writing the row back.
        /// </summary>
        public void DeleteFromDataB()
        {

            dbService = Mvx.IoCProvider.Resolve<IDatabaseService>();
            ETag etag = dbService.GetItem<ETag>();
            etag.CalendarEventTag = string.Empty;
            dbService.InsertUpdateItem(etag);
        }

        public async void RemoveCalendarEventsFromCurrentDate()
        {
            CalendarHelper calendarHelper = new CalendarHelper(baseViewModel, this);
            await calendarHelper.RemoveCalendarEventsFromCurrentDate();
        }

        public async void RemoveAllCalendarEventsFromStartingToday()
        {
            CalendarHelper calendarHelper = new CalendarHelper(baseViewModel, this);
            await calendarHelper.RemoveAllCalendarEventsFromStartingToday();
        }

        /// <summary>
        /// The flag is set only when both read and write calendar permissions are granted;
        /// otherwise it is cleared and the permission check runs with true instead of the false
        /// used on resume.
        /// </summary>
        public void checkPermission()
        {
            if (CheckSelfPermission(global::Android.Manifest.Permission.ReadCalendar) == Permission.Granted
            && CheckSelfPermission(global::Android.Manifest.Permission.WriteCalendar) == Permission.Granted)
            {
                SessionContext.CalendarPermissionGranted = true;
            }
            else
            {
                SessionContext.CalendarPermissionGranted = false;
                PermissionHelper.CheckCalendarPermissions(this, true);
            }
        }

        #region Loading & Initializing activity
        /// <summary>
        /// Uses IvProfilePicture when no view is passed and does nothing if neither exists. The
        /// bytes come from SecurityContext if cached; otherwise they are downloaded and stored on
        /// the Login row matching the current user name. If the download returns nothing, the
        /// default avatar drawable is used. Decoding runs on a pool thread and the result is set on
        /// the UI thread, and any exception is swallowed, leaving the view's current image.
        /// </summary>
        protected void SetProfileBitmap(ImageView ivProfile = null)
        {
            if (ivProfile == null)
            {
                ivProfile = this.IvProfilePicture;
            }

            if (ivProfile == null)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    BitmapFactory.Options options = new BitmapFactory.Options();
                    options.InJustDecodeBounds = true;
                    options.InSampleSize = CalculateInSampleSize(options, 100, 100);
                    options.InJustDecodeBounds = false;

                    Bitmap bmpProfile = null;
                    if (SecurityContext.ProfilePicture == null)
                    {
                        SecurityContext.ProfilePicture = await DownloadHelper.GetProfileImage();
                        if (SecurityContext.ProfilePicture != null)
                        {
                            // store the downloaded picture with the stored login of the user
                            var login = databaseService.GetItem<Login>(x => x.UserName == SecurityContext.UserName);
                            // A downloaded picture is saved and shown only when a stored login
                            // with a positive Id exists; otherwise the task returns and the view
                            // keeps its image.
                            if (login.Id > 0)
                            {
                                login.ProfilePicture = SecurityContext.ProfilePicture;
                                databaseService.InsertUpdateItem<Login>(login);
                            }
                            else
                            {
                                return;
                            }
                            bmpProfile = await BitmapFactory.DecodeByteArrayAsync(SecurityContext.ProfilePicture, 0, SecurityContext.ProfilePicture.Length, options);
                        }
                        else
                        {
                            bmpProfile = await BitmapFactory.DecodeResourceAsync(Resources, Resource.Drawable.ic_left_icon_avatar_large, options);
                        }
                    }
                    else
                    {
                        bmpProfile = await BitmapFactory.DecodeByteArrayAsync(SecurityContext.ProfilePicture, 0, SecurityContext.ProfilePicture.Length, options);
                    }

                    RunOnUiThread(() =>
                    {
                        // The bitmap is cropped to the width set in the view's layout parameters.
                        ivProfile.SetImageBitmap(RoundedImageView.GetCroppedBitmap(bmpProfile, ivProfile.LayoutParameters.Width));
                    });
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Returns early when the layout lacks the sidebar container, leaving the menu fields as
        /// they were, which is null on the first resume.
        /// </summary>
        private void InitSideMenu()
        {
            RlSidebarContainer = FindViewById<RelativeLayout>(Resource.Id.RlSidebarContainer);
            if (RlSidebarContainer == null)
            {
                return;
            }

            // We need to check if the sidebar exists in this Activity!
            isSideMenuAvailable = true;

            LlSideMenu = FindViewById<ListView>(Resource.Id.LlSideMenu);
            // Each call replaces the adapter with a new CustomAdapter built from the static image
            // and label arrays.
            LlSideMenu.Adapter = new CustomAdapter(this, ImageList, ImageListPressed, StringList);

            IvToggleSideMenu = FindViewById<ImageView>(Resource.Id.IvToggleSideMenu);

            IvToggleSideMenu?.RequestFocus();

            IvProfilePicture = FindViewById<ImageView>(Resource.Id.IvProfilePicture);
            SetProfileBitmap();
        }
        #endregion

        #region Side menu operations
        /// <summary>
        /// Toggles the side menu by starting a 250ms animation
        /// </summary>
        protected void ToggleSideMenu()
        {
            var screenLayout = Session.ScreenLayout;
            int animationTargetWidth;

            if (screenLayout == ScreenLayout.SizeXlarge) // For 10 inch screens (tablets and Surface Pro)
            {
                animationTargetWidth = isClosed ? 300 : 65;
            }
            else if (screenLayout == ScreenLayout.SizeLarge) // For 7 inch screens (Tablets)
            {
                animationTargetWidth = isClosed ? 225 : 50;
            }
            else // For less then 7 inch screens (phones)
            {
                animationTargetWidth = isClosed ? 150 : 0;
            }

            isClosed = !isClosed;

            // The width passed is in pixels, computed from the dp value times
            // Resources.DisplayMetrics.Density.
            ResizeWidthAnimation anim = new ResizeWidthAnimation(RlSidebarContainer, (int)(animationTargetWidth * Resources.DisplayMetrics.Density))
            {
                Duration = 250
            };

            RlSidebarContainer.StartAnimation(anim);
            RlSidebarContainer.RequestLayout();
        }

        /// <summary>
        /// Runs the view-model command for the chosen item; only the dashboard entry logs a screen
        /// view. Logout greets the user by nickname, or by name when the nickname is empty, and
        /// calls TriggerLogout only from the Yes button.
        /// </summary>
        protected void PerformSideMenuClick(SideMenuItem sideMenuItem)
        {
            switch (sideMenuItem)
            {
                case SideMenuItem.Dashboard:
                    analyticsService.LogScreen("Dashboard");
                    baseViewModel.ShowDashboardCommand.Execute();
                    break;
                case SideMenuItem.MyProgram:
                    baseViewModel.ShowMyProgramCommand.Execute();
                    break;
                case SideMenuItem.Workouts:
                    baseViewModel.ShowWorkoutCommand.Execute();
                    break;
                case SideMenuItem.Tracker:
                    baseViewModel.ShowScorecard.Execute();
                    break;
                case SideMenuItem.UserGuide:
                    baseViewModel.ShowGuideCommand.Execute();
                    break;
                case SideMenuItem.Nutrition:
                    baseViewModel.ShowNutritionCommand.Execute();
                    break;
                case SideMenuItem.DDPTV:
                    baseViewModel.ShowDdptvCommand.Execute();
                    break;
                case SideMenuItem.Messages:
                    baseViewModel.ShowMessagesCommand.Execute();
                    break;
                case SideMenuItem.Settings:
                    baseViewModel.ShowSettingsCommand.Execute();
                    break;
                case SideMenuItem.Logout:
                    string userN = string.IsNullOrEmpty(SecurityContext.Nickname) ? SecurityContext.Name : SecurityContext.Nickname;
                    this.ShowAlertDialog("", "Hey " + userN + "!\nDo you want to logout ?\nThis will clear your workout calendar.", "No", null, "Yes", (s, de) => { TriggerLogout(); });
                    break;
            }
        }

        /// <summary>
        /// Runs the SideMenuItem whose integer equals the clicked row; a position outside 0 to 9
        /// matches nothing and does nothing.
        /// </summary>
        protected void SideMenu_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Array values = Enum.GetValues(typeof(SideMenuItem));
            foreach (SideMenuItem value in values)
            {
                if (e.Position == (int)value)
                {
                    PerformSideMenuClick(value);
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Needs a TvExpired view in the current layout and changes it on the UI thread. Text size
        /// is 20 sp on normal screens, 30 sp on large, and 40 sp for any other size class.
        /// </summary>
        protected void ShowAccountExpiredText(string text = "Your account has expired. Please update your subscription level.")
        {
            RunOnUiThread(() =>
            {
                var tvExpired = FindViewById<TextView>(Resource.Id.TvExpired);
                tvExpired.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                tvExpired.SetTextColor(Color.DarkRed);
                tvExpired.SetPadding(10, 10, 10, 10);
                if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                {
                    tvExpired.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 20);
                }
                else if (Session.ScreenLayout == ScreenLayout.SizeLarge)
                {
                    tvExpired.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 30);
                }
                else
                {
                    tvExpired.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 40);
                }
                tvExpired.Gravity = GravityFlags.CenterHorizontal;
                tvExpired.Text = text;
                // The cast throws when the view's parent does not use FrameLayout parameters; the
                // catch then applies RelativeLayout rules, so both layouts pin the notice to the
                // bottom centre.
                try
                {
                    var layout = (FrameLayout.LayoutParams)tvExpired.LayoutParameters;
                    layout.Width = ViewGroup.LayoutParams.WrapContent;
                    layout.Height = ViewGroup.LayoutParams.WrapContent;
                    layout.Gravity = GravityFlags.Bottom | GravityFlags.CenterHorizontal;
                    tvExpired.LayoutParameters = layout;
                }
                catch (Exception)
                {
                    var layout = (RelativeLayout.LayoutParams)tvExpired.LayoutParameters;
                    layout.Width = ViewGroup.LayoutParams.WrapContent;
                    layout.Height = ViewGroup.LayoutParams.WrapContent;
                    layout.AddRule(LayoutRules.AlignParentBottom);
                    layout.AddRule(LayoutRules.CenterHorizontal);
                    tvExpired.LayoutParameters = layout;
                }

                tvExpired.Visibility = ViewStates.Visible;
                tvExpired.SetBackgroundResource(Resource.Color.LightYellow);
                // Removing before adding keeps a single click handler when the notice is shown
                // more than once.
                tvExpired.Click -= TvExpired_Click;
                tvExpired.Click += TvExpired_Click;
            });
        }

        #region Synchronizing data

        /// <summary>
        /// Loads the current user's cached workouts newer than OldestCacheDate and keeps one entry
        /// per StartTime. Three cached entries, two sharing a start time, give two sync tasks.
        /// Nothing happens without a network or an empty cache. The blocking conditions below show
        /// their warning once per session and return.
        /// </summary>
        protected async Task SynchronizeWorkouts()
        {
            var allCache = databaseService.GetItems<WorkoutsCache>(x => x.UserId == SecurityContext.UserId && x.StartTime > DateTimeExtensions.OldestCacheDate);
            List<WorkoutsCache> filteredCache = allCache.DistinctBy(w => w.StartTime).ToList();
            if (filteredCache.Count > 0 && DownloadSupport.IsNetworkAvailable(this))
            {
                int count = 1;
                if (SecurityContext.UserRoleType.Equals("Expired") || SessionContext.IsWorkoutInProgress || SessionContext.IsSyncingInProgress || SecurityContext.IsProgramFinished)
                {
                    if (!SessionContext.IsSyncingWarningShown)
                    {
                        PopupHelper.ShowAlertDialog(this, "Sync Error", "You have saved workouts and points that cannot be updated with an expired subscription.\nRenew your subscription within 30 days to retain this data!", "OK", null, "", null, "");
                        SessionContext.IsSyncingWarningShown = true;
                    }
                    return;
                }

                // IsWorkoutSyncStarted keeps a second call from starting while the first batch
                // runs; it is cleared only after every task has finished.
                if (!SessionContext.IsWorkoutSyncStarted && !SecurityContext.IsProgramFinished)
                {
                    List<Task> tasks = new List<Task>();
                    // The toast is posted to the main looper, so it shows even if this method has
                    // resumed on another thread.
                    RunOnUiThread(() =>
                    {
                        Handler handler = new Handler(Looper.MainLooper);
                        handler.Post(() =>
                        {
                            Toast.MakeText(this, "Synchronizing Workouts", ToastLength.Long).Show();
                        });
                    });

                    foreach (var item in filteredCache)
                    {
                        var context = this;
                        SessionContext.IsWorkoutSyncStarted = true;
                        // Each entry syncs on its own pool thread, so the entries are sent in
                        // parallel and in no fixed order.
                        tasks.Add(Task.Run(() => context.baseViewModel.SynchronizeWorkoutData(item)));
                        count++;
                    }
                    // The continuation clears the flag whether the tasks succeed or fault, and
                    // awaiting it does not rethrow their exceptions.
                    await Task.WhenAll(tasks).ContinueWith((arg) =>
                    {
                        SessionContext.IsWorkoutSyncStarted = false;
                        return false;
                    });
                }
            }
        }

        /// <summary>
        /// Returns the largest power of two that keeps both half dimensions above the request. For
        /// 800 by 600 with a 100 by 100 request the halves are 400 by 300, the loop goes to 2 and
        /// then 4, stops because 400 / 4 is not above 100, and returns 4. An image no larger than
        /// the request in either dimension returns 1.
        /// </summary>
        private int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1F;

            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = (int)(height / 2);
                int halfWidth = (int)(width / 2);

                while ((halfHeight / inSampleSize) > reqHeight
                        && (halfWidth / inSampleSize) > reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return (int)inSampleSize;
        }
        #endregion

        /// <summary>
        /// The calendar removals are async void and not awaited, so they may still be running as
        /// logout proceeds. The view-model logout is awaited before SecurityContext is cleared, and
        /// FinishAffinity then closes every activity in this task's affinity.
        /// </summary>
        public async void TriggerLogout()
        {
            LayoutMethods.HideSoftInput(this);

            if (SessionContext.CalendarPermissionGranted)
            {
                RemoveAllCalendarEventsFromStartingToday();
                RemoveCalendarEventsFromCurrentDate();
            }

            ISharedPreferences prefs = GetSharedPreferences("fenvetro", FileCreationMode.Private);
            ISharedPreferencesEditor prefEditor = prefs.Edit();
            // Resetting the flag lets the next user see the information flagged as shown again.
            prefEditor.PutBoolean("ismyprograminfoshown", false);
            prefEditor.Commit();

            // The cached profile bitmap is disposed and cleared so the next user does not see it.
            Session.ProfilePicture?.Dispose();
            Session.ProfilePicture = null;
            Preferences preferences = databaseService.GetItem<Preferences>();
            if (preferences != null)
            {
                preferences.IsReferralSelected = false;
                databaseService.InsertUpdateItem<Preferences>(preferences);
            }

            await baseViewModel.Logout();
            SecurityContext.Clear();
            analyticsService.ClearUserPropertiesForFirebase();
            ActivityCompat.FinishAffinity(this);
        }

        /// <summary>
        /// Creates the points client if none exists, then detaches and reattaches the static
        /// handler so it is attached exactly once, since delegates for the same static method
        /// compare equal. Connection errors are only logged, and the finally block always clears
        /// the static registering flag.
        /// </summary>
        private async Task RegisterSignalRService()
        {
            try
            {
                if (SessionContext.PointsClient == null)
                {
                    SessionContext.PointsClient = new SignalRClient();
                }
                else
                {
                    SessionContext.PointsClient.OnMessageReceived -= new EventHandler<PointsEarnedMessage>(HandleOnMessageReceived);
                }

                SessionContext.PointsClient.OnMessageReceived -= new EventHandler<PointsEarnedMessage>(HandleOnMessageReceived);
                SessionContext.PointsClient.OnMessageReceived += new EventHandler<PointsEarnedMessage>(HandleOnMessageReceived);

                await SessionContext.PointsClient.Connect();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to register signalR service. Error: " + ex);
            }
            finally
            {
                isRegisteringSignalRService = false;
            }
        }

        /// <summary>
        /// Runs the check on a pool thread with the app version. On success it stamps
        /// LastVersionCheck. In maintenance mode this activity finishes. Otherwise an error dialog
        /// offers Try Again, which calls this method again, or Contact Support, which opens the
        /// support URI. The outer catch stops any error from reaching OnCreate or OnResume.
        /// </summary>
        private async Task CheckVersion()
        {
            try
            {
                bool result = await Task.Run(() => baseViewModel.GetVersionCheckParams(null, CrossDeviceInfo.Current.AppVersion));
                if (result)
                {
                    SessionContext.LastVersionCheck = DateTime.UtcNow;
                    return;
                }

                if (SessionContext.IsMaintenanceMode)
                {
                    Finish();
                    return;
                }

                PopupHelper.ShowAlertDialog(this, "Connection Error", baseViewModel?.ErrorBaseText, "Try Again", async (sender, de) => await CheckVersion(), "Contact Support", (sender, de) =>
                {
                    try
                    {
                        StartActivity(new Intent(Intent.ActionView, Session.GetSupportUri(this)));
                    }
                    catch (Exception)
                    {
                        // Ignore as probably no email app installed on device
                    }
                });
            }
            catch (Exception)
            {
                // Handle if anything goes wrong here
            }
        }
    }
}
