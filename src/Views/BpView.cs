/*
 * Shows the blood pressure screen: two OxyPlot charts (systolic in plotView, diastolic in
 * plotView2), four range buttons, and two fields for entering a new latest reading. On creation
 * the view model loads chart data on a worker thread, and the monthly chart is drawn afterwards on
 * the UI thread. Each range button builds one line series per reading type from the view model's
 * data. SetPlotModel adds the reference lines and the first axes, and SetSeriesAxis then fixes
 * ranges and steps for that period. Each update button toggles between opening its field and
 * saving it, sharing the pre-edit text and the on-update flags with the Done handlers and the root
 * touch handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace FenveTro.Android.Views
{
    public class BpView : BaseOFragment
    {
        /// <summary>
        /// The fragment's ViewModel, cast once in OnCreateView; every chart query and save goes
        /// through it.
        /// </summary>
        MeasurementsViewModel viewModel;
        Button btnToDate;
        Button btnMonth;
        Button btnThreeMonths;
        Button btnYear;
        View btnUpdateSyst;
        View btnUpdateDias;
        OxyPlot.Xamarin.Android.PlotView plotView;
        OxyPlot.Xamarin.Android.PlotView plotView2;
        EditText etSystEdit;
        EditText etDiasEdit;
        RelativeLayout rlRoot;
        /// <summary>
        /// True means the next press of the systolic button starts an edit. False means the field
        /// is open and the next press saves it. The Done handler and a tap outside the fields set
        /// it back to true.
        /// </summary>
        bool isSystOnUpdate = true;
        /// <summary>
        /// Same meaning as isSystOnUpdate, for the diastolic button and field.
        /// </summary>
        bool isDiasOnUpdate = true;
        /// <summary>
        /// Diastolic text captured by Update before the field is cleared. A tap outside the fields
        /// or a failed save puts it back, and a successful save sets it to null.
        /// </summary>
        string oldDias;
        /// <summary>
        /// Systolic text captured by Update before the field is cleared. A tap outside the fields
        /// or a failed save puts it back, and a successful save sets it to null.
        /// </summary>
        string oldSyst;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // Inflated through MvvmCross binding so the layout's bindings resolve against the view
            // model.
            View view = this.BindingInflate(Resource.Layout.ViewBloodPressure, null);

            this.analyticsService.LogScreen("BloodPressureMeasurement");
            viewModel = (MeasurementsViewModel)ViewModel;

            // refresh the measurements menu
            MeasurementsMenuAdapter.SelectedItem = 3;

            // The menu adapter is redrawn only when it exists, so its highlight moves to the item
            // just selected.
            if (MeasurementsView.MeasurementsMenuAdapter != null)
            {
                MeasurementsView.MeasurementsMenuAdapter.NotifyDataSetChanged();
            }

            TextView avgMsg = view.FindViewById<TextView>(Resource.Id.avgMsg);
            TextView bpInfoLbl = view.FindViewById<TextView>(Resource.Id.bpInfoLbl);
            TextView bpTitle1 = view.FindViewById<TextView>(Resource.Id.bpTitle1);
            TextView bpTitle2 = view.FindViewById<TextView>(Resource.Id.bpTitle2);
            TextView bpTitle3 = view.FindViewById<TextView>(Resource.Id.bpTitle3);
            TextView systLbl = view.FindViewById<TextView>(Resource.Id.systLbl);
            TextView avgLbl = view.FindViewById<TextView>(Resource.Id.avgLbl);
            etSystEdit = view.FindViewById<EditText>(Resource.Id.etSystEdit);
            etDiasEdit = view.FindViewById<EditText>(Resource.Id.etDiasEdit);
            rlRoot = view.FindViewById<RelativeLayout>(Resource.Id.rlRoot);
            plotView = view.FindViewById<OxyPlot.Xamarin.Android.PlotView>(Resource.Id.graphView);
            plotView2 = view.FindViewById<OxyPlot.Xamarin.Android.PlotView>(Resource.Id.graphView2);
            btnToDate = view.FindViewById<Button>(Resource.Id.btnToDate);
            btnYear = view.FindViewById<Button>(Resource.Id.btnYear);
            btnThreeMonths = view.FindViewById<Button>(Resource.Id.btnThreeMonths);
            btnMonth = view.FindViewById<Button>(Resource.Id.btnMonth);
            btnUpdateDias = view.FindViewById<View>(Resource.Id.btnUpdateDias);
            btnUpdateSyst = view.FindViewById<View>(Resource.Id.btnUpdateSyst);

            Color blue = Color.ParseColor("#2ba9e0");
            Color orange = Color.ParseColor("#f1511a");

            // Not every layout variant has this label, so the null check lets the same code serve
            // all of them.
            if (bpInfoLbl != null)
            {
                bpInfoLbl.Text = "NOTE THIS APPLICATION DOES NOT MEASURE YOUR\nBLOOD PRESSURE, IT SERVES AS A TOOL TO RECORD IT OVER TIME.";
            }

            if (avgMsg != null)
            {
                avgMsg.Text = "LAST BLOOD\n PRESSURE READING";
                avgMsg.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }
            else
            {
                // When the layout has no avgMsg, the heading text goes into bpTitle1 instead; this
                // branch expects bpTitle1 to exist in that layout.
                bpTitle1.Text = "LAST BLOOD PRESSURE READING";
                bpTitle1.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }

            bpTitle3.Text = "SYSTOLIC\nPRESSURE";
            bpTitle2.Text = "DIASTOLIC\nPRESSURE";
            avgLbl.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            systLbl.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            bpTitle3.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            bpTitle2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            etSystEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            etDiasEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            systLbl.SetTextColor(orange);
            etDiasEdit.SetTextColor(orange);
            etSystEdit.SetTextColor(orange);
            etSystEdit.SetHintTextColor(orange);
            etDiasEdit.SetHintTextColor(orange);

            //For screens other than normal size
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                avgLbl.SetTextColor(blue);
            }

            // If the view model already holds an error, no chart data is loaded and the error path
            // runs instead.
            if (!this.viewModel.HasException)
            {
                // Loading runs off the UI thread. The continuation runs whether or not the load
                // threw, returns to the UI thread before touching views, and draws the monthly
                // range as the default chart.
                Task.Run(() =>
                {
                    this.viewModel.GetChartData(MeasurementType.BLOOD_PRESSURE);
                }).ContinueWith(task =>
                {
                    this.Activity.RunOnUiThread(() =>
                    {
                        this.BtnMonth_Click(this, new EventArgs());
                    });
                });
            }
            else
            {
                // On an expectation failure the user is logged out, the security context cleared
                // and the activity finished. The error message is shown in either case.
                if (SessionContext.HasExpectationFailed)
                {
                    viewModel.Logout();
                    SecurityContext.Clear();
                    Activity.Finish();
                }

                ErrorHandling.ShowErrorMessage("Blood Pressure", this.Activity);
            }

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
            // AdjustPan shifts the window so the focused edit field stays visible above the
            // keyboard, instead of resizing the layout and its charts.
            this.Activity.Window.SetSoftInputMode(SoftInput.AdjustPan);

            // Handlers are attached here and removed in OnPause, so each resume adds exactly one
            // subscription. A paused fragment therefore ignores clicks and the shared
            // ErrorHandling.Refresh event.
            btnMonth.Click += BtnMonth_Click;
            btnMonth.FocusChange += btnMonth_FocusChange;
            btnThreeMonths.Click += BtnThreeMonths_Click;
            btnThreeMonths.FocusChange += btnThreeMonths_FocusChange;
            btnToDate.Click += BtnToDate_Click;
            btnYear.Click += BtnYear_Click;
            btnYear.FocusChange += btnYear_FocusChange;
            btnUpdateSyst.Click += BtnUpdateSyst_Click;
            btnUpdateDias.Click += BtnUpdateDias_Click;
            rlRoot.Touch += RlRoot_Touch;
            etDiasEdit.EditorAction += EtDiasEdit_EditorAction;
            etSystEdit.EditorAction += EtSystEdit_EditorAction;
            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        public override void OnPause()
        {
            base.OnPause();
            btnMonth.Click -= BtnMonth_Click;
            btnMonth.FocusChange -= btnMonth_FocusChange;
            btnThreeMonths.Click -= BtnThreeMonths_Click;
            btnThreeMonths.FocusChange -= btnThreeMonths_FocusChange;
            btnToDate.Click -= BtnToDate_Click;
            btnYear.Click -= BtnYear_Click;
            btnYear.FocusChange -= btnYear_FocusChange;
            btnUpdateSyst.Click -= BtnUpdateSyst_Click;
            btnUpdateDias.Click -= BtnUpdateDias_Click;
            rlRoot.Touch -= RlRoot_Touch;
            etDiasEdit.EditorAction -= EtDiasEdit_EditorAction;
            etSystEdit.EditorAction -= EtSystEdit_EditorAction;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // Forces a garbage collection once the view and its charts have been torn down.
            GC.Collect();
        }

        private void RlRoot_Touch(object sender, View.TouchEventArgs e)
        {
            // A press anywhere on the root cancels any open edit. Each field gets back its
            // pre-edit text when one was recorded and is disabled. Its button returns to the
            // upload image, with the flag ready to start a new edit.
            if (e.Event.Action == MotionEventActions.Down)
            {
                if (!string.IsNullOrWhiteSpace(this.oldDias))
                {
                    etDiasEdit.Text = this.oldDias;
                }

                isDiasOnUpdate = true;
                etDiasEdit.Enabled = false;
                btnUpdateDias.SetBackgroundResource(Resource.Drawable.uploadBtn);

                if (!string.IsNullOrWhiteSpace(this.oldSyst))
                {
                    etSystEdit.Text = this.oldSyst;
                }

                isSystOnUpdate = true;
                etSystEdit.Enabled = false;
                btnUpdateSyst.SetBackgroundResource(Resource.Drawable.uploadBtn);
            }
            // The keyboard is hidden on every touch event the root receives, not only on the
            // press.
            LayoutMethods.HideSoftInput(this.Activity, null);
        }

        private void ErrorHandling_Refresh(object sender, bool e)
        {
            // Detaching and reattaching the fragment destroys and rebuilds its view, so
            // OnCreateView runs again and reloads the chart data. ExecutePendingTransactions
            // applies this immediately rather than on a later loop pass.
            this.FragmentManager.BeginTransaction().Detach(this).Attach(this).Commit();
            FragmentManager.ExecutePendingTransactions();
        }

        private async void EtSystEdit_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // Other IME actions are left unhandled so the system's default behaviour applies.
            if (e.ActionId != ImeAction.Done)
            {
                e.Handled = false;
            }
            else
            {
                // Done closes the edit state first: the flag and button image are reset and the
                // keyboard hidden, even when nothing is then saved.
                isSystOnUpdate = true;
                btnUpdateSyst.SetBackgroundResource(Resource.Drawable.uploadBtn);
                LayoutMethods.HideSoftInput(this.Activity, null);
                var textView = (TextView)sender;
                // Blank text saves nothing and leaves the field as typed.
                if (!string.IsNullOrWhiteSpace(textView.Text))
                {
                    int systolic;
                    if (!int.TryParse(textView.Text, out systolic))
                    {
                        // Text that is not an integer is replaced by the current systolic value
                        // from the view model's blood pressure measurement, or 0 when there is no
                        // model. For example, "12a" with a current value of 118 becomes "118", and
                        // 118 is then sent.
                        systolic = viewModel.BloodPressureModel == null ? 0 : (int)viewModel.BloodPressureModel.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == (int)MeasurementType.BLOOD_PRESSURE).Measurement.CurrentValue;
                        textView.Text = systolic.ToString();
                    }
                    // Only values up to 999 are sent; a larger number sends nothing and leaves the
                    // field as it is.
                    if (systolic <= 999)
                    {
                        this.Activity.RunOnUiThread(() =>
                        {
                            PopupHelper.ShowLoadingDialog(this.Activity, "Loading");
                            btnUpdateSyst.SetBackgroundResource(Resource.Drawable.uploadBtn);
                        });

                        // The save runs on a worker thread, and the handler awaits it before
                        // returning to the UI thread. int.Parse re-reads the field, which at this
                        // point holds a valid integer: either the parsed text or the replacement
                        // written above.
                        await Task.Run(() =>
                        {
                            this.viewModel.MeasurementsUpdateSystolicBloodPressure(int.Parse(textView.Text));
                        });

                        this.Activity.RunOnUiThread(() =>
                        {
                            // On failure the pre-edit text is restored and the error shown, after
                            // logging out when the expectation failed. On success oldSyst is
                            // cleared, so a later tap outside does not bring back the old value.
                            if (this.viewModel.HasException)
                            {
                                if (SessionContext.HasExpectationFailed)
                                {
                                    viewModel.Logout();
                                    SecurityContext.Clear();
                                    Activity.Finish();
                                }

                                this.etSystEdit.Text = this.oldSyst;
                                ErrorHandling.ShowErrorMessage("Blood Pressure", this.Activity);
                            }
                            else
                            {
                                this.oldSyst = null;
                            }

                            // Disabling the field and closing the loading dialog happen on both
                            // outcomes.
                            textView.Enabled = false;
                            PopupHelper.DismissLoadingDialog(this.Activity);
                        });
                        
                    }
                }
            }
        }

        /// <summary>
        /// Follows the systolic handler, for the diastolic field and the BLOOD_PRESSURE_2
        /// measurement.
        /// </summary>
        private async void EtDiasEdit_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId != ImeAction.Done)
            {
                e.Handled = false;
            }
            else
            {
                isDiasOnUpdate = true;
                btnUpdateDias.SetBackgroundResource(Resource.Drawable.uploadBtn);
                LayoutMethods.HideSoftInput(this.Activity, null);
                var textView = (TextView)sender;
                if (!string.IsNullOrWhiteSpace(textView.Text))
                {
                    int diastolic;
                    if (!int.TryParse(textView.Text, out diastolic))
                    {
                        // A non-integer is replaced by the current diastolic value, or 0, and the
                        // save sits in the else branch, so nothing is sent on that press. For
                        // example, "7x" with a current value of 76 shows "76" and sends nothing.
                        diastolic = viewModel.BloodPressureModel == null ? 0 : (int)viewModel.BloodPressureModel.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == (int)MeasurementType.BLOOD_PRESSURE_2).Measurement.CurrentValue;
                        textView.Text = diastolic.ToString();
                    }
                    else
                    {
                        // Only a parsed value of at most 999 reaches the save.
                        if (diastolic <= 999)
                        {
                            this.Activity.RunOnUiThread(() =>
                            {
                                PopupHelper.ShowLoadingDialog(this.Activity, "Loading");
                                btnUpdateDias.SetBackgroundResource(Resource.Drawable.uploadBtn);
                            });

                            await Task.Run(() =>
                            {
                                this.viewModel.MeasurementsUpdateDiastolicBloodPressure(int.Parse(textView.Text));
                            });

                            this.Activity.RunOnUiThread(() =>
                            {
                                if (this.viewModel.HasException)
                                {
                                    if (SessionContext.HasExpectationFailed)
                                    {
                                        viewModel.Logout();
                                        SecurityContext.Clear();
                                        Activity.Finish();
                                    }

                                    this.etDiasEdit.Text = this.oldDias;
                                    ErrorHandling.ShowErrorMessage("Blood Pressure", this.Activity);
                                }
                                else
                                {
                                    // Clearing oldDias stops a later tap outside from restoring
                                    // the value that was just replaced.
                                    this.oldDias = null;
                                }
                                textView.Enabled = false;
                                PopupHelper.DismissLoadingDialog(this.Activity);
                            });
                        }
                    }
                }
            }
        }

        private void BtnUpdateDias_Click(object sender, EventArgs e)
        {
            // The first press (flag true) opens the field for editing and flips the flag. The next
            // press saves by calling the Done handler with a synthesized Done action and Enter key
            // event; that handler sets the flag back to true.
            if (isDiasOnUpdate == true)
            {
                this.analyticsService.LogClick("BloodPressureDiastolicUpdateButton", null);
                isDiasOnUpdate = false;
                Update((View)sender, etDiasEdit, (int)MeasurementType.BLOOD_PRESSURE_2);
            }
            else
            {
                this.analyticsService.LogClick("BloodPressureDiastolicSaveButton", null);
                EtDiasEdit_EditorAction(etDiasEdit, new TextView.EditorActionEventArgs(true, ImeAction.Done, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
            }
        }

        private void BtnUpdateSyst_Click(object sender, EventArgs e)
        {
            // Same two-press toggle as the diastolic button, for the systolic field and
            // measurement type.
            if (isSystOnUpdate == true)
            {
                this.analyticsService.LogClick("BloodPressureSystolicUpdateButton", null);
                isSystOnUpdate = false;
                Update((View)sender, etSystEdit, (int)MeasurementType.BLOOD_PRESSURE);
            }
            else
            {
                this.analyticsService.LogClick("BloodPressureSystolicSaveButton", null);
                EtSystEdit_EditorAction(etSystEdit, new TextView.EditorActionEventArgs(true, ImeAction.Done, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
            }
        }

        private void BtnYear_Click(object sender, EventArgs e)
        {
            // Old series are cleared from the current model before a fresh model is built and
            // assigned.
            plotView.Model?.Series.Clear();
            // Systolic readings go to plotView with reference lines at 120 and 90; diastolic
            // readings go to plotView2 with lines at 80 and 60.
            var list1 = this.viewModel.GetYearlyChartData().Where(x => x.Type == MeasurementType.BLOOD_PRESSURE).ToList();
            var normalPointsSeries1 = new LineSeries();

            foreach (MeasurementChartValueModel item in list1)
            {
                DataPoint datapointItem = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                normalPointsSeries1.Points.Add(datapointItem);
            }

            plotView.Model = SetPlotModel(normalPointsSeries1, true, 120, 90);
            // Yearly range: month-type intervals with 31 as the X step, and 50 mmHg steps on Y.
            SetSeriesAxis(plotView, normalPointsSeries1, DateTimeIntervalType.Months, 31, 50, GraphType.Yearly);

            var list2 = this.viewModel.GetYearlyChartData().Where(x => x.Type == MeasurementType.BLOOD_PRESSURE_2).ToList();
            var normalPointsSeries2 = new LineSeries();

            foreach (MeasurementChartValueModel item in list2)
            {
                DataPoint datapointItem = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                normalPointsSeries2.Points.Add(datapointItem);
            }

            plotView2.Model = SetPlotModel(normalPointsSeries2, true, 80, 60);
            SetSeriesAxis(plotView2, normalPointsSeries2, DateTimeIntervalType.Months, 31, 50, GraphType.Yearly);
            // Marks the year button as the active range.
            UnderlineButton(1);
        }

        private void BtnMonth_Click(object sender, EventArgs e)
        {
            // This handler also runs from the load continuation in OnCreateView, not only on a
            // click, and the plotView check guards that call.
            if (plotView != null)
            {
                if (plotView.Model != null) 
                    plotView.Model.Series.Clear();

                var list1 = this.viewModel.GetMonthlyChartData().Where(x => x.Type == MeasurementType.BLOOD_PRESSURE).ToList();
                var normalPointsSeries1 = new LineSeries();

                foreach (var item in list1)
                {
                    DataPoint datapointItem = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                    normalPointsSeries1.Points.Add(datapointItem);
                }

                plotView.Model = SetPlotModel(normalPointsSeries1, true, 120, 90);
                // Monthly range: day-type intervals with a step of 3 days.
                SetSeriesAxis(plotView, normalPointsSeries1, DateTimeIntervalType.Days, 3, 50, GraphType.Monthly);

                var list2 = this.viewModel.GetMonthlyChartData().Where(x => x.Type == MeasurementType.BLOOD_PRESSURE_2).ToList();
                var normalPointsSeries2 = new LineSeries();

                foreach (MeasurementChartValueModel item in list2)
                {
                    DataPoint datapointItem = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                    normalPointsSeries2.Points.Add(datapointItem);
                }

                plotView2.Model = SetPlotModel(normalPointsSeries2, true, 80, 60);
                SetSeriesAxis(plotView2, normalPointsSeries2, DateTimeIntervalType.Days, 3, 50, GraphType.Monthly);
                UnderlineButton(2);
            }
        }

        private void BtnThreeMonths_Click(object sender, EventArgs e)
        {
            // Quarterly range: week-type intervals with 14 as the step, shown over the last 90
            // days.
            plotView.Model?.Series.Clear();
            var list1 = this.viewModel.GetQuarterlyChartData().Where(x => x.Type == MeasurementType.BLOOD_PRESSURE).ToList();
            var normalPointsSeries1 = new LineSeries();

            foreach (MeasurementChartValueModel item in list1)
            {
                normalPointsSeries1.Points.Add(new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value));
            }
            
            plotView.Model = SetPlotModel(normalPointsSeries1, true, 120, 90);
            SetSeriesAxis(plotView, normalPointsSeries1, DateTimeIntervalType.Weeks, 14, 50, GraphType.Quarterly);

            var list2 = this.viewModel.GetQuarterlyChartData().Where(x => x.Type == MeasurementType.BLOOD_PRESSURE_2).ToList();
            var normalPointsSeries2 = new LineSeries();

            foreach (MeasurementChartValueModel item in list2)
            {
                normalPointsSeries2.Points.Add(new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value));
            }

            plotView2.Model = SetPlotModel(normalPointsSeries2, true, 80, 60);
            SetSeriesAxis(plotView2, normalPointsSeries2, DateTimeIntervalType.Weeks, 14, 50, GraphType.Quarterly);
            UnderlineButton(3);
        }

        private void btnYear_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            // Focus handlers underline their button only when it gains focus; losing focus changes
            // nothing.
            if (btnYear.IsFocused == true)
            {
                UnderlineButton(1);
            }
        }

        private void btnMonth_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnMonth.IsFocused == true)
            {
                UnderlineButton(2);
            }
        }

        private void btnThreeMonths_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnThreeMonths.IsFocused == true)
            {
                UnderlineButton(3);
            }
        }

        private void BtnToDate_Click(object sender, EventArgs e)
        {
            plotView.Model?.Series.Clear();
            // The to-date range uses the whole ChartValues list rather than a period query, with
            // 28 as the week-type step.
            var list1 = this.viewModel.ChartValues.Where(x => x.Type == MeasurementType.BLOOD_PRESSURE).ToList();
            var normalPointsSeries1 = new LineSeries();

            foreach (MeasurementChartValueModel item in list1)
            {
                DataPoint datapointItem = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                normalPointsSeries1.Points.Add(datapointItem);
            }

            plotView.Model = SetPlotModel(normalPointsSeries1, true, 120, 90);
            SetSeriesAxis(plotView, normalPointsSeries1, DateTimeIntervalType.Weeks, 4 * 7, 50, GraphType.ToDate);

            var list2 = this.viewModel.ChartValues.Where(x => x.Type == MeasurementType.BLOOD_PRESSURE_2).ToList();
            var normalPointsSeries2 = new LineSeries();

            foreach (MeasurementChartValueModel item in list2)
            {
                DataPoint datapointItem = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                normalPointsSeries2.Points.Add(datapointItem);
            }
            plotView2.Model = SetPlotModel(normalPointsSeries2, true, 80, 60);
            SetSeriesAxis(plotView2, normalPointsSeries2, DateTimeIntervalType.Weeks, 4 * 7, 50, GraphType.ToDate);
            UnderlineButton(4);
        }

        private void UnderlineButton(int which)
        {
            // Underlines exactly one of the four range buttons and clears the underline on the
            // other three: 1 year, 2 month, 3 three months, 4 to date. Any other value changes
            // nothing. |= sets and &= ~ clears the underline bit without touching other paint
            // flags.
            switch (which)
            {
                case 1:
                    this.btnYear.PaintFlags |= PaintFlags.UnderlineText;
                    this.btnMonth.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnToDate.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnThreeMonths.PaintFlags &= ~PaintFlags.UnderlineText;
                    break;
                case 2:
                    this.btnMonth.PaintFlags |= PaintFlags.UnderlineText;
                    this.btnYear.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnToDate.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnThreeMonths.PaintFlags &= ~PaintFlags.UnderlineText;
                    break;
                case 3:
                    this.btnThreeMonths.PaintFlags |= PaintFlags.UnderlineText;
                    this.btnMonth.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnToDate.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnYear.PaintFlags &= ~PaintFlags.UnderlineText;
                    break;
                case 4:
                    this.btnToDate.PaintFlags |= PaintFlags.UnderlineText;
                    this.btnYear.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnMonth.PaintFlags &= ~PaintFlags.UnderlineText;
                    this.btnThreeMonths.PaintFlags &= ~PaintFlags.UnderlineText;
                    break;
            }
        }

        private void Update(View button, EditText editText, int typeId)
        {
            // Opens a field for editing. typeId 2 records the systolic text and 3 the diastolic
            // text as the pre-edit value; other ids record nothing. The button then shows the
            // active image, and the field is cleared, enabled and given the keyboard.
            if (typeId == 2)
            {
                this.oldSyst = this.etSystEdit.Text;
            }
            else if (typeId == 3)
            {
                this.oldDias = this.etDiasEdit.Text;
            }
            button.SetBackgroundResource(Resource.Drawable.uploadBtnActive);
            editText.Text = "";
            editText.Enabled = true;
            LayoutMethods.ShowSoftInput(this.Activity, editText);
        }

        private PlotModel SetPlotModel(LineSeries normalPointsSeries, bool isDateTime, int format, int format2)
        {
            // Each call builds a new model for one series: two dotted orange horizontal lines at
            // format and format2, labelled with their values, and a dashed orange line with
            // diamond markers.
            PlotModel myModel = new PlotModel
            {
                Background = OxyColors.Transparent,
                LegendTextColor = OxyColors.DimGray
            };

            myModel.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = format,
                Color = OxyColor.FromRgb(241, 81, 26),
                LineStyle = LineStyle.Dot,
                Selectable = false,
                Text = format.ToString(),
                TextColor = OxyColor.FromRgb(241, 81, 26)
            });

            myModel.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = format2,
                Color = OxyColor.FromRgb(241, 81, 26),
                LineStyle = LineStyle.Dot,
                Selectable = false,
                Text = format2.ToString(),
                TextColor = OxyColor.FromRgb(241, 81, 26)
            });

            normalPointsSeries.LineStyle = LineStyle.Dash;
            normalPointsSeries.MarkerType = MarkerType.Diamond;
            normalPointsSeries.MarkerFill = OxyColor.FromRgb(241, 81, 26);
            normalPointsSeries.Color = OxyColor.FromRgb(241, 81, 26);

            // A linear mmHg axis with 20 mmHg major steps; SetSeriesAxis later replaces its steps
            // and range.
            LinearAxis linearAxis = new LinearAxis()
            { MajorStep = 20, Title = "(mmHg)", MaximumPadding = 0, MinimumPadding = 0, MinorStep = 5, };
            double curMin = 0;

            // With points, Y spans from 20 below the lowest reading to 20 above the highest,
            // floored at 0. For example, readings 85 to 140 give 65 to 160, and readings 10 to 30
            // give 0 to 50. Without points the range stays automatic.
            if (normalPointsSeries.Points.Count > 0)
            { 
                curMin = normalPointsSeries.Points.Min(x => x.Y) - 20;
                linearAxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 20;
                linearAxis.Minimum = curMin > 0 ? curMin : 0;
            }

            // Order matters: SetSeriesAxis reads Axes[0] as the linear axis and Axes[1] as the
            // date axis.
            myModel.Axes.Add(linearAxis);

            if (isDateTime)
            {
                // The date axis initially covers from 30 days ago to today, by date.
                myModel.Axes.Add(new OxyPlot.Axes.DateTimeAxis
                {
                    StringFormat = "MMMdd",
                    Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.Date),
                    Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-1 * 30).Date)
                });
            }

            myModel.PlotAreaBorderColor = OxyColors.DimGray;
            myModel.TextColor = OxyColors.DimGray;
            myModel.Series.Add(normalPointsSeries);

            return myModel;
        }

        /// <summary>
        /// Finishes the axes of a model built by SetPlotModel. It places the axes, sets steps and
        /// gridlines, picks the label format from the interval type and sets ranges per GraphType.
        /// Then it redraws and turns off zoom and pan.
        /// </summary>
        private void SetSeriesAxis(OxyPlot.Xamarin.Android.PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval, double yInterval, GraphType graphType)

        {
            // Returns with no change when the view, its model or the axes list is missing.
            if (plotView?.Model?.Axes == null)
            {
                return;
            }

            // These casts depend on SetPlotModel having added the linear axis first and the date
            // axis second.
            var xAxis = (DateTimeAxis)plotView.Model.Axes[1];
            var yAxis = (LinearAxis)plotView.Model.Axes[0];

            if (xAxis == null || yAxis == null)
            {
                return;
            }

            xAxis.Position = AxisPosition.Bottom;
            // xInterval serves as interval length, major step and minor step at once; intervalType
            // gives the unit.
            xAxis.IntervalLength = xInterval;
            xAxis.MajorStep = xInterval;
            xAxis.MinorStep = xInterval;
            xAxis.MinorIntervalType = intervalType;
            xAxis.IntervalType = intervalType;
            xAxis.MajorGridlineStyle = LineStyle.Solid;
            xAxis.MajorGridlineColor = OxyColors.DimGray;
            xAxis.MinorGridlineStyle = LineStyle.Solid;
            xAxis.MinorGridlineColor = OxyColors.DimGray;

            // Days and weeks show month and day, months show only the month name; other types fall
            // back to a full date.
            switch (intervalType)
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

            if (normalPointsSeries.Points.Count > 0)
            {
                // X is in days. Monthly and quarterly end tomorrow and start 30 or 90 days back.
                // Yearly ends 10 days after the latest reading and starts 335 days before it, a
                // 345-day span. To date starts 10 days before the earliest reading and ends
                // tomorrow.
                switch (graphType)
                {
                    case GraphType.Monthly:
                        xAxis.Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                        xAxis.Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30));
                        break;
                    case GraphType.Quarterly:
                        xAxis.Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                        xAxis.Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-90));
                        break;
                    case GraphType.Yearly:
                        xAxis.Maximum = normalPointsSeries.Points.Max(x => x.X) + 10;
                        xAxis.Minimum = normalPointsSeries.Points.Max(x => x.X) - 335;
                        break;
                    case GraphType.ToDate:
                        xAxis.Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                        xAxis.Minimum = normalPointsSeries.Points.Min(x => x.X) - 10;
                        break;
                }
                // Y runs from a fixed 50 up to 30 above the highest reading; for example, a
                // highest systolic of 142 gives 50 to 172.
                yAxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 30;
                yAxis.Minimum = 50;
            }
            else
            {
              // no values just set some defaults
                yAxis.Maximum = 200;
                // With no points the X range stays as SetPlotModel set it, the last 30 days.
                yAxis.Minimum = 0;
            }

            // InvalidatePlot(true) refreshes the data and redraws, and ResetAllAxes drops any
            // earlier zoom or pan so the ranges set here show. Zoom and pan are then turned off on
            // both axes so the view stays fixed.
            plotView.InvalidatePlot(true);
            plotView.Model.ResetAllAxes();
            xAxis.IsZoomEnabled = false;
            xAxis.IsPanEnabled = false;
            yAxis.IsZoomEnabled = false;
            yAxis.IsPanEnabled = false;
        }
    }
}
