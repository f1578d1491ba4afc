/*
 * Android screen that shows the user's program as a horizontally scrolling row of week columns.
 * OnCreate loads the program on a background thread through the view model. It then handles
 * version, error, trial and completion cases, and otherwise builds one inflated week view per
 * program week inside a widened RelativeLayout. OnGlobalLayout scrolls once to the current week
 * and dismisses the loading dialog once week views exist. Messenger subscriptions made in OnCreate
 * are removed in OnDestroy. Click and refresh handlers attached in OnResume are detached in
 * OnPause. Two static drag flags decide whether scroll-view touches are consumed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Converters;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Plugin.Messenger;
using Xamarin.Essentials;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// SensorLandscape keeps the screen in landscape while allowing either landscape direction.
    /// </summary>
    [Activity(
        Label = "My Program",
        ScreenOrientation = global::Android.Content.PM.ScreenOrientation.SensorLandscape)]
    public class MyProgramView : BaseOActivity,
        ViewTreeObserver.IOnGlobalLayoutListener
    {
        /// <summary>
        /// Resolved in OnCreate before the first await, so it is already set when OnResume reads
        /// the local calendar events.
        /// </summary>
        public IDatabaseService DBService { get; set; }

        private MyProgramViewModel viewModel;
        private IMvxMessenger _messenger;
        private MvxSubscriptionToken _token;
        private MvvmCross.Plugin.Messenger.MvxSubscriptionToken _token2;
        /// <summary>
        /// _token5 is subscribed only while null and reset to null in OnDestroy, so the drag-drop
        /// subscription is made once per subscribe cycle.
        /// </summary>
        private MvvmCross.Plugin.Messenger.MvxSubscriptionToken _token4;
        private MvvmCross.Plugin.Messenger.MvxSubscriptionToken _token5;
        private HorizontalScrollView scrollView;
        private RelativeLayout weeksLayout;
        private ImageView imgFitnessLevel;

        /// <summary>
        /// Decoded in RefillMyProgram, shared by every week's add button, and disposed in
        /// OnDestroy.
        /// </summary>
        private Bitmap bitmap;

        /// <summary>
        /// Cleared after the first automatic scroll, so later layout passes do not scroll again.
        /// </summary>
        bool initialLoadScroll = true;
        /// <summary>
        /// While true, ScrollView_Touch marks touches handled so the scroll view does not act on
        /// them.
        /// </summary>
        public static bool IsOnDragDrop;
        public static bool IsDragOccured;

        /// <summary>
        /// Blocks a second week popup until a PopupOpenedMessage reports the popup state.
        /// </summary>
        bool isPopupOpen;
        /// <summary>
        /// True before the first refill, when the layout is still empty and RemoveAllViews can be
        /// skipped.
        /// </summary>
        bool _initialLoadForRefill;
        /// <summary>
        /// Set only after week views are built, so OnGlobalLayout never scrolls using a stale
        /// currentWeekNumber.
        /// </summary>
        bool isLoaded;
        int currentWeekNumber;
        bool cameFromEditWeek;
        /// <summary>
        /// day and userProgramVideoId remember the first added video of the last processed
        /// drag-drop result, so a repeated message with the same video is ignored.
        /// </summary>
        int day;
        int userProgramVideoId;

        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            DBService = MvvmCross.Mvx.IoCProvider.Resolve<IDatabaseService>();

            SetContentView(Resource.Layout.myprogram);
            PopupHelper.ShowLoadingDialog(this, "Loading");
            analyticsService.LogScreen("MyProgram");
            Adapters.CustomAdapter.SelectedMenu = 1;

            // The expired check comes first, so an expired account never also gets the
            // grace-period text.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            _initialLoadForRefill = true;

            scrollView = FindViewById<HorizontalScrollView>(Resource.Id.horizontalScrollView);
            weeksLayout = FindViewById<RelativeLayout>(Resource.Id.programWeeksContainer);
            // Registered before any week exists; the listener fires on every layout pass,
            // including those after the weeks are added.
            scrollView.ViewTreeObserver.AddOnGlobalLayoutListener(this);


            TextView header = FindViewById<TextView>(Resource.Id.lblMyProgramHeader);
            header.SetTextColor(Color.Black);
            header.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            _messenger = MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>();
            _token = _messenger.SubscribeOnMainThread<AlertMessage>(OnAlert);
            _token2 = _messenger.SubscribeOnMainThread<PopupOpenedMessage>(PopupStatusChange);
            _token4 = _messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis);
            
                if (_token5 == null)
                {
                    _token5 = _messenger.SubscribeOnMainThread<ProcessCalendarDragDropMessage>(ProcessCalendarDragDrop);
                }

            imgFitnessLevel = FindViewById<ImageView>(Resource.Id.btnProgramSelection);

            viewModel = (MyProgramViewModel)ViewModel;

            // GetMyProgram runs on the thread pool to keep the UI thread free; the checks below
            // run after it completes.
            await Task.Run(() => { viewModel.GetMyProgram(); });

            // An unsupported app version logs out and closes the screen before any program content
            // is shown.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this, null);
            }

            // On a load error nothing is built. An expectation failure logs out and closes; any
            // other error shows the standard error message.
            if (viewModel.HasException)
            {
                PopupHelper.DismissLoadingDialog(this);
                if (SessionContext.HasExpectationFailed)
                {
                    await viewModel.Logout();
                    SecurityContext.Clear();
                    Finish();
                }
                else
                {

                    ErrorHandling.ShowErrorMessage("MyProgram", this);
                }
                return;
            }

            if (viewModel.ProgramModel != null && viewModel.ProgramModel.IsSubscriberUsingTrialProgram)
            {
                PopupHelper.ShowAlertDialog(this, "Trial Program", "We noticed that you are using a trial program. It is recommended for you to use a subscriber program for the best experience.", "OK", null, "", null, "", null, -1);
            }

            // A finished program routes to the dashboard instead of building weeks.
            if (viewModel.ProgramModel != null && viewModel.ProgramModel.IsProgramCompleted)
            {
                SecurityContext.IsProgramFinished = true;
                viewModel.ShowDashboardCommand.Execute();
                Finish();
            }
            else
            {
                // With no network the weeks are not built, so the loading dialog is dismissed here,
                // because otherwise it is only dismissed once week views exist.
                if (DownloadSupport.IsNetworkAvailable(this))
                {
                    RefillMyProgram();
                }
                else
                {
                    PopupHelper.DismissLoadingDialog(this);
                }
            }

            // If the dialog is seen before, do not show.
            ShowInfoDialog();
        }

        /// <summary>
        /// Detaches the handlers attached in OnResume, so repeated resumes do not stack duplicate
        /// handlers.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            imgFitnessLevel.Click -= ImgFitnessLevel_Click;

            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }

        protected async override void OnResume()
        {
            base.OnResume();
            var localCalendarEvents = DBService.GetItems<CalendarEvent>();
            // Defaults to false when the extra is absent. With the extra set and no local calendar
            // events, the whole program is added to the calendar.
            cameFromEditWeek = (bool)Intent.GetBooleanExtra("SaveWeeksPopup", false);
            if (cameFromEditWeek && localCalendarEvents.Count == 0)
            {
                AddWholeProgramToCalendar();
            }
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this, null);
            }
            scrollView.Touch += ScrollView_Touch;
            imgFitnessLevel.Click += ImgFitnessLevel_Click;

            // Set when the user returns from program selection; reset after the reload so the
            // reload happens only once per selection.
            if (Session.FromSelection)
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");

                await Task.Run(() => { viewModel.GetMyProgram(); });

                if (!viewModel.HasException)
                {
                    Toast.MakeText(this, "Program changed.", ToastLength.Long).Show();
                }

                Session.FromSelection = false;
                // The dialog is dismissed here only when nothing will be built; otherwise
                // OnGlobalLayout dismisses it after the weeks are added.
                if (viewModel.HasException || viewModel.ProgramModel == null)
                {
                    PopupHelper.DismissLoadingDialog(this);
                }
                else
                {
                    RefillMyProgram();
                }
            }

            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        private void ScrollView_Touch(object sender, View.TouchEventArgs e)
        {
            // Setting Handled to true skips the scroll view's own touch handling, so the row does
            // not scroll during a drag.
            e.Handled = IsOnDragDrop;
            if (IsDragOccured)
            {
                IsDragOccured = false;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Week views are cleared before the subscriptions are removed and the shared arrow
            // bitmap is disposed.
            weeksLayout?.RemoveAllViews();
            weeksLayout?.Dispose();

            if (_token != null)
            {
                _messenger?.Unsubscribe<AlertMessage>(_token);
            }

            if (_token2 != null)
            {
                _messenger?.Unsubscribe<PopupOpenedMessage>(_token2);
            }


            if (_token4 != null)
            {
                _messenger?.Unsubscribe<CloseSessionMessage>(_token4);
            }

            if (_token5 != null)
            {
                _messenger?.Unsubscribe<ProcessCalendarDragDropMessage>(_token5);
            }

            // Reset so the null check in OnCreate subscribes again.
            _token5 = null;

            bitmap?.Dispose();
            GC.Collect();
        }

        private async void ErrorHandling_Refresh(object sender, bool e)
        {
            // Replaces this screen with a freshly navigated instance, which reloads the program.
            await this.NavigateTo<MyProgramViewModel>(true);
            this.Finish();
        }

        private void ImgFitnessLevel_Click(object sender, EventArgs e)
        {
            // Program selection needs the network, so offline taps only show an alert.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "Network Connection", "You need cellular or Wi-Fi service to change your program.", "OK", null, "", null, "", null, -1);
                return;
            }
            else
            {
                viewModel.ShowProgramSelection();
            }
        }

        private void OpenWeek_Click(object sender, EventArgs e)
        {
            // The button's Tag holds the week Id set in RefillMyProgram, which is passed to the
            // popup.
            Button btn = (Button)sender;

            if (!isPopupOpen)
            {
                isPopupOpen = true;
                viewModel.OpenPopup(Convert.ToInt32(btn.Tag));
            }
        }

        private void PopupStatusChange(PopupOpenedMessage obj)
        {
            analyticsService.LogClick("NewProgramButton");
            // Tracks the popup's reported state, which re-enables OpenWeek_Click once the popup
            // closes.
            isPopupOpen = obj.IsOpen;
        }

        public void OnGlobalLayout()
        {
            // Week 1 is already at the left edge, so scrolling is needed only for later weeks. The
            // widths below must match RefillMyProgram's, so the offset lands on the week's left
            // margin. Example: current week 3, normal layout, density 2 gives (3-1)*300*2 = 1200
            // px.
            if (initialLoadScroll && currentWeekNumber > 1 && isLoaded)
            {
                int weekWidth;

                if (Session.ScreenLayout == ScreenLayout.SizeXlarge)
                {
                    weekWidth = 500;
                }
                else if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                {
                    weekWidth = 300;
                }
                else
                {
                    weekWidth = 400;
                }
                initialLoadScroll = false;
                scrollView.SmoothScrollTo((int)((currentWeekNumber - 1) * weekWidth * Resources.DisplayMetrics.Density), 0);
            }
            // Checked on every layout pass, so the dialog closes as soon as the first week view is
            // laid out.
            if (weeksLayout.ChildCount > 0)
            {
                PopupHelper.DismissLoadingDialog(this);
            }
        }

        private void CloseThis(CloseSessionMessage obj)
        {
            // Only role type 2 closes this screen; other values are ignored.
            if (obj.UserRoleType == 2)
            {
                Finish();
            }
        }

        private void ProcessCalendarDragDrop(ProcessCalendarDragDropMessage obj)
        {
            // An empty AddedVideoList is ignored, and only its first entry is compared with the
            // last processed one.
            if (obj.Result.AddedVideoList.Count != 0)
            {
                if (day != obj.Result.AddedVideoList[0].Day || userProgramVideoId != obj.Result.AddedVideoList[0].Id)
                {
                    day = obj.Result.AddedVideoList[0].Day;
                    userProgramVideoId = obj.Result.AddedVideoList[0].Id;
                    AddWorkoutFromProgramToCalendar(obj.Result);
                }
            }
        }

        private void OnAlert(AlertMessage obj)
        {
            // No alert is shown for a null or empty role type; the role name appears lowercased in
            // the message.
            if (!string.IsNullOrEmpty(obj.UserRoleType))
            {
                PopupHelper.ShowAlertDialog(this, "", $"This content is unavailable to {obj.UserRoleType.ToLower()} users.\nTo gain access please update your subscription level.", "OK", null, "", null, "", null, -1);
            }
        }

        /// <summary>
        /// Requires a non-null ProgramModel. Weeks are placed by absolute left margins inside a
        /// RelativeLayout whose width covers all weeks. Example: 4 weeks, width 400, density 1.5
        /// gives a 2400 px container with week i at i*600 px.
        /// </summary>
        private void RefillMyProgram()
        {
            if (_initialLoadForRefill)
            {
                _initialLoadForRefill = false;
            }
            else
            {
                weeksLayout.RemoveAllViews();
            }

            // Stays 1 when no week is current, which suppresses the automatic scroll.
            currentWeekNumber = 1;
            int weekWidth = 0;
            if (Session.ScreenLayout == ScreenLayout.SizeXlarge)
            {
                weekWidth = 500;
            }
            else if (Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                weekWidth = 300;
            }
            else
            {
                weekWidth = 400;
            }

            // InSampleSize 8 decodes the arrow at one eighth of its width and height, which keeps
            // the bitmap small.
            BitmapFactory.Options options = new BitmapFactory.Options() { InSampleSize = 8 };
            bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.WeekArrow, options);

            // Sorted by Number so each week's position, and so its margin, follows week order.
            var myProgramWeeksList = viewModel.ProgramModel.UserProgramWeeks.OrderBy(x => x.Number).ToList();

            var layoutParams = weeksLayout.LayoutParameters;
            layoutParams.Width = (int)(myProgramWeeksList.Count() * weekWidth * Resources.DisplayMetrics.Density);
            weeksLayout.LayoutParameters = layoutParams;

            var isEditableValueConverter = new IsEditableValueConverter();
            var isCurrentWeekValueConverter = new CurrentWeekValueConverter();

            Color color = Color.ParseColor("#f1511a");
            float scale = Resources.DisplayMetrics.Density;
            int position = 0;
            foreach (var item in myProgramWeeksList)
            {
                //Get the schedule view
                var weekModel = item;

                var schedule = this.BindingInflate(Resource.Layout.myprogramweek, null);
                var lblWeekNumber = schedule.FindViewById<TextView>(Resource.Id.lblWeekNumber);
                var week1_list = schedule.FindViewById<DraggableListView>(Resource.Id.lstWeek1);
                var btnAddWorkout = schedule.FindViewById<ImageView>(Resource.Id.btnAdd);

                var openWeekBtn = schedule.FindViewById<Button>(Resource.Id.btnOpenWeek);
                openWeekBtn.Tag = item.Id;

                // Each converter receives the week Id as the value and the week model as the
                // parameter.
                var enabled = (bool)isEditableValueConverter.Convert(weekModel.Id, typeof(Button), item, System.Globalization.CultureInfo.CurrentCulture);
                var isCurrentWeek = (bool)isCurrentWeekValueConverter.Convert(weekModel.Id, typeof(Button), item, System.Globalization.CultureInfo.CurrentCulture);

                openWeekBtn.Enabled = enabled;
                // Invisible rather than Gone, so a disabled button still keeps its space in the
                // week layout.
                if (openWeekBtn.Enabled == false)
                {
                    openWeekBtn.Visibility = ViewStates.Invisible;
                }

                if (openWeekBtn.Enabled)
                {
                    openWeekBtn.Click += OpenWeek_Click;
                }

                // If more than one week reports as current, the last one in order sets
                // currentWeekNumber.
                if (isCurrentWeek)
                {
                    currentWeekNumber = weekModel.Number;
                    lblWeekNumber.SetTextColor(color);// Turn the text into orange
                }

                lblWeekNumber.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                lblWeekNumber.Text = weekModel.Name;

                week1_list.Adapter = new DraggableListAdapter(this, weekModel.ProgramVideos, UserTagOrderFor.MyProgram, null);

                // On TV devices, tapping a list item opens the workout detail.
                if (Xamarin.Essentials.DeviceInfo.Idiom == Xamarin.Essentials.DeviceIdiom.TV)
                {
                    week1_list.ItemClick += List_ItemClick;
                }

                btnAddWorkout.SetImageBitmap(bitmap);
                weeksLayout.AddView(schedule);


                // The cast works only after AddView, because the view was inflated with no parent
                // and gets its layout parameters from the RelativeLayout.
                ViewGroup.MarginLayoutParams margintParams = (ViewGroup.MarginLayoutParams)schedule.LayoutParameters;
                margintParams.LeftMargin = (int)(position * weekWidth * scale);

                schedule.LayoutParameters = margintParams;


                position++;
            }

            // Marks the weeks as built, which lets OnGlobalLayout perform the initial scroll.
            isLoaded = true;
        }

        private void List_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The adapter's items are assumed to be ProgramListVideoModel; the clicked position
            // indexes that list.
            DraggableListAdapter listAdapter = (DraggableListAdapter)((DraggableListView)sender).Adapter;

            ProgramListVideoModel item = listAdapter.Items.Cast<ProgramListVideoModel>().ToList()[e.Position];
            MyProgramListViewHolder.ShowWorkoutDetail(item);
        }

        /// <summary>
        /// A local preference flag is checked first. The view model is then asked whether the popup
        /// was already seen. The flag is written after that query whatever its result, so the
        /// dialog is considered at most once per app data.
        /// </summary>
        private async void ShowInfoDialog()
        {
            var sharedPreferences = GetSharedPreferences("fenvetro", FileCreationMode.Private);

            if (sharedPreferences.GetBoolean("ismyprograminfoshown", false))
            {
                return;//Prevent opening the dialog
            }
            var myProgramInfoViewModel = new MyProgramInfoViewModel();

            var isPopupSeen = await Task.Run(() =>
            {
                return myProgramInfoViewModel.IsPopupSeen();
            });

            var editor = sharedPreferences.Edit();
            editor.PutBoolean("ismyprograminfoshown", true);
            // Commit writes the preference synchronously before the dialog decision.
            editor.Commit();

            if (isPopupSeen)
            {
                return;
            }

            var dialogInfo = PopupHelper.ShowCustomDialog(this, Resource.Layout.dialogmyprograminfo, false);
            var btnOK = dialogInfo.FindViewById<Button>(Resource.Id.btnOK);
            btnOK.Click += (sender, e) =>
            {
                // MarkPopupSeen is started without being awaited, so the dialog closes
                // immediately.
                Task.Run(() =>
                {
                    return myProgramInfoViewModel.MarkPopupSeen();
                });
                dialogInfo.Dismiss();
                dialogInfo.Dispose();
            };

            var lblTitle = dialogInfo.FindViewById<TextView>(Resource.Id.lblTitle);
            lblTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            var lblNote = dialogInfo.FindViewById<TextView>(Resource.Id.lblNote);
            lblNote.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);

            var lblContent = dialogInfo.FindViewById<TextView>(Resource.Id.lblContent);
            lblContent.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
        }
    }
}
