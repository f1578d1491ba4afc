/*
 * Shows a body diagram on which the user picks a body area, rates its pain from 0 to 10 on a
 * vertical slider and adds notes, with a line chart of past ratings for that area. OnCreateView
 * finds the views, tags each body button with its measurement type, and fills the slider and chart
 * from the view model's current measurement. OnResume and OnPause attach and detach the same event
 * handlers. Tapping a body button makes its measurement current, moves the sliders and reloads the
 * chart. Releasing a slider, or pressing the centre key on the big one, sends the rating to the
 * view model on a worker thread, restores the old value on failure and redraws. Chart data are
 * fetched in the background and drawn on the UI thread by the period handlers, which share
 * SetPlotModel and SetSeriesAxis and underline the chosen period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Fragment for the pain and injury screen. The two sliders, their frames, the chart, the
    /// front/back label and the explanation texts are null-checked in many places, so a layout may
    /// leave some of them out, for example carrying only one of the two sliders.
    /// </summary>
    public class InjuryView : BaseOFragment
    {
        /// <summary>
        /// Cast once from the base fragment's ViewModel in OnCreateView. It holds the current
        /// measurement, the pain model with every stored measurement, and the chart data the period
        /// handlers plot.
        /// </summary>
        MeasurementsViewModel viewModel;
        /// <summary>
        /// The 15 body buttons drawn on the front diagram. BtnRotate_Click hides and disables them
        /// for the back view, where only the neck, upper back and lower back buttons stay active.
        /// </summary>
        List<Button> frontButtons = new List<Button>();
        /// <summary>
        /// Period buttons, the note button, the 18 body-area buttons (each tagged with its
        /// MeasurementType id) and the two slider thumbs. A thumb's Text is the only place the
        /// current rating, 0 to 10, is kept.
        /// </summary>
        Button btnToDate, btnMonth, btnThreeMonths, btnYear, btnAddNote, btnHead, btnNeck, btnChest, btnStomach, btnLeftHip, btnRightHip, btnSliderBig, btnRightElbow, btnLeftElbow, btnRightWrist, btnLeftWrist, btnRightKnee, btnLeftKnee, btnLeftAnkle, btnRightAnkle, btnRightShoulder, btnLeftShoulder, btnSlider, btnLowerBack, btnUpperBack;
        View btnRotate;
        PlotView plotView;
        TextView tvFrontBack, tvUserNotes;
        EditText etCurrent;
        FrameLayout flRelLayout3, flSlide, flBigSlide;
        /// <summary>
        /// Y position of the finger inside the slider thumb, saved on the down event. Move
        /// subtracts it so the thumb keeps its grip point instead of jumping its top edge to the
        /// finger.
        /// </summary>
        float viewY;
        /// <summary>
        /// isFront tracks which side of the diagram shows. isLoading blocks a second body tap while
        /// a chart load runs. isSliderInfoToastShown limits the key-press hint to one toast per
        /// adjustment.
        /// </summary>
        bool isFront = true, isLoading, isSliderInfoToastShown;
        /// <summary>
        /// Slider text from before the current drag or key adjustment. It is restored when a save
        /// fails, and compared with 0 to log an add rather than an update.
        /// </summary>
        string oldPain = "0";

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // The layout is inflated through binding with a null root. The returned view is what
            // the fragment shows.
            View view = this.BindingInflate(Resource.Layout.painandinjury_measurements, null);
            analyticsService.LogScreen("InjPainMeasurement");

            // Later code reads CurrentMeasurement, PainModel and the chart data through this cast.
            viewModel = (MeasurementsViewModel)ViewModel;
            // Marks item 2 of the shared measurements menu as selected, then redraws that menu if
            // its adapter already exists.
            FenveTro.Android.Adapters.MeasurementsMenuAdapter.SelectedItem = 2;
            if (MeasurementsView.MeasurementsMenuAdapter != null)
            {
                MeasurementsView.MeasurementsMenuAdapter.NotifyDataSetChanged();
            }
            TextView tvGetStarted = (TextView)view.FindViewById(Resource.Id.tvGetStarted);
            tvUserNotes = (TextView)view.FindViewById(Resource.Id.tvUserNotes);
            TextView tvExplanation = (TextView)view.FindViewById(Resource.Id.tv_explanation);
            TextView tvExplanation2 = (TextView)view.FindViewById(Resource.Id.tv_explanation2);
            TextView tvExplanation3 = (TextView)view.FindViewById(Resource.Id.tv_explanation3);
            tvFrontBack = (TextView)view.FindViewById(Resource.Id.tv_front_back);
            plotView = (PlotView)view.FindViewById(Resource.Id.plotView);

            // Optional view. When present, it gets the fixed instruction text that states the 0 to
            // 10 scale.
            TextView tvUseDiagram = view.FindViewById<TextView>(Resource.Id.tv_use_diagram);
            if (tvUseDiagram != null)
            {
                tvUseDiagram.Text = "USE THE DIAGRAM PROVIDED\nTO UPDATE YOUR PAIN AND\nINJURIES AT ANY TIME.\n\n(0 = NO PAIN 10 = SEVERE PAIN)";
            }

            tvGetStarted.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            Color blueColor = Color.ParseColor("#2ba9e0");
            Color orangeColor = Color.ParseColor("#f1511a");

            TextView tvProperty = (TextView)view.FindViewById(Resource.Id.tv_property);

            flRelLayout3 = view.FindViewById<FrameLayout>(Resource.Id.fLayout3);
            flSlide = view.FindViewById<FrameLayout>(Resource.Id.flSlide);
            flBigSlide = view.FindViewById<FrameLayout>(Resource.Id.flBigSlide);

            btnToDate = (Button)view.FindViewById(Resource.Id.btnToDate);
            btnYear = (Button)view.FindViewById(Resource.Id.btnYear);
            btnThreeMonths = (Button)view.FindViewById(Resource.Id.btnThreeMonths);
            btnMonth = (Button)view.FindViewById(Resource.Id.btnMonth);
            btnAddNote = (Button)view.FindViewById(Resource.Id.btnAdd);

            btnSlider = (Button)view.FindViewById(Resource.Id.btnSlider);
            btnRotate = (View)view.FindViewById(Resource.Id.btnRotate);
            btnChest = (Button)view.FindViewById(Resource.Id.btnChest);
            btnHead = (Button)view.FindViewById(Resource.Id.btnHead);
            btnNeck = (Button)view.FindViewById(Resource.Id.btnNeck);
            btnLeftAnkle = (Button)view.FindViewById(Resource.Id.btnLeftAnkle);
            btnRightAnkle = (Button)view.FindViewById(Resource.Id.btnRightAnkle);
            btnLeftElbow = (Button)view.FindViewById(Resource.Id.btnLeftElbow);
            btnRightElbow = (Button)view.FindViewById(Resource.Id.btnRightElbow);
            btnLeftHip = (Button)view.FindViewById(Resource.Id.btnLeftHip);
            btnRightHip = (Button)view.FindViewById(Resource.Id.btnRightHip);
            btnLeftKnee = (Button)view.FindViewById(Resource.Id.btnLeftKnee);
            btnRightKnee = (Button)view.FindViewById(Resource.Id.btnRightKnee);
            btnLeftShoulder = (Button)view.FindViewById(Resource.Id.btnLeftShoulder);
            btnRightShoulder = (Button)view.FindViewById(Resource.Id.btnRightShoulder);
            btnRightWrist = (Button)view.FindViewById(Resource.Id.btnRightWrist);
            btnLeftWrist = (Button)view.FindViewById(Resource.Id.btnLeftWrist);
            btnStomach = (Button)view.FindViewById(Resource.Id.btnStomach);
            btnSliderBig = (Button)view.FindViewById(Resource.Id.btnSliderBig);
            btnUpperBack = (Button)view.FindViewById(Resource.Id.btnUpperBack);
            btnLowerBack = (Button)view.FindViewById(Resource.Id.btnLowerBack);


            // Colours each body button by its bound value before any interaction: red above 0,
            // black at 0. The list includes neck and both back buttons, although they are not in
            // frontButtons.
            PainDegree(new List<Button> { btnChest, btnHead, btnNeck, btnLeftAnkle, btnRightAnkle, btnLeftElbow, btnRightElbow, btnLeftHip, btnRightHip, btnLeftKnee, btnRightKnee, btnLeftShoulder, btnRightShoulder, btnRightWrist, btnLeftWrist, btnStomach, btnUpperBack, btnLowerBack });
            frontButtons.AddRange(new List<Button>() { btnChest, btnHead, btnLeftAnkle, btnRightAnkle, btnLeftElbow, btnRightElbow, btnLeftHip, btnRightHip, btnLeftKnee, btnRightKnee, btnLeftShoulder, btnRightShoulder, btnRightWrist, btnLeftWrist, btnStomach });
            // Each Tag holds the MeasurementType id as a boxed int, and BtnChest_Click unboxes it
            // with (int) to find the matching measurement. A new body button therefore needs a Tag
            // here, a Click subscription in OnResume, and an unsubscription in OnPause.
            btnChest.Tag = (int)MeasurementType.ChestInjuryPain;
            btnHead.Tag = (int)MeasurementType.HeadInjuryPain;
            btnNeck.Tag = (int)MeasurementType.NeckInjuryPain;
            btnLeftAnkle.Tag = (int)MeasurementType.LeftAnkleInjuryPain;
            btnRightAnkle.Tag = (int)MeasurementType.RightAnkleInjuryPain;
            btnLeftElbow.Tag = (int)MeasurementType.LeftElbowInjuryPain;
            btnRightElbow.Tag = (int)MeasurementType.RightElbowInjuryPain;
            btnLeftHip.Tag = (int)MeasurementType.LeftHipInjuryPain;
            btnRightHip.Tag = (int)MeasurementType.RightHipInjuryPain;
            btnLeftKnee.Tag = (int)MeasurementType.LeftKneeInjuryPain;
            btnRightKnee.Tag = (int)MeasurementType.RightKneeInjuryPain;
            btnLeftShoulder.Tag = (int)MeasurementType.LeftShoulderInjuryPain;
            btnRightShoulder.Tag = (int)MeasurementType.RightShoulderInjuryPain;
            btnRightWrist.Tag = (int)MeasurementType.RightWristInjuryPain;
            btnLeftWrist.Tag = (int)MeasurementType.LeftWristInjuryPain;
            btnStomach.Tag = (int)MeasurementType.StomachInjuryPain;
            btnUpperBack.Tag = (int)MeasurementType.UpperBackInjuryPain;
            btnLowerBack.Tag = (int)MeasurementType.LowerBackInjuryPain;


            etCurrent = (EditText)view.FindViewById(Resource.Id.etCurrent);

            ((Activity)Activity).Window.SetSoftInputMode(SoftInput.AdjustNothing | SoftInput.StateVisible);

            // Decodes at the resource's native size: sample size 1 keeps every pixel, and InScaled
            // false skips density scaling. BtnRotate_Click builds the same options.
            var options = new BitmapFactory.Options { InSampleSize = 1, InScaled = false };
            if (flRelLayout3 != null)
            {
                // Gender 1 selects the male diagram and any other value the female one. The using
                // blocks dispose the managed wrappers once the background is assigned.
                if (SecurityContext.Gender == 1)
                {
                    using (var dr = BitmapFactory.DecodeResource(Resources, Resource.Drawable.TransparentMaleFront, options))
                    using (var b = new BitmapDrawable(Resources, dr))
                    {
                        flRelLayout3.Background = b;
                    }
                }
                else
                {
                    using (var dr = BitmapFactory.DecodeResource(Resources, Resource.Drawable.TransparentFemaleFront, options))
                    using (var b = new BitmapDrawable(Resources, dr))
                    {
                        flRelLayout3.Background = b;
                    }
                }
            }
            // The heading turns blue on every screen size except normal.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                tvGetStarted.SetTextColor(blueColor);
            }
            tvUserNotes.SetTextColor(orangeColor);
            if (tvFrontBack != null)
            {
                tvFrontBack.SetTextColor(orangeColor);
                tvFrontBack.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            }

            // Every label shares the same session typeface. The explanation labels get it only
            // when they exist in this layout.
            tvProperty.SetTypeface(Session.FontDcc, TypefaceStyle.Normal); ;
            tvUserNotes.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            if (tvExplanation != null)
            {
                tvExplanation.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }
            if (tvExplanation2 != null)
            {
                tvExplanation2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }
            if (tvExplanation3 != null)
            {
                tvExplanation3.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }

            // With a current measurement, both thumbs start at its value and its chart is loaded.
            // Without one, both thumbs read 0 and no chart is drawn.
            if (viewModel.CurrentMeasurement != null)
            {

                if (btnSlider != null)
                {
                    // CurrentValue goes through ToString and back through int.Parse, so it must
                    // print as a whole number. A fractional value would make int.Parse throw.
                    btnSlider.Text = viewModel.CurrentMeasurement.Measurement.CurrentValue.ToString();
                    int value = int.Parse(btnSlider.Text);
                    PositionSmallSliderFromRate(value);
                }
                if (btnSliderBig != null)
                {
                    btnSliderBig.Text = viewModel.CurrentMeasurement.Measurement.CurrentValue.ToString();
                    int value = int.Parse(btnSliderBig.Text);
                    PositionSliderFromRate(value);
                }

                // GetChartData runs on a worker thread. The continuation moves to the UI thread
                // because BtnMonth_Click builds the plot model and touches views. ContinueWith
                // runs it whether or not the load threw.
                Task.Run(() =>
                {
                    viewModel.GetChartData((MeasurementType)viewModel.CurrentMeasurement.Measurement.MeasurementTypeId);

                }).ContinueWith((task) =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        BtnMonth_Click(this, new EventArgs());
                    });
                });
            }
            else
            {
                if (btnSlider != null)
                {
                    btnSlider.Text = "0";
                }
                if (btnSliderBig != null)
                {
                    btnSliderBig.Text = "0";
                }
            }

            // If the view model recorded an error while loading, an expectation failure also logs
            // out, clears the security context and closes the activity. The error message is shown
            // in every error case.
            if (viewModel.HasException)
            {
                if (SessionContext.HasExpectationFailed)
                {
                    viewModel.Logout();
                    SecurityContext.Clear();
                    Activity.Finish();
                }
                FenveTro.Android.Support.ErrorHandling.ShowErrorMessage("Injury", Activity);
            }
            return view;
        }

        /// <summary>
        /// Subscribes every handler each time the fragment resumes. OnPause removes the same set,
        /// so the two lists must stay in step, or a handler would run twice after a pause and
        /// resume.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            // Replaces the AdjustNothing mode set in OnCreateView, so the window pans to keep the
            // focused note field above the keyboard.
            Activity.Window.SetSoftInputMode(SoftInput.AdjustPan);

            btnToDate.Click += BtnToDate_Click;
            btnThreeMonths.Click += BtnThreeMonths_Click;
            btnThreeMonths.FocusChange += btnThreeMonths_FocusChange;

            btnMonth.Click += BtnMonth_Click;
            btnMonth.FocusChange += btnMonth_FocusChange;

            btnYear.Click += BtnYear_Click;
            btnYear.FocusChange += btnYear_FocusChange;

            // All 18 body buttons share one handler, which tells them apart by the sender's Tag.
            btnChest.Click += BtnChest_Click;
            btnHead.Click += BtnChest_Click;
            btnNeck.Click += BtnChest_Click;
            btnLeftAnkle.Click += BtnChest_Click;
            btnRightAnkle.Click += BtnChest_Click;
            btnLeftElbow.Click += BtnChest_Click;
            btnRightElbow.Click += BtnChest_Click;
            btnLeftHip.Click += BtnChest_Click;
            btnRightHip.Click += BtnChest_Click;
            btnLeftKnee.Click += BtnChest_Click;
            btnRightKnee.Click += BtnChest_Click;
            btnLeftShoulder.Click += BtnChest_Click;
            btnRightShoulder.Click += BtnChest_Click;
            btnRightWrist.Click += BtnChest_Click;
            btnLeftWrist.Click += BtnChest_Click;
            btnStomach.Click += BtnChest_Click;
            btnUpperBack.Click += BtnChest_Click;
            btnLowerBack.Click += BtnChest_Click;

            // Refresh is subscribed through the type name, so this fragment stays referenced by
            // that event until OnPause removes the handler.
            ErrorHandling.Refresh += ErrorHandling_Refresh;
            if (btnSlider != null)
            {
                btnSlider.Touch += BtnSlider_Touch;
            }
            if (btnSliderBig != null)
            {
                btnSliderBig.Touch += BtnSliderBig_Touch;
            }
            btnAddNote.Click += BtnAddNote_Click;
            btnRotate.Click += BtnRotate_Click;
            etCurrent.EditorAction += EtCurrent_EditorAction;
            if (flBigSlide != null)
            {
                flBigSlide.KeyPress += FlBigSlide_KeyPress;
            }
        }

        /// <summary>
        /// D-pad control of the big slider. Up and down change the rating by one within 0 to 10 and
        /// move the thumb; centre saves it through SaveRate. Example: a 600 px frame and a 100 px
        /// thumb give moveAmount (600 - 100) / 10 = 50 px per step.
        /// </summary>
        private async void FlBigSlide_KeyPress(object sender, View.KeyEventArgs e)
        {
            int currentVal = -1;
            int moveAmount = (flBigSlide.LayoutParameters.Height - btnSliderBig.LayoutParameters.Height) / 10;
            // TryParse leaves 0 when the text does not parse, so only a negative value stops here.
            int.TryParse(btnSliderBig.Text, out currentVal);
            if (currentVal < 0) { return; }
            // Only key-down events act. Key-up and other actions are passed on as unhandled.
            if (e.Event.Action == KeyEventActions.Down)
            {
                switch (e.KeyCode)
                {
                    case Keycode.DpadDown:
                        // At the bounds 0 and 10 the handler returns before setting Handled.
                        if (currentVal <= 0) { return; }
                        currentVal--;
                        btnSliderBig.Text = currentVal.ToString();
                        // The thumb is laid out from moveAmount above to moveAmount below its old
                        // bottom edge. This direct Layout call changes only the current position,
                        // not the layout parameters.
                        btnSliderBig.Layout(btnSliderBig.Left, btnSliderBig.Bottom - moveAmount, btnSliderBig.Right, btnSliderBig.Bottom + moveAmount);
                        ShowSliderInfoToast();
                        e.Handled = true;
                        break;
                    case Keycode.DpadUp:
                        if (currentVal >= 10) { return; }
                        currentVal++;
                        btnSliderBig.Text = currentVal.ToString();
                        // The same kind of move upward, spanning moveAmount on either side of the
                        // old top edge.
                        btnSliderBig.Layout(btnSliderBig.Left, btnSliderBig.Top - moveAmount, btnSliderBig.Right, btnSliderBig.Top + moveAmount);
                        ShowSliderInfoToast();
                        e.Handled = true;
                        break;
                    case Keycode.DpadCenter:
                        // The text is read again because the rating lives only in the thumb's
                        // Text. Clearing the toast flag afterwards lets the hint show again on the
                        // next key adjustment.
                        if (!int.TryParse(btnSliderBig.Text, out currentVal)) { return; }
                        await SaveRate(currentVal);
                        isSliderInfoToastShown = false;
                        e.Handled = true;
                        break;
                    default:
                        e.Handled = false;
                        break;
                }
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Mirrors OnResume, removing each handler it added, so a paused fragment receives no
        /// clicks, touches, key presses or refresh events.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            btnToDate.Click -= BtnToDate_Click;
            btnThreeMonths.Click -= BtnThreeMonths_Click;
            btnThreeMonths.FocusChange -= btnThreeMonths_FocusChange;

            btnMonth.Click -= BtnMonth_Click;
            btnMonth.FocusChange -= btnMonth_FocusChange;

            btnYear.Click -= BtnYear_Click;
            btnYear.FocusChange -= btnYear_FocusChange;

            btnChest.Click -= BtnChest_Click;
            btnHead.Click -= BtnChest_Click;
            btnNeck.Click -= BtnChest_Click;
            btnLeftAnkle.Click -= BtnChest_Click;
            btnRightAnkle.Click -= BtnChest_Click;
            btnLeftElbow.Click -= BtnChest_Click;
            btnRightElbow.Click -= BtnChest_Click;
            btnLeftHip.Click -= BtnChest_Click;
            btnRightHip.Click -= BtnChest_Click;
            btnLeftKnee.Click -= BtnChest_Click;
            btnRightKnee.Click -= BtnChest_Click;
            btnLeftShoulder.Click -= BtnChest_Click;
            btnRightShoulder.Click -= BtnChest_Click;
            btnRightWrist.Click -= BtnChest_Click;
            btnLeftWrist.Click -= BtnChest_Click;
            btnStomach.Click -= BtnChest_Click;
            btnUpperBack.Click -= BtnChest_Click;
            btnLowerBack.Click -= BtnChest_Click;
            FenveTro.Android.Support.ErrorHandling.Refresh -= ErrorHandling_Refresh;
            if (btnSlider != null)
            {
                btnSlider.Touch -= BtnSlider_Touch;
            }
            if (btnSliderBig != null)
            {
                btnSliderBig.Touch -= BtnSliderBig_Touch;
            }
            btnAddNote.Click -= BtnAddNote_Click;
            btnRotate.Click -= BtnRotate_Click;
            etCurrent.EditorAction -= EtCurrent_EditorAction;
            if (flBigSlide != null)
            {
                flBigSlide.KeyPress -= FlBigSlide_KeyPress;
            }
        }

        /// <summary>
        /// Forces a full garbage collection each time the fragment's view is destroyed.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            GC.Collect();
        }

        /// <summary>
        /// Reloads the fragment by detaching and re-attaching it, which rebuilds its view so
        /// OnCreateView reads the view model again. ExecutePendingTransactions applies this at once
        /// instead of on a later pass of the main loop.
        /// </summary>
        private void ErrorHandling_Refresh(object sender, bool e)
        {
            this.FragmentManager.BeginTransaction()
                .Detach(this)
                .Attach(this)
                .Commit();
            this.FragmentManager.ExecutePendingTransactions();
        }

        /// <summary>
        /// Drag handler for the small slider. Down saves the old rating and the grip point, Move
        /// maps the thumb's position to 0 to 10, and Up saves the rating, rolling back on failure,
        /// then recolours the buttons, snaps the thumb and reloads the chart.
        /// </summary>
        private async void BtnSlider_Touch(object sender, View.TouchEventArgs e)
        {
            DisplayMetrics metrics = Resources.DisplayMetrics;
            // Fixed 65 dp offset between the screen-raw Y and the frame's coordinates. RawY is in
            // screen pixels, so moving the slider within the layout needs this number changed too.
            float yOffset = 65 * metrics.Density;
            int top, bottom,
                sliderHeight = flSlide.LayoutParameters.Height;

            int rate = 0;
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    oldPain = btnSlider.Text;
                    viewY = e.Event.GetY();
                    break;
                case MotionEventActions.Move:
                    // Thumb top in frame coordinates: the finger's screen Y, minus the grip point
                    // inside the thumb, minus the offset.
                    top = (int)(e.Event.RawY - viewY - yOffset);
                    bottom = top + btnSlider.LayoutParameters.Height;
                    // Above the frame, the thumb pins to the top and reads 10. Below it, the thumb
                    // pins to the bottom and reads 0. The top of the frame is the highest pain.
                    if (top < 0)
                    {
                        btnSlider.Layout(btnSlider.Left, 0, btnSlider.Right, btnSlider.Bottom);
                        btnSlider.Text = "10";
                    }
                    else if (bottom > flSlide.LayoutParameters.Height)
                    {
                        btnSlider.Layout(btnSlider.Left, flSlide.LayoutParameters.Height - btnSlider.LayoutParameters.Height, btnSlider.Right, flSlide.LayoutParameters.Height);
                        btnSlider.Text = "0";
                    }
                    else
                    {
                        btnSlider.Layout(btnSlider.Left, top, btnSlider.Right, bottom);
                        // The frame is split into ten bands. Example: height 500 and a 50 px thumb
                        // give bands of 50; top 200 puts the bottom at 250, and 10 - 250 / 50 = 5.
                        // In the top band, a top up to 12 (50 / 4) reads 10, and 13 to 49 reads 9.
                        int moveHeight = sliderHeight / 10;

                        if (top < moveHeight)
                        {
                            if (top <= moveHeight / 4)
                            {
                                btnSlider.Text = "10";
                            }
                            else
                            {
                                btnSlider.Text = "9";
                            }
                        }
                        else
                        {
                            // Within 10 px of the frame's bottom the rating is forced to 0.
                            if (bottom > sliderHeight - 10)
                            {
                                rate = 0;
                            }
                            else
                            {
                                rate = 10 - (bottom / (sliderHeight / 10));
                            }

                            btnSlider.Text = rate.ToString();
                        }
                    }
                    break;
                case MotionEventActions.Up:
                    // The thumb's text holds the rating to save: the one set by the last Move, or
                    // the unchanged value when there was no move.
                    rate = int.Parse(btnSlider.Text);
                    PopupHelper.ShowLoadingDialog(Activity, "Updating Measurement");
                    // The update runs on a worker thread while the loading dialog covers the
                    // screen. The await resumes on the UI thread, so the view changes below run
                    // there.
                    await Task.Run(() =>
                    {
                        viewModel.MeasurementsUpdatePainMeasurement(rate);
                    });
                    PopupHelper.DismissLoadingDialog(Activity);

                    // On failure, an expectation failure also logs out and finishes the activity.
                    // In every failure case the thumb returns to the value from the down event and
                    // an alert is shown.
                    if (viewModel.HasException)
                    {
                        if (SessionContext.HasExpectationFailed)
                        {
                            await viewModel.Logout();
                            SecurityContext.Clear();
                            Activity.Finish();
                        }
                        btnSlider.Text = oldPain;
                        rate = int.Parse(oldPain);

                        AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
                        alert.SetMessage("Could not update Pain Degree.");
                        alert.SetPositiveButton("Ok", (se, de) => { });
                        alert.Show();
                    }
                    // Recolours the body buttons from their texts. The thumb is then snapped to
                    // the exact spot for the final rating, replacing its free drag position.
                    PainDegree(new List<Button> { btnChest, btnHead, btnNeck, btnLeftAnkle, btnRightAnkle, btnLeftElbow, btnRightElbow, btnLeftHip,
                        btnRightHip, btnLeftKnee, btnRightKnee, btnLeftShoulder, btnRightShoulder, btnRightWrist, btnLeftWrist, btnStomach, btnLowerBack, btnUpperBack });
                    PositionSmallSliderFromRate(rate);

                    // The chart is reloaded only when a network is available and a chart exists,
                    // and the month view is then redrawn.
                    if (FenveTro.Android.Support.DownloadSupport.IsNetworkAvailable(Activity) && plotView != null)
                    {
                        if (plotView.Model != null)
                        {
                            plotView.Model.Series.Clear();

                        }
                        await Task.Run(() =>
                        {
                            viewModel.GetChartData(viewModel.CurrentMeasurement.Measurement.MeasurementType);
                        });
                        BtnMonth_Click(this, new EventArgs());
                    }

                    // Logs an add when the rating before the drag was 0 and an update otherwise.
                    // The label is built from the stored value and the type id.
                    if (viewModel.CurrentMeasurement != null && viewModel.CurrentMeasurement.ChartValues != null)
                    {
                        string name = int.Parse(oldPain) == 0 ? "AddInjuriesAndPainButton" : "UpdateInjuriesAndPainButton";
                        string contentName = SetFirebasePainContentName((int)viewModel.CurrentMeasurement.Measurement.CurrentValue,
                            viewModel.CurrentMeasurement.Measurement.MeasurementTypeId);
                        analyticsService.LogClick(name, contentName);
                    }
                    break;
            }

        }

        /// <summary>
        /// Two-step note button. The first tap opens the note field cleared and shows the keyboard.
        /// The second tap saves the text as a note on a worker thread and closes the field; a blank
        /// field just closes.
        /// </summary>
        private void BtnAddNote_Click(object sender, EventArgs e)
        {
            if (etCurrent.Enabled == true)
            {
                if (!String.IsNullOrWhiteSpace(etCurrent.Text))
                {
                    PopupHelper.ShowLoadingDialog(Activity, "Loading");
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsAddUserNote(etCurrent.Text);
                    }).ContinueWith((task) =>
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            LayoutMethods.HideSoftInput(Activity, null);
                            etCurrent.Enabled = false;
                            etCurrent.ClearFocus();
                            PopupHelper.DismissLoadingDialog(Activity);
                        });
                    });
                }
                else
                {
                    etCurrent.Enabled = false;
                }
            }
            else
            {
                etCurrent.Enabled = true;
                etCurrent.Text = "";
                etCurrent.Hint = "";
                LayoutMethods.ShowSoftInput(Activity, etCurrent);
            }
        }

        /// <summary>
        /// The keyboard's Done action saves the note the same way as the note button's second tap.
        /// Unlike that tap, it hides the keyboard right away rather than after the save. Other
        /// editor actions are left unhandled.
        /// </summary>
        private void EtCurrent_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Done)
            {
                if (!String.IsNullOrWhiteSpace(etCurrent.Text))
                {
                    PopupHelper.ShowLoadingDialog(Activity, "Loading");
                    Task.Run(() =>
                    {
                        viewModel.MeasurementsAddUserNote(etCurrent.Text);
                    }).ContinueWith((task) =>
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            etCurrent.Enabled = false;
                            PopupHelper.DismissLoadingDialog(Activity);
                        });
                    });
                }
                else
                {
                    etCurrent.Enabled = false;
                }
                LayoutMethods.HideSoftInput(Activity, null);
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Drag handler for the big slider; it follows BtnSlider_Touch. Here sliderWidth holds the
        /// frame's height, right holds top plus the thumb's width and serves as its lower edge, and
        /// the save goes through SaveRate.
        /// </summary>
        private async void BtnSliderBig_Touch(object sender, View.TouchEventArgs e)
        {
            DisplayMetrics metrics = Resources.DisplayMetrics;
            int sliderWidth = flBigSlide.LayoutParameters.Height, top, right,
            yOffset = (int)(275 * metrics.Density);

            if (Session.ScreenLayout == ScreenLayout.SizeLarge)
            {
                yOffset = (int)(230 * metrics.Density);
            }

            int rate = 0;
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    oldPain = btnSliderBig.Text;
                    viewY = e.Event.GetY();
                    break;
                case MotionEventActions.Move:

                    // Thumb top in frame coordinates, found the same way as on the small slider
                    // but with this slider's offset.
                    top = (int)(e.Event.RawY - viewY - yOffset);
                    right = top + btnSliderBig.LayoutParameters.Width;
                    if (top < 0)
                    {
                        // Pinned to the top it reads 10. Past the bottom it is laid out flush with
                        // the frame's lower edge and reads 0.
                        btnSliderBig.Layout(btnSliderBig.Left, 0, btnSliderBig.LayoutParameters.Width, btnSliderBig.Bottom);
                        btnSliderBig.Text = "10";
                    }
                    else if (right > sliderWidth)
                    {
                        btnSliderBig.Layout(btnSliderBig.Left, flBigSlide.LayoutParameters.Height - btnSliderBig.LayoutParameters.Height, btnSliderBig.Right, flBigSlide.LayoutParameters.Height);
                        btnSliderBig.Text = "0";
                    }
                    else
                    {
                        btnSliderBig.Layout(btnSliderBig.Left, top, btnSliderBig.Right, right);
                        // Ten bands again, with a wider cut-off for 10. Example: sliderWidth 600
                        // gives bands of 60; a top of 25 (up to 30) reads 10, a top of 40 reads 9,
                        // and right 330 gives 10 - 330 / 60 = 5.
                        int moveHeight = sliderWidth / 10;

                        if (top < moveHeight)
                        {
                            if (top <= moveHeight / 2)
                            {
                                btnSliderBig.Text = "10";
                            }
                            else
                            {
                                btnSliderBig.Text = "9";
                            }
                        }
                        else
                        {
                            if (right > sliderWidth - 10)
                            {
                                rate = 0;
                            }
                            else
                            {
                                rate = 10 - (right / (sliderWidth / 10));
                            }

                            btnSliderBig.Text = rate.ToString();
                        }
                    }
                    break;
                // Saving, rollback, recolouring, thumb snapping and chart reload all happen in
                // SaveRate.
                case MotionEventActions.Up:
                    rate = int.Parse(btnSliderBig.Text);
                    await SaveRate(rate);
                    break;
            }
        }

        /// <summary>
        /// Toggles the diagram between front and back. It swaps the background bitmap for the
        /// user's gender, switches which body buttons are visible and enabled, and updates the
        /// label. Invisible buttons keep their place in the layout.
        /// </summary>
        private void BtnRotate_Click(object sender, EventArgs e)
        {
            var options = new BitmapFactory.Options { InSampleSize = 1, InScaled = false };
            if (isFront)
            {
                if (flRelLayout3 != null)
                {
                    if (SecurityContext.Gender == 1)
                    {
                        using (var dr = BitmapFactory.DecodeResource(Resources, Resource.Drawable.TransparentMaleBack, options))
                        using (var b = new BitmapDrawable(Resources, dr))
                        {
                            flRelLayout3.Background = b;
                        }
                    }
                    else
                    {
                        using (var dr = BitmapFactory.DecodeResource(Resources, Resource.Drawable.TransparentFemaleBack, options))
                        using (var b = new BitmapDrawable(Resources, dr))
                        {
                            flRelLayout3.Background = b;
                        }
                    }
                }

                // Front buttons are disabled as well as hidden, so they take no taps while the
                // back shows.
                foreach (var btn in frontButtons)
                {
                    btn.Visibility = ViewStates.Invisible;
                    btn.Enabled = false;
                }

                btnNeck.Visibility = ViewStates.Visible;
                btnNeck.Enabled = true;
                btnUpperBack.Visibility = ViewStates.Visible;
                btnUpperBack.Enabled = true;
                btnLowerBack.Visibility = ViewStates.Visible;
                btnLowerBack.Enabled = true;

                if (tvFrontBack != null)
                {
                    tvFrontBack.Text = "BACK";
                }

                isFront = false;
            }
            else
            {
                if (flRelLayout3 != null)
                {
                    if (SecurityContext.Gender == 1)
                    {
                        using (var dr = BitmapFactory.DecodeResource(Resources, Resource.Drawable.TransparentMaleFront, options))
                        using (var b = new BitmapDrawable(Resources, dr))
                        {
                            flRelLayout3.Background = b;
                        }
                    }
                    else
                    {
                        using (var dr = BitmapFactory.DecodeResource(Resources, Resource.Drawable.TransparentFemaleFront, options))
                        using (var b = new BitmapDrawable(Resources, dr))
                        {
                            flRelLayout3.Background = b;
                        }
                    }
                }

                foreach (var btn in frontButtons)
                {
                    btn.Visibility = ViewStates.Visible;
                    btn.Enabled = true;
                }

                btnNeck.Visibility = ViewStates.Invisible;
                btnNeck.Enabled = false;
                btnUpperBack.Visibility = ViewStates.Invisible;
                btnUpperBack.Enabled = false;
                btnLowerBack.Visibility = ViewStates.Invisible;
                btnLowerBack.Enabled = false;

                if (tvFrontBack != null)
                {
                    tvFrontBack.Text = "FRONT";
                }

                isFront = true;
            }
        }

        /// <summary>
        /// Shared tap handler for every body button. It picks the measurement whose type id equals
        /// the button's Tag, makes it current, moves the sliders to its value and reloads its
        /// chart. If no measurement is stored for that type, it builds an empty one at 0 that
        /// carries any notes of that type.
        /// </summary>
        private void BtnChest_Click(object sender, EventArgs e)
        {
            // Without a network connection nothing changes and a message is shown.
            if (!FenveTro.Android.Support.DownloadSupport.IsNetworkAvailable(Activity))
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
                alert.SetMessage("Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.");
                alert.SetPositiveButton("Ok", (se, de) => { });
                alert.Show();
                return;
            }

            // isLoading is set only when a chart exists, and is cleared in the chart-load
            // continuation. Taps during a load are therefore ignored.
            if (plotView != null)
            {
                if (isLoading)
                {
                    return;
                }
                isLoading = true;
            }

            // The note field closes and empties before another area becomes current.
            etCurrent.Enabled = false;
            etCurrent.Text = "";

            Button btn = (Button)sender;
            int typeId = (int)btn.Tag;
            // Only the first measurement with this type id is used.
            MeasurementBaseModel nextMeasurement = viewModel.PainModel.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == typeId);

            if (nextMeasurement != null)
            {
                viewModel.CurrentMeasurement = nextMeasurement;

                if (btnSlider != null)
                {
                    btnSlider.Text = nextMeasurement.Measurement.CurrentValue.ToString();
                    int value = int.Parse(btnSlider.Text);
                    PositionSmallSliderFromRate(value);
                }
                if (btnSliderBig != null)
                {
                    btnSliderBig.Text = nextMeasurement.Measurement.CurrentValue.ToString();
                    int value = int.Parse(btnSliderBig.Text);
                    PositionSliderFromRate(value);
                }

                PainDegree(new List<Button> { btnChest, btnHead, btnNeck, btnLeftAnkle, btnRightAnkle, btnLeftElbow, btnRightElbow, btnLeftHip,
                    btnRightHip, btnLeftKnee, btnRightKnee, btnLeftShoulder, btnRightShoulder, btnRightWrist, btnLeftWrist, btnStomach,
                        btnUpperBack, btnLowerBack });

                // On normal-size screens, the notes heading becomes the area's display name in
                // upper case followed by USER NOTES.
                if (Session.ScreenLayout == ScreenLayout.SizeNormal)
                {
                    tvUserNotes.Text = nextMeasurement.Measurement.MeasurementType.GetDisplayNameOfMeasurementType().ToUpperInvariant() + " USER NOTES";
                }

                if (plotView != null)
                {
                    if (plotView.Model != null)
                    {
                        plotView.Model.Series.Clear();
                    }
                    PopupHelper.ShowLoadingDialog(Activity, "Loading");
                    // The fetch runs in the background. isLoading is cleared and the dialog
                    // dismissed on the UI thread whether or not the fetch threw.
                    Task.Run(() =>
                    {
                        viewModel.GetChartData((MeasurementType)nextMeasurement.Measurement.MeasurementTypeId);
                    }).ContinueWith((task) =>
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            isLoading = false;
                            BtnMonth_Click(this, new EventArgs());
                            PopupHelper.DismissLoadingDialog(Activity);
                        });
                    });
                }
            }
            else
            {
                isLoading = false;
                // Collects notes of this type from every measurement's NoteList. ToList returns an
                // empty list when none match.
                List<MeasurementUserNoteModel> noteList = viewModel.PainModel.Measurements.SelectMany(x => x.NoteList).Where(y => y.MeasurementTypeId == typeId).ToList();

                if (plotView != null && plotView.Model != null)
                {
                    plotView.Model.Series.Clear();
                }

                if (noteList != null)
                {
                    // Placeholder measurement with value 0, Id 0 and no chart values. It becomes
                    // current, so a following slider save targets this type.
                    MeasurementBaseModel temp = new MeasurementBaseModel()
                    {
                        ChartValues = null,
                        Measurement = new MeasurementModel { MeasurementTypeId = (int)btn.Tag, CurrentValue = 0, Id = 0 },
                        NoteList = noteList
                    };
                    viewModel.CurrentMeasurement = temp;
                }
                else
                {
                    MeasurementBaseModel temp = new MeasurementBaseModel()
                    {
                        ChartValues = null,
                        Measurement = new MeasurementModel { MeasurementTypeId = (int)btn.Tag, CurrentValue = 0, Id = 0 },
                        NoteList = new List<MeasurementUserNoteModel>()
                    };
                    viewModel.CurrentMeasurement = temp;
                }

                // Only one slider is reset: the small one if it exists, otherwise the big one.
                if (btnSlider != null)
                {
                    PositionSmallSliderFromRate(0);
                    btnSlider.Text = "0";
                }
                else
                {
                    PositionSliderFromRate(0);
                    btnSliderBig.Text = "0";
                }
            }
        }

        /// <summary>
        /// Year view. Plots the view model's yearly points as one line with date ticks 31 days
        /// apart. The axis window runs from 335 days before the newest point to 10 days after it.
        /// </summary>
        private void BtnYear_Click(object sender, EventArgs e)
        {
            if (plotView.Model != null)
            {
                plotView.Model.Series.Clear();
            }

            List<MeasurementChartValueModel> chartValues2 = viewModel.GetYearlyChartData();
            var normalPointsSeries2 = new LineSeries();

            foreach (var item in chartValues2)
            {
                normalPointsSeries2.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(item.CreatedOn), item.Value));
            }

            plotView.Model = SetPlotModel(normalPointsSeries2, true);
            SetSeriesAxis(plotView, normalPointsSeries2, DateTimeIntervalType.Months, 31, 2, GraphType.Yearly);
            UnderlineButton(1);
        }


        /// <summary>
        /// Month view, also the one drawn after every chart load. Plots GetMonthlyChartData with
        /// ticks every 3 days, over the last 30 days up to tomorrow. Unlike the other period
        /// handlers, it does nothing when the chart view is absent.
        /// </summary>
        private void BtnMonth_Click(object sender, EventArgs e)
        {
            if (plotView != null)
            {
                if (plotView.Model != null)
                {
                    plotView.Model.Series.Clear();
                }

                List<MeasurementChartValueModel> chartValues = viewModel.GetMonthlyChartData();
                var normalPointsSeries = new LineSeries();

                foreach (var item in chartValues)
                {
                    normalPointsSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(item.CreatedOn), item.Value));
                }

                plotView.Model = SetPlotModel(normalPointsSeries, true);
                SetSeriesAxis(plotView, normalPointsSeries, DateTimeIntervalType.Days, 3, 2, GraphType.Monthly);
                UnderlineButton(2);
            }
        }

        /// <summary>
        /// Three-month view. Plots every point in ChartValues with 14-day ticks; the axis window,
        /// not the data, limits the view to the last 90 days.
        /// </summary>
        private void BtnThreeMonths_Click(object sender, EventArgs e)
        {

            if (plotView.Model != null)
            {
                plotView.Model.Series.Clear();
            }

            List<MeasurementChartValueModel> chartValues2 = viewModel.ChartValues;
            var normalPointsSeries2 = new LineSeries();

            foreach (var item in chartValues2)
            {
                normalPointsSeries2.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(item.CreatedOn), item.Value));
            }

            plotView.Model = SetPlotModel(normalPointsSeries2, true);
            SetSeriesAxis(plotView, normalPointsSeries2, DateTimeIntervalType.Weeks, 14, 2, GraphType.Quarterly);
            UnderlineButton(3);
        }

        /// <summary>
        /// The focus handlers only move the underline, so D-pad focus shows which period would be
        /// chosen. The chart changes only on click.
        /// </summary>
        private void btnYear_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnYear.IsFocused)
            {
                UnderlineButton(1);
            }
        }

        private void btnMonth_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnMonth.IsFocused)
            {
                UnderlineButton(2);
            }
        }

        private void btnThreeMonths_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (btnThreeMonths.IsFocused)
            {
                UnderlineButton(3);
            }
        }

        /// <summary>
        /// To-date view. Plots every point in ChartValues with 28-day ticks, from 10 days before
        /// the oldest point to tomorrow.
        /// </summary>
        private void BtnToDate_Click(object sender, EventArgs e)
        {
            if (plotView.Model != null)
            {
                plotView.Model.Series.Clear();
            }

            List<MeasurementChartValueModel> chartValues2 = viewModel.ChartValues;
            var normalPointsSeries2 = new LineSeries();

            foreach (var item in chartValues2)
            {
                normalPointsSeries2.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(item.CreatedOn),
                    item.Value));
            }

            plotView.Model = SetPlotModel(normalPointsSeries2, true);
            SetSeriesAxis(plotView, normalPointsSeries2, DateTimeIntervalType.Weeks, 28, 2, GraphType.ToDate);
            UnderlineButton(4);

        }

        /// <summary>
        /// Saves a rating from the big slider. It sends the rating on a worker thread behind a
        /// loading dialog and restores the pre-adjustment value if the view model reports an error.
        /// It then recolours the body buttons, snaps the big thumb, reloads the chart when online
        /// and logs the change. Unlike the small slider's release path, an error here does not log
        /// the user out.
        /// </summary>
        private async Task SaveRate(int rate)
        {
            PopupHelper.ShowLoadingDialog(Activity, "Updating Measurement");
            await Task.Run(() =>
            {
                viewModel.MeasurementsUpdatePainMeasurement(rate);
            });
            PopupHelper.DismissLoadingDialog(Activity);

            if (viewModel.HasException)
            {
                btnSliderBig.Text = oldPain;
                // rate now holds the restored value, so the thumb snaps back to it below.
                rate = int.Parse(oldPain);

                PopupHelper.ShowAlertDialog(Activity, "", "Could not update Pain Degree.",
                    "OK", null, "", null, "", null, -1);
            }
            PainDegree(new List<Button> { btnChest, btnHead, btnNeck, btnLeftAnkle, btnRightAnkle, btnLeftElbow,
                btnRightElbow, btnLeftHip, btnRightHip, btnLeftKnee, btnRightKnee, btnLeftShoulder, btnRightShoulder,
                btnRightWrist, btnLeftWrist, btnStomach, btnLowerBack, btnUpperBack });
            PositionSliderFromRate(rate);

            if (FenveTro.Android.Support.DownloadSupport.IsNetworkAvailable(Activity) && plotView != null)
            {
                plotView?.Model?.Series?.Clear();
                await Task.Run(() =>
                {
                    viewModel.GetChartData(viewModel.CurrentMeasurement.Measurement.MeasurementType);
                });
                BtnMonth_Click(this, new EventArgs());
            }

            // Skipped while the current measurement has no chart values, as with a placeholder
            // from BtnChest_Click unless the reload filled them.
            if (viewModel.CurrentMeasurement != null && viewModel.CurrentMeasurement.ChartValues != null)
            {
                string name = int.Parse(oldPain) == 0 ? "AddInjuriesAndPainButton" : "UpdateInjuriesAndPainButton";
                string contentName = SetFirebasePainContentName((int)viewModel.CurrentMeasurement.Measurement.CurrentValue,
                    viewModel.CurrentMeasurement.Measurement.MeasurementTypeId);
                analyticsService.LogClick(name, contentName);
            }
        }

        /// <summary>
        /// Places the big thumb by its top margin so its centre sits at the rating's height, with
        /// 10 at the top. Ratings 10 and 0 are set flush to the frame's ends. Example: a 600 px
        /// frame and a 100 px thumb with rating 7 give 3 * 600 / 10 - 50 = 130; rating 0 gives 500.
        /// </summary>
        void PositionSliderFromRate(int rate)
        {
            int sliderY = flBigSlide.LayoutParameters.Height;
            int sliderHeight = sliderY;

            // Multiplying before dividing keeps the integer rounding to a single step.
            int top = ((10 - rate) * sliderY / 10) - (btnSliderBig.LayoutParameters.Height / 2);

            if (rate == 10)
            {
                top = 0;
            }
            else if (rate == 0)
            {
                top = sliderHeight - btnSliderBig.LayoutParameters.Height;
            }

            var btnLayout = (FrameLayout.LayoutParams)btnSliderBig.LayoutParameters;

            // Setting the margin and reassigning LayoutParameters requests a new layout, so this
            // position holds through later layout passes, unlike the direct Layout calls made
            // while dragging.
            btnLayout.SetMargins(0, top, 0, 0);
            btnSliderBig.LayoutParameters = btnLayout;
        }

        /// <summary>
        /// Same placement for the small thumb. The two separate ifs act like else-if, since a
        /// rating cannot be both 10 and 0. Example: a 400 px frame and a 40 px thumb with rating 3
        /// give 7 * 400 / 10 - 20 = 260.
        /// </summary>
        void PositionSmallSliderFromRate(int rate)
        {
            int sliderY = flSlide.LayoutParameters.Height;
            int sliderHeight = sliderY;

            int top = ((10 - rate) * sliderY / 10) - (btnSlider.LayoutParameters.Height / 2);
            if (rate == 10)
            {
                top = 0;
            }
            if (rate == 0)
            {
                top = sliderHeight - btnSlider.LayoutParameters.Height;
            }

            var btnLayout = (FrameLayout.LayoutParams)btnSlider.LayoutParameters;

            btnLayout.SetMargins(0, top, 0, 0);
            btnSlider.LayoutParameters = btnLayout;
        }

        /// <summary>
        /// Underlines the selected period button and clears the underline on the other three: 1 is
        /// year, 2 month, 3 three months, 4 to date. Any other value changes nothing.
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
        /// Colours body buttons by the number in their text: white text on red above 0, on black at
        /// 0. Blank text becomes "0" without a colour change until the next call. Non-numeric text
        /// makes int.Parse throw.
        /// </summary>
        void PainDegree(List<Button> btnList)
        {

            foreach (var btn in btnList)
            {
                if (!String.IsNullOrWhiteSpace(btn.Text))
                {
                    btn.SetTextColor(Color.White);

                    int value = int.Parse(btn.Text);
                    if (value > 0)
                    {
                        btn.SetBackgroundResource(Resource.Drawable.red_btn_bg);
                    }
                    else
                    {
                        btn.SetBackgroundResource(Resource.Drawable.black_btn_bg);
                    }
                }
                else
                {
                    btn.Text = "0";
                }
            }
        }

        /// <summary>
        /// Builds the analytics label for a rating; a head rating of 4 gives "HeadPain (4)". A type
        /// id outside the 18 body areas returns null.
        /// </summary>
        private string SetFirebasePainContentName(int painValue, int type)
        {
            string contentName = null;
            switch (type)
            {
                case (int)MeasurementType.HeadInjuryPain:
                    contentName = "HeadPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LeftShoulderInjuryPain:
                    contentName = "LeftShoulderPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.RightShoulderInjuryPain:
                    contentName = "RightShoulderPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LeftElbowInjuryPain:
                    contentName = "LeftElbowPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.RightElbowInjuryPain:
                    contentName = "RightElbowPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LeftWristInjuryPain:
                    contentName = "LeftWristPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.RightWristInjuryPain:
                    contentName = "RightWristPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.ChestInjuryPain:
                    contentName = "ChestPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.StomachInjuryPain:
                    contentName = "StomachPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LeftHipInjuryPain:
                    contentName = "LeftHipPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.RightHipInjuryPain:
                    contentName = "RightHipPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LeftKneeInjuryPain:
                    contentName = "LeftKneePain (" + painValue + ")";
                    break;
                case (int)MeasurementType.RightKneeInjuryPain:
                    contentName = "RightKneePain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LeftAnkleInjuryPain:
                    contentName = "LeftAnklePain (" + painValue + ")";
                    break;
                case (int)MeasurementType.RightAnkleInjuryPain:
                    contentName = "RightAnklePain (" + painValue + ")";
                    break;
                case (int)MeasurementType.NeckInjuryPain:
                    contentName = "NeckPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.UpperBackInjuryPain:
                    contentName = "UpperBackPain (" + painValue + ")";
                    break;
                case (int)MeasurementType.LowerBackInjuryPain:
                    contentName = "LowerBackPain (" + painValue + ")";
                    break;
            }
            return contentName;
        }


        /// <summary>
        /// Shows the save hint once. The flag is cleared only after a centre-key save, so the hint
        /// appears again on the next key adjustment.
        /// </summary>
        void ShowSliderInfoToast()
        {
            if (isSliderInfoToastShown) { return; }
            isSliderInfoToastShown = true;
            PopupHelper.ShowToast(Activity, "Press center button to save.", ToastLength.Long);
        }

        /// <summary>
        /// Builds a new plot model around the series: a dashed line with diamond markers in the
        /// screen's orange. The 0 to 10 pain axis is added first and, when isDateTime is true, a
        /// date axis covering the last 30 days second. SetSeriesAxis reads the axes by these
        /// positions, so this order must stay.
        /// </summary>
        PlotModel SetPlotModel(LineSeries normalPointsSeries, bool isDateTime)
        {
            PlotModel pv = new PlotModel
            {
                Background = OxyColors.Transparent,
                LegendTextColor = OxyColors.DimGray
            };
            normalPointsSeries.LineStyle = OxyPlot.LineStyle.Dash;
            normalPointsSeries.MarkerType = MarkerType.Diamond;
            normalPointsSeries.MarkerFill = OxyColor.FromRgb(241, 81, 26);
            normalPointsSeries.Color = OxyColor.FromRgb(241, 81, 26);

            LinearAxis linear = new LinearAxis
            {
                MajorStep = 1,
                Title = "(pain level)",
                MaximumPadding = 0,
                Maximum = 10,
                Minimum = 0,
                MinimumPadding = 0,
                MinorStep = 1
            };
            pv.Axes.Add(linear);

            if (isDateTime)
            {
                pv.Axes.Add(new OxyPlot.Axes.DateTimeAxis
                {
                    StringFormat = "MMMdd",
                    Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.Date),
                    Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30).Date)
                });
            }
            pv.PlotAreaBorderColor = OxyColors.DimGray;
            pv.TextColor = OxyColors.DimGray;
            pv.Series.Add(normalPointsSeries);

            return pv;
        }

        /// <summary>
        /// Finishes a model built by SetPlotModel with isDateTime true, casting Axes[1] to the date
        /// axis and Axes[0] to the pain axis. It sets tick steps from xInterval, label formats by
        /// interval type, and the date window by graph type when there are points. It then locks
        /// zoom and pan and redraws. Date axis values are in days, so adding 10 to a point's X
        /// moves it 10 days.
        /// </summary>
        void SetSeriesAxis(PlotView plotView, LineSeries normalPointsSeries, DateTimeIntervalType intervalType, double xInterval, double yInterval, GraphType graphType)
        {
            if (plotView == null)
            {
                return;
            }

            var dt = (OxyPlot.Axes.DateTimeAxis)plotView.Model.Axes[1];
            var linear = (LinearAxis)plotView.Model.Axes[0];

            if (dt != null)
            {
                dt.Position = AxisPosition.Bottom;
                dt.IntervalLength = xInterval;
                dt.MajorStep = xInterval;
                dt.MinorStep = xInterval;
                dt.MinorIntervalType = intervalType;
                dt.IntervalType = intervalType;
                dt.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
                dt.MajorGridlineColor = OxyColors.DimGray;
                dt.MinorGridlineStyle = OxyPlot.LineStyle.Solid;
                dt.MinorGridlineColor = OxyColors.DimGray;
                // Day and week ticks show the month and day; month ticks show only the month.
                switch (intervalType)
                {
                    case DateTimeIntervalType.Days:
                        dt.StringFormat = "MMMdd";
                        break;
                    case DateTimeIntervalType.Weeks:
                        dt.StringFormat = "MMMdd";
                        break;
                    case DateTimeIntervalType.Months:
                        dt.StringFormat = "MMM";
                        break;
                    default:
                        dt.StringFormat = "MM/dd/yy";
                        break;
                }

                // With no points, the window set by SetPlotModel, from 30 days ago to today, stays
                // in place.
                if (normalPointsSeries.Points.Count > 0)
                {
                    switch (graphType)
                    {
                        case GraphType.Monthly:
                            dt.Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            dt.Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-30));
                            break;
                        case GraphType.Quarterly:
                            dt.Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            dt.Minimum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(-90));
                            break;
                        case GraphType.Yearly:
                            // Example: a newest point on day D gives a window from D - 335 to D +
                            // 10, 345 days in all.
                            dt.Maximum = normalPointsSeries.Points.Max(x => x.X) + 10;
                            dt.Minimum = normalPointsSeries.Points.Max(x => x.X) - 335;
                            break;
                        case GraphType.ToDate:
                            dt.Maximum = OxyPlot.Axes.DateTimeAxis.ToDouble(DateTime.Now.AddDays(1));
                            dt.Minimum = normalPointsSeries.Points.Min(x => x.X) - 10;
                            break;
                    }
                }

                dt.IsZoomEnabled = false;
                dt.IsPanEnabled = false;
            }

            if (linear != null)
            {
                linear.Position = AxisPosition.Left;
                linear.MinorStep = yInterval;
                // Every caller passes 2, giving pain ticks at 0, 2, 4, 6, 8 and 10.
                linear.MajorStep = yInterval;
                linear.IntervalLength = yInterval;
                linear.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
                linear.MajorGridlineColor = OxyColors.DimGray;
                linear.MinorGridlineStyle = OxyPlot.LineStyle.Solid;
                linear.MinorGridlineColor = OxyColors.DimGray;
                linear.Minimum = 0;
                linear.Maximum = 10;

                linear.IsZoomEnabled = false;
                linear.IsPanEnabled = false;
            }

            // Redraws with the updated data, then resets the axes so the new minimum and maximum
            // replace any earlier view range.
            plotView.InvalidatePlot(true);
            plotView.Model.ResetAllAxes();
        }
    }
}
