/*
 * Shows one body measurement at a time over a body diagram: nine body-part buttons choose which
 * measurement is current, a line chart plots its history over a month, three months, a year or all
 * time, and an edit field takes a new value. OnCreateView finds and styles the widgets, tags each
 * body button with its measurement type and picks the diagram by gender. Unless the view model
 * reports an exception, it then loads Chest chart data in the background and draws the monthly
 * chart. Handlers are attached in OnResume and detached in OnPause. The view model's
 * CurrentMeasurement is the shared state: body buttons replace it, the edit flow saves a new value
 * for it, and every chart button reads from it. Each chart button calls SetPlotModel before
 * SetSeriesAxis, because the latter finds the axes by the positions the former adds them in.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Microsoft.AppCenter.Analytics;
using MvvmCross;
using MvvmCross.Base;
using FenveTro.Android.Design;
using FenveTro.Android.Support;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;


namespace FenveTro.Android.Views
{
    /// <summary>
    /// Widgets are looked up once in OnCreateView and kept in fields, so every handler below
    /// assumes OnCreateView has run and found them.
    /// </summary>
    public class MeasureView : BaseOFragment
    {
        /// <summary>
        /// Cast from the bound ViewModel in OnCreateView; it holds the current measurement and
        /// chart data, and supplies the save and load operations this view calls.
        /// </summary>
        private FenveTro.MVVM.ViewModels.MeasurementsViewModel viewModel;
        /// <summary>
        /// Set only on the no-exception path of OnCreateView; SetPlotModel reads its IsMetric flag
        /// to label the y axis in inches or cm.
        /// </summary>
        private FenveTro.MVVM.Models.BodyMeasurementsModel bodyMeasurementsModel;
        /// <summary>
        /// tvCurrent shows the current value, tvMeasure the name of the current body part; tvStart
        /// only receives a font here.
        /// </summary>
        private global::Android.Widget.TextView tvCurrent;
        private global::Android.Widget.TextView tvMeasure;
        private global::Android.Widget.TextView tvStart;
        /// <summary>
        /// Period buttons for the four chart ranges; UnderlineButton underlines the chosen one and
        /// clears the other three.
        /// </summary>
        private global::Android.Widget.Button btnToDate;
        private global::Android.Widget.Button btnMonth;
        private global::Android.Widget.Button btnThreeMonths;
        private global::Android.Widget.Button btnYear;
        /// <summary>
        /// Nine body buttons, each tagged with a measurement type in OnCreateView and wired to
        /// BtnBody_Click.
        /// </summary>
        private global::Android.Widget.Button btnRightBicep;
        private global::Android.Widget.Button btnLeftBicep;
        private global::Android.Widget.Button btnChest;
        private global::Android.Widget.Button btnWaist;
        private global::Android.Widget.Button btnHip;
        private global::Android.Widget.Button btnRightThigh;
        private global::Android.Widget.Button btnLeftThigh;
        private global::Android.Widget.Button btnRightCalf;
        private global::Android.Widget.Button btnLeftCalf;
        /// <summary>
        /// Two-state icon button: in one state a click opens the edit field, in the other it saves
        /// what was typed; isOnUpdate tells which state it is in.
        /// </summary>
        private ImageView btnUpdate;
        /// <summary>
        /// Chart for the current measurement; every chart button replaces its Model rather than
        /// editing the old one.
        /// </summary>
        private OxyPlot.Xamarin.Android.PlotView plotView;
        /// <summary>
        /// Shown in place of tvCurrent while the user types a new value; the two always swap
        /// Visibility together.
        /// </summary>
        private EditText etCurrentEdit;
        /// <summary>
        /// True when not editing, so the next update click opens the edit field; false while the
        /// field is open, so the next click saves.
        /// </summary>
        private bool isOnUpdate = true;
        private RelativeLayout rlRoot;
        /// <summary>
        /// Set while a body-button chart load is in flight, so further body taps are ignored until
        /// that load's continuation clears it.
        /// </summary>
        bool isLoading = false;
        /// <summary>
        /// Value the current measurement had before an edit; it is written back into the edit field
        /// if the save reports an exception.
        /// </summary>
        double oldValue;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // BindingInflate is the MvvmCross inflate that also applies the layout's bindings; no
            // parent view is passed.
            View view = this.BindingInflate(Resource.Layout.Measurements_View, null);

            analyticsService.LogScreen("BodyMeasurements");

            // The base fragment's ViewModel must be a MeasurementsViewModel; the cast throws
            // otherwise.
            viewModel = (MeasurementsViewModel)ViewModel;

            // Marks menu entry 1 as selected in the adapter's shared static field, then asks the
            // adapter instance, if one exists yet, to redraw so the highlight shows.
            FenveTro.Android.Adapters.MeasurementsMenuAdapter.SelectedItem = 1;
            if (MeasurementsView.MeasurementsMenuAdapter != null)
            {
                MeasurementsView.MeasurementsMenuAdapter.NotifyDataSetChanged();
            }

            TextView lblChestTitle = view.FindViewById<TextView>(Resource.Id.lblChestTitle);
            TextView lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);
            tvStart = view.FindViewById<TextView>(Resource.Id.tvStart);
            TextView lblSubTitle = view.FindViewById<TextView>(Resource.Id.lblSubTitle);
            TextView lblInches = view.FindViewById<TextView>(Resource.Id.lblInches);
            TextView lblInches1 = view.FindViewById<TextView>(Resource.Id.lblInches1);
            TextView lblInches2 = view.FindViewById<TextView>(Resource.Id.lblInches2);
            FrameLayout rlMain = view.FindViewById<FrameLayout>(Resource.Id.rlMain);
            tvMeasure = view.FindViewById<TextView>(Resource.Id.tvMeasure);
            plotView = view.FindViewById<OxyPlot.Xamarin.Android.PlotView>(Resource.Id.plotView);
            rlRoot = view.FindViewById<RelativeLayout>(Resource.Id.rlRoot);
            tvCurrent = view.FindViewById<TextView>(Resource.Id.tvCurrent);
            btnToDate = view.FindViewById<Button>(Resource.Id.btnToDate);
            btnYear = view.FindViewById<Button>(Resource.Id.btnYear);
            btnThreeMonths = view.FindViewById<Button>(Resource.Id.btnThreeMonths);
            btnMonth = view.FindViewById<Button>(Resource.Id.btnMonth);
            btnUpdate = view.FindViewById<ImageView>(Resource.Id.btnUpdate);
            btnChest = view.FindViewById<Button>(Resource.Id.btnChest);
            btnHip = view.FindViewById<Button>(Resource.Id.btnHip);
            btnLeftBicep = view.FindViewById<Button>(Resource.Id.btnLeftBicep);
            btnLeftCalf = view.FindViewById<Button>(Resource.Id.btnLeftCalf);
            btnLeftThigh = view.FindViewById<Button>(Resource.Id.btnLeftThigh);
            btnRightBicep = view.FindViewById<Button>(Resource.Id.btnRightBicep);
            btnRightCalf = view.FindViewById<Button>(Resource.Id.btnRightCalf);
            btnRightThigh = view.FindViewById<Button>(Resource.Id.btnRightThigh);
            btnWaist = view.FindViewById<Button>(Resource.Id.btnWaist);
            etCurrentEdit = view.FindViewById<EditText>(Resource.Id.etCurrentEdit);

            // Only lblTitle, tvMeasure and rlMain are null-checked; the other labels and buttons
            // found above are used directly and must exist in the layout.
            if (lblTitle != null)
            {
                lblTitle.Text = "USE THE DIAGRAM PROVIDED TO UPDATE \n YOUR PERSONAL MEASUREMENTS";
            }

            lblChestTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvMeasure?.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // Blue marks the body buttons and one inches label, orange the other two inches
            // labels; the same orange, as RGB 241, 81, 26, colours the chart line in SetPlotModel.
            Color blue = global::Android.Graphics.Color.ParseColor("#2ba9e0");
            Color orange = global::Android.Graphics.Color.ParseColor("#f1511a");

            lblInches2.SetTextColor(orange);
            lblInches1.SetTextColor(orange);
            lblInches.SetTextColor(blue);
            btnWaist.SetTextColor(blue);
            btnRightThigh.SetTextColor(blue);
            btnRightCalf.SetTextColor(blue);
            btnRightBicep.SetTextColor(blue);
            btnLeftThigh.SetTextColor(blue);
            btnLeftCalf.SetTextColor(blue);
            btnLeftBicep.SetTextColor(blue);
            btnHip.SetTextColor(blue);
            btnChest.SetTextColor(blue);
            btnChest.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnWaist.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnRightThigh.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnRightCalf.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnRightBicep.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnLeftThigh.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnLeftCalf.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnLeftBicep.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnHip.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvCurrent.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvStart.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblInches2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblInches1.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblSubTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblInches.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            etCurrentEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // Sets each body button's background from its current text: blank or "0 ''" buttons
            // get the plain background, the rest the pressed one.
            HasValue(new List<Button>
            {
               btnChest,
               btnWaist,
               btnRightThigh,
               btnRightCalf,
               btnRightBicep,
               btnLeftThigh,
               btnLeftCalf,
               btnLeftBicep,
               btnHip
            });

            // Each Tag holds the measurement type as a boxed int; BtnBody_Click unboxes it with an
            // int cast to find the matching measurement, so these must stay ints.
            btnChest.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.Chest;
            btnWaist.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.Waist;
            btnRightThigh.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.RightThigh;
            btnRightCalf.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.RightCalf;
            btnRightBicep.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.RightBicep;
            btnLeftThigh.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.LeftThigh;
            btnLeftCalf.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.LeftCalf;
            btnLeftBicep.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.LeftBicep;
            btnHip.Tag = (int)FenveTro.MVVM.Enums.MeasurementType.Hip;

            // Sample size 1 with scaling off decodes the diagram at the resource's own pixel size
            // instead of scaling it to the screen density.
            BitmapFactory.Options options = new BitmapFactory.Options()
            {
                InSampleSize = 1,
                InScaled = false
            };

            // Gender 1 selects the female diagram; any other value selects the male one.
            int resourceId = (MVVM.SecurityContext.Gender == 1) ? Resource.Drawable.female_front_view : Resource.Drawable.male_front_view;

            if (rlMain != null)
            {
                using (Bitmap background = BitmapFactory.DecodeResource(this.Resources, resourceId, options))
                {
                    using (BitmapDrawable drawable = new BitmapDrawable(this.Resources, background))
                    {
                        rlMain.Background = drawable;
                    }
                }
            }

            // On any screen size other than normal, the chest title is also tinted blue.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                lblChestTitle.SetTextColor(blue);
            }

            // When the view model already holds an exception, no chart is loaded. If the session
            // also reports a failed expectation, the user is logged out, the security context is
            // cleared and the activity is closed; otherwise the view is returned styled but
            // without data.
            if (this.viewModel.HasException != false)
            {
                if (MVVM.SessionContext.HasExpectationFailed == true)
                {
                    viewModel.Logout();
                    MVVM.SecurityContext.Clear();
                    this.Activity.Finish();
                    return view;
                }
            }
            else
            {
                // Must be set before any chart is drawn, since SetPlotModel dereferences it.
                bodyMeasurementsModel = viewModel.MeasureModel;

                // A zero current value is shown as 0 inches; otherwise tvCurrent keeps the text it
                // already has.
                if (viewModel.CurrentMeasurement.Measurement.CurrentValue == 0)
                {
                    tvCurrent.Text = "0 ''";
                }

                if (tvMeasure != null)
                {
                    // Title is the type's display name in upper case followed by " MEASUREMENT";
                    // if the helper returns "Waist", the label reads "WAIST MEASUREMENT".
                    tvMeasure.Text = FenveTro.MVVM.Enums.MeasurementTypeHelper.GetDisplayNameOfMeasurementType(viewModel.CurrentMeasurement.Measurement.MeasurementType).ToUpperInvariant() + " MEASUREMENT";
                }

                // Loads Chest data off the UI thread, then draws the monthly chart on the UI
                // thread. ContinueWith runs whether or not the load threw, so the monthly chart is
                // drawn in either case.
                Task.Run(() =>
                {
                    viewModel.GetChartData(FenveTro.MVVM.Enums.MeasurementType.Chest);
                }).ContinueWith((task) =>
                {
                    this.Activity.RunOnUiThread(() =>
                    {
                        BtnMonth_Click(this, new EventArgs());
                    });
                });
            }
            return view;
        }

        /// <summary>
        /// Detaches each handler that OnResume attaches, one for one, so repeated pause and resume
        /// cycles do not stack duplicate subscriptions; a handler added to one method must also be
        /// added to the other.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            this.btnToDate.Click -= BtnToDate_Click;
            this.btnThreeMonths.Click -= BtnThreeMonths_Click;
            this.btnThreeMonths.FocusChange -= btnThreeMonths_FocusChange;
            this.btnMonth.Click -= BtnMonth_Click;
            this.btnMonth.FocusChange -= btnMonth_FocusChange;
            this.btnYear.Click -= BtnYear_Click;
            this.btnYear.FocusChange -= btnYear_FocusChange;
            this.btnChest.Click -= BtnBody_Click;
            this.btnWaist.Click -= BtnBody_Click;
            this.btnRightThigh.Click -= BtnBody_Click;
            this.btnRightCalf.Click -= BtnBody_Click;
            this.btnRightBicep.Click -= BtnBody_Click;
            this.btnLeftThigh.Click -= BtnBody_Click;
            this.btnLeftCalf.Click -= BtnBody_Click;
            this.btnLeftBicep.Click -= BtnBody_Click;
            this.btnHip.Click -= BtnBody_Click;
            this.btnUpdate.Click -= BtnUpdate_Click;
            this.rlRoot.Touch -= RlRoot_Touch;
            this.etCurrentEdit.KeyPress -= EtCurrentEdit_KeyPress;
        }

        public override void OnResume()
        {
            base.OnResume();
            // AdjustPan shifts the window instead of resizing it when the keyboard opens for the
            // edit field.
            this.Activity.Window.SetSoftInputMode(SoftInput.AdjustPan);
            this.btnToDate.Click += BtnToDate_Click;
            this.btnThreeMonths.Click += BtnThreeMonths_Click;
            this.btnThreeMonths.FocusChange += btnThreeMonths_FocusChange;
            this.btnMonth.Click += BtnMonth_Click;
            this.btnMonth.FocusChange += btnMonth_FocusChange;
            this.btnYear.Click += BtnYear_Click;
            this.btnYear.FocusChange += btnYear_FocusChange;
            this.btnChest.Click += BtnBody_Click;
            this.btnWaist.Click += BtnBody_Click;
            this.btnRightThigh.Click += BtnBody_Click;
            this.btnRightCalf.Click += BtnBody_Click;
            this.btnRightBicep.Click += BtnBody_Click;
            this.btnLeftThigh.Click += BtnBody_Click;
            this.btnLeftCalf.Click += BtnBody_Click;
            this.btnLeftBicep.Click += BtnBody_Click;
            this.btnHip.Click += BtnBody_Click;
            this.btnUpdate.Click += BtnUpdate_Click;
            this.rlRoot.Touch += RlRoot_Touch;
            this.etCurrentEdit.KeyPress += EtCurrentEdit_KeyPress;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            GC.Collect();
        }

        /// <summary>
        /// Draws the yearly chart. It clears the old series, turns each yearly point into a pair of
        /// OxyPlot day number and value, builds a fresh model, sizes the y step from the value
        /// spread, and sets a month-typed x axis with a step of 31 before underlining Year. Nothing
        /// happens without a current measurement.
        /// </summary>
        private void BtnYear_Click(object sender, EventArgs e)
        {
            if (plotView.Model != null)
            {
                plotView.Model.Series.Clear();
            }

            if (viewModel.CurrentMeasurement != null)
            {
                var dataPoints = viewModel.GetYearlyChartData();
                LineSeries nPointsSeries = new LineSeries();

                foreach (var item in dataPoints)
                {
                    DataPoint point = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                    nPointsSeries.Points.Add(point);
                }

                plotView.Model = SetPlotModel(nPointsSeries, true);
                // Spread-based y step of 20, 100 or 200, applied to the y axis by SetSeriesAxis.
                double interval = SetYAxisIntervals(nPointsSeries);
                SetSeriesAxis(plotView, nPointsSeries, DateTimeIntervalType.Months, 31, interval, Support.GraphType.Yearly);

                UnderlineButton(1);
            }
        }

        /// <summary>
        /// Same steps as the yearly chart, with 3-day x steps over the last 30 days, then
        /// underlines Month. The load and save flows redraw this chart when they finish, and unlike
        /// the other chart buttons it checks plotView for null.
        /// </summary>
        private void BtnMonth_Click(object sender, EventArgs e)
        {
            if (plotView != null)
            {
                if (plotView.Model != null)
                {
                    plotView.Model.Series.Clear();
                }

                if (viewModel.CurrentMeasurement != null)
                {
                    var dataPoints = viewModel.GetMonthlyChartData();
                    LineSeries nPointsSeries = new LineSeries();

                    foreach (var item in dataPoints)
                    {
                        DataPoint point = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                        nPointsSeries.Points.Add(point);
                    }

                    plotView.Model = SetPlotModel(nPointsSeries, true);
                    double interval = SetYAxisIntervals(nPointsSeries);
                    SetSeriesAxis(plotView, nPointsSeries, DateTimeIntervalType.Days, 3, interval, Support.GraphType.Monthly);

                    UnderlineButton(2);
                }
            }
        }

        /// <summary>
        /// Same steps as the yearly chart, with 14-day x steps over the last 90 days, then
        /// underlines Three Months.
        /// </summary>
        private void BtnThreeMonths_Click(object sender, EventArgs e)
        {
            if (plotView.Model != null)
            {
                plotView.Model.Series.Clear();
            }

            if (viewModel.CurrentMeasurement != null)
            {
                var dataPoints = viewModel.GetQuarterlyChartData();
                LineSeries nPointsSeries = new LineSeries();

                foreach (var item in dataPoints)
                {
                    DataPoint point = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                    nPointsSeries.Points.Add(point);
                }

                plotView.Model = SetPlotModel(nPointsSeries, true);
                double interval = SetYAxisIntervals(nPointsSeries);
                SetSeriesAxis(plotView, nPointsSeries, DateTimeIntervalType.Weeks, 14, interval, Support.GraphType.Quarterly);

                UnderlineButton(3);
            }
        }

        /// <summary>
        /// Keeps the underline on a period button that gains focus, using the same index its click
        /// handler passes.
        /// </summary>
        void btnYear_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnYear.IsFocused)
            {
                UnderlineButton(1);
            }
        }

        void btnMonth_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnMonth.IsFocused)
            {
                UnderlineButton(2);
            }
        }

        void btnThreeMonths_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnThreeMonths.IsFocused)
            {
                UnderlineButton(3);
            }
        }

        /// <summary>
        /// Plots every value in ChartValues instead of a filtered period. It uses a fixed y step of
        /// 10 instead of the spread-based one, and 28-day x steps starting ten days before the
        /// earliest point.
        /// </summary>
        private void BtnToDate_Click(object sender, EventArgs e)
        {
            if (plotView.Model != null)
            {
                plotView.Model.Series.Clear();
            }

            if (viewModel.CurrentMeasurement != null)
            {
                var dataPoints = viewModel.ChartValues;
                LineSeries nPointsSeries = new LineSeries();

                foreach (var item in dataPoints)
                {
                    DataPoint point = new DataPoint(DateTimeAxis.ToDouble(item.CreatedOn), item.Value);
                    nPointsSeries.Points.Add(point);
                }

                plotView.Model = SetPlotModel(nPointsSeries, true);
                SetSeriesAxis(plotView, nPointsSeries, DateTimeIntervalType.Weeks, 28, 10, Support.GraphType.ToDate);

                UnderlineButton(4);
            }
        }

        /// <summary>
        /// Saves the typed value on an Enter key-down; any other key is marked unhandled, so the
        /// edit field processes it normally. BtnUpdate_Click also calls this with a synthesized
        /// Enter, so both paths share one save flow.
        /// </summary>
        async void EtCurrentEdit_KeyPress(object sender, View.KeyEventArgs e)
        {
            if ((e.Event.Action == KeyEventActions.Down) && (e.KeyCode == Keycode.Enter))
            {
                // Puts the update button back into its open-editor state before parsing, whatever
                // the parse outcome.
                isOnUpdate = true;
                btnUpdate.SetImageResource(Resource.Drawable.btn_check);
                LayoutMethods.HideSoftInput(this.Activity);
                // result and oldValue both start as the current value, or 0 with no current
                // measurement; TryParse then overwrites result.
                double result = oldValue = viewModel.CurrentMeasurement == null ? 0 : viewModel.CurrentMeasurement.Measurement.CurrentValue;
                // Parses with the invariant culture and AllowDecimalPoint: "12.5" gives 12.5,
                // while "12,5", "-3" or an empty field fail.
                if (Double.TryParse(this.etCurrentEdit.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result))
                {
                    // Values above 999 end the handler with nothing saved and no message; 999
                    // itself is accepted.
                    if (result > 999)
                    { return; }
                    this.Activity.RunOnUiThread(() =>
                    {
                        PopupHelper.ShowLoadingDialog(this.Activity, "Loading");
                    });

                    // The save and the chart reload run off the UI thread and are awaited in
                    // order, so the reload starts only after the save returns.
                    await Task.Run(() =>
                    {
                        viewModel.MeasurementsUpdateBodyMeasurement(result);
                    });

                    if (viewModel.CurrentMeasurement != null)
                    {
                        // Reloads data for whichever measurement is current after the save.
                        await Task.Run(() =>
                        {
                            viewModel.GetChartData(viewModel.CurrentMeasurement.Measurement.MeasurementType);
                        });
                    }

                    // The UI refresh runs even when the save reported an exception: the old value
                    // goes back into the edit field and an alert is shown, then the rest proceeds
                    // as on success.
                    this.Activity.RunOnUiThread(() =>
                    {
                        if (viewModel.HasException)
                        {
                            etCurrentEdit.Text = oldValue.ToString();
                            FenveTro.Android.Support.PopupHelper.ShowAlertDialog(this.Activity, "Measurements", "Unable to load update measurements.\nMake sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
                        }
                        if (plotView != null)
                        {
                            if (plotView.Model != null)
                            {
                                plotView.Model.Series.Clear();
                            }
                            // Redrawing the monthly chart after a save also moves the period
                            // underline to Month.
                            BtnMonth_Click(this, new EventArgs());
                        }

                        tvCurrent.Visibility = ViewStates.Visible;
                        etCurrentEdit.Visibility = ViewStates.Invisible;

                        // Re-evaluates each body button's background from its text once the save
                        // has finished.
                        HasValue(new List<Button>
                        {
                           btnChest,
                           btnWaist,
                           btnRightThigh,
                           btnRightCalf,
                           btnRightBicep,
                           btnLeftThigh,
                           btnLeftCalf,
                           btnLeftBicep,
                           btnHip
                        });

                        PopupHelper.DismissLoadingDialog(this.Activity);
                    });
                }
                else
                {
                    // Reached only when parsing failed; TryParse has set result to 0, so the field
                    // shows "0".
                    etCurrentEdit.Text = result.ToString();
                }
            }
            else { e.Handled = false; }
        }

        /// <summary>
        /// Two-state click. When not editing, it logs the click, swaps tvCurrent for an emptied
        /// edit field and opens the keyboard. When editing, it logs a save click and runs the
        /// Enter-key save flow.
        /// </summary>
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            if (isOnUpdate)
            {
                // The null-conditional chain yields an empty name, giving
                // "BodyMeasurementsUpdateButton()", when there is no current measurement.
                analyticsService.LogClick("BodyMeasurementsUpdateButton(" + viewModel.CurrentMeasurement?.Measurement?.MeasurementType.ToString() + ")");
                isOnUpdate = false;
                btnUpdate.SetImageResource(Resource.Drawable.btn_update_big);
                tvCurrent.Visibility = ViewStates.Invisible;
                etCurrentEdit.Visibility = ViewStates.Visible;
                etCurrentEdit.Text = "";
                LayoutMethods.ShowSoftInput(this.Activity, etCurrentEdit);
            }
            else
            {
                analyticsService.LogClick("BodyMeasurementsSaveButton(" + viewModel.CurrentMeasurement?.Measurement?.MeasurementType.ToString() + ")");
                // The synthetic event is an Enter key-down, so it passes the key check in the save
                // handler.
                EtCurrentEdit_KeyPress(this.etCurrentEdit, new View.KeyEventArgs(true, Keycode.Enter, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
            }
        }

        /// <summary>
        /// Switches the current measurement to the tapped body part. With no network it shows an
        /// alert and stops. If the view model has a measurement of that type, it becomes current,
        /// its chart data loads in the background behind a loading dialog, and the monthly chart is
        /// drawn afterwards. Otherwise a placeholder with value 0 becomes current and the chart is
        /// emptied.
        /// </summary>
        private void BtnBody_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this.Activity))
            {
                var alert = new AndroidX.AppCompat.App.AlertDialog.Builder(this.Activity);
                alert.SetMessage("Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.");
                alert.SetPositiveButton("Ok", (se, de) => { return; });
                alert.Show();
                return;
            }

            // The isLoading guard applies only when plotView exists; a tap during a load returns
            // here before anything changes.
            if (plotView != null)
            {
                if (isLoading) { return; }
                else { isLoading = true; }
            }

            Button selectedButton = (Button)sender;
            // Unboxes the int stored in OnCreateView.
            int typeId = (int)selectedButton.Tag;

            // Takes the first measurement whose type id matches; with none, the else branch builds
            // a placeholder.
            var nextMeasurement = viewModel.MeasureModel.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == typeId);

            if (nextMeasurement != null)
            {
                viewModel.CurrentMeasurement = nextMeasurement;
                if (tvMeasure != null)
                {
                    tvMeasure.Text = FenveTro.MVVM.Enums.MeasurementTypeHelper.GetDisplayNameOfMeasurementType(viewModel.CurrentMeasurement.Measurement.MeasurementType).ToUpperInvariant() + " MEASUREMENT";
                }

                // Clears the previous body part's line before the new data loads.
                plotView?.Model?.Series?.Clear();

                if (viewModel.CurrentMeasurement.Measurement.CurrentValue == 0)
                {
                    tvCurrent.Text = "0 ''";
                }

                PopupHelper.ShowLoadingDialog(this.Activity, "Loading");

                // ContinueWith runs whether the load finished or threw, so isLoading is cleared
                // and the dialog dismissed in both cases.
                Task.Run(() =>
                {
                    viewModel.GetChartData((FenveTro.MVVM.Enums.MeasurementType)nextMeasurement.Measurement.MeasurementTypeId);
                }).ContinueWith((task) =>
                {
                    this.Activity.RunOnUiThread(() =>
                    {
                        isLoading = false;
                        BtnMonth_Click(this, new EventArgs());
                        PopupHelper.DismissLoadingDialog(this.Activity);
                    });
                });
            }
            else
            {
                // No load starts on this path, so the guard is released at once.
                isLoading = false;
                // Placeholder for a body part without a saved measurement: no chart values or
                // notes, value 0, Id 0, and the type taken from the tapped button's tag.
                var newMeasurementModel = new MeasurementBaseModel
                {
                    ChartValues = null,
                    Measurement = new MeasurementModel
                    {
                        MeasurementTypeId = (int)selectedButton.Tag,
                        CurrentValue = 0,
                        Id = 0
                    },
                    NoteList = null
                };
                viewModel.CurrentMeasurement = newMeasurementModel;
                if (tvMeasure != null)
                {
                    tvMeasure.Text = FenveTro.MVVM.Enums.MeasurementTypeHelper.GetDisplayNameOfMeasurementType((FenveTro.MVVM.Enums.MeasurementType)typeId).ToUpperInvariant() + " MEASUREMENT";
                }
                tvCurrent.Text = "0 ''";
                plotView?.Model?.Series?.Clear();
                // Redraws the emptied model so the old line disappears.
                plotView?.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Any touch on the root layout, including each move event, cancels editing without saving.
        /// The keyboard is hidden, the update button returns to its open-editor state, tvCurrent is
        /// shown, and the edit field is cleared and hidden.
        /// </summary>
        private void RlRoot_Touch(object sender, View.TouchEventArgs e)
        {
            LayoutMethods.HideSoftInput(this.Activity);
            isOnUpdate = true;
            btnUpdate.SetImageResource(Resource.Drawable.btn_check);
            tvCurrent.Visibility = ViewStates.Visible;
            etCurrentEdit.Visibility = ViewStates.Invisible;
            etCurrentEdit.Text = "";
        }

        /// <summary>
        /// Underlines one period button and clears the underline on the other three: 1 is Year, 2
        /// Month, 3 Three Months, 4 To Date. Any other value changes nothing. OR sets and AND-NOT
        /// clears only the underline bit, so each button's other paint flags are kept.
        /// </summary>
        private void UnderlineButton(int which)
        {
            switch (which)
            {
                case 1:
                    this.btnYear.PaintFlags = this.btnYear.PaintFlags | PaintFlags.UnderlineText;
                    this.btnMonth.PaintFlags = this.btnMonth.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnToDate.PaintFlags = this.btnToDate.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnThreeMonths.PaintFlags = this.btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText;
                    break;
                case 2:
                    this.btnMonth.PaintFlags = this.btnMonth.PaintFlags | PaintFlags.UnderlineText;
                    this.btnYear.PaintFlags = this.btnYear.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnToDate.PaintFlags = this.btnToDate.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnThreeMonths.PaintFlags = this.btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText;
                    break;
                case 3:
                    this.btnThreeMonths.PaintFlags = this.btnThreeMonths.PaintFlags | PaintFlags.UnderlineText;
                    this.btnMonth.PaintFlags = this.btnMonth.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnToDate.PaintFlags = this.btnToDate.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnYear.PaintFlags = this.btnYear.PaintFlags & ~PaintFlags.UnderlineText;
                    break;
                case 4:
                    this.btnToDate.PaintFlags = this.btnToDate.PaintFlags | PaintFlags.UnderlineText;
                    this.btnYear.PaintFlags = this.btnYear.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnMonth.PaintFlags = this.btnMonth.PaintFlags & ~PaintFlags.UnderlineText;
                    this.btnThreeMonths.PaintFlags = this.btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText;
                    break;
            }
        }

        /// <summary>
        /// Buttons showing "0 ''" or blank text are emptied and get the plain background; any other
        /// text is kept and gets the pressed background. For example, a button reading "0 ''" ends
        /// up empty and plain, and one reading "32" stays "32" on the pressed background.
        /// </summary>
        private void HasValue(List<Button> btnList)
        {
            foreach (var btn in btnList)
            {
                if (btn.Text.Equals("0 ''") || string.IsNullOrWhiteSpace(btn.Text))
                {
                    btn.Text = "";
                    btn.SetBackgroundResource(Resource.Drawable.back_button);
                }
                else if (!string.IsNullOrWhiteSpace(btn.Text))
                {
                    btn.SetBackgroundResource(Resource.Drawable.back_button_pressed);
                }
            }
        }

        /// <summary>
        /// Builds a fresh model holding the given series as a dashed orange line with diamond
        /// markers. It adds a linear y axis at index 0 and, when isDateTime is true, a date axis at
        /// index 1 spanning the last 30 days. SetSeriesAxis later finds the axes by those indexes
        /// and overrides their steps and ranges.
        /// </summary>
        private PlotModel SetPlotModel(LineSeries normalPointsSeries, bool isDateTime)
        {
            var aPlotModel = new PlotModel
            {
                Background = OxyColors.Transparent,
                LegendTextColor = OxyColors.DimGray
            };

            normalPointsSeries.LineStyle = LineStyle.Dash;
            normalPointsSeries.MarkerType = MarkerType.Diamond;
            normalPointsSeries.MarkerFill = OxyColor.FromRgb(241, 81, 26);
            normalPointsSeries.Color = OxyColor.FromRgb(241, 81, 26);

            // MajorStep 10 and MinorStep 5 are starting values that SetSeriesAxis replaces with
            // its own y step.
            var yAxis = new LinearAxis()
            {
                MajorStep = 10
            };

            // Reads the model set on OnCreateView's no-exception path.
            if (bodyMeasurementsModel.IsMetric == false)
            {
                yAxis.Title = "(inches)";
            }
            else
            {
                yAxis.Title = "(cm)";
            }
            // Zero padding keeps the axis exactly at the computed limits.
            yAxis.MaximumPadding = 0;
            yAxis.MinimumPadding = 0;
            yAxis.MinorStep = 5;
            double min = 0;

            // Pads the data range by 20 on both sides and clamps the bottom at 0. Values 30 to 45
            // give an axis from 10 to 65, while a lowest value of 15 gives 0 instead of -5. With
            // no points, the limits are left unset here.
            if (normalPointsSeries.Points.Count > 0)
            {
                min = normalPointsSeries.Points.Min(x => x.Y) - 20;
                yAxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 20;
                yAxis.Minimum = min > 0 ? min : 0;
            }

            aPlotModel.Axes.Add(yAxis);

            if (isDateTime)
            {
                // Starting window from 30 days ago to today at midnight; SetSeriesAxis replaces it
                // whenever the series has points.
                aPlotModel.Axes.Add(new DateTimeAxis()
                {
                    StringFormat = "MMMdd",
                    Maximum = DateTimeAxis.ToDouble(DateTime.Now.Date),
                    Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30).Date)
                });
            }

            aPlotModel.PlotAreaBorderColor = OxyColors.DimGray;
            aPlotModel.TextColor = OxyColors.DimGray;

            aPlotModel.Series.Add(normalPointsSeries);
            return aPlotModel;
        }

        /// <summary>
        /// Finishes the axes of a model built by SetPlotModel. The date axis at index 1 gets the
        /// bottom position, the given x step, a label format and a window per graph type. The
        /// linear axis at index 0 gets the left position, the y step and a range. Zoom and pan are
        /// turned off on both, then the plot is redrawn and its axes reset. plotView.Model must
        /// already be set.
        /// </summary>
        private void SetSeriesAxis(OxyPlot.Xamarin.Android.PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval = 28, double yInterval = 0, Support.GraphType graphType = Support.GraphType.ToDate)
        {
            if (plotView == null)
            {
                return;
            }

            // The as-casts leave an axis untouched if its index holds a different axis type.
            var dAxis = plotView.Model.Axes[1] as DateTimeAxis;

            if (dAxis != null)
            {
                dAxis.Position = AxisPosition.Bottom;
                // One value serves as the interval length and as the major and minor step; because
                // the axis counts days, a step of 14 puts ticks 14 days apart.
                dAxis.IntervalLength = xInterval;
                dAxis.MajorStep = xInterval;
                dAxis.MinorStep = xInterval;
                dAxis.MinorIntervalType = intervalType;
                dAxis.IntervalType = intervalType;
                dAxis.MajorGridlineStyle = LineStyle.Solid;
                dAxis.MajorGridlineColor = OxyColors.DimGray;
                dAxis.MinorGridlineStyle = LineStyle.Solid;
                dAxis.MinorGridlineColor = OxyColors.DimGray;

                // Label format follows the interval type: Days and Weeks show month and day,
                // Months only the month, and anything else a numeric month/day/year date.
                switch (intervalType)
                {
                    case DateTimeIntervalType.Days:
                    {
                        dAxis.StringFormat = "MMMdd";
                    }
                    break;

                    case DateTimeIntervalType.Weeks:
                    {
                        dAxis.StringFormat = "MMMdd";
                    }
                    break;

                    case DateTimeIntervalType.Months:
                    {
                        dAxis.StringFormat = "MMM";
                    }
                    break;

                    default:
                    {
                        dAxis.StringFormat = "MM/dd/yy";
                    }
                    break;
                }

                // Windows per graph type, in days: ToDate runs from 10 days before the earliest
                // point to tomorrow; Monthly covers the last 30 days and Quarterly the last 90,
                // both up to tomorrow; Yearly runs from 335 days before the latest point to 10
                // days after it. With no points, the 30-day window from SetPlotModel stays.
                if (normalPointsSeries.Points.Count > 0)
                {
                    switch (graphType)
                    {
                        case Support.GraphType.ToDate:
                        {
                            // AddDays(1) keeps the time of day, so the right edge sits exactly 24
                            // hours from now.
                            dAxis.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            dAxis.Minimum = normalPointsSeries.Points.Min(x => x.X) - 10;
                        }
                        break;

                        case Support.GraphType.Monthly:
                        {
                            dAxis.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            dAxis.Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30));
                        }
                        break;

                        case Support.GraphType.Quarterly:
                        {
                            dAxis.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            dAxis.Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-90));
                        }
                        break;

                        case Support.GraphType.Yearly:
                        {
                            dAxis.Maximum = normalPointsSeries.Points.Max(x => x.X) + 10;
                            dAxis.Minimum = normalPointsSeries.Points.Max(x => x.X) - 335;
                        }
                        break;
                    }
                }

                dAxis.IsZoomEnabled = false;
                dAxis.IsPanEnabled = false;
            }

            var yAxis = plotView.Model.Axes[0] as LinearAxis;
            if (yAxis != null)
            {
                yAxis.Position = AxisPosition.Left;
                yAxis.MinorStep = yInterval;
                yAxis.MajorStep = yInterval;
                yAxis.IntervalLength = yInterval;
                yAxis.MajorGridlineStyle = LineStyle.Solid;
                yAxis.MajorGridlineColor = OxyColors.DimGray;
                yAxis.MinorGridlineStyle = LineStyle.Solid;
                yAxis.MinorGridlineColor = OxyColors.DimGray;

                // Same 20-unit padding as SetPlotModel, with the floor at 0; for example, values
                // 80 to 95 give an axis from 60 to 115. An empty series gets a fixed range of 0 to
                // 100.
                if (normalPointsSeries.Points.Count > 0)
                {
                    yAxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 20;
                    var min = normalPointsSeries.Points.Min(x => x.Y);
                    var calc = min - 20;
                    yAxis.Minimum = calc >= 0 ? calc : 0;
                }
                else
                {
                    yAxis.Maximum = 100;
                    yAxis.Minimum = 0;
                }

                yAxis.IsZoomEnabled = false;
                yAxis.IsPanEnabled = false;
            }

            plotView.InvalidatePlot(true);
            plotView.Model.ResetAllAxes();
        }

        /// <summary>
        /// Chooses the y step from the spread of values: 500 or more gives 200, 300 up to under 500
        /// gives 100, and anything smaller or an empty series gives 20. For example, values from 40
        /// to 380 spread by 340 and get a step of 100.
        /// </summary>
        private double SetYAxisIntervals(LineSeries nPointsSeries)
        {
            if (nPointsSeries.Points.Count > 0)
            {
                var max = nPointsSeries.Points.Max(x => x.Y);
                var min = nPointsSeries.Points.Min(x => x.Y);

                if (max - min >= 500) { return 200; }
                else if ((max - min >= 300) && (max - min < 500)) { return 100; }
                else { return 20; }
            }
            return 20;
        }
    }
}
