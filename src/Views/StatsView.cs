/*
 * An Android activity shows a user's workout log: a list of completed workouts, weekly charts for
 * calories, average heart rate and rating, and a detail panel for one workout with heart-rate,
 * zone and completion charts. OnCreate binds and styles the views by screen size, loads stats
 * through the StatsViewModel on a background task, and then calls DisplayUI. DisplayUI fills the
 * list and weekly charts from vm.Model and, when vm.WorkoutId is set, fills the detail panel from
 * vm.WorkoutModel. OnResume attaches the handlers and OnPause detaches them; the radio filter,
 * list clicks, deletion and the error-refresh event each reload data and call DisplayUI again.
 * setPlotModel and SetPieZone build the OxyPlot models. The view model, the adapter's static
 * SelectedItem and the workoutId and workoutPosition fields carry the current selection from one
 * handler to the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using FenveTro.Android.Adapters;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;
using FenveTro.Android.Support;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Sensor-driven landscape lets the screen turn between the two landscape orientations but
    /// never to portrait.
    /// </summary>
    [Activity(Label = "Tracker", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class StatsView : BaseOActivity
    {
        ListView workoutList;
        TextView txtDuration;
        TextView txtCal;
        TextView txtHr;
        TextView txtHeader;
        TextView txtZone;
        TextView txtComplete;
        TextView txtMemSince;
        TextView txtWork;
        TextView txtSumHr;
        RelativeLayout workoutLayout;
        RelativeLayout summaryLayout;
        RelativeLayout rootLayout;
        PlotView plotView;
        PlotView plotHr;
        PlotView plotCal;
        PlotView plotRate;
        PlotView plotStatsComplete;
        PlotView plotStatsZone;
        Button btnAvgHr;
        Button btnCal;
        Button btnRate;
        RadioGroup selectWorkout;
        /// <summary>
        /// Cast from the base ViewModel in OnCreate before the first await, so it is already set
        /// when OnResume attaches the handlers that read from it.
        /// </summary>
        StatsViewModel vm;
        Button btnStats, btnMsr, btnAchi, btnProgPic;
        TextView txtStatPoints;
        TextView txtBonusText;
        TextView txtBonusStatsPoints;
        /// <summary>
        /// DisplayUI rebuilds this from the latest workout entries each time it runs, so the delete
        /// handler and the list-click handler act on whichever instance is current.
        /// </summary>
        WorkoutStatsListAdapter sadapter;
        AndroidX.AppCompat.App.AlertDialog.Builder errorDialog;
        /// <summary>
        /// DisplayUI resets this to 0 and advances it while it searches the entries for
        /// vm.WorkoutId; the value it reaches becomes the list selection.
        /// </summary>
        int count;
        TextView txtAboveZone;
        TextView txtBelowZone;
        TextView txtStatsZoneText;
        Button btnLeaderboard;
        View btnDelete;
        /// <summary>
        /// Id of the workout shown in the detail panel, copied from the loaded workout model; the
        /// delete confirmation passes it to DeleteWorkoutLog.
        /// </summary>
        int workoutId;
        /// <summary>
        /// List position of the shown workout, assigned together with
        /// WorkoutStatsListAdapter.SelectedItem; the delete handler passes it to the adapter's
        /// RemoveItem.
        /// </summary>
        int workoutPosition;
        public static bool calledStat;

        /// <summary>
        /// Because this is async void, control returns to the framework at the first await, and
        /// OnResume attaches the handlers while stats are still loading. The rest of the method
        /// then resumes on the UI thread.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Create your application here
            SetContentView(Resource.Layout.Stats);


            analyticsService.LogScreen("Logs");

            // The expired check runs first, so an expired account shows only the expired message
            // even when the grace-period flag is also set.
            if (FenveTro.MVVM.SecurityContext.UserRoleType.Equals("Expired"))
            {
                // Account expired need to update
                this.ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (FenveTro.MVVM.SecurityContext.IsGracePeriod)
            {
                this.ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }
            // SelectedMenu is static on CustomAdapter, so the value 3 stays in place after this
            // activity closes.
            CustomAdapter.SelectedMenu = 3;
            var orange = Color.ParseColor("#f1511a");

            btnStats = base.FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = base.FindViewById<Button>(Resource.Id.btnMsr);
            btnAchi = base.FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = base.FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = base.FindViewById<Button>(Resource.Id.btnLeaderboard);
            btnDelete = FindViewById(Resource.Id.btnDelete);

            // Layouts other than SizeNormal give the nav buttons the FontDcc typeface and put the
            // drawable above the stats button's text as a compound icon. The normal layout instead
            // uses the drawable as that button's whole background.
            if (FenveTro.Android.Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnStats.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);

                btnStats.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.ContextCompat.GetDrawable(this, Resource.Drawable.logs_orange), null, null);
                btnStats.SetTextColor(orange);
            }
            else
            {
                btnStats.SetBackgroundResource(Resource.Drawable.logs_orange);
            }

            FenveTro.Android.Session.SetupStatsImages(this);

            workoutList = base.FindViewById<ListView>(Resource.Id.workoutList);
            selectWorkout = base.FindViewById<RadioGroup>(Resource.Id.selectWorkout);
            summaryLayout = base.FindViewById<RelativeLayout>(Resource.Id.linearSummaryLayout);

            // A divider height of 0 removes the gaps between list rows.
            workoutList.DividerHeight = 0;
            vm = (StatsViewModel)ViewModel;

            rootLayout = base.FindViewById<RelativeLayout>(Resource.Id.rootLayout);


            // With no network connection, the summary, the root layout and the filter radio group
            // are hidden. summaryLayout is set back to Visible further down in this method.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                summaryLayout.Visibility = rootLayout.Visibility = selectWorkout.Visibility = ViewStates.Gone;
            }

            workoutLayout = base.FindViewById<RelativeLayout>(Resource.Id.workoutLayout);
            // The detail panel starts hidden. It is shown when a row is picked in the list or when
            // DisplayUI restores a nonzero vm.WorkoutId.
            workoutLayout.Visibility = ViewStates.Gone;

            TextView txtMemSinceText = base.FindViewById<TextView>(Resource.Id.txtMemSinceText);
            txtMemSince = base.FindViewById<TextView>(Resource.Id.txtMemSince);

            TextView txtWorkText = base.FindViewById<TextView>(Resource.Id.txtWorkText);
            txtWork = base.FindViewById<TextView>(Resource.Id.txtWork);

            TextView txtSumHrText = base.FindViewById<TextView>(Resource.Id.txtSumHrText);
            txtSumHr = base.FindViewById<TextView>(Resource.Id.txtSumHr);
            TextView sumHrLabel = base.FindViewById<TextView>(Resource.Id.txtSumHrLabel);

            TextView txtDurationText = base.FindViewById<TextView>(Resource.Id.txtDurationText);
            txtDuration = base.FindViewById<TextView>(Resource.Id.txtDuration);
            TextView txtCalText = base.FindViewById<TextView>(Resource.Id.txtCalText);
            txtCal = base.FindViewById<TextView>(Resource.Id.txtCal);
            TextView txtHrText = base.FindViewById<TextView>(Resource.Id.txtHrText);
            txtHr = base.FindViewById<TextView>(Resource.Id.txtHr);
            txtHeader = base.FindViewById<TextView>(Resource.Id.txtHeader);
            TextView youRateThisWorkoutLabel = base.FindViewById<TextView>(Resource.Id.ratedLabel);
            TextView txtCompleteText = base.FindViewById<TextView>(Resource.Id.txtCompleteText);
            // The embedded newline splits the label over two lines.
            youRateThisWorkoutLabel.Text = "YOU RATED \n THIS WORKOUT";

            txtAboveZone = base.FindViewById<TextView>(Resource.Id.txtAboveZone);
            txtBelowZone = base.FindViewById<TextView>(Resource.Id.txtBelowZone);
            txtZone = base.FindViewById<TextView>(Resource.Id.txtZone);
            txtComplete = base.FindViewById<TextView>(Resource.Id.txtComplete);
            plotStatsComplete = base.FindViewById<PlotView>(Resource.Id.plotStatsComplete);
            plotStatsZone = base.FindViewById<PlotView>(Resource.Id.plotStatsZone);
            txtStatsZoneText = base.FindViewById<TextView>(Resource.Id.txtStatsZoneText);

            TextView txtStatusPointsText = base.FindViewById<TextView>(Resource.Id.txtStatusPointsText);
            TextView txtDcc4Text = base.FindViewById<TextView>(Resource.Id.txtDcc4Text);
            TextView txtDcc3Text = base.FindViewById<TextView>(Resource.Id.txtDcc3Text);
            TextView txtDcc2Text = base.FindViewById<TextView>(Resource.Id.txtDcc2Text);
            txtStatPoints = base.FindViewById<TextView>(Resource.Id.txtStatPoints);
            txtBonusStatsPoints = base.FindViewById<TextView>(Resource.Id.txtBonusStatsPoints);
            txtBonusText = base.FindViewById<TextView>(Resource.Id.txtBonusText);

            txtCal.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtDurationText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtDuration.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtCalText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtHrText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtHr.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtHeader.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            youRateThisWorkoutLabel.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtSumHr.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtSumHrText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtWorkText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtWork.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtMemSinceText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtMemSince.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            sumHrLabel.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtComplete.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtCompleteText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtStatusPointsText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtStatPoints.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtBonusStatsPoints.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            txtBonusText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);

            // These views are looked up by id, and the lookup may return null in some layouts, so
            // each is null-checked. The txtDcc3Text check alone guards all three of the Dcc
            // labels.
            if (txtDcc3Text != null)
            {
                txtDcc4Text.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
                txtDcc3Text.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
                txtDcc2Text.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            }

            if (txtAboveZone != null)
            {
                txtAboveZone.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            }
            if (txtBelowZone != null)
            {
                txtBelowZone.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            }
            if (txtZone != null)
            {

                txtZone.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            }
            if (txtStatsZoneText != null)
            {
                txtStatsZoneText.SetTypeface(FenveTro.Android.Session.FontDcc, TypefaceStyle.Normal);
            }
            var color = Color.ParseColor("#2ba9e0");
            txtCal.SetTextColor(color); 
            txtHr.SetTextColor(color);
            youRateThisWorkoutLabel.SetTextColor(color);
            txtDuration.SetTextColor(color);
            txtMemSince.SetTextColor(color);
            txtSumHr.SetTextColor(color);
            txtWork.SetTextColor(color);
            txtStatPoints.SetTextColor(color);
            txtBonusStatsPoints.SetTextColor(color);

            btnAvgHr = base.FindViewById<Button>(Resource.Id.btnAvgHr);
            btnCal = base.FindViewById<Button>(Resource.Id.btnCal);
            btnRate = base.FindViewById<Button>(Resource.Id.btnRate);

            plotView = base.FindViewById<PlotView>(Resource.Id.plotStats);
            plotCal = base.FindViewById<PlotView>(Resource.Id.plotStatsCal);
            plotHr = base.FindViewById<PlotView>(Resource.Id.plotStatsHr);
            plotRate = base.FindViewById<PlotView>(Resource.Id.plotStatsRate);

            // An InSampleSize of 4 makes the decoder return a bitmap at a quarter of the width and
            // height, one sixteenth of the pixels, which keeps the full-screen background small in
            // memory.
            var options = new BitmapFactory.Options { InSampleSize = 4 };
            // Large layouts use the StatsGrey background with tinted labels. The normal layout
            // uses StatsPicture1 with white labels and switches the list adapter to its phone
            // layout.
            if (FenveTro.Android.Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                using (var background = BitmapFactory.DecodeResource(Resources, Resource.Drawable.StatsGrey, options))
                using (var image = new BitmapDrawable(Resources, background))
                {
                    rootLayout.Background = image;
                }
                sumHrLabel.SetTextColor(color);
                txtHeader.SetTextColor(color);
                txtCompleteText.SetTextColor(orange);
            }
            else
            {
                using (var background = BitmapFactory.DecodeResource(Resources, Resource.Drawable.StatsPicture1, options))
                using (var image = new BitmapDrawable(Resources, background))
                {
                    rootLayout.Background = image;
                }
                sumHrLabel.SetTextColor(Color.White);
                txtHeader.SetTextColor(Color.White);
                // IsPhoneLayout is static, so it stays true for every adapter built later in the
                // same process.
                WorkoutStatsListAdapter.IsPhoneLayout = true;
            }

            summaryLayout.Visibility = ViewStates.Visible;
            workoutLayout.Visibility = ViewStates.Gone;

            // The loading dialog stays up during the background load, and each exit path below
            // dismisses it.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            // Filter 1 is the value selectWorkout_CheckedChange uses for the ALL button, so the
            // first load matches that choice.
            await Task.Run(() => vm.GetStats(1));

            // An unsupported app version logs out and closes the screen without calling DisplayUI.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                PopupHelper.DismissLoadingDialog(this);
                Finish();
                return;
            }
            // When the version has not yet been checked, the loading dialog is dismissed before
            // the recommend-version dialog appears; DisplayUI still runs afterward.
            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.DismissLoadingDialog(this);
                PopupHelper.ShowRecommendVersionDialog(this, null);
            }
            DisplayUI();
            PopupHelper.DismissLoadingDialog(this);
        }
        /// <summary>
        /// Removes every handler that OnResume adds, so repeated pause and resume cycles never
        /// leave a handler subscribed twice and firing twice.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            if (btnAvgHr != null)
            {
                btnAvgHr.Click -= btnAvgHr_Click;
                btnCal.Click -= btnCal_Click;
                btnRate.Click -= btnRate_Click;
            }

            workoutList.ItemClick -= WorkoutList_ItemClick;
            selectWorkout.CheckedChange -= selectWorkout_CheckedChange;
            btnDelete.Click -= BtnDelete_Click;
            
            if (btnStats != null)
            {
                btnStats.Click -= btnStats_Click;
                btnMsr.Click -= btnMsr_Click;
                btnProgPic.Click -= btnProgPic_Click;
                btnAchi.Click -= btnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }

            // Refresh is reached through the type name, so it is a static event; leaving this
            // handler attached would keep the activity referenced and reloading after it stops.
            FenveTro.Android.Support.ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;

            GC.Collect();
        }

        /// <summary>
        /// Reattaches the handlers in the same groups that OnPause removes. The version check runs
        /// first, so an unsupported app finishes before any handler is attached.
        /// </summary>
        protected override void OnResume()
        {
            try
            {
                base.OnResume();

                if (!SessionContext.IsAppVersionSupported)
                {
                    TriggerLogout();
                    this.Finish();
                    return;
                }
                if (!FenveTro.MVVM.SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this, null);
                }

                // Each null check covers the whole group of buttons that follows it.
                if (this.btnAvgHr != null)
                {
                    btnAvgHr.Click += btnAvgHr_Click;
                    btnCal.Click += btnCal_Click;
                    btnRate.Click += btnRate_Click;
                }
                
                workoutList.ItemClick += WorkoutList_ItemClick;
                selectWorkout.CheckedChange += selectWorkout_CheckedChange;
                btnDelete.Click += BtnDelete_Click;
                
                if (btnStats != null)
                {
                    btnStats.Click += btnStats_Click;
                    btnMsr.Click += btnMsr_Click;
                    btnProgPic.Click += btnProgPic_Click;
                    btnAchi.Click += btnAchi_Click;
                    btnLeaderboard.Click += BtnLeaderboard_Click;
                }

                FenveTro.Android.Support.ErrorHandling.Refresh += ErrorHandling_RefreshAsync;
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>
        /// The diamond images held on Session are shared static bitmaps. They are disposed and set
        /// to null here, and Diamond1Large alone decides whether all ten are treated as present.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (FenveTro.Android.Session.Diamond1Large != null)
            {
                FenveTro.Android.Session.Diamond1Large.Dispose();
                FenveTro.Android.Session.Diamond2Large.Dispose();
                FenveTro.Android.Session.Diamond3Large.Dispose();
                FenveTro.Android.Session.Diamond4Large.Dispose();
                FenveTro.Android.Session.Diamond5Large.Dispose();

                FenveTro.Android.Session.Diamond1Small.Dispose();
                FenveTro.Android.Session.Diamond2Small.Dispose();
                FenveTro.Android.Session.Diamond3Small.Dispose();
                FenveTro.Android.Session.Diamond4Small.Dispose();
                FenveTro.Android.Session.Diamond5Small.Dispose();

                FenveTro.Android.Session.Diamond1Large = null;
                FenveTro.Android.Session.Diamond2Large = null;
                FenveTro.Android.Session.Diamond3Large = null;
                FenveTro.Android.Session.Diamond4Large = null;
                FenveTro.Android.Session.Diamond5Large = null;

                FenveTro.Android.Session.Diamond1Small = null;
                FenveTro.Android.Session.Diamond2Small = null;
                FenveTro.Android.Session.Diamond3Small = null;
                FenveTro.Android.Session.Diamond4Small = null;
                FenveTro.Android.Session.Diamond5Small = null;
            }
            // SelectedItem is static on the adapter, so it is reset to 0 to stop the next
            // StatsView from starting with this instance's selected row.
            WorkoutStatsListAdapter.SelectedItem = 0;
        }
        
        /// <summary>
        /// Each navigation button executes its view-model command and then finishes this activity,
        /// so the activity does not stay on the back stack.
        /// </summary>
        private void btnAchi_Click(object sender, EventArgs e)
        {
            vm.ShowScorecard.Execute(null);
            this.Finish();
        }

        private void btnMsr_Click(object sender, EventArgs e)
        {
            vm.ShowMeasureCommand.Execute(null);
            this.Finish();
        }
        private void btnStats_Click(object sender, EventArgs e)
        {
            vm.ShowStatsCommand.Execute(null);
            this.Finish();
        }

        private void btnProgPic_Click(object sender, EventArgs e)
        {
            vm.ShowProgressPicsCommand.Execute(null);
            this.Finish();
        }

        /// <summary>
        /// Raised through the static ErrorHandling.Refresh event. It reloads with filter 1 whatever
        /// radio button is checked and redraws through DisplayUI, without showing a loading dialog.
        /// </summary>
        async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            await Task.Run(() => vm.GetStats(1));
            DisplayUI();
        }

        void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            vm.ShowLeaderboardCommand.Execute(null);
            Finish();
        }

        /// <summary>
        /// The filter comes from the radio button's text. Text containing "ALL" gives 1, "DORVEFEN"
        /// gives 2, and anything else gives 3. ALL is tested first.
        /// </summary>
        async void selectWorkout_CheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            FenveTro.Android.Support.PopupHelper.ShowLoadingDialog(this, "Loading");

            StatsViewModel model = (StatsViewModel)ViewModel;
            // The checked button is found from the id in the event args, and its visible text, not
            // its id, decides the filter.
            RadioButton btn = FindViewById<RadioButton>(e.CheckedId);
            int filter = 1;
            if (btn.Text.Contains("ALL"))
            {
                analyticsService.LogScreen("Logs");
                filter = 1;
            }
            else if (btn.Text.Contains("DORVEFEN"))
            {
                analyticsService.LogScreen("LogsDORVEFENWorkoutScreen");
                filter = 2;
            }
            else
            {
                analyticsService.LogScreen("LogsCustomWorkoutScreen");
                filter = 3;
            }
            await Task.Run(() => model.GetStats(filter));
            // DisplayUI is async void and is not awaited, so the dismiss below can run before
            // DisplayUI finishes its own awaited reload of the selected workout.
            DisplayUI();
            FenveTro.Android.Support.PopupHelper.DismissLoadingDialog(this);
        }

        /// <summary>
        /// The three weekly charts share one spot. Each button shows its own chart and makes the
        /// other two Invisible, which hides them but keeps their space in the layout, unlike Gone.
        /// </summary>
        void btnRate_Click(object sender, EventArgs e)
        {
            plotCal.Visibility = ViewStates.Invisible;
            plotHr.Visibility = ViewStates.Invisible;
            plotRate.Visibility = ViewStates.Visible;
        }

        void btnCal_Click(object sender, EventArgs e)
        {
            plotCal.Visibility = ViewStates.Visible;
            plotHr.Visibility = ViewStates.Invisible;
            plotRate.Visibility = ViewStates.Invisible;
        }

        void btnAvgHr_Click(object sender, EventArgs e)
        {
            plotCal.Visibility = ViewStates.Invisible;
            plotHr.Visibility = ViewStates.Visible;
            plotRate.Visibility = ViewStates.Invisible;
        }
        /// <summary>
        /// Asks for confirmation before deleting. SetCancelable(false) means only Yes or No closes
        /// the dialog.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("DeleteWorkoutStatsButton", vm?.WorkoutModel?.Id.ToString());
            AlertDialog.Builder alertDialog = new AlertDialog.Builder(this);
            alertDialog.SetTitle("Warning Message");
            alertDialog.SetMessage("Are you sure? If you remove this workout from your logs, all records related to this workout will be removed.");
            alertDialog.SetCancelable(false);
            // Yes deletes workoutId on a background task. It then either reports the failure or
            // removes the row at workoutPosition, and in both cases it reloads with filter 1 and
            // redraws.
            alertDialog.SetPositiveButton("Yes", async (a, c) =>
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");
                await Task.Run(() =>
                {
                    vm.DeleteWorkoutLog(workoutId);
                });
                if (vm.HasException)
                {
                    // RunOnUiThread keeps the toast on the main thread.
                    this.RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, "An error occured deleting this workout. Please try again later.", ToastLength.Long).Show();
                    });
                }
                else
                {
                    // If RemoveItem returns true, the adapter's item id at the current
                    // SelectedItem becomes vm.WorkoutId, so the DisplayUI call below opens that
                    // workout. If it returns false, the screen goes back to the summary and
                    // WorkoutId is set to 0, so DisplayUI skips the detail panel.
                    bool isDeleted = sadapter.RemoveItem(workoutPosition);
                    if (isDeleted)
                        vm.WorkoutId = (int)sadapter.GetItemId(FenveTro.Android.Adapters.WorkoutStatsListAdapter.SelectedItem);
                    else
                    {
                        summaryLayout.Visibility = ViewStates.Visible;
                        workoutLayout.Visibility = ViewStates.Gone;
                        vm.WorkoutId = 0;
                    }
                        
                }
                // DisplayUI rebuilds sadapter from the reloaded entries, replacing the adapter
                // that the row was just removed from.
                await Task.Run(() => vm.GetStats(1));
                DisplayUI();
                FenveTro.Android.Support.PopupHelper.DismissLoadingDialog(this);
            });
            // No only disposes the builder; nothing is deleted.
            alertDialog.SetNegativeButton("No", (a, c) =>
            {
                alertDialog.Dispose();
            });
            // IsFinishing is checked because showing a dialog for an activity that is closing can
            // throw.
            if (!this.IsFinishing)
                alertDialog.Show();
        }


        /// <summary>
        /// Selecting a row stores its position in the static SelectedItem and calls
        /// NotifyDataSetChanged so the rows are redrawn with the new selection. An item id of 0
        /// switches back to the summary without loading anything.
        /// </summary>
        async void WorkoutList_ItemClick(object sender, AdapterView.ItemClickEventArgs ee)
        {
            this.workoutPosition = WorkoutStatsListAdapter.SelectedItem = ee.Position;
            sadapter.NotifyDataSetChanged();
            if (ee.Id == 0)
            {
                summaryLayout.Visibility = ViewStates.Visible;
                workoutLayout.Visibility = ViewStates.Gone;
                return;
            }
            PopupHelper.ShowLoadingDialog(this, "Loading");
            // WorkoutStats fills vm.WorkoutModel on a background task. If the model is still null
            // afterward, the dialog is closed and both panels stay as they were.
            await System.Threading.Tasks.Task.Run(() => vm.WorkoutStats((int)ee.Id));
            analyticsService.LogClick("IndividualWorkoutSummaryClicked", vm.WorkoutModel?.Name);

            var model = vm.WorkoutModel;

            if (model == null)
            {
                PopupHelper.DismissLoadingDialog(this);
                return;
            }
            this.workoutId = model.Id;
            if (vm.WorkoutModel != null)
            {
                if (txtStatPoints != null)
                {
                    txtStatPoints.Text = vm.WorkoutModel.Points.ToString();
                }
                if (txtBonusStatsPoints != null)
                {
                    txtBonusStatsPoints.Text = vm.WorkoutModel.BonusPoints.ToString();
                }
            }

            // Old series are cleared before new models are assigned. The clear for the zone chart
            // sits inside the plotStatsComplete check.
            if (plotStatsComplete != null)
            {
                if (plotStatsComplete.Model != null)
                {
                    plotStatsComplete.Model.Series.Clear();
                }
                if (plotStatsZone.Model != null)
                {
                    plotStatsZone.Model.Series.Clear();
                }
            }
            
            if (summaryLayout != null)
            {
                summaryLayout.Visibility = ViewStates.Gone;
            }
            if (workoutLayout != null)
            {
                workoutLayout.Visibility = ViewStates.Visible;
            }

            if (txtCal != null)
            {
                txtCal.Text = model.CaloriesBurned.ToString();
            }
            if (txtDuration != null)
            {
                txtDuration.Text = model.FormatDuration(model.Duration);
            }

            if (txtHeader != null)
            {
                txtHeader.Text = model.Name + " - " + model.FormattedCompletedOn;
            }

            if (txtHr != null)
            {
                txtHr.Text = model.AvgHeartRate + " bpm";
            }

            // Zone texts are written only on the SizeNormal layout, and a null percentage shows as
            // 0.
            if (Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                if (model.PercentInZone != null)
                {
                    txtZone.Text = model.PercentInZone + "%";
                }
                else
                {
                    txtZone.Text = "0%";
                }
                if (model.AboveZone != null)
                {
                    txtAboveZone.Text = model.AboveZone + " %";
                }
                else
                {
                    txtAboveZone.Text = "0 %";
                }
                if (model.BelowZone != null)
                {
                    txtBelowZone.Text = model.BelowZone + " %";
                }
                else
                {
                    txtBelowZone.Text = "0 %";
                }
            }

            if (model.PercentCompleted != null)
            {
                txtComplete.Text = model.PercentCompleted + "%";
            }
            else
            {
                txtComplete.Text = "0%";
            }

            // A missing average heart rate replaces the earlier " bpm" text with "--".
            if (model.AvgHeartRate == null)
            {
                txtHr.Text = "--";
            }

            if (plotStatsZone != null)
            {
                SetPieZone(model.PercentInZone, model.AboveZone, model.BelowZone);
            }
            // The completion pie has an exploded slice for the percentage and a dark gray slice
            // for the rest, starting at 270 degrees. A value of 75 gives slices of 75 and 25; a
            // null value becomes 0 and gives 0 and 100.
            if (plotStatsComplete != null)
            {
                var pieSeries = new PieSeries();

                int? percent = model.PercentCompleted;
                if (model.PercentCompleted == null)
                {
                    percent = 0;
                    txtComplete.Text = "0%";
                }

                pieSeries.Slices.Add(new PieSlice("", (double)percent) { Fill = OxyColor.Parse("#0c5a09"), IsExploded = true });
                // Set the Label of the Pie.
                pieSeries.LabelField = "";
                // Empty label formats and zero tick lengths hide every slice label and its leader
                // line.
                pieSeries.OutsideLabelFormat = "";
                pieSeries.TickHorizontalLength = 0;
                pieSeries.TickRadialLength = 0;
                pieSeries.Slices.Add(new PieSlice("", (100 - (double)percent.Value)) { Fill = OxyColors.DarkGray });
                pieSeries.StartAngle = 270;
                pieSeries.AngleSpan = 360;
                pieSeries.Stroke = OxyColors.Transparent;
                pieSeries.ExplodedDistance = 0.1;
                // Add the Pie Series to the Plot
                var pm = new PlotModel();
                pm.Series.Add(pieSeries);
                pm.Background = OxyColors.Transparent;
                plotStatsComplete.Model = pm;
            }

            // Heart-rate samples are sorted by Time. Each x value comes from
            // CalculateDurationForHeartRate and each y value is the heart rate. With no samples
            // the series stays empty, but the chart model is still replaced.
            LineSeries series = new LineSeries();
            if (model.WorkoutDetails != null && model.WorkoutDetails.Count != 0)
            {
                foreach (var entry in model.WorkoutDetails.OrderBy(x => x.Time))
                {
                    series.Points.Add(new DataPoint((float)model.CalculateDurationForHeartRate(entry.Time), entry.HeartRate));
                }
            }
            // Type 1 adds the heart-rate zone bands. Passing false means no date axis is added, so
            // x stays a plain number.
            plotView.Model = this.setPlotModel(series, 1, false, "(bpm)");
            FenveTro.Android.Support.PopupHelper.DismissLoadingDialog(this);
        }

        /// <summary>
        /// model is captured from vm.Model before any await, so the list and weekly charts use the
        /// stats already loaded, while the detail panel follows vm.WorkoutModel. A nonzero
        /// vm.WorkoutId reloads that workout and reopens the detail panel, which is how a selection
        /// survives a filter change or a delete.
        /// </summary>
        async void DisplayUI()
        {
            var model = vm.Model;
            if (vm.WorkoutId != 0)
            {
                await Task.Run(() => vm.WorkoutStats(vm.WorkoutId));
                var workoutModel = vm.WorkoutModel;
                count = 0;
                if (vm.WorkoutModel != null)
                {
                    if (txtStatPoints!=null)
                    {
                        txtStatPoints.Text = vm.WorkoutModel.Points.ToString();
                    }
                    if (txtBonusStatsPoints != null)
                    {
                        txtBonusStatsPoints.Text = vm.WorkoutModel.BonusPoints.ToString();
                    }
                }

                if (workoutModel != null)
                {
                    workoutId = workoutModel.Id;
                }
                if (this.plotStatsComplete != null)
                {
                    if (this.plotStatsComplete.Model != null)
                    {
                        this.plotStatsComplete.Model.Series.Clear();
                    }
                    if (this.plotStatsZone.Model != null)
                    {
                        this.plotStatsZone.Model.Series.Clear();
                    }
                }

                // count goes up before each comparison, so it ends at the 1-based position of the
                // matching entry; a match on the second entry gives 2. If no entry matches,
                // SelectedItem and workoutPosition keep their earlier values.
                if (vm.Model != null && vm.Model.WorkoutEntries.Count > 0)
                {
                    foreach (WorkoutEntryModel entry in vm.Model.WorkoutEntries)
                    {
                        count++;
                        if (entry.Id == vm.WorkoutId)
                        {
                            this.workoutPosition = WorkoutStatsListAdapter.SelectedItem = count;
                            break;
                        }
                    }
                }

                if (workoutModel != null)
                {
                    summaryLayout.Visibility = ViewStates.Gone;
                    workoutLayout.Visibility = ViewStates.Visible;
                    txtCal.Text = workoutModel.CaloriesBurned.ToString();
                    txtDuration.Text = workoutModel.FormatDuration(workoutModel.Duration);
                    txtHeader.Text = workoutModel.Name + " - " + workoutModel.FormattedCompletedOn;
                    txtHr.Text = workoutModel.AvgHeartRate + " bpm";
                    // Concatenating with string.Empty turns the bonus points into text.
                    txtBonusStatsPoints.Text = workoutModel.BonusPoints + string.Empty;

                    if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                    {

                        // The zone texts here use " %" with a space, while WorkoutList_ItemClick
                        // writes "%" without one.
                        if (workoutModel.PercentInZone != null)
                        {
                            txtZone.Text = workoutModel.PercentInZone + " %";
                        }
                        else
                        {
                            txtZone.Text = "0 %";
                        }
                        if (workoutModel.AboveZone != null)
                        {
                            txtAboveZone.Text = workoutModel.AboveZone + " %";
                        }
                        else
                        {
                            txtAboveZone.Text = "0 %";
                        }
                        if (workoutModel.BelowZone != null)
                        {
                            txtBelowZone.Text = workoutModel.BelowZone + " %";
                        }
                        else
                        {
                            txtBelowZone.Text = "0 %";
                        }
                    }

                    if (plotStatsZone != null)
                    {
                        SetPieZone(workoutModel.PercentInZone, workoutModel.AboveZone, workoutModel.BelowZone);
                    }

                    // A null PercentCompleted here assigns no new completion model, so the chart
                    // keeps the series cleared above, and only the text becomes "0 %".
                    var percentCompleted = workoutModel.PercentCompleted;
                    if (percentCompleted != null)
                    {
                        if (plotStatsComplete != null)
                        {
                            var pieSeries = new PieSeries();

                            pieSeries.Slices.Add(new PieSlice("", (double)percentCompleted) { Fill = OxyColor.Parse("#0c5a09"), IsExploded = true });
                            // Set the Label of the Pie.
                            pieSeries.LabelField = "";
                            pieSeries.OutsideLabelFormat = "";
                            pieSeries.TickHorizontalLength = 0;
                            pieSeries.TickRadialLength = 0;
                            pieSeries.Slices.Add(new PieSlice("", (100 - (double)percentCompleted.Value)) { Fill = OxyColors.DarkGray });
                            pieSeries.StartAngle = 270;
                            pieSeries.AngleSpan = 360;
                            pieSeries.Stroke = OxyColors.Transparent;
                            pieSeries.ExplodedDistance = 0.1;
                            // Add the Pie Series to the Plot
                            var pm = new PlotModel();
                            pm.Series.Add(pieSeries);
                            pm.Background = OxyColors.Transparent;
                            plotStatsComplete.Model = pm;
                        }

                        txtComplete.Text = workoutModel.PercentCompleted + " %";
                    }
                    else
                    {
                        txtComplete.Text = "0 %";
                    }

                    LineSeries series = new LineSeries();
                    // A workout with no heart-rate samples still gets an empty chart.
                    if (workoutModel.WorkoutDetails != null)
                    {
                        foreach (var entry in workoutModel.WorkoutDetails.OrderBy(x => x.Time))
                        {
                            series.Points.Add(new DataPoint((float)workoutModel.CalculateDurationForHeartRate(entry.Time), entry.HeartRate));
                        }
                    }
                    plotView.Model = this.setPlotModel(series, 1, false, "(bpm)");
                }
            }
            // HasExpectationFailed logs out, clears SecurityContext and closes the screen before
            // the list and the weekly charts are drawn.
            if (FenveTro.MVVM.SessionContext.HasExpectationFailed)
            {
                await vm.Logout();
                FenveTro.MVVM.SecurityContext.Clear();
                Finish();
                return;
            }


            // The list and weekly charts are built inside RunOnUiThread. The error dialog appears
            // when vm.HasException is set, and the chart code after it still runs.
            this.RunOnUiThread(() =>
            {
                if (vm.HasException)
                {
                    errorDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.Base_Theme_Dialog_Alert);
                    errorDialog.SetTitle("Stats");
                    errorDialog.SetMessage("Unable to load stats.  Make sure you are connected to the internet and try again.");
                    errorDialog.SetPositiveButton("Ok", delegate { });
                    if (!this.IsFinishing)
                        errorDialog.Show();
                }
                if (model != null)
                {
                    if (model.WorkoutEntries != null)
                    {
                        // Each call creates a new adapter over a copy of the entries made by
                        // ToList and replaces sadapter.
                        sadapter = new WorkoutStatsListAdapter(this, model.WorkoutEntries.ToList());
                        workoutList.Adapter = sadapter;
                    }
                    else
                    {
                        // A null WorkoutEntries list is reported as having no completed workouts.
                        AndroidX.AppCompat.App.AlertDialog.Builder alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.Base_Theme_Dialog_Alert);
                        alertDialog.SetTitle("Logs");
                        alertDialog.SetMessage("You have no workouts completed.");
                        alertDialog.SetPositiveButton("OK", delegate { });
                        if (!this.IsFinishing)
                            alertDialog.Show();
                    }
                }
                workoutList.ScrollingCacheEnabled = false;

                var calSeries = new LineSeries();
                var hrSeries = new LineSeries();
                var ratingSeries = new LineSeries();
                if (model != null)
                {
                    // The null check on WeeklyCaloriesBurned guards all three loops. Each week
                    // becomes a point at CreatedOn plus Week times 7 days, so Week "3" falls 21
                    // days after CreatedOn. Weeks whose Data is 0 or less are skipped, and the
                    // line then joins the neighboring points across the gap.
                    if (model.WorkoutAllStats.WeeklyCaloriesBurned != null)
                    {
                        foreach (WeeklyDataModel data in model.WorkoutAllStats.WeeklyCaloriesBurned)
                        {
                            if (data.Data > 0)
                            {
                                // Week is text read with double.Parse, so a non-numeric value
                                // throws here.
                                calSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(SecurityContext.CreatedOn.AddDays((double.Parse(data.Week) * 7))), data.Data));
                            }
                        }
                        foreach (WeeklyDataModel data in model.WorkoutAllStats.WeeklyAvgHeartRate)
                        {
                            if (data.Data > 0)
                            {
                                hrSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(SecurityContext.CreatedOn.AddDays((double.Parse(data.Week) * 7))), data.Data));
                            }
                        }
                        foreach (WeeklyDataModel data in model.WorkoutAllStats.WeeklyRatings)
                        {
                            if (data.Data > 0)
                            {
                                ratingSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(SecurityContext.CreatedOn.AddDays((double.Parse(data.Week) * 7))), data.Data));
                            }
                        }
                    }
                    // Type 3 gives a calorie axis from 0, type 1 the heart-rate bands and type 2
                    // the fixed 1 to 5 rating scale, each with a date axis. These models are set
                    // only when model is non-null.
                    plotCal.Model = this.setPlotModel(calSeries, 3, true, "(cal)");
                    plotHr.Model = this.setPlotModel(hrSeries, 1, true, "(bpm)");
                    plotRate.Model = this.setPlotModel(ratingSeries, 2, true);
                }
            });
        }

        /// <summary>
        /// Builds the zone pie from in-zone, below and above percentages, with null read as 0. For
        /// 60, 0 and 40, the above slice is removed and two slices remain, with the 60 slice
        /// exploded. Any value of 100 removes the border, moves labels to the center and turns off
        /// explosion for the full slice. When all three are 0, a single dark gray slice of 100
        /// labeled "0%" is drawn.
        /// </summary>
        void SetPieZone(int? percentInZone, int? aboveZone, int? belowZone)
        {
            var sn = new PieSeries
            {
                InnerDiameter = 0,
                ExplodedDistance = 0.1,
                Stroke = OxyColor.Parse("#252525"),
                StrokeThickness = 2.0,
                AngleSpan = 360,
                StartAngle = 270,
                Font = "DCCAsh.otf",
                FontSize = 18,
                InsideLabelPosition = 0.6,
                InsideLabelColor = OxyColors.White,
                LabelField = "",
                OutsideLabelFormat = "",
                TextColor = OxyColors.Transparent,
                TickHorizontalLength = 0,
                TickRadialLength = 0
            };
            if (percentInZone == null)
            {
                percentInZone = 0;
            }
            if (aboveZone == null)
            {
                aboveZone = 0;
            }
            if (belowZone == null)
            {
                belowZone = 0;
            }
            var v1 = new PieSlice(percentInZone.ToString() + "%", (double)percentInZone) { IsExploded = true, Fill = OxyColor.Parse("#2C8A16") };
            var v3 = new PieSlice(belowZone.ToString() + "%", (double)belowZone) { IsExploded = false, Fill = OxyColor.Parse("#50A7E0") };
            var v2 = new PieSlice(aboveZone.ToString() + "%", (double)aboveZone) { IsExploded = false, Fill = OxyColor.Parse("#9F0216") };
            // Slices are added in the order in-zone, below, above, so they follow that order
            // around the pie from the 270 degree start.
            sn.Slices.Add(v1);
            sn.Slices.Add(v3);
            sn.Slices.Add(v2);
            if (percentInZone == 100 || aboveZone == 100 || belowZone == 100)
            {
                sn.StrokeThickness = 0;
                sn.InsideLabelPosition = 0;
                sn.FontSize = 18;
                sn.Stroke = OxyColors.Transparent;

                if(belowZone == 100)
                {
                    v3.IsExploded = false;
                }
                if (aboveZone == 100)
                {
                    v2.IsExploded = false;
                }
                if (percentInZone == 100)
                {
                    v1.IsExploded = false;
                }
            }
            // Zero-value slices are removed so they draw no sliver or label.
            if (percentInZone == 0 || aboveZone == 0 || belowZone == 0)
            {
                if(percentInZone == 0)
                {
                    sn.Slices.Remove(v1);
                }
                if(aboveZone == 0)
                {
                    sn.Slices.Remove(v2);
                }
                if (belowZone == 0)
                {
                    sn.Slices.Remove(v3);
                }
            }
            if (percentInZone == 0 && aboveZone == 0 && belowZone == 0)
            {
                sn.StrokeThickness = 0;
                sn.InsideLabelPosition = 0;
                sn.FontSize = 18;
                sn.Stroke = OxyColors.Transparent;
                sn.Slices.Add(new PieSlice("0%", 100) { IsExploded = false, Fill = OxyColors.DarkGray });
            }

            // Add the Pie Series to the Plot
            var pm = new PlotModel();
            pm.Series.Add(sn);
            pm.Background = OxyColors.Transparent;
            plotStatsZone.Model = pm;
        }

        /// <summary>
        /// Sets up the axes already bound to a series. The x axis is cast to DateTimeAxis and the y
        /// axis to LinearAxis, so the series must already have axes of those types or the cast
        /// throws. Steps and gridlines repeat every xInterval units of intervalType.
        /// </summary>
        void SetSeriesAxis(PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval)
        {
            var dateAxis = (OxyPlot.Axes.DateTimeAxis)normalPointsSeries.XAxis;
            var yAxis = (OxyPlot.Axes.LinearAxis)normalPointsSeries.YAxis;

            if (dateAxis != null)
            {
                dateAxis.Position = AxisPosition.Bottom;
                dateAxis.IntervalLength = xInterval;
                dateAxis.MajorStep = xInterval;
                dateAxis.MinorStep = xInterval;
                dateAxis.MinorIntervalType = intervalType;
                dateAxis.IntervalType = intervalType;
                dateAxis.MajorGridlineStyle = LineStyle.Solid;
                dateAxis.MajorGridlineColor = OxyColors.DimGray;
                dateAxis.MinorGridlineStyle = LineStyle.Solid;
                dateAxis.MinorGridlineColor = OxyColors.DimGray;
            }

            // The tick label format follows intervalType: Days, Weeks and Months each get their
            // own pattern, and any other type shows month, day and two-digit year.
            normalPointsSeries.XAxis.LabelFormatter = (x) => {
                string dateFormat;
                switch (intervalType)
                {
                    case DateTimeIntervalType.Days:
                        dateFormat = "MM/dd";
                        break;
                    case DateTimeIntervalType.Weeks:
                        dateFormat = "MMM dd";
                        break;
                    case DateTimeIntervalType.Months:
                        dateFormat = "MMM";
                        break;
                    default:
                        dateFormat = "MM/dd/yy";
                        break;
                }
                return DateTimeAxis.ToDateTime(x).ToString(dateFormat);
            };

            // The range runs from the floor of the smallest x to the ceiling of the largest x plus
            // 1, which leaves at least one day after the last point. With no points the range is 0
            // to 1.
            if (normalPointsSeries.Points.Count > 0)
            {
                dateAxis.Maximum = Math.Ceiling(normalPointsSeries.Points.Max(x => x.X) + 1);
                dateAxis.Minimum = Math.Floor(normalPointsSeries.Points.Min(x => x.X));
            }
            else
            {
                dateAxis.Maximum = 1;
                dateAxis.Minimum = 0;
            }

            if (plotView != null)
            {
                // InvalidatePlot(true) makes the view recompute the data, and ResetAllAxes then
                // drops any zoom or pan so the new limits take effect.
                plotView.InvalidatePlot(true);
                plotView.Model.ResetAllAxes();
            }
            dateAxis.IsZoomEnabled = false;
            dateAxis.IsPanEnabled = false;

            yAxis.IsZoomEnabled = false;
            yAxis.IsPanEnabled = false;
        }

        /// <summary>
        /// Wraps a line series in a transparent plot model and adds axes by type: 1 is heart rate
        /// with zone bands, 2 is a 1 to 5 scale, and 3 is a scale starting at 0. The series passed
        /// in is changed in place to a smooth white line.
        /// </summary>
        PlotModel setPlotModel(LineSeries normalPointsSeries, int type, bool isDateTime, string title = "")
        {
            var plotModel = new PlotModel();
            plotModel.Background = OxyColors.Transparent;
            plotModel.LegendTextColor = OxyColors.DimGray;

            normalPointsSeries.Smooth = true;
            normalPointsSeries.Color = OxyColors.White;

            var yAxis = new LinearAxis();
            if (isDateTime)
            {
                // create a datetime axis
                var dateAxis = new DateTimeAxis();

                if (normalPointsSeries.Points != null)
                {
                    dateAxis.Title = "(Week Ending)";
                    dateAxis.Position = OxyPlot.Axes.AxisPosition.Bottom;
                    // DateTimeAxis values are in days, so a step of 14 puts a tick every two
                    // weeks, and the labels are tilted -45 degrees so they fit.
                    dateAxis.MajorStep = 14;
                    dateAxis.MinorStep = 14;
                    dateAxis.StringFormat = "MMM dd";
                    dateAxis.Angle = -45;
                    dateAxis.FontSize = 7;
                    dateAxis.TitleFontSize = 7;
                    dateAxis.IntervalLength = 14;
                    // With points, the range runs from floor(min) to ceiling(max + 1); points at
                    // 100.3 and 120.6 give 100 to 122. With no points the maximum is 1 and the
                    // minimum is the current time in axis units.
                    if (normalPointsSeries.Points.Count > 0)
                    {
                        dateAxis.Maximum = Math.Ceiling(normalPointsSeries.Points.Max(x => x.X) + 1);
                        dateAxis.Minimum = Math.Floor(normalPointsSeries.Points.Min(x => x.X));
                    }
                    else
                    {
                        dateAxis.Maximum = 1;
                        dateAxis.Minimum = DateTimeAxis.ToDouble(DateTime.Now);
                    }
                }
                else
                {
                    dateAxis.StringFormat = "MM/dd/yyyy";
                    dateAxis.Maximum = 1;
                    dateAxis.Minimum = DateTimeAxis.ToDouble(DateTime.Now);
                }
                plotModel.Axes.Add(dateAxis);
            }

            yAxis.IsPanEnabled = false;
            // set the axis title and format
            if (type == 1)
            {
                // The heart-rate axis runs from 40 up to the upper zone bound plus 20, so an upper
                // bound of 160 gives a maximum of 180. Zero padding keeps these exact limits. When
                // SecurityContext has no bound, Constants.Defaults supplies one.
                yAxis.Title = title;
                yAxis.MajorStep = 40;
                yAxis.Maximum = (FenveTro.MVVM.SecurityContext.TargetHRZoneUB ?? Constants.Defaults.TargetZoneUB) + 20;
                yAxis.MaximumPadding = 0;
                yAxis.Minimum = 40;
                yAxis.MinimumPadding = 0;
                yAxis.MinorStep = 5;
                yAxis.Position = OxyPlot.Axes.AxisPosition.Left;

                plotModel.Axes.Add(yAxis);

                yAxis.FontSize = 7;
                yAxis.TitleFontSize = 7;

                // Create a rectangle annotation
                var rectAnnotation = new RectangleAnnotation
                {
                    Fill = OxyColor.FromAColor(60, OxyColors.Blue),
                    MinimumY = 0,
                    MaximumY = SecurityContext.TargetHRZoneLB ?? Constants.Defaults.TargetZoneLB,
                    Layer = AnnotationLayer.BelowSeries
                };
                rectAnnotation.Text = "";

                // Three translucent bands sit under the line: blue from 0 to the lower bound,
                // green labeled TARGET ZONE between the bounds, and red from the upper bound to
                // 250. A horizontal line marks each bound and shows its value.
                plotModel.Annotations.Add(rectAnnotation);

                // Create a line annotation
                var lineAnnotation = new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = SecurityContext.TargetHRZoneLB ?? Constants.Defaults.TargetZoneLB,
                    Color = OxyColors.DimGray,
                    LineStyle = LineStyle.Solid,
                    Selectable = false,
                    Text = SecurityContext.TargetHRZoneLB != null ? SecurityContext.TargetHRZoneLB.ToString() : Constants.Defaults.TargetZoneLB.ToString()
                };

                plotModel.Annotations.Add(lineAnnotation);

                // Create a rectangle annotation
                var target = new RectangleAnnotation
                {
                    Fill = OxyColor.FromAColor(60, OxyColors.Green),
                    Text = "TARGET ZONE",
                    Font = FenveTro.Android.Session.FontDcc.ToString(),
                    FontSize = 32,
                    TextColor = OxyColor.FromAColor(80, OxyColors.LightGray),
                    TextHorizontalAlignment = HorizontalAlignment.Center,
                    TextVerticalAlignment = VerticalAlignment.Middle,
                    MinimumY = SecurityContext.TargetHRZoneLB ?? Constants.Defaults.TargetZoneLB,
                    MaximumY = SecurityContext.TargetHRZoneUB ?? Constants.Defaults.TargetZoneUB,
                    Layer = AnnotationLayer.BelowSeries
                };

                plotModel.Annotations.Add(target);

                // Create a line annotation
                var lineAnnotation1 = new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = SecurityContext.TargetHRZoneUB ?? Constants.Defaults.TargetZoneUB,
                    Color = OxyColors.DimGray,
                    LineStyle = LineStyle.Solid,
                    Selectable = false,
                    Text = SecurityContext.TargetHRZoneUB != null ? SecurityContext.TargetHRZoneUB.ToString() : Constants.Defaults.TargetZoneUB.ToString()
                };

                plotModel.Annotations.Add(lineAnnotation1);

                // Create a rectangle annotation
                var rectAnnotation1 = new RectangleAnnotation
                {
                    Fill = OxyColor.FromAColor(60, OxyColors.Red),
                    MinimumY = SecurityContext.TargetHRZoneUB ?? Constants.Defaults.TargetZoneUB,
                    MaximumY = 250,
                    Layer = AnnotationLayer.BelowSeries
                };

                plotModel.Annotations.Add(rectAnnotation1);


            }
            else if (type == 2)
            {
                // The rating axis is fixed at 1 to 5, with a tick at each whole value and no
                // padding.
                yAxis.MajorStep = 1;
                yAxis.Maximum = 5;
                yAxis.MaximumPadding = 0;
                yAxis.Minimum = 1;
                yAxis.MinimumPadding = 0;
                yAxis.MinorStep = 1;

                plotModel.Axes.Add(yAxis);
            }
            else if (type == 3)
            {
                // The calorie axis starts at 0 with major ticks every 40 and has no fixed maximum,
                // so its top follows the data.
                yAxis.Title = title;
                yAxis.MajorStep = 40;
                yAxis.MaximumPadding = 0;
                yAxis.Minimum = 0;
                yAxis.MinimumPadding = 0;
                yAxis.MinorStep = 5;

                plotModel.Axes.Add(yAxis);
            }

            // For any type other than 1, 2 or 3, the model reaches this point with no y axis
            // added.
            plotModel.PlotAreaBorderColor = OxyColors.DimGray;
            plotModel.TextColor = OxyColors.DimGray;
            plotModel.Series.Add(normalPointsSeries);

            return plotModel;
        }
    }
}
