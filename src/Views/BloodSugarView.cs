/*
 * Shows and edits before-meal and after-meal blood sugar readings, records a diabetes type through
 * four mutually exclusive check boxes, and charts both reading types over a chosen time range.
 * OnCreateView binds and styles the layout, then loads both chart series into
 * viewModel.ChartValues on a background task and draws the monthly view on the UI thread once that
 * finishes. OnResume attaches every handler and OnPause detaches the same set, so handlers run
 * only while the fragment is resumed. Each reading field uses a two-press cycle: Update saves the
 * shown text and opens the field, the second press or Enter submits through the key handler, and a
 * touch on the root layout cancels and restores. Each range button builds one LineSeries per
 * reading type, wraps it with SetPlotModel and then fixes axes with SetSeriesAxis, which depends
 * on the axis order SetPlotModel creates.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using FenveTro.Android.Support;
using OxyPlot.Xamarin.Android;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content.Res;
using FenveTro.Android.Adapters;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Fragment whose ViewModel must be a MeasurementsViewModel; every handler reads and writes
    /// measurement state through that one instance.
    /// </summary>
    public class BloodSugarView : BaseOFragment
    {
        /// <summary>
        /// Cached cast of ViewModel; its ChartValues list is filled by the background load in
        /// OnCreateView and read by BtnToDate_Click.
        /// </summary>
        MeasurementsViewModel viewModel;

        Button btnToDate, btnMonth, btnThreeMonths, btnYear, btnGraph;
        /// <summary>
        /// Declared as plain View, so any view type in the layout can act as these update buttons;
        /// only Click and background changes are used.
        /// </summary>
        View btnUpdateBefore, btnUpdateAfter;
        EditText etBeforeEdit, etAfterEdit;
        CheckBox cbYes1, cbYes2, cbNo, cbUnsure;
        /// <summary>
        /// Used only by CbAll_CheckedChange to uncheck every box except the one just checked.
        /// </summary>
        List<CheckBox> listCheckBoxes;
        /// <summary>
        /// plotView always shows the before-meal series and plotView2 the after-meal series.
        /// </summary>
        PlotView plotView, plotView2;

        /// <summary>
        /// True means the next press of the after-meal update button opens the field for editing;
        /// false means it submits. Reset to true by the Enter handler and by a root-layout touch.
        /// </summary>
        bool isAfterOnUpdate = true;
        /// <summary>
        /// Same two-state toggle as isAfterOnUpdate, for the before-meal field and button.
        /// </summary>
        bool isBeforeOnUpdate = true;

        /// <summary>
        /// Chart panel shown and hidden by BtnGraph_Click; it may be absent from some layouts, so
        /// OnCreateView checks it for null.
        /// </summary>
        RelativeLayout rl3;
        /// <summary>
        /// Root layout whose touch cancels any edit in progress.
        /// </summary>
        RelativeLayout rlRoot;

        /// <summary>
        /// Text the after-meal field showed before Update cleared it; restored by RootLayout_Touch
        /// if non-blank and set to null once a submission starts, so a later touch does not
        /// overwrite the submitted value.
        /// </summary>
        string oldAfter;
        /// <summary>
        /// Before-meal counterpart of oldAfter, with the same save, restore and clear rules.
        /// </summary>
        string oldBefore;
        /// <summary>
        /// Value last known to the view model for the field being submitted, captured before the
        /// update call and written back into the field if the update fails. Both key handlers share
        /// it.
        /// </summary>
        int oldValue;

        #region "Life cycle events"

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            View view = this.BindingInflate(Resource.Layout.fragment_bloodsugar, null);

            this.analyticsService.LogScreen("BloodSugarMeasurement");

            // Throws InvalidCastException if the bound ViewModel is any other type, so the
            // fragment cannot run with another view model.
            viewModel = (MeasurementsViewModel)ViewModel;
            // Marks this screen's entry in the measurements menu and asks the menu to redraw; the
            // null-conditional skips the redraw when the menu adapter does not exist.
            MeasurementsMenuAdapter.SelectedItem = 4;

            MeasurementsView.MeasurementsMenuAdapter?.NotifyDataSetChanged();

            // Several of these views exist only in some layout variants; the tvQuestion1 check
            // below decides which set is present.
            TextView tvDayDate                  = view.FindViewById<TextView>(Resource.Id.Day_date);
            TextView tvPleaseUpdate             = view.FindViewById<TextView>(Resource.Id.please_update_tv);
            TextView tvQuestion1                = view.FindViewById<TextView>(Resource.Id.tvDo_you_have);
            TextView tvQuestion11               = view.FindViewById<TextView>(Resource.Id.question_1_tv);
            TextView tvOr                       = view.FindViewById<TextView>(Resource.Id.or_tv);
            TextView tvBloodSugarLevelBefore    = view.FindViewById<TextView>(Resource.Id.bs_level_before_tv);
            TextView tvBloodSugarLevelAfter     = view.FindViewById<TextView>(Resource.Id.bs_level_after_tv);
            TextView tvBloodSugarUnit           = view.FindViewById<TextView>(Resource.Id.bs_unit_tv);
            TextView tvQuestion2                = view.FindViewById<TextView>(Resource.Id.tvQuestion2);

            btnUpdateAfter           = view.FindViewById(Resource.Id.btnUpdateAfter);
            btnUpdateBefore          = view.FindViewById(Resource.Id.btnUpdateBefore);
            btnGraph                 = view.FindViewById<Button>(Resource.Id.btnGraph);
            btnToDate                = view.FindViewById<Button>(Resource.Id.btnToDate);
            btnYear                  = view.FindViewById<Button>(Resource.Id.btnYear);
            btnThreeMonths           = view.FindViewById<Button>(Resource.Id.btnThreeMonths);
            btnMonth                 = view.FindViewById<Button>(Resource.Id.btnMonth);
            etBeforeEdit             = view.FindViewById<EditText>(Resource.Id.etBeforeEdit);
            etAfterEdit              = view.FindViewById<EditText>(Resource.Id.etAfterEdit);
            cbNo                     = view.FindViewById<CheckBox>(Resource.Id.cbNo);
            cbUnsure                 = view.FindViewById<CheckBox>(Resource.Id.cbUnsure);
            cbYes1                   = view.FindViewById<CheckBox>(Resource.Id.cbYes1);
            cbYes2                   = view.FindViewById<CheckBox>(Resource.Id.cbYes2);

            plotView                 = view.FindViewById<OxyPlot.Xamarin.Android.PlotView>(Resource.Id.PlotView);
            plotView2                = view.FindViewById<OxyPlot.Xamarin.Android.PlotView>(Resource.Id.PlotView2);
          
            // List order has no effect; the list only serves to uncheck the other boxes.
            listCheckBoxes = new List<CheckBox> { cbNo, cbUnsure, cbYes1, cbYes2 };

            // Each Tag holds the enum value as an int, which CbAll_CheckedChange converts back to
            // choose the analytics name and the value sent to the view model.
            cbNo.Tag    = (int)BloodSugarDiabetesType.No;
            cbUnsure.Tag= (int)BloodSugarDiabetesType.Unsure;
            cbYes1.Tag  = (int)BloodSugarDiabetesType.YesType1;
            cbYes2.Tag  = (int)BloodSugarDiabetesType.YesType2;

            rl3                 = view.FindViewById<RelativeLayout>(Resource.Id.bloodsugarlayout3);
            rlRoot              = view.FindViewById<RelativeLayout>(Resource.Id.bloodsugar_root_layout);


            // The chart panel background is decoded at half width and half height (InSampleSize 2,
            // so a 1000x800 image becomes 500x400, a quarter of the pixels), and InScaled false
            // turns off density scaling.
            if (rl3 != null)
            {
                Resources resources = Resources;
                int resId           = Resource.Drawable.common_layout_background;
                var opts            = new BitmapFactory.Options { InSampleSize = 2, InScaled = false };
                //// Read in the resource
                using (var bitmap = BitmapFactory.DecodeResource(resources, resId, opts))
                {
                    using (var drawable = new BitmapDrawable(Resources, bitmap))
                    {
                        rl3.Background = drawable;

                    }
                }

            }

            // color2 has the same RGB values (241, 81, 26) that SetPlotModel gives the chart
            // lines, so readings and their charts share one color.
            Color color1 = Color.ParseColor("#2ba9e0");
            Color color2 = Color.ParseColor("#f1511a");

            // A present tvQuestion1 marks the layout variant that also contains tvQuestion2;
            // otherwise tvQuestion11 and tvPleaseUpdate must exist, or these calls throw
            // NullReferenceException.
            if (tvQuestion1 != null)
            {
                tvQuestion1.Text = "DO\nYOU\nHAVE\nDIABETES?";
                tvQuestion1.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                tvQuestion2.SetTextColor(color1);
                tvQuestion2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }
            else
            {
                tvQuestion11.Text = "DO YOU\nHAVE DIABETES?";
                tvQuestion11.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                tvPleaseUpdate.Text = "USE THE BUTTONS BEOW TO UPDATE YOUR BLOOD SUGAR\nLEVELS BEFORE BREAKFAST AND AFTER DINNER.";
            }




            tvDayDate.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvOr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvBloodSugarLevelBefore.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);         
            etBeforeEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            etAfterEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbNo.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbUnsure.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbYes1.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbYes2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvBloodSugarLevelAfter.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvBloodSugarUnit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                       

            // The date label is recolored only when the screen size class is not normal.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                tvDayDate.SetTextColor(color1);                
            }
            tvOr.SetTextColor(color2);            
            tvBloodSugarLevelBefore.SetTextColor(color2);
            etAfterEdit.SetTextColor(color2);
            etBeforeEdit.SetTextColor(color2);
            etAfterEdit.SetHintTextColor(color2);
            etBeforeEdit.SetHintTextColor(color2);
            tvBloodSugarLevelAfter.SetTextColor(color2);
            tvBloodSugarUnit.SetTextColor(color2);
           
            
            // HasException reflects an earlier view model call. On an expectation failure the
            // session is logged out and the activity finished; the error message is still shown
            // afterwards because there is no return.
            if (viewModel.HasException)
            {
                if (SessionContext.HasExpectationFailed)
                {
                    this.viewModel.Logout();
                    SecurityContext.Clear();
                    Activity.Finish();
                }
                ErrorHandling.ShowErrorMessage("Blood Sugar", Activity);
            }
            else
            {
                // GetChartData replaces ChartValues on each call, so the before-meal values are
                // copied first, the after-meal values are loaded, and the two lists are merged
                // with Union. Union drops items equal under the model type's equality, so 10
                // before-meal and 12 after-meal values give at most 22 entries.
                Task task = Task.Run(() =>
                {

                    this.viewModel.GetChartData(MeasurementType.BloodSugarBeforeMeal);
                    var tempChartValues = new List<MeasurementChartValueModel>(viewModel.ChartValues);

                    viewModel.GetChartData(MeasurementType.BloodSugarAfterMeal);
                    viewModel.ChartValues = viewModel.ChartValues.Union(tempChartValues).ToList();
                    tempChartValues.Clear();
                    return;

                });
                // The continuation runs whether the load succeeded or faulted; RunOnUiThread is
                // needed because BtnMonth_Click touches views, and the monthly range is the chart
                // the screen first shows.
                task.ContinueWith((t) =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        BtnMonth_Click(this, new EventArgs());
                    });
                });

            }
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // AdjustPan makes the soft keyboard pan the window instead of resizing it, so a
            // focused reading field stays visible.
            Activity.Window.SetSoftInputMode(SoftInput.AdjustPan);

            // Every subscription here has a matching removal in OnPause; adding one without the
            // other would make the handler fire twice after the next resume.
            this.cbYes2.CheckedChange += CbAll_CheckedChange;
            this.cbNo.CheckedChange   += CbAll_CheckedChange;
            this.cbYes1.CheckedChange += CbAll_CheckedChange;
            this.cbUnsure.CheckedChange += CbAll_CheckedChange;

            btnUpdateAfter.Click      += BtnUpdateAfter_Click;
            btnUpdateBefore.Click     += BtnUpdateBefore_Click;
            this.btnToDate.Click      += BtnToDate_Click;
            this.btnMonth.Click       += BtnMonth_Click;
            this.btnMonth.FocusChange += btnMonth_FocusChange;
            this.btnThreeMonths.Click += BtnThreeMonths_Click;
            this.btnThreeMonths.FocusChange += btnThreeMonths_FocusChange;
            this.btnYear.Click      += BtnYear_Click;
            this.btnYear.FocusChange+= btnYear_FocusChange;

            this.etAfterEdit.KeyPress += EtAfterEdit_KeyPress;
            this.etBeforeEdit.KeyPress += EtBeforeEdit_KeyPress;
            
            ErrorHandling.Refresh += ErrorHandling_Refresh;

            // The graph toggle button exists only in some layouts.
            if (btnGraph != null)
                btnGraph.Click += BtnGraph_Click;

            rlRoot.Touch += RootLayout_Touch;
        }

        public override void OnPause()
        {
            base.OnPause();    

            // Removes exactly the handlers OnResume added, in the same grouping.
            this.cbYes2.CheckedChange -= CbAll_CheckedChange;
            this.cbNo.CheckedChange   -= CbAll_CheckedChange;
            this.cbYes1.CheckedChange -= CbAll_CheckedChange;
            this.cbUnsure.CheckedChange -= CbAll_CheckedChange;

            btnUpdateAfter.Click      -= BtnUpdateAfter_Click;
            btnUpdateBefore.Click     -= BtnUpdateBefore_Click;
            this.btnToDate.Click      -= BtnToDate_Click;
            this.btnMonth.Click       -= BtnMonth_Click;
            this.btnMonth.FocusChange -= btnMonth_FocusChange;
            this.btnThreeMonths.Click -= BtnThreeMonths_Click;
            this.btnThreeMonths.FocusChange -= btnThreeMonths_FocusChange;
            this.btnYear.Click        -= BtnYear_Click;
            this.btnYear.FocusChange  -= btnYear_FocusChange;

            this.etAfterEdit.KeyPress -= EtAfterEdit_KeyPress;
            this.etBeforeEdit.KeyPress-= EtBeforeEdit_KeyPress;

            // Unsubscribing here stops the ErrorHandling Refresh event from keeping a reference to
            // this fragment and reattaching it while paused.
            ErrorHandling.Refresh -= ErrorHandling_Refresh;

            if (btnGraph != null)
                btnGraph.Click            -= BtnGraph_Click;

           
            rlRoot.Touch -= RootLayout_Touch;
        }

        #region Destroying

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Forces a full garbage collection each time the fragment is destroyed.
            GC.Collect();
        }

        #endregion




        #endregion

     
        #region event handlers

        /// <summary>
        /// On finger down anywhere on the root layout, any edit in progress is cancelled: saved
        /// text is put back if non-blank, both fields are disabled, both buttons return to the
        /// update image and both toggles return to edit mode. The keyboard is hidden on every touch
        /// event, not only on finger down.
        /// </summary>
        void RootLayout_Touch(object sender, View.TouchEventArgs e)
        {
            if (e.Event.Action == MotionEventActions.Down)
            {
                if (!string.IsNullOrWhiteSpace(oldAfter))
                    etAfterEdit.Text = oldAfter;
                etAfterEdit.Enabled = false;

                btnUpdateAfter.SetBackgroundResource(Resource.Drawable.q_log_update_button);

                if (!string.IsNullOrWhiteSpace(oldBefore))
                    etBeforeEdit.Text = oldBefore;
                etBeforeEdit.Enabled = false;

                btnUpdateBefore.SetBackgroundResource(Resource.Drawable.q_log_update_button);
                isBeforeOnUpdate = true;
                isAfterOnUpdate = true;

            }
            LayoutMethods.HideSoftInput(Activity, null);

        }
        /// <summary>
        /// Detaching and reattaching the fragment destroys and rebuilds its view, so OnCreateView
        /// runs again and reloads the data; ExecutePendingTransactions applies that at once instead
        /// of later. The bool argument is not used.
        /// </summary>
        void ErrorHandling_Refresh(object sender, bool e)
        {            
            FragmentManager.BeginTransaction()
                .Detach(this)
                .Attach(this)
                .Commit();
            FragmentManager.ExecutePendingTransactions();
        }

        /// <summary>
        /// Only an Enter key-down submits; any other key is marked unhandled so the EditText
        /// processes it normally. BtnUpdateBefore_Click also calls this directly with a synthetic
        /// Enter event, so the keyboard and the button share one save path.
        /// </summary>
        async void EtBeforeEdit_KeyPress(object sender, View.KeyEventArgs e)
        {
            if (e.Event.Action != KeyEventActions.Down || e.KeyCode != Keycode.Enter)
            {
                e.Handled = false;
                return;
            }
            isBeforeOnUpdate = true;
	
            btnUpdateBefore.SetBackgroundResource(Resource.Drawable.q_log_update_button);

            LayoutMethods.HideSoftInput(Activity, null);

            TextView tv = (TextView)sender;

            // Blank input returns here with the field still enabled and the toggle already reset.
            if (string.IsNullOrWhiteSpace(tv?.Text))
                return;

            oldValue = 0;
            // Takes the current value of the first before-meal measurement, cast to int, so a
            // failed update can restore it; with no BloodSugarModel the restore value is 0.
            oldValue = viewModel.BloodSugarModel != null
                ? (int)viewModel.BloodSugarModel.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == (int)MeasurementType.BloodSugarBeforeMeal).Measurement.CurrentValue
                : 0;

            // Cleared before the parse so a later root touch does not revert what the user
            // submitted.
            oldBefore = null;

            int reading = default(int);

            // TryParse leaves reading at 0 on failure, so text such as "12a" becomes "0" in the
            // field and nothing is sent.
            if (!int.TryParse(tv.Text, out reading))
            {
                tv.Text = reading.ToString();
                return;
            }

            // Readings above 999 return without saving or any message, leaving the field enabled;
            // values up to 999 are submitted.
            if (reading > 999)
                return;
           

            Activity.RunOnUiThread(()=>
            {
                PopupHelper.ShowLoadingDialog(Activity, "Loading");
                this.btnUpdateBefore.SetBackgroundResource(Resource.Drawable.q_log_update_button);
            });
            // The view model update runs off the UI thread; the await then resumes on the captured
            // UI context.
            await Task.Run(() => 
            {
                viewModel.MeasurementsUpdateBeforeMealBS(reading);
            });

            // On failure the field is reset to oldValue and an error shown, with logout first on
            // an expectation failure. In every outcome the field is disabled and the loading
            // dialog dismissed.
            Activity.RunOnUiThread(()=> 
            {
                if (this.viewModel.HasException)
                {
                    if (SessionContext.HasExpectationFailed)
                    {
                        this.viewModel.Logout();
                        SecurityContext.Clear();
                        Activity.Finish();
                    }

                    this.etBeforeEdit.Text = oldValue.ToString();
                    ErrorHandling.ShowErrorMessage("Blood Sugar", Activity);
                }

                tv.Enabled = false;

                PopupHelper.DismissLoadingDialog(Activity);

            });
        }

        /// <summary>
        /// Mirrors EtBeforeEdit_KeyPress for the after-meal field, using BloodSugarAfterMeal and
        /// MeasurementsUpdateAfterMealBS. The flag reset, blank check, old-value capture,
        /// non-integer-to-"0" rule, 999 limit and failure restore are the same.
        /// </summary>
        async void EtAfterEdit_KeyPress(object sender, View.KeyEventArgs e)
        {
            if (e.Event.Action != KeyEventActions.Down || e.KeyCode != Keycode.Enter)
            {
                e.Handled = false;
                return;
            }

            isAfterOnUpdate = true;
            btnUpdateAfter.SetBackgroundResource(Resource.Drawable.q_log_update_button);

            TextView tv = (TextView)sender;
            LayoutMethods.HideSoftInput(Activity, null);

            if (string.IsNullOrWhiteSpace(tv.Text))
                return;

            oldValue = 0;
            oldValue = viewModel.BloodSugarModel != null
                ? (int)viewModel.BloodSugarModel.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == (int)MeasurementType.BloodSugarAfterMeal).Measurement.CurrentValue
                : 0;

            oldAfter = null;
            int reading = default(int);

            if (!int.TryParse(tv.Text, out reading))
            {
                tv.Text = reading.ToString();
                return;
            }

            if (reading > 999)
                return;
            
            Activity.RunOnUiThread(()=> 
            {
                PopupHelper.ShowLoadingDialog(Activity, "Loading");
                this.btnUpdateAfter.SetBackgroundResource(Resource.Drawable.q_log_update_button);
            });

            await Task.Run(()=>
            {
                viewModel.MeasurementsUpdateAfterMealBS(reading);
            });
            Activity.RunOnUiThread(() =>
            {

                if (viewModel.HasException)
                {
                    if (SessionContext.HasExpectationFailed)
                    {
                        this.viewModel.Logout();
                        SecurityContext.Clear();
                        Activity.Finish();
                    }

                    this.etAfterEdit.Text = oldValue.ToString();
                    ErrorHandling.ShowErrorMessage("Blood Sugar", Activity);
                }
                tv.Enabled = false;
                PopupHelper.DismissLoadingDialog(Activity);
            } );

        }

        /// <summary>
        /// Toggles the chart panel. Showing it shifts the graph button left by the panel's declared
        /// layout width, which is a pixel size only when the layout sets a fixed width, and
        /// disables both reading fields and buttons while the charts cover them; hiding reverses
        /// all of this.
        /// </summary>
        void BtnGraph_Click(object sender, EventArgs e)
        {
            RelativeLayout.LayoutParams p = (RelativeLayout.LayoutParams)btnGraph.LayoutParameters;

            if (rl3.Visibility == ViewStates.Invisible || rl3.Visibility == ViewStates.Gone)
            {
                this.analyticsService.LogClick("BloodSugarGraphButton");
                rl3.Visibility = ViewStates.Visible;
                p.RightMargin = rl3.LayoutParameters.Width;
                btnGraph.LayoutParameters = p;
                btnGraph.SetBackgroundResource(Resource.Drawable.rightarrow);

                btnUpdateAfter.Enabled = btnUpdateBefore.Enabled = etAfterEdit.Enabled = etBeforeEdit.Enabled = false;
            }
            else
            {
                // Invisible keeps the panel's space in the layout, and the visibility check above
                // treats Invisible and Gone alike as hidden.
                rl3.Visibility = ViewStates.Invisible;
                p.RightMargin = 0;
                btnGraph.LayoutParameters = p;
                btnGraph.SetBackgroundResource(Resource.Drawable.leftarrow);

                btnUpdateAfter.Enabled = btnUpdateBefore.Enabled = etAfterEdit.Enabled = etBeforeEdit.Enabled = true;
            }

        }

        void BtnYear_Click(object sender, EventArgs e)
        {
            plotView.Model?.Series.Clear();

            List<MeasurementChartValueModel> val = viewModel.GetYearlyChartData().Where(x => x.Type == MeasurementType.BloodSugarBeforeMeal).ToList();
            LineSeries normalPointsSeries = new OxyPlot.Series.LineSeries();
            foreach (MeasurementChartValueModel obj in val)
            {
                DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                normalPointsSeries.Points.Add(newPoint);
            }
            plotView.Model = SetPlotModel(normalPointsSeries, true);
            // The y step is chosen from the spread of readings in each series separately, so the
            // two charts can use different steps.
            double yInterval = SetYAxisIntervals(normalPointsSeries);
            SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Months, 31, yInterval , GraphType.Yearly);

            IEnumerable<MeasurementChartValueModel> val1 = viewModel.GetYearlyChartData().Where(x => x.Type == MeasurementType.BloodSugarAfterMeal);
            LineSeries normalPointsSeries1 = new OxyPlot.Series.LineSeries();
            foreach (MeasurementChartValueModel obj in val1)
            {
                DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                normalPointsSeries1.Points.Add(newPoint);
            }
            plotView2.Model = SetPlotModel(normalPointsSeries1, true);
            double yInterval1 = SetYAxisIntervals(normalPointsSeries1);
            SetSeriesAxis(plotView2, normalPointsSeries1, DateTimeIntervalType.Months, 31, yInterval1, GraphType.Yearly);

            UnderlineButton(1);
        }
        /// <summary>
        /// The plotView null check matters because this also runs from the load continuation in
        /// OnCreateView. The before-meal chart uses 3-day steps and the after-meal chart 7-day
        /// steps, both over the last 30 days to tomorrow.
        /// </summary>
        void BtnMonth_Click(object sender, EventArgs e)
        {
            if (plotView != null)
            {
                if(plotView.Model!=null)
                    plotView.Model.Series.Clear();

                List<MeasurementChartValueModel> val = viewModel.GetMonthlyChartData().Where(x => x.Type == MeasurementType.BloodSugarBeforeMeal).ToList();
                LineSeries normalPointsSeries = new OxyPlot.Series.LineSeries();
                foreach (MeasurementChartValueModel obj in val)
                {
                    DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                    normalPointsSeries.Points.Add(newPoint);
                }
                plotView.Model = SetPlotModel(normalPointsSeries, true);
                double yInterval = SetYAxisIntervals(normalPointsSeries);
                this.SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Days, 3, yInterval, GraphType.Monthly);

                IEnumerable<MeasurementChartValueModel> val1 =viewModel.GetMonthlyChartData().Where(x => x.Type == MeasurementType.BloodSugarAfterMeal);
                LineSeries normalPointsSeries1 = new OxyPlot.Series.LineSeries();
                foreach (MeasurementChartValueModel obj in val1)
                {
                    DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                    normalPointsSeries1.Points.Add(newPoint);
                }
                plotView2.Model = SetPlotModel(normalPointsSeries1, true);
                double yInterval1 = SetYAxisIntervals(normalPointsSeries1);
                this.SetSeriesAxis(plotView2, normalPointsSeries1, DateTimeIntervalType.Days, 7, yInterval1, GraphType.Monthly);

                UnderlineButton(2);
            }
           
        }
        /// <summary>
        /// Quarterly view over the last 90 days to tomorrow, with 14-day steps on the before-meal
        /// chart and 28-day steps on the after-meal chart.
        /// </summary>
        void BtnThreeMonths_Click(object sender, EventArgs e)
        {
            plotView.Model?.Series.Clear();

            List<MeasurementChartValueModel> val = viewModel.GetQuarterlyChartData().Where(x => x.Type == MeasurementType.BloodSugarBeforeMeal).ToList();
            LineSeries normalPointsSeries = new OxyPlot.Series.LineSeries();
            foreach (MeasurementChartValueModel obj in val)
            {
                DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                normalPointsSeries.Points.Add(newPoint);
            }
            plotView.Model = SetPlotModel(normalPointsSeries, true);

            double yInterval = SetYAxisIntervals(normalPointsSeries);
            this.SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Weeks, 14, yInterval, GraphType.Quarterly);

            IEnumerable<MeasurementChartValueModel> val1 = viewModel.GetQuarterlyChartData().Where(x => x.Type == MeasurementType.BloodSugarAfterMeal);
            LineSeries normalPointsSeries1 = new OxyPlot.Series.LineSeries();
            foreach (MeasurementChartValueModel obj in val1)
            {
                DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                normalPointsSeries1.Points.Add(newPoint);
            }
            plotView2.Model = SetPlotModel(normalPointsSeries1, true);
            double yInterval1 = SetYAxisIntervals(normalPointsSeries1);
            this.SetSeriesAxis(plotView2, normalPointsSeries1, DateTimeIntervalType.Weeks, 28, yInterval1, GraphType.Quarterly);

            UnderlineButton(3);
        }


        /// <summary>
        /// Underlines the button when it gains focus, such as through keyboard navigation; losing
        /// focus changes nothing.
        /// </summary>
        private void btnYear_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (this.btnYear.IsFocused)
                this.UnderlineButton(1);
        }

        private void btnMonth_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (this.btnMonth.IsFocused)
                this.UnderlineButton(2);
        }

        private void btnThreeMonths_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (this.btnThreeMonths.IsFocused)
                this.UnderlineButton(3);
        }

        /// <summary>
        /// Charts all loaded values straight from viewModel.ChartValues instead of a range query,
        /// with a fixed y step of 50 and 28-day x steps, from 10 days before the earliest reading
        /// to tomorrow.
        /// </summary>
        void BtnToDate_Click(object sender, EventArgs e)
        {
            plotView.Model?.Series.Clear();

            List<MeasurementChartValueModel> val = viewModel.ChartValues.Where(x => x.Type == MeasurementType.BloodSugarBeforeMeal).ToList();

            LineSeries normalPointsSeries = new OxyPlot.Series.LineSeries();
            foreach (MeasurementChartValueModel obj in val)
            {
                DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                normalPointsSeries.Points.Add(newPoint);
            }
            plotView.Model = SetPlotModel(normalPointsSeries, true);
            this.SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Weeks, 28, 50, GraphType.ToDate);

            IEnumerable<MeasurementChartValueModel> val1 = viewModel.ChartValues.Where(x => x.Type == MeasurementType.BloodSugarAfterMeal);
            LineSeries normalPointsSeries1 = new OxyPlot.Series.LineSeries();
            foreach (MeasurementChartValueModel obj in val1)
            {
                DataPoint newPoint = new DataPoint(DateTimeAxis.ToDouble(obj.CreatedOn), obj.Value);
                normalPointsSeries1.Points.Add(newPoint);
            }
            plotView2.Model = SetPlotModel(normalPointsSeries1, true);
            this.SetSeriesAxis(plotView2, normalPointsSeries1, DateTimeIntervalType.Weeks, 28, 50, GraphType.ToDate);

            UnderlineButton(4);
        }

        /// <summary>
        /// First press opens the field through Update; the second press builds an Enter key-down
        /// event and calls the key handler directly, which submits and sets the toggle back to
        /// true.
        /// </summary>
        void BtnUpdateAfter_Click(object sender, EventArgs e)
        {

            if (isAfterOnUpdate)
            {
                this.analyticsService.LogClick("BloodSugarAfterMealUpdateButton");
                isAfterOnUpdate = false;
                this.Update((View)sender, this.etAfterEdit, (int)MeasurementType.BloodSugarAfterMeal);
            }
            else
            {
                this.analyticsService.LogClick("BloodSugarAfterMealSaveButton");
                EtAfterEdit_KeyPress(this.etAfterEdit, new View.KeyEventArgs(true, Keycode.Enter, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
            }
        }

        /// <summary>
        /// Same two-press cycle as BtnUpdateAfter_Click, for the before-meal field.
        /// </summary>
        void BtnUpdateBefore_Click(object sender, EventArgs e)
        {

            if (isBeforeOnUpdate)
            {
                this.analyticsService.LogClick("BloodSugarBeforeMealUpdateButton");
                isBeforeOnUpdate = false;
                this.Update((View)sender, this.etBeforeEdit, (int)MeasurementType.BloodSugarBeforeMeal);
            }
            else
            {
                this.analyticsService.LogClick("BloodSugarBeforeMealSaveButton");
                EtBeforeEdit_KeyPress(this.etBeforeEdit, new View.KeyEventArgs(true, Keycode.Enter, new KeyEvent(KeyEventActions.Down, Keycode.Enter))); ;
            }
        }

        /// <summary>
        /// Only a newly checked box acts; unchecking returns early, so the loop below that unchecks
        /// the other boxes does not start further updates. The box's Tag is sent to the view model,
        /// and on failure the box is unchecked again, which re-enters here and returns at once.
        /// </summary>
        async void CbAll_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            if (!e.IsChecked || checkBox?.Tag == null)
                return;
	
            PopupHelper.ShowLoadingDialog(Activity, "Loading");

            int val = Convert.ToInt32(checkBox.Tag);

            string btnName="";
            // A Tag outside the four enum values leaves the analytics name empty but is still sent
            // to the view model.
            switch(val)
            {
                case (int)BloodSugarDiabetesType.Unsure:
                    btnName="DiabetUnsureButton";
                    break;
                case (int)BloodSugarDiabetesType.No:
                    btnName="DiabetNoButton";
                    break;
                case (int)BloodSugarDiabetesType.YesType1:
                    btnName="DiabetYesType1Button";
                    break;
                case (int)BloodSugarDiabetesType.YesType2:
                    btnName="DiabetYesType2Button";
                    break;
            }

            this.analyticsService.LogClick(btnName);

            foreach (CheckBox cb in listCheckBoxes)
            {
                if (cb.Id != checkBox.Id && cb.Checked)
                    cb.Checked = false;
            }

            await this.viewModel.MeasurementsUpdateDiabetesType(val);

            // The dialog is dismissed before the failure check, so the error message appears
            // without it.
            PopupHelper.DismissLoadingDialog(Activity);

            Activity.RunOnUiThread(() =>
            {
                if (this.viewModel.HasException)
                {
                    if (e.IsChecked)
                        checkBox.Checked = false;
                    ErrorHandling.ShowErrorMessage("Blood Sugar", Activity);
                }
            });
        }

        #endregion
    
        #region chart Methods

        /// <summary>
        /// The linear y axis is added first and the date axis second; SetSeriesAxis reads them as
        /// Axes[0] and Axes[1], so callers pass isDateTime true. The passed series itself is
        /// restyled, not copied.
        /// </summary>
        PlotModel SetPlotModel(LineSeries normalPointsSeries, bool isDateTime)
        {
            var model = new PlotModel
            {
                Background = OxyColors.Transparent,
                LegendTextColor = OxyColors.DimGray,
            };

            normalPointsSeries.LineStyle = LineStyle.Dash;
            normalPointsSeries.MarkerType = MarkerType.Diamond;
            normalPointsSeries.MarkerFill = OxyColor.FromRgb(241, 81, 26);
            normalPointsSeries.Color = OxyColor.FromRgb(241, 81, 26);


            // The y range is padded by 20 each way and floored at 0: readings 90 to 180 give 70 to
            // 200, and a minimum reading of 15 gives a lower bound of 0. SetSeriesAxis later
            // replaces these limits whenever the series has points.
            double minimum = 0.0;
            // values
            OxyPlot.Axes.LinearAxis Cap = new OxyPlot.Axes.LinearAxis() { MajorStep = 20, Title = "(mg/dL)", MaximumPadding = 0, MinimumPadding = 0, MinorStep = 5 };
            // With no points, no limits are set here and SetSeriesAxis supplies the 0 to 200
            // range.
            if (normalPointsSeries.Points.Count > 0)
            {
                minimum = normalPointsSeries.Points.Min(x => x.Y) - 20;
                Cap.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 20;
                Cap.Minimum = (minimum > 0 ? minimum : 0);

            }

            model.Axes.Add(Cap);


            if (isDateTime)
            {
                // Starting x window is the 30 days up to today at midnight; SetSeriesAxis keeps it
                // only for an empty series.
                model.Axes.Add(new OxyPlot.Axes.DateTimeAxis
                {
                    StringFormat = "MMMdd",
                    Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.Date),
                    Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.Date.AddDays(-30)),
                });
            }

            model.PlotAreaBorderColor = OxyColors.DimGray;
            model.TextColor = OxyColors.DimGray;
            model.Series.Add(normalPointsSeries);

            return model;
        }

        /// <summary>
        /// Requires Axes[0] to be a LinearAxis and Axes[1] a DateTimeAxis, as SetPlotModel builds
        /// them; another type makes the casts throw instead of reaching the null check.
        /// </summary>
        void SetSeriesAxis(OxyPlot.Xamarin.Android.PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval, double yInterval, GraphType graphType)
        {

            if (plotView?.Model?.Axes == null)
                return;

            OxyPlot.Axes.DateTimeAxis xAxis = (OxyPlot.Axes.DateTimeAxis)plotView.Model.Axes[1];
            OxyPlot.Axes.LinearAxis yAxis = (OxyPlot.Axes.LinearAxis)plotView.Model.Axes[0];

            if (xAxis == null || yAxis == null)
                return;

            xAxis.Position = AxisPosition.Bottom;

            // On a date axis these steps count days, so xInterval 7 puts major and minor gridlines
            // a week apart.
            xAxis.IntervalLength = xInterval;
            xAxis.MajorStep = xInterval;
            xAxis.MinorStep = xInterval;
            xAxis.MinorIntervalType = intervalType;
            xAxis.IntervalType = intervalType;

            xAxis.MajorGridlineStyle = LineStyle.Solid;
            xAxis.MajorGridlineColor = OxyColors.DimGray;
            xAxis.MinorGridlineStyle = LineStyle.Solid;
            xAxis.MinorGridlineColor = OxyColors.DimGray;

            // Day and week steps label month and day, month steps label the month only, and any
            // other interval type gets a full date.
            switch(intervalType)
            {
                case DateTimeIntervalType.Days:
                    xAxis.StringFormat = "MMMdd";
                    break;
                case DateTimeIntervalType.Weeks:
                    xAxis.StringFormat = "MMMdd";
                    break;
                case DateTimeIntervalType.Months:
                    xAxis.StringFormat = "MMM";
                    break;
                default:
                    xAxis.StringFormat = "MM/dd/yy";
                    break;
            }

           

            yAxis.Position = AxisPosition.Left;
            yAxis.MinorStep = yInterval;
            yAxis.MajorStep = yInterval;
            yAxis.IntervalLength = yInterval;
            yAxis.MajorGridlineStyle = LineStyle.Solid;
            yAxis.MajorGridlineColor = OxyColors.DimGray;

            yAxis.MinorGridlineStyle = LineStyle.Solid;
            yAxis.MinorGridlineColor = OxyColors.DimGray;


            // The x window depends on graphType and the y range is the readings padded by 30 and
            // floored at 0: readings 85 to 160 give 55 to 190. An empty series gets y 0 to 200 and
            // keeps the x window from SetPlotModel.
            if (normalPointsSeries.Points.Count > 0)
            {
                switch (graphType)
                {

                    case GraphType.Monthly:
                        xAxis.Maximum = (OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1)));
                        xAxis.Minimum = (OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30)));

                        break;
                    case GraphType.Quarterly:
                        xAxis.Maximum = (OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1)));

                        xAxis.Minimum = (OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-90)));
                        break;
                    case GraphType.Yearly:
                        // The yearly window follows the latest reading instead of today: with X in
                        // days, a latest reading at day 45000 gives a window from 44665 to 45010.
                        xAxis.Maximum = normalPointsSeries.Points.Max(x => x.X)+10;
                        xAxis.Minimum = normalPointsSeries.Points.Max(x => x.X) - 335;
                        break;

                    case GraphType.ToDate:
                        xAxis.Maximum = (OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1)));
                        xAxis.Minimum = normalPointsSeries.Points.Min(x => x.X)-10;
                        break;
                }

                yAxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 30;

                double tempMin = normalPointsSeries.Points.Min(x => x.Y) - 30;
                yAxis.Minimum = tempMin >= 0 ? tempMin : 0;
            }
            else
            {
                yAxis.Maximum = 200;
               
                yAxis.Minimum = 0;
            }

            // After redrawing, ResetAllAxes brings the view back to the limits set above, and zoom
            // and pan are then turned off so gestures cannot move the fixed window.
            plotView.InvalidatePlot(true);

            plotView.Model.ResetAllAxes();
            xAxis.IsZoomEnabled = xAxis.IsPanEnabled = false;
            yAxis.IsZoomEnabled = yAxis.IsPanEnabled = false;

        }

      
        /// <summary>
        /// Chooses the y gridline step from the spread of readings, truncated to int: a spread of
        /// 500 or more gives 200, 300 or more gives 100, anything smaller or an empty series gives
        /// 50. Readings 120 to 430 give a spread of 310 and a step of 100, and a spread of 299.9
        /// truncates to 299 and gives 50.
        /// </summary>
        double SetYAxisIntervals(LineSeries nPointsSeries)
        {
            if (nPointsSeries.Points.Count > 0)
            {
                double maxValue = nPointsSeries.Points.Max(x => x.Y);
                double minValue = nPointsSeries.Points.Min(x => x.Y);

                int difference = (int)(maxValue - minValue);

                if (difference >= 500)
                    return 200;
                if (difference >= 300)
                    return 100;
            }
            return 50;

        }

        #endregion

        /// <summary>
        /// 1 is year, 2 month, 3 three months and 4 to date. The chosen button gains the underline
        /// flag and the others lose it through a bit mask that keeps their other paint flags; any
        /// other value changes nothing.
        /// </summary>
        void UnderlineButton(int which)
        {

            switch (which)
            {
                case 1:
                    btnYear.PaintFlags = btnYear.PaintFlags | PaintFlags.UnderlineText;
                    btnMonth.PaintFlags = btnMonth.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnToDate.PaintFlags = btnToDate.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText; ;
                    break;
                case 2:
                    btnMonth.PaintFlags = btnMonth.PaintFlags | PaintFlags.UnderlineText;
                    btnYear.PaintFlags = btnYear.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnToDate.PaintFlags = btnToDate.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText; ;
                    break;
                case 3:
                    btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags | PaintFlags.UnderlineText;
                    btnMonth.PaintFlags = btnMonth.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnToDate.PaintFlags = btnToDate.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnYear.PaintFlags = btnYear.PaintFlags & ~PaintFlags.UnderlineText; ;
                    break;
                case 4:
                    btnToDate.PaintFlags = btnToDate.PaintFlags | PaintFlags.UnderlineText;
                    btnYear.PaintFlags = btnYear.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnMonth.PaintFlags = btnMonth.PaintFlags & ~PaintFlags.UnderlineText; ;
                    btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText; ;
                    break;

            }
        }
      
        /// <summary>
        /// Enters edit mode: the current text goes to oldBefore for the before-meal type and to
        /// oldAfter for any other type, the button shows the return image, and the field is
        /// emptied, enabled and given the keyboard. RootLayout_Touch can then restore the saved
        /// text, and the key handler clears it on submit.
        /// </summary>
        void Update(View button, EditText editText, int typeId)
        {
            if(typeId == (int)MeasurementType.BloodSugarBeforeMeal)
                this.oldBefore = editText.Text;
            else
                this.oldAfter = editText.Text;

            button.SetBackgroundResource(Resource.Drawable.q_log_return_button);
            editText.Text = "";
            editText.Enabled = true;
            LayoutMethods.ShowSoftInput(Activity, editText);
        }
    }
}
