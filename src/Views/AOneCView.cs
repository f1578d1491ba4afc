/*
 * Shows and edits a user's A1C readings as a fragment: it draws the stored readings as a dated
 * line chart and lets the user type a new value and answer a diabetes question. OnCreateView binds
 * the layout, styles the views and loads chart data on a worker thread before building the plot on
 * the UI thread. OnResume and OnPause attach and detach every event handler as a pair. The update
 * button, the text field's Enter key and a tap on the root layout share the isEstOnUpdate flag and
 * oldValue to move the field between read-only and editing. After each save the chart is rebuilt
 * from the view model's ChartValues through SetPlotModel and then SetSeriesAxis.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;
using FenveTro.Android.Support;

using FenveTro.MVVM;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using System.Collections.Generic;

namespace FenveTro.Android.Views
{
    public class AOneCView : BaseOFragment
    {
        /// <summary>
        /// True means the next button click opens the field for editing; false means the field is
        /// open and the next click saves it.
        /// </summary>
        private bool isEstOnUpdate = true;
        /// <summary>
        /// Cached cast of the bound ViewModel, set in OnCreateView before any handler can use it.
        /// </summary>
        private MeasurementsViewModel viewModel;

        private ImageButton btnUpdate;
        private EditText tvEstEdit;
        private RelativeLayout rlRoot;

        private CheckBox cbYes1;
        private CheckBox cbYes2;
        private CheckBox cbNo;
        private CheckBox cbUnsure;
        /// <summary>
        /// Holds the four answer boxes so the checked-change handler can clear every box except the
        /// one just checked.
        /// </summary>
        private List<CheckBox> listCheckBoxes;

        private PlotView plotView;

        /// <summary>
        /// Text the field held before editing began; it is restored on a cancelling tap or a failed
        /// save.
        /// </summary>
        private string oldValue;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var view = this.BindingInflate(Resource.Layout.aonecview, null);
            analyticsService.LogScreen("A1CLevelsMeasurement");
            this.viewModel = (MeasurementsViewModel)ViewModel;
            // Marks this screen in the shared menu adapter and notifies the list, when it exists,
            // so the highlighted entry is redrawn.
            Adapters.MeasurementsMenuAdapter.SelectedItem = 5;
            if (MeasurementsView.MeasurementsMenuAdapter != null)
            {
                MeasurementsView.MeasurementsMenuAdapter.NotifyDataSetChanged();
            }

            var tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            var tvYourESTAONCText = view.FindViewById<TextView>(Resource.Id.tvYourESTAONCText);
            var tvDiabetesLabel = view.FindViewById<TextView>(Resource.Id.tvDiabetesLabel);
            var tvNormalLevels = view.FindViewById<TextView>(Resource.Id.tvNormalLevels);
            var tvExampleMeasurements = view.FindViewById<TextView>(Resource.Id.tvExampleMeasurements);
            rlRoot = view.FindViewById<RelativeLayout>(Resource.Id.rlRoot);
            btnUpdate = view.FindViewById<ImageButton>(Resource.Id.btnUpdate);
            tvEstEdit = view.FindViewById<EditText>(Resource.Id.tvEstEdit);
            cbNo = view.FindViewById<CheckBox>(Resource.Id.cbNo);
            cbUnsure = view.FindViewById<CheckBox>(Resource.Id.cbUnsure);
            cbYes1 = view.FindViewById<CheckBox>(Resource.Id.cbYes1);
            cbYes2 = view.FindViewById<CheckBox>(Resource.Id.cbYes2);

            plotView = view.FindViewById<PlotView>(Resource.Id.plotview);
            // Each Tag is the diabetes answer code that ChkYes2_CheckedChange reads back and sends
            // to the view model: 0, -1, 1 and 2.
            listCheckBoxes = new List<CheckBox>
            {
                cbNo, cbUnsure, cbYes1, cbYes2
            };
            cbNo.Tag = 0;
            cbUnsure.Tag = -1;
            cbYes1.Tag = 1;
            cbYes2.Tag = 2;


            Color orangeLine = Color.ParseColor("#2ba9e0");
            Color blueLine = Color.ParseColor("#f1511a");


            if (tvDiabetesLabel != null)
            {
                tvDiabetesLabel.Text = "DO\nYOU\nHAVE\nDIABETES?";
                tvDiabetesLabel.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }

            if (tvYourESTAONCText != null)
            {
                tvYourESTAONCText.Text = "USE YOUR PERSONAL A1C MEASUREMENTS\nBY USING THE BUTTON BELOW.";
            }

            tvTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvNormalLevels.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvEstEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbNo.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbUnsure.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbYes1.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbYes2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvExampleMeasurements.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // The title is recolored only when the screen layout is not the normal size class.
            if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
            {
                tvTitle.SetTextColor(orangeLine);
            }
            tvNormalLevels.SetTextColor(blueLine);
            tvEstEdit.SetTextColor(blueLine);
            tvEstEdit.SetHintTextColor(blueLine);
            // Chart data is fetched off the UI thread, and the continuation moves back to the UI
            // thread because the series and PlotView must be built there.
            System.Threading.Tasks.Task.Run(() =>
            {
                viewModel.GetChartData(MeasurementType.HemoglobinA1C);
            }).ContinueWith((task) =>
            {
              Activity.RunOnUiThread(() =>
                {
                    var mDataPoints = viewModel.ChartValues;
                    var normalPointsSeries = new LineSeries();
                    foreach (var measurement in mDataPoints)
                    {
                        // OxyPlot stores dates as a double day count, so each reading's CreatedOn
                        // becomes the X value and its Value the Y value.
                        var newPoint = new DataPoint(DateTimeAxis.ToDouble(measurement.CreatedOn),
                            measurement.Value);
                        normalPointsSeries.Points.Add(newPoint);
                    }

                    if (plotView != null)
                    {
                        // SetPlotModel must run before SetSeriesAxis, which reads the axes it adds
                        // by index.
                        plotView.Model = SetPlotModel(normalPointsSeries, true);
                        SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Months, 31, 2, Support.GraphType.ToDate);
                    }
                });
            });

            // On a view-model error the user is told. If the session context also reports a failed
            // expectation, the user is logged out, security state is cleared and the activity is
            // closed.
            if (viewModel.HasException)
            {
                if (SessionContext.HasExpectationFailed)
                {
                    viewModel.Logout();
                    SecurityContext.Clear();
                    Activity.Finish();
                }
                ErrorHandling.ShowErrorMessage("AOneC Measurements", Activity);
            }

            return view;
        }
        /// <summary>
        /// Handlers are attached here and detached in OnPause. Keeping the two lists matched stops
        /// the same handler from running twice after the fragment resumes.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            Activity.Window.SetSoftInputMode(SoftInput.AdjustPan);

            // All four answer boxes share one handler, which tells them apart by their Tag.
            cbYes2.CheckedChange += ChkYes2_CheckedChange;
            cbNo.CheckedChange += ChkYes2_CheckedChange;
            cbYes1.CheckedChange += ChkYes2_CheckedChange;
            cbUnsure.CheckedChange += ChkYes2_CheckedChange;
            btnUpdate.Click += BtnUpdate_Click;
            rlRoot.Touch += RootLayout_Touch;
            tvEstEdit.KeyPress += TxtEstEdit_KeyPress;
            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        public override void OnPause()
        {
            base.OnPause();

            cbYes2.CheckedChange -= ChkYes2_CheckedChange;
            cbNo.CheckedChange -= ChkYes2_CheckedChange;
            cbYes1.CheckedChange -= ChkYes2_CheckedChange;
            cbUnsure.CheckedChange -= ChkYes2_CheckedChange;
            btnUpdate.Click -= BtnUpdate_Click;
            rlRoot.Touch -= RootLayout_Touch;
            tvEstEdit.KeyPress -= TxtEstEdit_KeyPress;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            GC.Collect();
        }

        #region Handlers
        /// <summary>
        /// Detaching and reattaching the same fragment recreates its view, which runs OnCreateView
        /// again and reloads the chart. ExecutePendingTransactions makes this happen now instead of
        /// on a later pass.
        /// </summary>
        private void ErrorHandling_Refresh(object sender, bool e)
        {
            FragmentManager.BeginTransaction()
                       .Detach(this)
                       .Attach(this)
                       .Commit();

            FragmentManager.ExecutePendingTransactions();
        }

        /// <summary>
        /// Handles Enter on the field as a save. It is also called directly by BtnUpdate_Click with
        /// a made-up Enter key-down event.
        /// </summary>
        private async void TxtEstEdit_KeyPress(object sender, View.KeyEventArgs e)
        {
            // Only a key-down of Enter is handled. Any other key falls through to e.Handled =
            // false so the EditText still receives normal typing.
            if (e.Event.Action == KeyEventActions.Down && e.KeyCode == Keycode.Enter)
            {
                TextView tbEst = (TextView)sender;

                LayoutMethods.HideSoftInput(Activity, null);
                if (string.IsNullOrWhiteSpace(tbEst.Text))
                {
                    return;
                }
                // This starting value is overwritten by decimal.TryParse below.
                decimal newValue = viewModel.A1CModel == null ? 0 : (decimal)viewModel.A1CModel.Measurement.CurrentValue;

                isEstOnUpdate = true;

                if (!decimal.TryParse(tbEst.Text, out newValue))
                {

                    tbEst.Text = newValue.ToString();
                    return;
                }
                // Values of 100 or more are refused with a toast, and the field stays open for
                // another try.
                if (newValue >= 100)
                {
                    Toast.MakeText(Activity, "A1C Level cannot be greater than 100", ToastLength.Long).Show();
                    return;
                }

                Activity.RunOnUiThread(() =>
                {
                    PopupHelper.ShowLoadingDialog(Activity, "Loading");
                    btnUpdate.SetImageResource(Resource.Drawable.refreshupdatedata);
                });

                // The save and then the chart reload run one after the other on worker threads.
                // Awaiting each one makes the chart read ChartValues only after the new reading
                // has been stored.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    viewModel.MeasurementsUpdateA1C((double)newValue);
                });
                if (plotView != null)
                {
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        viewModel.GetChartData(MeasurementType.HemoglobinA1C);
                    });
                    // Rebuilds the whole plot model rather than editing the old one, using the
                    // same steps as the first load in OnCreateView.
                    Activity.RunOnUiThread(() =>
                    {
                        var mDataPoints = viewModel.ChartValues;
                        var normalPointsSeries = new LineSeries();
                        foreach (var measurement in mDataPoints)
                        {
                            var newPoint = new DataPoint(DateTimeAxis.ToDouble(measurement.CreatedOn),
                                measurement.Value);
                            normalPointsSeries.Points.Add(newPoint);
                        }
                        plotView.Model = SetPlotModel(normalPointsSeries, true);
                        SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Months, 31, 2, Support.GraphType.ToDate);

                    });
                }
                // Final UI step. On error the field goes back to oldValue. Either way oldValue is
                // then set to the field's current text, the field is locked and the loading dialog
                // is closed.
                Activity.RunOnUiThread(() =>
                {
                    if (viewModel.HasException)
                    {
                        if (SessionContext.HasExpectationFailed)
                        {
                            viewModel.Logout();
                            SecurityContext.Clear();
                            Activity.Finish();
                        }
                        // Restoring before the assignment below means a failed save leaves
                        // oldValue unchanged.
                        tbEst.Text = oldValue;
                        ErrorHandling.ShowErrorMessage("AOneC Measurements", Activity);
                    }

                    oldValue = tbEst.Text;

                    tbEst.Enabled = false;
                    PopupHelper.DismissLoadingDialog(Activity);
                });
                return;

            }
            e.Handled = false;

        }

        /// <summary>
        /// A touch-down anywhere on the root layout cancels editing. The previous text comes back
        /// if there was any, the field is locked and the button returns to its update icon. The
        /// keyboard is hidden for every touch action, not only touch-down.
        /// </summary>
        private void RootLayout_Touch(object sender, View.TouchEventArgs e)
        {
            if (e.Event.Action == MotionEventActions.Down)
            {
                if (!string.IsNullOrWhiteSpace(oldValue))
                {
                    tvEstEdit.Text = oldValue;
                }
                tvEstEdit.Enabled = false;
                isEstOnUpdate = true;
                btnUpdate.SetImageResource(Resource.Drawable.refreshupdatedata);
            }
            LayoutMethods.HideSoftInput(Activity, null);
        }

        /// <summary>
        /// Toggles on isEstOnUpdate. The first click calls Update to open the field, and the second
        /// click saves through the Enter-key path. For example, click once and the field clears and
        /// the keyboard opens; type 6.1 and click again to save 6.1.
        /// </summary>
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            if (isEstOnUpdate)
            {
                analyticsService.LogClick("A1CLevelsUpdateButton");
                isEstOnUpdate = false;
                Update((ImageButton)sender, tvEstEdit);
            }
            else
            {
                analyticsService.LogClick("A1CLevelsSaveButton");
                isEstOnUpdate = true;
                btnUpdate.SetImageResource(Resource.Drawable.refreshupdatedata);
                TxtEstEdit_KeyPress(tvEstEdit, new View.KeyEventArgs(true, Keycode.Enter, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
            }

        }

        /// <summary>
        /// Makes the four boxes behave as a single choice and sends the chosen Tag code to the view
        /// model.
        /// </summary>
        private async void ChkYes2_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            // Unchecks are ignored. This matters because the loop below unchecks the other boxes,
            // and each of those unchecks fires this handler again with IsChecked false.
            if (!e.IsChecked || checkBox?.Tag == null) return;
            PopupHelper.ShowLoadingDialog(Activity, "Loading");
            // The Tag picks the analytics event name. For example, Tag 2 logs DiabetYesType2Button
            // and sends 2 to MeasurementsUpdateDiabetesType.
            int changedValue = Convert.ToInt32(checkBox.Tag);
            string EventName = "";
            switch (changedValue)
            {
                case 0:
                    EventName = "DiabetNoButton";
                    break;
                case 1:
                    EventName = "DiabetYesType1Button";
                    break;
                case 2:
                    EventName = "DiabetYesType2Button";
                    break;
                case -1:
                    EventName = "DiabetUnsureButton";
                    break;
            }
            analyticsService.LogClick(EventName);
            foreach (CheckBox singleCheckbox in listCheckBoxes)
            {
                if (singleCheckbox.Id != checkBox.Id && singleCheckbox.Checked)
                {
                    singleCheckbox.Checked = false;
                }
            }
            // The loading dialog stays up until the awaited update returns.
            await viewModel.MeasurementsUpdateDiabetesType(changedValue, 1);
            PopupHelper.DismissLoadingDialog(Activity);

            Activity.RunOnUiThread(() =>
            {
                // On failure the box the user just checked is unchecked again and a dialog reports
                // the error. The unchecked box has IsChecked false, so it does not start another
                // update.
                if (viewModel.HasException)
                {
                    if (e.IsChecked)
                    {
                        checkBox.Checked = false;
                    }
                    AndroidX.AppCompat.App.AlertDialog.Builder alert = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);
                    alert.SetMessage("Sorry we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.");
                    alert.SetPositiveButton("Ok", (se, de) =>
                    {

                    });
                    alert.Show();
                }
            });
        }

        #endregion

        #region Graph
        /// <summary>
        /// Builds a fresh model holding the given series. The LinearAxis is added first and the
        /// DateTimeAxis second only when isDateTime is true. SetSeriesAxis depends on that order,
        /// reading index 0 as the value axis and index 1 as the date axis.
        /// </summary>
        private PlotModel SetPlotModel(LineSeries normalPointsSeries, bool isDateTime)
        {
            var plotModel = new PlotModel
            {
                Background = OxyColors.Transparent,
                LegendTextColor = OxyColors.DimGray
            };
            // This LinearAxis holds the percentage values, fixed from 0 to 10 in steps of 2. It is
            // placed on the left by SetSeriesAxis.
            var axisX = new LinearAxis
            {
                MajorStep = 2,
                Maximum = 10,
                MaximumPadding = 0,
                Minimum = 0,
                MinimumPadding = 0,
                MinorStep = 2,
                Title = "(%)"
            };
            plotModel.Axes.Add(axisX);
            if (isDateTime)
            {
                plotModel.Axes.Add(new DateTimeAxis
                {
                    StringFormat = "MMM",
                    Angle = -45,
                    FontSize = 10,
                    AxisTickToLabelDistance = 8
                });
            }

            normalPointsSeries.LineStyle = LineStyle.Dash;
            normalPointsSeries.MarkerType = MarkerType.Diamond;
            normalPointsSeries.MarkerFill = OxyColor.FromRgb(241, 81, 26);
            normalPointsSeries.Color = OxyColor.FromRgb(241, 81, 26);

            // Dotted threshold lines at 5.7 and 6.4 label the normal and diabetic limits on the
            // value axis.
            plotModel.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 5.7,
                Color = OxyColors.White,
                LineStyle = LineStyle.Dot,
                Selectable = false,
                Text = "NORMAL LEVELS (<5.7 %)",
            });

            plotModel.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 6.4,
                Color = OxyColors.White,
                LineStyle = LineStyle.Dot,
                Selectable = false,
                Text = "DIABETIC (>6.4 %)",
                TextVerticalAlignment = VerticalAlignment.Top,
            });

            // Translucent bands are drawn below the series: red from 5.7 to 10 and green from 0 to
            // 5.7, so every plotted point falls over a colored zone.
            plotModel.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Red),
                MinimumY = 5.7,
                MaximumY = 10,
                Layer = AnnotationLayer.BelowSeries
            });

            plotModel.Annotations.Add(new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(60, OxyColors.Green),
                MinimumY = 0,
                MaximumY = 5.7d,
                Layer = AnnotationLayer.BelowSeries
            });


            plotModel.PlotAreaBorderColor = OxyColors.DimGray;
            plotModel.TextColor = OxyColors.DimGray;

            plotModel.Series.Add(normalPointsSeries);
            return plotModel;
        }
        /// <summary>
        /// Sets position, steps, gridlines, label format and visible range on the two axes built by
        /// SetPlotModel, then redraws. The model must come from SetPlotModel with isDateTime true,
        /// or the index-1 cast has no date axis to read.
        /// </summary>
        private void SetSeriesAxis(PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval, double yInterval, Support.GraphType graphType)
        {
            if (plotView == null) return;

            var axisX = (DateTimeAxis)plotView.Model.Axes[1];
            var axisY = (LinearAxis)plotView.Model.Axes[0];

            if (axisX != null)
            {
                axisX.Position = AxisPosition.Bottom;
                // xInterval is a day count. The value 31 passed by both callers spaces the date
                // ticks about one month apart.
                axisX.IntervalLength = xInterval;
                axisX.MajorStep = xInterval;
                axisX.MinorStep = xInterval;
                axisX.MinorIntervalType = intervalType;
                axisX.IntervalType = intervalType;
                axisX.MajorGridlineStyle = LineStyle.Solid;
                axisX.MajorGridlineColor = OxyColors.DimGray;
                axisX.MinorGridlineStyle = LineStyle.Solid;
                axisX.MinorGridlineColor = OxyColors.DimGray;

                switch (intervalType)
                {
                    case DateTimeIntervalType.Days:
                        axisX.StringFormat = "MMMdd";
                        break;
                    case DateTimeIntervalType.Weeks:
                        axisX.StringFormat = "MMMdd";
                        break;
                    case DateTimeIntervalType.Months:
                        axisX.StringFormat = "MMM";
                        break;
                    default:
                        axisX.StringFormat = "MM/dd/yy";
                        break;
                }

                // The range is set only when there are points, because the Min and Max calls below
                // would throw on an empty series.
                if (normalPointsSeries.Points.Count > 0)
                {
                    switch (graphType)
                    {
                        case Support.GraphType.Monthly:
                            axisX.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            axisX.Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30));
                            break;
                        case Support.GraphType.Quarterly:
                            axisX.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            axisX.Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-90));
                            break;
                        case Support.GraphType.Yearly:
                            // Yearly shows from 335 days before the newest point to 10 days after
                            // it, a window of 345 days.
                            axisX.Maximum = normalPointsSeries.Points.Max(x => x.X) + 10;
                            axisX.Minimum = normalPointsSeries.Points.Max(x => x.X) - 335;
                            break;
                        case Support.GraphType.ToDate:
                            // ToDate runs from 10 days before the oldest reading up to tomorrow.
                            // For example, a first reading on day 100 and today at day 400 give a
                            // range of 90 to 401.
                            axisX.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            axisX.Minimum = normalPointsSeries.Points.Min(x => x.X) - 10;
                            break;
                    }
                }
                // Zoom and pan are turned off on both axes so the range set here stays fixed.
                axisX.IsZoomEnabled = false;
                axisX.IsPanEnabled = false;
            }

            if (axisY != null)
            {
                axisY.Position = AxisPosition.Left;
                axisY.MinorStep = yInterval;
                axisY.MajorStep = yInterval;
                axisY.IntervalLength = yInterval;
                axisY.MajorGridlineStyle = LineStyle.Solid;
                axisY.MajorGridlineColor = OxyColors.DimGray;
                axisY.MinorGridlineStyle = LineStyle.Solid;
                axisY.MinorGridlineColor = OxyColors.DimGray;
                axisY.Minimum = 0;
                axisY.Maximum = 10;
                axisY.IsZoomEnabled = false;
                axisY.IsPanEnabled = false;
            }
            // Redraws with the new axis settings, then resets the axes so the view returns to the
            // configured ranges.
            plotView.InvalidatePlot(true);
            plotView.Model.ResetAllAxes();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Opens the field for editing. It keeps the current text in oldValue for restoring later,
        /// clears and enables the field, swaps the button icon and shows the keyboard.
        /// </summary>
        private void Update(ImageButton button, EditText editText)
        {
            button.SetImageResource(Resource.Drawable.checklatestupdated);
            oldValue = editText.Text;
            editText.Text = "";
            editText.Enabled = true;
            LayoutMethods.ShowSoftInput(Activity, editText);
        }
        #endregion
    }
}
