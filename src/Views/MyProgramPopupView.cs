/*
 * Shows the user's workout program in a dialog-styled popup, one week at a time, so the static
 * SelectedWorkout can be added to it. OnCreate sizes the window and binds the controls. It then
 * starts LoadData, which fetches the program in the background and prepares WorkoutToAddProgram on
 * the view model. Messenger subscriptions let other code close the popup or trigger SaveWeeks.
 * SaveWeeks saves every week from the current one onward, updates the device calendar, and returns
 * to WorkoutsView. Week navigation moves the view model's zero-based PresentedWeekNumber and
 * refreshes the label, the arrow buttons and the week's videos.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace FenveTro.Android.Views
{
    [Activity(Label = "MyProgramPopupView", Theme = "@style/CustomDialogTheme", NoHistory = true)]
    public class MyProgramPopupView : BaseOActivity
    {
        MyProgramPopupViewModel viewModel;

        IMvxMessenger messenger;
        /// <summary>
        /// The tokens are static so a new popup instance can remove subscriptions left by an
        /// earlier one before it subscribes again.
        /// </summary>
        static MvxSubscriptionToken token;
        static MvxSubscriptionToken token1;

        View btnPreviousWeek;
        View btnNextWeek;
        View btnSave;
        View btnCancel;
        TextView tvWeekName;
        CorrectMvxRecyclerView recyclerView;

        /// <summary>
        /// Read in LoadData's continuation to build WorkoutToAddProgram, so it must be set before
        /// this popup loads its program.
        /// </summary>
        public static VideoResult SelectedWorkout;
        public IDatabaseService DBService { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetFinishOnTouchOutside(false);
            SetContentView(Resource.Layout.popup_my_program);

            // On a 1920x1080 display, the popup is offset 20 px in X, with a height of 980 px and
            // a width of 1440 px.
            var popupWindowLayoutParams = Window.Attributes;
            popupWindowLayoutParams.X = 20;
            popupWindowLayoutParams.Height = Resources.DisplayMetrics.HeightPixels - 100;
            popupWindowLayoutParams.Width = Resources.DisplayMetrics.WidthPixels * 3 / 4;
            Window.Attributes = popupWindowLayoutParams;

            viewModel = ((MyProgramPopupViewModel)ViewModel);

            // Opening another page sends a message that closes this popup
            messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // Old subscriptions are removed first so each message reaches only this instance.
            if (token != null)
            {
                messenger.Unsubscribe<DismissMyProgramPopupMessage>(token);
            }
            if (token1 != null)
            {
                messenger.Unsubscribe<SaveWeeksMyProgramPopupMessage>(token1);
            }

            // Bind controls
            btnPreviousWeek = FindViewById(Resource.Id.btnPreviousWeek);
            btnNextWeek = FindViewById(Resource.Id.btnNextWeek);
            tvWeekName = FindViewById<TextView>(Resource.Id.tvWeekName);
            recyclerView = FindViewById<CorrectMvxRecyclerView>(Resource.Id.recyclerView);
            btnSave = FindViewById(Resource.Id.btnSave);
            btnCancel = FindViewById(Resource.Id.btnCancelx);

            // Orientation 1 is LinearLayoutManager's vertical orientation.
            recyclerView.SetLayoutManager(new LinearLayoutManager(this) { Orientation = 1 });
            recyclerView.SetScrollContainer(false);

            btnPreviousWeek.Click += BtnPreviousWeek_Click;
            btnNextWeek.Click += BtnNextWeek_Click;
            btnCancel.Click += BtnCancel_Click;

            LoadData();
            // Subscriptions are made after LoadData has been started, and both handlers run on the
            // main thread.
            token = messenger.SubscribeOnMainThread<DismissMyProgramPopupMessage>(DismissPopup);
            token1 = messenger.SubscribeOnMainThread<SaveWeeksMyProgramPopupMessage>(SaveWeeks);
        }
        /// <summary>
        /// Returns to WorkoutsView with SaveWeeksPopup false, closes the loading dialog, and
        /// unsubscribes through DismissPopup.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(WorkoutsView));
            intent.PutExtra("SaveWeeksPopup", false);
            StartActivity(intent);
            Finish();
            PopupHelper.DismissLoadingDialog(this);
            DismissPopup(null);
        }
        protected override void OnResume()
        {
            // OnResume detaches the handler before attaching it, so one tap runs BtnCancel_Click
            // only once.
            btnCancel.Click -= BtnCancel_Click;
            btnCancel.Click += BtnCancel_Click;
            base.OnResume();
        }
        private void LoadData()
        {
            PopupHelper.ShowLoadingDialog(this, "Loading");
            // GetMyProgram runs on a background thread. The continuation has no UI scheduler, so
            // view updates inside it go through RunOnUiThread.
            Task.Run(() =>
            {
                viewModel.GetMyProgram();
               
            }).ContinueWith(task => {
                PopupHelper.DismissLoadingDialog(this);
                if (viewModel == null)
                {
                    PopupHelper.ShowAlertDialog(this, "My Program",
                    "Unable to load your program.\n\nMake sure you are connected to the internet and try again.", "OK", null, "", null);
                    return;
                }
                // When the session reports a failed expectation, the user is logged out and the
                // popup is closed. The error message is shown in either case.
                if (viewModel.HasException)
                {
                    if (SessionContext.HasExpectationFailed)
                    {
                        viewModel.Logout();
                        SecurityContext.Clear();
                        this.Finish();
                    }
                    ErrorHandling.ShowErrorMessage("Blood Sugar", this);
                    return;
                }
                else
                {
                    if (viewModel.ProgramModel == null)
                    {
                        PopupHelper.ShowAlertDialog(this, "My Program",
                            "Unable to load your program.\n\nMake sure you are connected to the internet and try again.", "OK", null, "", null);
                        return;
                    } 
                    else if (viewModel.ProgramModel.IsProgramCompleted)
                    {
                        SecurityContext.IsProgramFinished = true;
                        viewModel.ShowDashboardCommand.Execute();
                        this.Finish();
                    }
                    else if (viewModel.ProgramModel.UserProgramWeeks == null || viewModel.ProgramModel.UserProgramWeeks.Count == 0)
                    {
                        PopupHelper.ShowAlertDialog(this, "My Program",
                            "Unable to load your program.\n\nYou have no workout program.", "OK", null, "", null);
                    }
                    else if (viewModel.ProgramModel.IsSubscriberUsingTrialProgram)
                    {
                        PopupHelper.ShowAlertDialog(this, "My Program",
                            "We noticed that you are using a trial program. It is recommended for you to use a subscriber program for the best experience.", "OK", null, "", null);
                    }

                    // Copies the selected workout's fields into the model the view model adds to
                    // the program. Id 0 and the program's CreatedOn go with it.
                    viewModel.WorkoutToAddProgram = new ProgramListVideoModel
                    {
                        Id = 0,
                        IsWeeklyGuide = SelectedWorkout.IsWeeklyGuide,
                        VideoDifficulty = SelectedWorkout.Difficulty,
                        VideoId = SelectedWorkout.Id,
                        VideoName = SelectedWorkout.Title,
                        Duration = SelectedWorkout.Duration,
                        ExpCanSee = SelectedWorkout.ExpCanSee,
                        ExpCanWatch = SelectedWorkout.ExpCanWatch,
                        TrialCanSee = SelectedWorkout.TrialCanSee,
                        TrialCanWatch = SelectedWorkout.TrialCanWatch,
                        SubsCanSee = SelectedWorkout.SubsCanSee,
                        SubsCanWatch = SelectedWorkout.SubsCanWatch,
                        ProgramCreatedOn = viewModel.ProgramModel.CreatedOn
                    };
                    // Optional string fields are converted only when present: the date is parsed,
                    // and the timestamp is stored as its ASCII bytes.
                    if (SelectedWorkout.CreatedOn != null)
                    {
                        viewModel.WorkoutToAddProgram.CreatedOn = DateTime.Parse(SelectedWorkout.CreatedOn);
                    }
                    if (SelectedWorkout.Timestamp != null)
                    {
                        viewModel.WorkoutToAddProgram.Timestamp = Encoding.ASCII.GetBytes(SelectedWorkout.Timestamp);
                    }

                    // The label and arrow buttons are views, so they are updated on the UI thread.
                    // On TV the next-week button takes focus for remote navigation.
                    RunOnUiThread(() =>
                    {
                        UpdateWeekName();
                        UpdateWeekButtonStates();
                        if (DeviceInfo.Idiom == DeviceIdiom.TV)
                        {
                            btnNextWeek.RequestFocus();
                        }
                    });
                }
                PopupHelper.DismissLoadingDialog(this);

            });
        }
        
        private void SaveWeeks(object sender)
        {
            PopupHelper.ShowLoadingDialog(this, "Saving");
            List<ProgramListWeekModel> programWeeks = new List<ProgramListWeekModel>();
            // GetCurrentWeek is one-based, so subtracting 1 gives a list index. With 8 weeks and
            // current week 3, GetRange(2, 6) takes weeks 3 through 8.
            int currentWeek = GetCurrentWeek() - 1;
            programWeeks = viewModel.ProgramModel.UserProgramWeeks.GetRange(currentWeek, viewModel.ProgramModel.UserProgramWeeks.Count - currentWeek);
            List<ProgramWeekEditModel> resultList = new List<ProgramWeekEditModel>();
            DBService = Mvx.IoCProvider.Resolve<IDatabaseService>();
            // An empty DefaultCalendar table selects the first path. Weeks are saved, and then
            // existing calendar events from today on are removed instead of new ones being added.
            var check = DBService.GetItems<DefaultCalendar>();
            if (check.Count == 0)
            {
                Task.Run(() =>
                {
                    foreach (var week in programWeeks)
                    {
                        viewModel.SaveProgramWeeks(week);
                    }
                }).ContinueWith((arg) =>
                {
                    DismissPopup(null);
                    PopupHelper.DismissLoadingDialog(this);
                    // WorkoutsView is opened with SaveWeeksPopup true only when calendar access is
                    // allowed.
                    if (SessionContext.CanAccessCalendar)
                    {
                        RemoveAllCalendarEventsFromStartingToday();
                        RemoveCalendarEventsFromCurrentDate();
                        var intent = new Intent(this, typeof(WorkoutsView));
                        intent.PutExtra("SaveWeeksPopup", true);
                        StartActivity(intent);
                    }
                    
                });
                
                return;
            }
            
            // Otherwise each saved week's result is kept, added to the calendar when access is
            // allowed, and WorkoutsView is opened with SaveWeeksPopup false.
            Task.Run(() =>
            {
                foreach (var week in programWeeks)
                {
                    resultList.Add(viewModel.SaveProgramWeeks(week));
                }
                if (SessionContext.CanAccessCalendar)
                {
                    foreach (var week in resultList)
                    {
                        AddWorkoutFromProgramToCalendar(week);
                    }
                }
            }).ContinueWith((arg) =>
            {
                DismissPopup(null);
                PopupHelper.DismissLoadingDialog(this);
                var intent = new Intent(this, typeof(WorkoutsView));
                intent.PutExtra("SaveWeeksPopup", false);
                StartActivity(intent);
            });    
        }

        /// <summary>
        /// PresentedWeekNumber is decremented first, so the buttons, the label and the loaded
        /// videos all reflect the new week.
        /// </summary>
        private void BtnPreviousWeek_Click(object sender, EventArgs e)
        {
            viewModel.PresentedWeekNumber--;
            UpdateWeekButtonStates();
            UpdateWeekName();
            viewModel.ProgramVideos = viewModel.GetProgramVideos(viewModel.PresentedWeekNumber);
        }

        private void BtnNextWeek_Click(object sender, EventArgs e)
        {
            viewModel.PresentedWeekNumber++;
            UpdateWeekButtonStates();
            UpdateWeekName();
            viewModel.ProgramVideos = viewModel.GetProgramVideos(viewModel.PresentedWeekNumber);
        }
        /// <summary>
        /// Both subscriptions are removed before the activity finishes, so later messages no longer
        /// reach this instance.
        /// </summary>
        private void DismissPopup(object sender)
        {
            if (messenger != null)
            {
                messenger.Unsubscribe<DismissMyProgramPopupMessage>(token);
                messenger.Unsubscribe<SaveWeeksMyProgramPopupMessage>(token1);
            }
            this.Finish();
        }

        /// <summary>
        /// Counts weeks from the program's creation date, starting a new week each Sunday. It
        /// returns 1 for the week that contains CreatedOn.
        /// </summary>
        private int GetCurrentWeek()
        {
            DateTime beginDate = viewModel.ProgramModel.CreatedOn;
            int days = (DateTime.Now.Date - beginDate.Date).Days;
            // DayOfWeek runs from Sunday=0 to Saturday=6. From a Wednesday (3), 10 days gives
            // 3+3=6 and week 2. 12 days gives 5+3=8>6, so week 3.
            int theDayOfWeek = days % 7 + (int)beginDate.DayOfWeek;
            int result = days / 7 + 1;

            if (theDayOfWeek > 6) result++;
            return result;
        }

        private void UpdateWeekName()
        {
            // PresentedWeekNumber is zero-based, so index 0 is shown as WEEK 1.
            tvWeekName.Text = string.Format("WEEK {0}", viewModel.PresentedWeekNumber + 1);
        }

        private void UpdateWeekButtonStates()
        {
            // The zero-based index is compared with the one-based current week, so the previous
            // button stays hidden up to the current week. With current week 3, index 2 hides it
            // and index 3 shows it.
            if (viewModel.PresentedWeekNumber == 0 || viewModel.PresentedWeekNumber < GetCurrentWeek())
            {
                btnPreviousWeek.Visibility = ViewStates.Invisible;
            }
            else
            {
                btnPreviousWeek.Visibility = ViewStates.Visible;
            }

            // The next button is hidden on the last index, ProgramWeekCount - 1.
            if (viewModel.PresentedWeekNumber == viewModel.ProgramWeekCount - 1)
            {
                btnNextWeek.Visibility = ViewStates.Invisible;
            }
            else
            {
                btnNextWeek.Visibility = ViewStates.Visible;
            }
        }

    }
}
