/*
 * Drives a weight-tracking screen that shows start, current and goal weight as progress bars and
 * text, along with BMI, the change since the start, and a weight chart over a chosen period.
 * OnCreateView looks up and styles the views and asks FillFields to load the view model's weight
 * data. OnResume attaches the click, key and touch handlers, and OnPause detaches them. The edit
 * handlers save a typed weight through the view model on a background task, then return to the UI
 * thread and call FillFields again. FillFields redraws the labels, fetches the chart data and
 * draws the one-month chart. Each period button builds a line series and passes it first to
 * setPlotModel and then to SetSeriesAxis, which depends on the axis order that setPlotModel
 * creates.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Models;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;

#endregion

namespace FenveTro.Android.Views
{
	/// <summary>
	/// A fragment that reads and writes weight data only through its MeasurementsViewModel; its
	/// view fields are set once in OnCreateView and used by every handler afterwards.
	/// </summary>
	public class WeightView : BaseOFragment
	{
		#region Field Members

		/// <summary>
		/// Set in OnCreateView from the bound ViewModel; all saves, chart queries and error checks
		/// go through it.
		/// </summary>
		private MeasurementsViewModel vm;

		ProgressBar startWeight;
		ProgressBar currentWeight;
		ProgressBar goalWeight;

		TextView txtCurrent;
		TextView txtGoal;
		TextView txtStart;
		TextView txtStartBmi;
		TextView txtCurrentBmi;
		TextView txtLost;
		TextView txtSince;
		TextView txtLbsLost;
		TextView txtLbsLeft;
		TextView txtDay;
		TextView txtWeightHist;

		Button btnToDate;
		Button btnMonth;
		Button btnThreeMonths;
		Button btnYear;
		Button btnEditGoal;
		Button btnEditStart;
		Button btnGraph;

		View btnWeighIn;

		PlotView plotView;

		View v;

		EditText txtCurrentEdit;
		EditText txtStartEdit;
		EditText txtGoalEdit;

		/// <summary>
		/// Snapshot of vm.WeightModel taken by FillFields; CalculateBmi and setPlotModel read its
		/// IsMetric flag, so FillFields must run before either of them.
		/// </summary>
		WeightMeasurementModel model;

		RelativeLayout relLayout3;
		RelativeLayout rootLayout;


		#endregion

		/// <summary>
		/// Builds the screen from the bound layout and returns that layout, not the view from the
		/// base call. Several lookups are null-checked because those views may be missing from some
		/// layout variants.
		/// </summary>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = base.OnCreateView(inflater, container, savedInstanceState);
			
			v = this.BindingInflate(Resource.Layout.layout_weight_measurements, null); 
			// Resets the static menu selection to the first entry and refreshes the shared
			// measurements menu adapter if one exists, so the menu highlights this screen.
			MeasurementsMenuAdapter.SelectedItem = 0;
			analyticsService.LogScreen("WeightMeasurements");
			if (MeasurementsView.MeasurementsMenuAdapter != null)
			{
				MeasurementsView.MeasurementsMenuAdapter.NotifyDataSetChanged();
			}

			var startWeightLbl = v.FindViewById<TextView>(Resource.Id.txtWeightLabel);
			var txtLogHint = v.FindViewById<TextView>(Resource.Id.txtLogHint);
			plotView = v.FindViewById<PlotView>(Resource.Id.plotWeightMsr);
			if (txtLogHint != null)
			{
				txtLogHint.Text = "USE THE WEIGH-IN BUTTON TO UPDATE\n YOUR CURRENT WEIGHT";
			}
			startWeightLbl.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			var blueColor = Color.ParseColor("#2ba9e0");
			relLayout3 = v.FindViewById<RelativeLayout>(Resource.Id.relLayoutBase3);
			rootLayout = v.FindViewById<RelativeLayout>(Resource.Id.rootWeightMeasurements);

			btnToDate = v.FindViewById<Button>(Resource.Id.btnToDate);
			btnYear = v.FindViewById<Button>(Resource.Id.btnYear);
			btnThreeMonths = v.FindViewById<Button>(Resource.Id.btnThreeMonths);
			btnMonth = v.FindViewById<Button>(Resource.Id.btnMonth);
			btnWeighIn = v.FindViewById(Resource.Id.btnWeightIn);
			btnEditGoal = v.FindViewById<Button>(Resource.Id.btnEditGoal);
			btnEditStart = v.FindViewById<Button>(Resource.Id.btnEditStart);
			btnGraph = v.FindViewById<Button>(Resource.Id.btnGraph);

			//ProgressBars
			startWeight = v.FindViewById<ProgressBar>(Resource.Id.pbStartWeight);
			goalWeight = v.FindViewById<ProgressBar>(Resource.Id.pbGoalWeight);
			currentWeight = v.FindViewById<ProgressBar>(Resource.Id.pbCurWeight);

			//TextViews
			txtCurrent = v.FindViewById<TextView>(Resource.Id.txtCurWeight);
			txtGoal = v.FindViewById<TextView>(Resource.Id.txtGoalWeight);
			txtStart = v.FindViewById<TextView>(Resource.Id.txtStartWeight);
			txtStartBmi = v.FindViewById<TextView>(Resource.Id.txtStartBmi);
			txtCurrentBmi = v.FindViewById<TextView>(Resource.Id.txtCurrentBmi);
			txtLost = v.FindViewById<TextView>(Resource.Id.txtWeightLost);
			txtSince = v.FindViewById<TextView>(Resource.Id.txtSince);
			txtWeightHist = v.FindViewById<TextView>(Resource.Id.txtWeightInHist);
			txtLbsLeft = v.FindViewById<TextView>(Resource.Id.txtLbsLeft);
			txtLbsLost = v.FindViewById<TextView>(Resource.Id.txtLbsLost);
			txtDay = v.FindViewById<TextView>(Resource.Id.txtDay);

			//EditTexts
			txtCurrentEdit = v.FindViewById<EditText>(Resource.Id.etCurWeight);
			txtStartEdit = v.FindViewById<EditText>(Resource.Id.etStartWeight);
			txtGoalEdit = v.FindViewById<EditText>(Resource.Id.etGoalWeight);

			// Decodes the background mask at half resolution (InSampleSize 2) and without density
			// scaling, which keeps the bitmap smaller in memory.
			BitmapFactory.Options options = new BitmapFactory.Options() { InSampleSize = 2, InScaled = false };
			if (relLayout3 != null)
			{
				using (Bitmap bitmap = BitmapFactory.DecodeResource(base.Resources, Resource.Drawable.lowermask, options))
				{
					using (Drawable drawable = new BitmapDrawable(base.Resources, bitmap))
					{
						relLayout3.Background = drawable;
					}
				}
			}

			// On screens whose layout size is not normal, the start-weight label is coloured blue
			// as well.
			if (Session.ScreenLayout != ScreenLayout.SizeNormal)
			{
				startWeightLbl.SetTextColor(blueColor);
			}
			txtDay.SetTextColor(blueColor);
			txtLbsLost.SetTextColor(blueColor);
			txtLbsLeft.SetTextColor(blueColor);
			if (txtWeightHist != null)
			{
				txtWeightHist.SetTextColor(blueColor);
				txtWeightHist.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			}

			var txtCurrentLbl = v.FindViewById<TextView>(Resource.Id.txtCurWeightLabel);
			var txtGoalLbl = v.FindViewById<TextView>(Resource.Id.txtGoalWeightLbl);
			var txtStartLbl = v.FindViewById<TextView>(Resource.Id.txtStartWtLbl);

			txtCurrent.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtGoal.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtStart.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtCurrentLbl.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtGoalLbl.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtStartLbl.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtCurrentEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtStartEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txtGoalEdit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

			// Of the three branches, only the network branch fills in the fields. When there is an
			// error and the session reports a failed expectation, the user is logged out and the
			// activity closes. Without a network, an empty model is assigned and the views keep
			// their layout defaults.
			vm = ViewModel as MeasurementsViewModel;
			if (vm.HasException)
			{
				if (SessionContext.HasExpectationFailed)
				{
					vm.Logout();
					SecurityContext.Clear();
					Activity.Finish();
				}
			}
			else if (DownloadSupport.IsNetworkAvailable(Activity))
			{
				FillFields();
			}
			else
			{
				vm.WeightModel = new WeightMeasurementModel();
			}

			// Underlines the one-month button to match the monthly chart that FillFields draws.
			UnderlineButton(2);

			return v;
		}

		/// <summary>
		/// Removes exactly the handlers that OnResume adds. Without this, each resume would attach
		/// another copy and every click would run more than once.
		/// </summary>
		public override void OnPause()
		{
			base.OnPause();
			btnWeighIn.Click -= btnWeighIn_Click;
			txtCurrentEdit.KeyPress -= txtCurrentEdit_KeyPress;
			btnToDate.Click -= btnToDate_Click;
			btnThreeMonths.Click -= btnThreeMonths_Click;
			btnThreeMonths.FocusChange -= btnThreeMonths_FocusChange;
			btnMonth.Click -= btnMonth_Click;
			btnMonth.FocusChange -= btnMonth_FocusChange;
			btnYear.Click -= btnYear_Click;
			btnYear.FocusChange -= btnYear_FocusChange;
			btnEditStart.Click -= btnEditStart_Click;
			txtStartEdit.KeyPress -= txtStartEdit_KeyPress;
			btnEditGoal.Click -= btnEditGoal_Click;
			txtGoalEdit.KeyPress -= txtGoalEdit_KeyPress;
			if (btnGraph != null)
				btnGraph.Click -= btnGraph_Click;
			rootLayout.Touch -= rootLayout_Touch;
		}

		/// <summary>
		/// AdjustPan shifts the window up when the keyboard opens, so the weight edit box being
		/// typed into stays visible.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();
			Activity.Window.SetSoftInputMode(SoftInput.AdjustPan);
			btnWeighIn.Click += btnWeighIn_Click;
			txtCurrentEdit.KeyPress += txtCurrentEdit_KeyPress;
			btnToDate.Click += btnToDate_Click;
			btnThreeMonths.Click += btnThreeMonths_Click;
			btnThreeMonths.FocusChange += btnThreeMonths_FocusChange;
			btnMonth.Click += btnMonth_Click;
			btnMonth.FocusChange += btnMonth_FocusChange;
			btnYear.Click += btnYear_Click;
			btnYear.FocusChange += btnYear_FocusChange;
			btnEditStart.Click += btnEditStart_Click;
			txtStartEdit.KeyPress += txtStartEdit_KeyPress;
			btnEditGoal.Click += btnEditGoal_Click;
			txtGoalEdit.KeyPress += txtGoalEdit_KeyPress;
			if (btnGraph != null)
				btnGraph.Click += btnGraph_Click;
			rootLayout.Touch += rootLayout_Touch;

		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();
			GC.Collect();
		}

		public override void OnDetach()
		{
			base.OnDetach();
		}

		/// <summary>
		/// A touch anywhere on the root layout cancels any edit in progress and shows the read-only
		/// labels again.
		/// </summary>
		private void rootLayout_Touch(object sender, View.TouchEventArgs e)
		{
			var drawable = ContextCompat.GetDrawable(Activity, Resource.Drawable.search);
			// Only the initial press resets the edit boxes, while the keyboard is hidden for every
			// touch event, including moves and releases.
			if (e.Event.Action == MotionEventActions.Down)
			{
				txtCurrentEdit.Text = "";
				txtStartEdit.Text = "";
				txtGoalEdit.Text = "";
				txtCurrentEdit.Visibility = txtStartEdit.Visibility = txtGoalEdit.Visibility = ViewStates.Invisible;

				txtCurrent.Visibility = txtStart.Visibility = txtGoal.Visibility = ViewStates.Visible;
			}
			LayoutMethods.HideSoftInput(Activity, null);
		}

		/// <summary>
		/// Toggles the side panel relLayout3. When the panel opens, the toggle button's right
		/// margin is set to the panel's layout width so the button sits beside it, and the arrow
		/// icon flips direction.
		/// </summary>
		void btnGraph_Click(object sender, EventArgs e)
		{
			FrameLayout.LayoutParams layoutParams = (FrameLayout.LayoutParams)btnGraph.LayoutParameters;
			if (relLayout3.Visibility == ViewStates.Gone || relLayout3.Visibility == ViewStates.Invisible)
			{
				analyticsService.LogClick("MeasurementsGraphButton", null);
				relLayout3.Visibility = ViewStates.Visible;
				layoutParams.RightMargin = relLayout3.LayoutParameters.Width;
				btnGraph.LayoutParameters = layoutParams;
				btnGraph.SetBackgroundResource(Resource.Drawable.rightarrow);
			}
			else
			{
				relLayout3.Visibility = ViewStates.Invisible;
				layoutParams.RightMargin = 0;
				btnGraph.LayoutParameters = layoutParams;
				btnGraph.SetBackgroundResource(Resource.Drawable.leftarrow);
			}
		}

		/// <summary>
		/// Saves the goal weight when Enter, D-pad centre or Back is pressed down; any other key is
		/// passed on to the edit box.
		/// </summary>
		void txtGoalEdit_KeyPress(object sender, View.KeyEventArgs e)
		{
			if (e.Event.Action == KeyEventActions.Down)
			{
				if (e.KeyCode == Keycode.Enter || e.KeyCode == Keycode.DpadCenter || e.KeyCode == Keycode.Back)
				{
					LayoutMethods.HideSoftInput(Activity, null);

					double num = vm.WeightModel == null ? 0 : (double)vm.WeightModel.GoalWeight.Value;
					// AllowDecimalPoint with the invariant culture accepts only unsigned digits
					// with a dot, so "72.5" parses, while "72,5" or "-5" fail. On failure,
					// TryParse sets num to 0, that 0 is written back into the box, and nothing is
					// saved.
					if (!double.TryParse(
						txtGoalEdit.Text, 
						NumberStyles.AllowDecimalPoint, 
						CultureInfo.InvariantCulture, 
						out num)) 
					{
						txtGoalEdit.Text = num.ToString();
						return;
					}
					// Values of 2000 or more are dropped without a message; the dismiss call
					// simply closes any loading dialog that may still be open.
					if (num >= 2000)
					{
						Activity.RunOnUiThread(() => PopupHelper.DismissLoadingDialog(Activity));
						return;
					}

					// The update runs off the UI thread, and the continuation returns to the UI
					// thread before touching views. The loading dialog stays on screen until that
					// continuation dismisses it.
					Activity.RunOnUiThread(() => PopupHelper.ShowLoadingDialog(Activity, "Loading"));
					Task.Run(() => vm.MeasurementsUpdateGoalWeight(num)).ContinueWith(task =>
					{
						Activity.RunOnUiThread(() =>
						{
							// vm.HasException is read after the update, so it reports the outcome
							// of this save. On success, FillFields refreshes every label and
							// redraws the monthly chart.
							if (vm.HasException)
							{
								var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);
								builder.SetMessage("Could not update Goal Weight.");
								builder.SetPositiveButton("Ok", (se, de) => { });
								builder.Show();
							}
							else
							{
								FillFields();
							}
							txtGoal.Visibility = ViewStates.Visible;
							txtGoalEdit.Visibility = ViewStates.Invisible;
							LayoutMethods.HideSoftInput(Activity, null);
							PopupHelper.DismissLoadingDialog(Activity);
						});
					});
					return;
				}
			}
			e.Handled = false;
		}

		/// <summary>
		/// Replaces the goal label with an empty edit box and opens the keyboard;
		/// txtGoalEdit_KeyPress completes the edit.
		/// </summary>
		void btnEditGoal_Click(object sender, EventArgs e)
		{
			analyticsService.LogClick("MeasurementsEditGoalWeightButton", null);
			txtGoal.Visibility = ViewStates.Invisible;
			txtGoalEdit.Visibility = ViewStates.Visible;
			txtGoalEdit.Text = "";
			LayoutMethods.ShowSoftInput(Activity, txtGoalEdit);
		}

		/// <summary>
		/// Follows the same flow as the goal handler for the starting weight. After a successful
		/// save it also pushes the user properties to analytics before refreshing.
		/// </summary>
		void txtStartEdit_KeyPress(object sender, View.KeyEventArgs e)
		{
			if (e.Event.Action == KeyEventActions.Down)
			{
				if (e.KeyCode == Keycode.Enter || e.KeyCode == Keycode.DpadCenter || e.KeyCode == Keycode.Back)
				{
					LayoutMethods.HideSoftInput(Activity, null);
					double num = vm.WeightModel == null ? 0 : (double)vm.WeightModel.StartingWeight.Value;
					// Input above 2000 takes the same path as a parse failure and writes the
					// parsed value back into the box; exactly 2000 falls through to the next check
					// and is dropped.
					if (!(double.TryParse(txtStartEdit.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out num)) || num > 2000)
					{
						txtStartEdit.Text = num.ToString();
						return;
					}
					if (num >= 2000)
					{

						Activity.RunOnUiThread(() => PopupHelper.DismissLoadingDialog(Activity));
						return;
					}
					Activity.RunOnUiThread(() => PopupHelper.ShowLoadingDialog(Activity, "Loading"));
					Task.Run(() => vm.MeasurementsUpdateStartingWeight(num)).ContinueWith(task =>
					{
						Activity.RunOnUiThread(() =>
						{
							if (vm.HasException)
							{
								var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);
								builder.SetMessage("Could not update Starting Weight.");
								builder.SetPositiveButton("Ok", (se, de) => { });
								builder.Show();
							}
							else
							{
								analyticsService.SetUserPropertiesToFirebase();
								FillFields();
							}
							txtStart.Visibility = ViewStates.Visible;
							txtStartEdit.Visibility = ViewStates.Invisible;
							PopupHelper.DismissLoadingDialog(Activity);
						});
					});
					return;
				}
			}
			e.Handled = false;
		}

		void btnEditStart_Click(object sender, EventArgs e)
		{
			analyticsService.LogClick("MeasurementsEditStartWeightButton", null);
			txtStart.Visibility = ViewStates.Invisible;
			txtStartEdit.Visibility = ViewStates.Visible;
			txtStartEdit.Text = "";
			LayoutMethods.ShowSoftInput(Activity, txtStartEdit);
		}

		/// <summary>
		/// Draws the yearly chart: months on the time axis with a step of 31, and a window running
		/// from 335 days before the newest point to 10 days after it.
		/// </summary>
		void btnYear_Click(object sender, EventArgs e)
		{
			// A chart model exists only once a chart has been drawn, so the series are cleared
			// only when one is present.
			if (plotView.Model != null)
			{
				plotView.Model.Series.Clear();
			}
			List<MeasurementChartValueModel> HealthJournals = vm.GetYearlyChartData();

			var normalPointsSeries = new LineSeries();
			foreach (MeasurementChartValueModel HealthJournal in HealthJournals)
			{
				var normalPoint = DateTimeAxis.ToDouble(HealthJournal.CreatedOn);
				var dp = new DataPoint(normalPoint, HealthJournal.Value);
				normalPointsSeries.Points.Add(dp);
			}
			plotView.Model = setPlotModel(normalPointsSeries, true, "");
			double yInterval = SetYAxisIntervals(normalPointsSeries);
			SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Months, 31, yInterval, GraphType.Yearly);
			UnderlineButton(1);
		}

		/// <summary>
		/// Draws the last 30 days with a time-axis step of 3 days. FillFields also calls this
		/// handler directly, which makes the monthly chart the default view.
		/// </summary>
		void btnMonth_Click(object sender, EventArgs e)
		{
			var series1 = new LineSeries();
			if (plotView.Model != null)
			{
				plotView.Model.Series.Clear();
			}
			List<MeasurementChartValueModel> HealthJournals = vm.GetMonthlyChartData();

			foreach (MeasurementChartValueModel HealthJournal in HealthJournals)
			{
				var normalPoint = DateTimeAxis.ToDouble(HealthJournal.CreatedOn);
				var dp = new DataPoint(normalPoint, HealthJournal.Value);
				series1.Points.Add(dp);
			}
			plotView.Model = setPlotModel(series1, true, "");
			double yInterval = SetYAxisIntervals(series1);
			SetSeriesAxis(plotView, series1, DateTimeIntervalType.Days, 3, yInterval, GraphType.Monthly);
			UnderlineButton(2);
		}

		/// <summary>
		/// Draws the last 90 days with a time-axis step of 14 weeks.
		/// </summary>
		void btnThreeMonths_Click(object sender, EventArgs e)
		{
			if (plotView.Model != null)
			{
				plotView.Model.Series.Clear();
			}
			List<MeasurementChartValueModel> measurements = vm.GetQuarterlyChartData();

			var normalPointsSeries = new LineSeries();
			foreach (MeasurementChartValueModel measurement in measurements)
			{
				var normalPoint = DateTimeAxis.ToDouble(measurement.CreatedOn);
				var dp = new DataPoint(normalPoint, measurement.Value);
				normalPointsSeries.Points.Add(dp);
			}
			plotView.Model = setPlotModel(normalPointsSeries, true, "");
			double yInterval = SetYAxisIntervals(normalPointsSeries);
			SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Weeks, 14, yInterval, GraphType.Quarterly);
			UnderlineButton(3);
		}

		/// <summary>
		/// Keeps the underline on whichever period button gains focus, just as a click would.
		/// </summary>
		void btnYear_FocusChange(object sender, View.FocusChangeEventArgs e)
		{
			if (btnYear.IsFocused)
				UnderlineButton(1);
		}

		void btnMonth_FocusChange(object sender, View.FocusChangeEventArgs e)
		{
			if (btnMonth.IsFocused)
				UnderlineButton(2);
		}

		void btnThreeMonths_FocusChange(object sender, View.FocusChangeEventArgs e)
		{
			if (btnThreeMonths.IsFocused)
				UnderlineButton(3);
		}

		/// <summary>
		/// Draws every value in vm.ChartValues, from 10 days before the oldest point up to
		/// tomorrow, with a time-axis step of 28 weeks.
		/// </summary>
		void btnToDate_Click(object sender, EventArgs e)
		{
			if (plotView.Model != null)
			{
				plotView.Model.Series.Clear();
			}
			List<MeasurementChartValueModel> measurements = vm.ChartValues;

			var normalPointsSeries = new LineSeries();
			foreach (MeasurementChartValueModel measurement in measurements)
			{
				var normalPoint = DateTimeAxis.ToDouble(measurement.CreatedOn);
				var dp = new DataPoint(normalPoint, measurement.Value);
				normalPointsSeries.Points.Add(dp);
			}
			plotView.Model = setPlotModel(normalPointsSeries, true, "");
			double yInterval = SetYAxisIntervals(normalPointsSeries);
			SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Weeks, 28, yInterval, GraphType.ToDate);
			UnderlineButton(4);
		}

		/// <summary>
		/// Saves the current weight using the same flow as the goal handler. On parse failure, the
		/// fallback number is written to the label txtCurrent rather than to the edit box.
		/// </summary>
		void txtCurrentEdit_KeyPress(object sender, View.KeyEventArgs e)
		{
			if (e.Event.Action == KeyEventActions.Down)
			{
				if (e.KeyCode == Keycode.Enter || e.KeyCode == Keycode.DpadCenter || e.KeyCode == Keycode.Back)
				{
					LayoutMethods.HideSoftInput(Activity, null);

					analyticsService.LogClick("MeasurementsCurrentWeightSaveButton", null);
					double num = vm.WeightModel == null ? 0 : vm.WeightModel.Measurement.CurrentValue;
					if (!(double.TryParse(txtCurrentEdit.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out num)))
					{
						txtCurrent.Text = num.ToString();
						return;
					}
					// Values of 2000 or more are ignored, the edit box stays open, and no dialog
					// is shown.
					if (num >= 2000)
					{
						return;
					}
					Activity.RunOnUiThread(() => PopupHelper.ShowLoadingDialog(Activity, "Loading"));
					Task.Run(() => vm.MeasurementsUpdateCurrentWeight(num)).ContinueWith(task =>
					{
						Activity.RunOnUiThread(() =>
						{
							if (vm.HasException)
							{
								var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);
								builder.SetMessage("Could not update Current Weight.");
								builder.SetPositiveButton("Ok", (se, de) => { });
								builder.Show();
							}
							else
							{
								analyticsService.SetUserPropertiesToFirebase();
								FillFields();
							}
							txtCurrent.Visibility = ViewStates.Visible;
							txtCurrentEdit.Visibility = ViewStates.Invisible;
							LayoutMethods.HideSoftInput(Activity, null);
							PopupHelper.DismissLoadingDialog(Activity);
						});
					});
					return;
				}
			}
			e.Handled = false;
		}

		/// <summary>
		/// Opens the current-weight edit box in place of its label; txtCurrentEdit_KeyPress
		/// completes the edit.
		/// </summary>
		void btnWeighIn_Click(object sender, EventArgs e)
		{
			analyticsService.LogClick("MeasurementsCurrentWeightButton", null);
			txtCurrent.Visibility = ViewStates.Invisible;
			txtCurrentEdit.Visibility = ViewStates.Visible;
			txtCurrentEdit.Text = "";
			LayoutMethods.ShowSoftInput(Activity, txtCurrentEdit);
		}

		/// <summary>
		/// 1 = year, 2 = month, 3 = three months, 4 = to date. The chosen button gets the underline
		/// flag through OR, and the other three lose it through AND NOT. Any other value changes
		/// nothing.
		/// </summary>
		void UnderlineButton(int which)
		{
			switch (which)
			{
				case 1:
					btnYear.PaintFlags = btnYear.PaintFlags | PaintFlags.UnderlineText;
					btnMonth.PaintFlags = btnMonth.PaintFlags & ~PaintFlags.UnderlineText;
					btnToDate.PaintFlags = btnToDate.PaintFlags & ~PaintFlags.UnderlineText;
					btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText;
					break;
				case 2:
					btnMonth.PaintFlags = btnMonth.PaintFlags | PaintFlags.UnderlineText;
					btnYear.PaintFlags = btnYear.PaintFlags & ~PaintFlags.UnderlineText;
					btnToDate.PaintFlags = btnToDate.PaintFlags & ~PaintFlags.UnderlineText;
					btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText;
					break;
				case 3:
					btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags | PaintFlags.UnderlineText;
					btnMonth.PaintFlags = btnMonth.PaintFlags & ~PaintFlags.UnderlineText;
					btnToDate.PaintFlags = btnToDate.PaintFlags & ~PaintFlags.UnderlineText;
					btnYear.PaintFlags = btnYear.PaintFlags & ~PaintFlags.UnderlineText;
					break;
				case 4:
					btnToDate.PaintFlags = btnToDate.PaintFlags | PaintFlags.UnderlineText;
					btnYear.PaintFlags = btnYear.PaintFlags & ~PaintFlags.UnderlineText;
					btnMonth.PaintFlags = btnMonth.PaintFlags & ~PaintFlags.UnderlineText;
					btnThreeMonths.PaintFlags = btnThreeMonths.PaintFlags & ~PaintFlags.UnderlineText;
					break;
			}
		}

		/// <summary>
		/// async void, so callers do not wait for it. The labels are updated at once, and the chart
		/// is drawn only after the background chart query finishes. It reads model.StartingWeight,
		/// GoalWeight and Measurement without null checks, so the view model must hold a loaded
		/// weight model first.
		/// </summary>
		async void FillFields()
		{
			model = vm.WeightModel;
			// ProgressBar.Min exists only from API 26. On those devices all three bars run from 0
			// to the starting weight, so a start of 200 and a current weight of 180 fill the
			// current bar to 90%.
			if ((int)Build.VERSION.SdkInt >= 26)
			{
				startWeight.Min = 0;
				currentWeight.Min = 0;
				goalWeight.Min = 0;
				startWeight.Max = (int)model.StartingWeight.Value;
				currentWeight.Max = (int)model.StartingWeight.Value;
				goalWeight.Max = (int)model.StartingWeight.Value;
			}

			startWeight.Progress = (int)model.StartingWeight.Value;
			currentWeight.Progress = (int)model.Measurement.CurrentValue;
			goalWeight.Progress = (int)model.GoalWeight.Value;

			txtStart.Text = model.StartingWeight.ToString();
			txtGoal.Text = model.GoalWeight.ToString();
			txtCurrent.Text = model.Measurement.CurrentValue.ToString();

			if (model.Height != null)
			{
				double startBmi = CalculateBmi((double)model.StartingWeight.Value, (double)model.Height.Value);
				double currentBmi = CalculateBmi(model.Measurement.CurrentValue, (double)model.Height.Value);
				txtStartBmi.Text = startBmi.ToString("N1");
				txtCurrentBmi.Text = currentBmi.ToString("N1");
			}

			// Each value is truncated before subtracting. For a start of 200, current 180.9 and
			// goal 150, pounds is 180 - 200 = -20, shown as "20lbs lost", and poundsLeft is 30,
			// shown as "30lbs left".
			int pounds = (int)model.Measurement.CurrentValue - (int)model.StartingWeight.Value;
			int poundsLeft = (int)model.Measurement.CurrentValue - (int)model.GoalWeight.Value;

			txtLost.Text = pounds.ToString() + " " + "lbs";
			txtSince.Text = "Since" + " " + Convert.ToDateTime(model.CreatedOn).ToShortDateString();
			if (pounds > 0)
			{
				txtLbsLost.Text = pounds.ToString() + "lbs gained";
			}
			else
			{
				txtLbsLost.Text = (0 - pounds).ToString() + "lbs lost";
			}
			txtLbsLeft.Text = poundsLeft.ToString() + "lbs left";
			// Whole days between the model's creation date and now in UTC; partial days are
			// dropped.
			txtDay.Text = (DateTime.UtcNow - Convert.ToDateTime(model.CreatedOn)).Days.ToString() + " days in";

			// Metric users see the same numbers with the unit text replaced, so "20lbs lost"
			// becomes "20kg lost".
			if (model.IsMetric)
			{
				txtLost.Text = txtLost.Text.Replace("lbs", "kg");
				txtLbsLeft.Text = txtLbsLeft.Text.Replace("lbs", "kg");
				txtLbsLost.Text = txtLbsLost.Text.Replace("lbs", "kg");
			}

			// Loads the weight chart data into the view model on a worker thread; btnMonth_Click
			// then reads it through GetMonthlyChartData.
			await Task.Run(() => vm.GetChartData(MVVM.Enums.MeasurementType.Weight));

			btnMonth_Click(this, new EventArgs());
		}

		/// <summary>
		/// Returns 0 when either value truncates to 0, which also avoids dividing by zero.
		/// Otherwise it returns weight / height² scaled by 10000 for metric or 703 for imperial,
		/// factors that fit height in centimetres and inches respectively. For 70 kg and 175 cm: 70
		/// / 30625 × 10000 ≈ 22.9. For 180 lb and 70 in: 180 / 4900 × 703 ≈ 25.8.
		/// </summary>
		private double CalculateBmi(double weight, double height)
		{
			if ((int)weight == 0 || (int)height == 0)
				return 0;

			var results = weight / (height * height);
			if (model.IsMetric)
			{
				results *= 10000;
			}
			else
			{
				results = results * 703;
			}
			return results;
		}
		/// <summary>
		/// Chooses the value-axis step from the spread of the points: 100 for a spread of 500 or
		/// more, 50 for 300 or more, and 20 otherwise or when there are no points. For example,
		/// values from 150 to 480 (spread 330) give 50.
		/// </summary>
		private double SetYAxisIntervals(LineSeries nPointsSeries)
		{
			if (nPointsSeries.Points.Count > 0)
			{
				var max = nPointsSeries.Points.Max(x => x.Y);
				var min = nPointsSeries.Points.Min(x => x.Y);
				if (max - min >= 500)
				{
					return 100.0;
				}
				else
				if (max - min >= 300)
				{
					return 50.0;
				}
				else
				{
					return 20.0;
				}
			}
			else
			{
				return 20.0;
			}
		}

		/// <summary>
		/// Creates a new model each time. The value axis is added first and the date axis second,
		/// and SetSeriesAxis depends on that order, reading Axes[0] as the linear axis and Axes[1]
		/// as the date axis.
		/// </summary>
		private PlotModel setPlotModel(LineSeries normalPointsSeries, bool isDateTime, string format)
		{
			var plotModel = new PlotModel();
			plotModel.Background = OxyColors.Transparent;
			plotModel.LegendTextColor = OxyColors.DimGray;
			normalPointsSeries.LineStyle = LineStyle.Dash;
			normalPointsSeries.MarkerType = MarkerType.Diamond;
			normalPointsSeries.MarkerFill = OxyColor.FromRgb(241, 81, 26);

			normalPointsSeries.Color = OxyColor.FromRgb(241, 81, 26);

			// This linear axis carries the weights, with its title set to the unit.
			var Xaxis = new LinearAxis();
			Xaxis.MajorStep = 50.0;

			if (!model.IsMetric)
				Xaxis.Title = "(lbs)";
			else
				Xaxis.Title = "(kg)";
			Xaxis.MaximumPadding = 0;
			Xaxis.MinimumPadding = 0;
			Xaxis.MinorStep = 5;
			double minY = 0;
			// Adds 20 units of padding on both sides of the data and never lets the axis start
			// below 0: points from 150 to 180 give a range of 130 to 200.
			if (normalPointsSeries.Points.Count > 0)
			{
				minY = normalPointsSeries.Points.Min(x => x.Y) - 20;
				Xaxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 20;
				Xaxis.Minimum = minY > 0 ? minY : 0;
			}
			plotModel.Axes.Add(Xaxis);

			// The date axis starts out showing the last 30 days; SetSeriesAxis then replaces that
			// window according to the graph type.
			if (isDateTime)
			{
				plotModel.Axes.Add(new DateTimeAxis()
				{
					StringFormat = "MMMdd",
					Maximum = DateTimeAxis.ToDouble(DateTime.Now.Date),
					Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30).Date),
					Angle = -45,
					FontSize = 10,
					AxisTickToLabelDistance = 8
				});
			}
			plotModel.PlotAreaBorderColor = OxyColors.DimGray;
			plotModel.TextColor = OxyColors.DimGray;
			plotModel.Series.Add(normalPointsSeries);

			return plotModel;
		}

		/// <summary>
		/// Styles both axes and sets their step and window for the chosen period. It must be called
		/// after plotView.Model has been set by setPlotModel with isDateTime true, or the cast of
		/// Axes[1] fails.
		/// </summary>
		private void SetSeriesAxis(PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval, double yInterval, GraphType graphType)
		{
			var Xaxis = (DateTimeAxis)plotView.Model.Axes[1];
			var Yaxis = (LinearAxis)plotView.Model.Axes[0];

			if (Xaxis != null)
			{
				Xaxis.Position = AxisPosition.Bottom;
				Xaxis.IntervalLength = xInterval;
				Xaxis.MajorStep = xInterval;
				Xaxis.MinorStep = xInterval;
				Xaxis.MinorIntervalType = intervalType;
				Xaxis.IntervalType = intervalType;
				Xaxis.MajorGridlineStyle = LineStyle.Solid;
				Xaxis.MajorGridlineColor = OxyColors.DimGray;
				Xaxis.MinorGridlineStyle = LineStyle.Solid;
				Xaxis.MinorGridlineColor = OxyColors.DimGray;
				switch (intervalType)
				{
					case DateTimeIntervalType.Weeks:
						Xaxis.StringFormat = "MMMdd";
						break;
					case DateTimeIntervalType.Days:
						Xaxis.StringFormat = "MMMdd";
						break;
					case DateTimeIntervalType.Months:
						Xaxis.StringFormat = "MMM";
						break;
					default:
						Xaxis.StringFormat = "MM/dd/yy";
						break;
				}
			}

			if (Yaxis != null)
			{
				Yaxis.Position = AxisPosition.Left;
				Yaxis.MinorStep = yInterval;
				Yaxis.MajorStep = yInterval;
				Yaxis.IntervalLength = yInterval;
				Yaxis.MajorGridlineStyle = LineStyle.Solid;
				Yaxis.MajorGridlineColor = OxyColors.DimGray;
				Yaxis.MinorGridlineStyle = LineStyle.Solid;
				Yaxis.MinorGridlineColor = OxyColors.DimGray;
			}

			// With no points, the time window stays as setPlotModel left it and the value axis is
			// fixed to 0–400.
			if (normalPointsSeries.Points.Count > 0)
			{
				switch (graphType)
				{
					case GraphType.Monthly:
						Xaxis.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(+1));
						Xaxis.Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30));
						break;
					case GraphType.Quarterly:
						Xaxis.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(+1));
						Xaxis.Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-90));
						break;
					case GraphType.Yearly:
						// X values are in days, so the yearly window runs from 335 days before the
						// newest point to 10 days after it.
						Xaxis.Maximum = normalPointsSeries.Points.Max(x => x.X) + 10;
						Xaxis.Minimum = normalPointsSeries.Points.Max(x => x.X) - 335;
						break;
					case GraphType.ToDate:
						Xaxis.Maximum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(+1));
						Xaxis.Minimum = normalPointsSeries.Points.Min(x => x.X) - 10;
						break;
				}

				// Uses the same 20-unit padding and zero floor as setPlotModel, so points from 150
				// to 180 again give 130 to 200.
				Yaxis.Maximum = normalPointsSeries.Points.Max(x => x.Y) + 20;
				var minY = normalPointsSeries.Points.Min(x => x.Y);
				var nY = minY - 20;
				Yaxis.Minimum = nY >= 0 ? nY : 0;
			}
			else
			{
				Yaxis.Maximum = 400.0;
				Yaxis.Minimum = 0.0;
			}

			// Redraws the plot with updated data and then resets any zoom or pan so the new axis
			// limits take effect.
			if (plotView != null)
			{
				plotView.InvalidatePlot(true);
				plotView.Model.ResetAllAxes();
			}
			// Locks both axes so touch gestures cannot move the chart away from the chosen period.
			Xaxis.IsZoomEnabled = false;
			Xaxis.IsPanEnabled = false;
			Yaxis.IsZoomEnabled = false;
			Yaxis.IsPanEnabled = false;
		}
	}
}
