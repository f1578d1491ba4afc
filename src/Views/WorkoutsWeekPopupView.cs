/*
 * Runs a dialog-styled screen for editing one week of the user's program. OnCreate loads the
 * program through the view model, keeps a snapshot of its videos for Cancel, and builds two extra
 * dialogs: a searchable workout picker and a delete confirmation. Messenger messages open these
 * dialogs and carry the day, week and video each action targets. Picking a workout publishes
 * ShouldUpdateViewMesage, and Cancel publishes ShouldCancelViewMesage with the snapshot. Save runs
 * SaveCore off the UI thread, copies server ids onto new entries, updates calendar events when
 * allowed, and returns to MyProgramView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using FenveTro.MVVM.ViewModels;
using Android.Util;
using Android.Graphics;
using Android.Graphics.Drawables;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using MvvmCross.Plugin.Messenger;
using FFImageLoading;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using Xamarin.Essentials;
using AndroidX.AppCompat.App;
using FenveTro.Android.Adapters;
using System.Threading.Tasks;
using FenveTro.MVVM.Services;
using MvvmCross;
using AndroidX.Core.Content;
using FenveTro.MVVM.Database.User;
using FenveTro.Android.Support.Extensions;
using Android.Text;
using static Android.App.DatePickerDialog;
using Android.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.Activity;
using FenveTro.MVVM.ViewModels.Base;
using MvvmCross.DroidX.RecyclerView;
using FenveTro.Android.Support.Program;
using Plugin.Calendars.Abstractions;
using Calendar = Plugin.Calendars.Abstractions.ICalendar;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using FenveTro.MVVM.Database.User.Models;
using FenveTro.MVVM.Extensions;
using FenveTro.MVVM.Database;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// With NoHistory set, Android finishes this activity once the user leaves it, so OnDestroy and
    /// its closing message follow any navigation away.
    /// </summary>
    [Activity(Label = "DORVEFEN YOGA", Theme = "@style/CustomDialogTheme", NoHistory = true)]
    public class WorkoutsWeekPopupView : BaseOActivity
    {
        Button btnCancel, btnSave, btnClose;
        /// <summary>
        /// This instance subscribes to the picker and delete messages in OnCreate.
        /// </summary>
        private IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        /// <summary>
        /// Holds the PopupOpenedMessage subscription so OnDestroy can release it.
        /// </summary>
        MvxSubscriptionToken _token;

        /// <summary>
        /// Hosts the workout picker list inflated from PopupList. Its Show and Dismiss calls are
        /// driven by messages and clicks, not by the activity lifecycle.
        /// </summary>
        Dialog builderSingle;

        WorkoutsWeekPopupViewModel vm;
        DialogListAdapter arrayAdapter;

        #region data must send and receive from calendar
        int day;
        int weekId;
        int weekNumber;
        DateTime programCreatedOn;
        /// <summary>
        /// Snapshot of the program videos taken right after loading. Cancel sends it in
        /// ShouldCancelViewMesage. It stays null if loading failed, and Cancel then publishes
        /// nothing.
        /// </summary>
        List<ProgramListVideoModel> cancelWeek;

        /// <summary>
        /// Publishes the update and cancel messages and performs the unsubscribes in OnDestroy. It
        /// is set to null at the end of OnDestroy.
        /// </summary>
        IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        #endregion

        #region delete video from popup
        ListView workoutList;
        MvxSubscriptionToken _token2;
        
        Dialog builderDelete;
        View deleteView;
        ImageButton btnYes, btnNo;
        /// <summary>
        /// Together with the day, week and optional workout id, this identifies which program entry
        /// the delete confirmation removes. OpenPopup sets all four from a DeleteConfirmMessage.
        /// </summary>
        private int videoToDelete;
        private int videoToDeleteDay;
        private int videoToDeleteWeek;
        /// <summary>
        /// When set, btnYes_Click matches entries by workout id instead of video id.
        /// </summary>
        private int? workoutId;
        #endregion
        public IDatabaseService DBService { get; set; }
        AlertDialog.Builder errorDialog;

        /// <summary>
        /// If there is no network, the error dialog is shown and the method returns before any view
        /// is found or any data is loaded. The null checks in OnResume, OnPause and OnDestroy let
        /// that early exit pass without exceptions.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                ShowErrorDialog("Network Connection", "You need cellular or Wi-Fi service to continue.");
                return;
            }

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetFinishOnTouchOutside(false);
            SetContentView(Resource.Layout.CalendarWorkoutsPopUp);
            SearchView searchView;
            var displayMetrics = Resources.DisplayMetrics;
            int dpWidth = ConvertPixelsToDp(displayMetrics.WidthPixels);
            int dpHeight = ConvertPixelsToDp(displayMetrics.HeightPixels);

            // Sizes the window from the raw screen pixels. For example, on a 1080x1920 screen the
            // window is 810 px wide (three quarters) and 1820 px tall (height minus 100), shifted
            // 20 px on the x axis.
            WindowManagerLayoutParams p = Window.Attributes;
            p.X = 20;
            p.Height = displayMetrics.HeightPixels - 100;
            p.Width = displayMetrics.WidthPixels * 3 / 4;
            Window.Attributes = p;

            RelativeLayout rl = FindViewById<RelativeLayout>(Resource.Id.dialog_relative_layout);
            btnCancel = FindViewById<Button>(Resource.Id.btn_cancel);
            btnSave = FindViewById<Button>(Resource.Id.btn_save);
            var listView1 = FindViewById<CorrectMvxRecyclerView>(Resource.Id.listView1);
            listView1.SetLayoutManager(new LinearLayoutManager(this) { Orientation = LinearLayoutManager.Vertical });

            listView1.SetScrollContainer(false);


            // This layout is not part of the activity's content. It becomes the content of
            // builderSingle further down, so its list and search box live inside that dialog.
            View view = this.LayoutInflater.Inflate(Resource.Layout.PopupList, null);
            // With a sample size of 1 and scaling turned off, both dialog backgrounds are decoded
            // at the drawable's full resolution, without density scaling.
            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InSampleSize = 1;
            options.InScaled = false;

            workoutList = view.FindViewById<ListView>(Resource.Id.workouts);
            searchView = view.FindViewById<SearchView>(Resource.Id.searchView1);
            searchView.QueryTextChange += SearchView_QueryTextChange;

            // On TV devices, the inner text field of the SearchView is found through its framework
            // id. A click on it explicitly raises the soft keyboard.
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                var searchViewId = searchView.Context.Resources.GetIdentifier("android:id/search_src_text", null, null);
                var etSearchPlate = (EditText)searchView.FindViewById(searchViewId);

                etSearchPlate.Click += (obj, args) =>
                {
                    LayoutMethods.ShowSoftInput(this, etSearchPlate);
                };
            }


            vm = (WorkoutsWeekPopupViewModel)ViewModel;
            // The loading dialog is dismissed inside the continuation, so it stays up until
            // GetMyProgram finishes, whether that succeeds or fails.
            PopupHelper.ShowLoadingDialog(this, "Loading");

            // The continuation moves onto the UI thread before it touches dialogs or adapters.
            vm.GetMyProgram().ContinueWith(task =>
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    if (vm.HasException)
                    {
                        // An expectation-failed session logs the user out, clears the security
                        // context and finishes the activity. The error message below is still
                        // shown in that case, and the return skips the adapter setup.
                        if (SessionContext.HasExpectationFailed)
                        {
                            vm.Logout();
                            SecurityContext.Clear();
                            Finish();
                        }

                        ErrorHandling.ShowErrorMessage("PopupWeek", this);
                        return;
                    }



                    cancelWeek = vm.ProgramModel.ProgramVideos.ToList();


                    // The picker starts bound to the full video list. workoutList_ItemClick
                    // resolves the selection by the adapter's item id against vm.Videos.
                    arrayAdapter = new DialogListAdapter(this, vm.Videos);
                    workoutList.Adapter = arrayAdapter;


                });
            });

            #region configure popup of change week number
            // Both handlers run on the main thread because each one shows a dialog.
            _token = messenger.SubscribeOnMainThread<PopupOpenedMessage>(OnVisibilityChange);
            _token2 = messenger.SubscribeOnMainThread<DeleteConfirmMessage>(OpenPopup);

            builderSingle = new Dialog(this, Resource.Style.CustomDialogTheme);

            RelativeLayout popUp = view.FindViewById<RelativeLayout>(Resource.Id.dialog_relative_layout);
            TextView UpdateWeek = view.FindViewById<TextView>(Resource.Id.tvNewWeek);
            UpdateWeek.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            UpdateWeek.SetTextColor(Color.ParseColor("#f1511a"));
            btnClose = view.FindViewById<Button>(Resource.Id.btnPopUpClose);
            using (var bitmap1 = BitmapFactory.DecodeResource(Resources, Resource.Drawable.alertAlterWeek, options))
            using (Drawable d = new BitmapDrawable(Resources, bitmap1))
            {
                popUp.Background = d;

            }
            builderSingle.SetContentView(view);
            // A transparent window background leaves only the layout's bitmap background visible
            // around the dialog content.
            builderSingle.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
            #endregion

            #region delete video configuration

            builderDelete = new Dialog(this, Resource.Style.CustomDialogTheme);

            deleteView = this.LayoutInflater.Inflate(Resource.Layout.PopupDelete, null);
            TextView message = deleteView.FindViewById<TextView>(Resource.Id.tv_confirm_delete_message);
            message.Text = "ARE YOU SURE YOU WANT\nTO DELETE THIS WORKOUT?";
            message.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnYes = deleteView.FindViewById<ImageButton>(Resource.Id.btn_yes);
            btnNo = deleteView.FindViewById<ImageButton>(Resource.Id.btn_no);
            btnYes.Click += btnYes_Click;
            btnNo.Click += btnNo_Click;

            RelativeLayout popUp1 = deleteView.FindViewById<RelativeLayout>(Resource.Id.delete_relative_layout);
            using (var bitmap1 = BitmapFactory.DecodeResource(Resources, Resource.Drawable.alertDelete, options))
            using (Drawable d = new BitmapDrawable(Resources, bitmap1))
            {
                popUp1.Background = d;

            }

            // The delete dialog has a fixed size of 320x130 dp converted to pixels. At density 2.0
            // that is 640x260 px.
            ViewGroup.LayoutParams windowParam =
                   new ViewGroup.LayoutParams((int)(320 * Resources.DisplayMetrics.Density),
                                              (int)(130 * Resources.DisplayMetrics.Density));

            builderDelete.SetContentView(deleteView, windowParam);
            builderDelete.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);

            #endregion
        }

        #region close popup configuration
        /// <summary>
        /// Click handlers are removed here and added again in OnResume, so each handler stays
        /// attached once per resumed period. They also depend on OnCreate having found the views.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            if (btnCancel != null)
                btnCancel.Click -= btnCancel_Click;
            if (btnSave != null)
                btnSave.Click -= btnSave_Click;
            if (btnClose != null)
                btnClose.Click -= btnClose_Click;

            if (workoutList != null)
                workoutList.ItemClick -= workoutList_ItemClick;

            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }
        protected override void OnResume()
        {
            base.OnResume();
            if (btnCancel != null)
                btnCancel.Click += btnCancel_Click;
            if (btnSave != null)
                btnSave.Click += btnSave_Click;
            if (btnClose != null)
                btnClose.Click += btnClose_Click;

            if (workoutList != null)
                workoutList.ItemClick += workoutList_ItemClick;

            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        /// <summary>
        /// Publishes a closed PopupOpenedMessage with zero ids and the current time, then releases
        /// both subscriptions, detaches the delete buttons and disposes the dialogs and builders.
        /// </summary>
        protected override void OnDestroy()
        {

            base.OnDestroy();
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new PopupOpenedMessage(this, false, 0, 0, DateTime.Now, 0));
            if (_token != null)
                _messenger.Unsubscribe<PopupOpenedMessage>(_token);
            if (_token2 != null)
                _messenger.Unsubscribe<DeleteConfirmMessage>(_token2);
            _messenger = null;
            if (btnYes != null)
                btnYes.Click -= btnYes_Click;
            if (btnNo != null)
                btnNo.Click -= btnNo_Click;
            builderDelete?.Dispose();
            builderSingle?.Dispose();
            errorDialog?.Dispose();
            GC.Collect();
        }
        #endregion

        /// <summary>
        /// Each text change stores the upper-cased query on the view model and rebinds the picker
        /// to a new adapter over VideosFiltered. Item clicks look up the video by id in vm.Videos,
        /// not by position, so a pick from a filtered list still maps to the full list.
        /// </summary>
        private void SearchView_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            vm.SearchStringForWorkouts = e.NewText.ToUpper();
            arrayAdapter = new DialogListAdapter(this, vm.VideosFiltered);
            workoutList.Adapter = arrayAdapter;

            vm.VideosFiltered.Clear();
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            builderDelete.Dismiss();
        }

        /// <summary>
        /// Finds the first program entry on the stored day and week that matches the stored target.
        /// Without a workout id, the match is on video id. With one, the match is on workout id,
        /// and a null VideoId on the found entry is set to -1 before deleting. Analytics logs
        /// "Custom Workout" when no entry matches. In that case nothing is deleted and the dialog
        /// stays open.
        /// </summary>
        private void btnYes_Click(object sender, EventArgs e)
        {
            ProgramListVideoModel video;
            if (!workoutId.HasValue)
            {
                video = vm.ProgramModel.ProgramVideos.Where(x => x.VideoId == videoToDelete && x.Day == videoToDeleteDay && x.WeekId == videoToDeleteWeek).FirstOrDefault();
            }
            else
            {
                video = vm.ProgramModel.ProgramVideos.Where(x => x.WorkoutId == workoutId && x.Day == videoToDeleteDay && x.WeekId == videoToDeleteWeek).FirstOrDefault();
                if (video != null)
                    video.VideoId = video.VideoId ?? -1;
            }

            analyticsService.LogClick("MyProgramDeleteWorkoutButton", video?.VideoName ?? "Custom Workout");
            if (video != null)
            {
                video.DeleteVideo.Execute();
                builderDelete.Dismiss();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            builderSingle.Dismiss();
        }

        /// <summary>
        /// The day, week and creation date are stored on every message, including close messages,
        /// and later used by workoutList_ItemClick. The picker is shown only when IsOpen is true.
        /// An exception from Show is written to the console and does not stop the activity.
        /// </summary>
        private void OnVisibilityChange(PopupOpenedMessage obj)
        {
            weekNumber = obj.WeekNumber;
            programCreatedOn = obj.ProgramCreatedOn;
            weekId = obj.WeekId;
            day = obj.Day;
            if (obj.IsOpen)
            {

                try
                {
                    builderSingle.Show();
                }
                catch (Exception ex)
                {
                    System.Console.Write(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends the snapshot only when both it and the program model exist. Either way, it
        /// navigates to MyProgramView with SaveWeeksPopup set to false and finishes.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (cancelWeek != null && vm.ProgramModel != null)
            {
                _messenger.Publish(new ShouldCancelViewMesage(this, cancelWeek, vm.ProgramModel.Id));
            }
            Intent backToPreviousView = new Intent(this, typeof(MyProgramView));
            backToPreviousView.PutExtra("SaveWeeksPopup", false);
            StartActivity(backToPreviousView);
            Finish();
        }

        /// <summary>
        /// Reopens this same view model through navigation, then finishes the current instance, so
        /// the screen is rebuilt and reloads its data.
        /// </summary>
        private async void ErrorHandling_Refresh(object sender, bool e)
        {
            await this.NavigateTo<WorkoutsWeekPopupViewModel>(true);
            Finish();
        }

        /// <summary>
        /// The new entry's ordinal is the count of entries already on that day whose IsCompleted is
        /// not -1. For example, a day with three entries, one of them at -1, gives ordinal 2. Id 0
        /// marks the entry as unsaved. btnSave_Click later finds such entries by Id 0 and fills in
        /// their ids from the save result. The entry is only published in a message, not added to
        /// ProgramVideos here.
        /// </summary>
        private void workoutList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var selectedVideo = vm.Videos.Where(x => x.Id == arrayAdapter.GetItemId(e.Position)).FirstOrDefault();
            var customIndex = vm.ProgramModel.ProgramVideos.Where(x => x.Day == day && x.IsCompleted != -1).Count();

            var addWorkout = new ProgramListVideoModel
            {
                Id = 0,
                Ordinal = customIndex,
                Day = day,
                VideoId = selectedVideo.Id,
                WeekId = weekId,
                VideoName = selectedVideo.Title,
                IsCompleted = 0,
                ProgramCreatedOn = programCreatedOn,
                WeekNumber = weekNumber,
                ExpCanSee = selectedVideo.ExpCanSee,
                ExpCanWatch = selectedVideo.ExpCanWatch,
                TrialCanSee = selectedVideo.TrialCanSee,
                TrialCanWatch = selectedVideo.TrialCanWatch,
                SubsCanSee = selectedVideo.SubsCanSee,
                SubsCanWatch = selectedVideo.SubsCanWatch,
                IsWeeklyGuide = selectedVideo.IsWeeklyGuide
            };
            analyticsService.LogClick("MyProgramAddWorkoutButton", addWorkout.VideoName);
            _messenger.Publish(new ShouldUpdateViewMesage(this, addWorkout));
            builderSingle.Dismiss();
        }

        /// <summary>
        /// Reads the stored default calendars first, then awaits SaveCore on a worker thread. A
        /// null result means the save failed. Both branches then give each unsaved entry (Id 0,
        /// IsCompleted not -1) the id of the result item with the same day, ordinal and video id.
        /// If several items match, the last one wins. For example, an entry with Day 2, Ordinal 1,
        /// VideoId 15 takes Id 412 from a result item with those three values.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            PopupHelper.ShowLoadingDialog(this, "Saving");
            analyticsService.LogClick(itemName: "EditProgramSaveButton");
            ProgramWeekEditModel result = null;
            Session.FromSelection = true;
            DBService = Mvx.IoCProvider.Resolve<IDatabaseService>();
            List<DefaultCalendar> defaultSelectedCalendar = DBService.GetItems<DefaultCalendar>();
            await Task.Run(() =>
            {
                result = vm.SaveCore();
            });

            // With a default calendar stored and calendar access allowed, the saved workouts are
            // added to the calendar and MyProgramView opens with SaveWeeksPopup false.
            if (defaultSelectedCalendar.Count != 0)
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    if (result != null)
                    {
                        foreach (var item in vm.ProgramModel.ProgramVideos)
                        {
                            if (item.Id == 0 && item.IsCompleted != -1)
                            {
                                foreach (var cItem in result.VideoList.Where(x =>
                                                                x.Day == item.Day &&
                                                                x.Ordinal == item.Ordinal &&
                                                                x.VideoId == item.VideoId))
                                {
                                    item.Id = cItem.Id;
                                }
                            }
                        }

                        // Without calendar access, the activity just finishes after a successful
                        // save, without starting MyProgramView here.
                        if (SessionContext.CanAccessCalendar)
                        {
                            AddWorkoutFromProgramToCalendar(result);

                            Intent backToPreviousView = new Intent(this, typeof(MyProgramView));
                            backToPreviousView.PutExtra("SaveWeeksPopup", false);
                            StartActivity(backToPreviousView);
                        }

                        Finish();
                    }
                    else
                    {
                        // On failure the activity stays open, so the user can try Save again after
                        // dismissing this message.
                        errorDialog = new AlertDialog.Builder(this, Resource.Style.MyCustomAlertDialogStyle);
                        errorDialog.SetTitle("My Program");
                        errorDialog.SetMessage("Could not save program changes.\nMake sure you are connected to the internet and try again.");
                        errorDialog.SetPositiveButton("Ok", (send, de) => { });
                        if (!IsFinishing)
                        {
                            errorDialog.Show();
                        }
                    }
                });
            }
            else
            {
                RunOnUiThread(() =>
                {
                    if (result != null)
                    {
                        foreach (var item in vm.ProgramModel.ProgramVideos)
                        {
                            if (item.Id == 0 && item.IsCompleted != -1)
                            {
                                foreach (var cItem in result.VideoList.Where(x =>
                                                                x.Day == item.Day &&
                                                                x.Ordinal == item.Ordinal &&
                                                                x.VideoId == item.VideoId))
                                {
                                    item.Id = cItem.Id;
                                }
                            }
                        }

                        PopupHelper.DismissLoadingDialog(this);
                        // With no default calendar stored, events from today onward are removed
                        // and MyProgramView opens with SaveWeeksPopup true instead of false.
                        if (SessionContext.CanAccessCalendar)
                        {
                            RemoveAllCalendarEventsFromStartingToday();
                            RemoveCalendarEventsFromCurrentDate();


                            Intent backToPreviousView = new Intent(this, typeof(MyProgramView));
                            backToPreviousView.PutExtra("SaveWeeksPopup", true);
                            StartActivity(backToPreviousView);

                        }

                        Finish();

                    }
                    else
                    {
                        PopupHelper.DismissLoadingDialog(this);
                        errorDialog = new AlertDialog.Builder(this, Resource.Style.MyCustomAlertDialogStyle);
                        errorDialog.SetTitle("My Program");
                        errorDialog.SetMessage("Could not save program changes.\nMake sure you are connected to the internet and try again.");
                        errorDialog.SetPositiveButton("Ok", (send, de) => { });
                        if (!IsFinishing)
                        {
                            errorDialog.Show();
                        }
                    }


                });
            }
        }

        /// <summary>
        /// The builder is created only when errorDialog is null. If an earlier save failure already
        /// created it, that builder's title, message and OK button are reused, and these arguments
        /// are ignored. Only a builder created here finishes the activity when OK is pressed.
        /// </summary>
        private void ShowErrorDialog(string errorTitle, string errorMessage)
        {
            if (errorDialog == null)
            {
                errorDialog = new AlertDialog.Builder(this, Resource.Style.MyCustomAlertDialogStyle);
                errorDialog.SetTitle(errorTitle);
                errorDialog.SetMessage(errorMessage);
                errorDialog.SetPositiveButton("OK", (sender, de) => { Finish(); });
            }
            if (!IsFinishing)
            {
                RunOnUiThread(() => errorDialog.Show());
            }

        }

        /// <summary>
        /// Stores the delete target from the message before showing the confirmation, so
        /// btnYes_Click reads the values of the latest message.
        /// </summary>
        private void OpenPopup(DeleteConfirmMessage obj)
        {
            videoToDelete = obj.VideoId;
            videoToDeleteDay = obj.Day;
            videoToDeleteWeek = obj.WeekId;
            workoutId = obj.WorkoutId;
            builderDelete.Show();
        }

        /// <summary>
        /// Divides by the display density and truncates. For example, 1080 px at density 2.625
        /// gives 411 dp.
        /// </summary>
        private int ConvertPixelsToDp(float pixelValue)
        {
            var dp = (int)((pixelValue) / Resources.DisplayMetrics.Density);
            return dp;
        }
    }
}
