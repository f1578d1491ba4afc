/*
 * Shows a rating prompt as a transparent, near-full-screen window with five buttons for ratings 1
 * to 5. A tap records the chosen rating, logs it to analytics and hands it to the view model,
 * which saves it and opens the summary before this screen closes. Click handlers are attached in
 * OnResume and removed in OnPause, so taps are handled only while the screen is in the foreground.
 */
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using MvvmCross.Platforms.Android.Views;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Services;
using MvvmCross;

namespace FenveTro.Android.Views
{
    [Activity(Label = "DORVEFEN YOGA", Theme = "@style/CustomDialogTheme")]
    public class RateWorkoutView : MvxActivity
    {
        /// <summary>
        /// Every click handler overwrites this before RateTheWorkout reads it, so the initial 1 is
        /// never used on its own.
        /// </summary>
        int rating = 1;
        IAnalyticsService analyticsService;
        Button btnOne;
        Button btnTwo;
        Button btnThree;
        Button btnFour;
        Button btnFive;

        protected override void OnCreate(global::Android.OS.Bundle bundle)
        {
            // The MvvmCross setup must be initialized before base.OnCreate, which needs it to
            // create and attach the view model.
            MvvmCross.Platforms.Android.Core.MvxAndroidSetupSingleton.EnsureSingletonAvailable(this.ApplicationContext).EnsureInitialized();
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);

            Window.SetFlags(WindowManagerFlags.LayoutNoLimits, WindowManagerFlags.LayoutNoLimits);
            Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);
            // Touching outside does not close the window, and back presses are ignored below, so
            // only a rating button can leave this screen.
            SetFinishOnTouchOutside(false);

            OverridePendingTransition(Resource.Animation.slide_up, Resource.Animation.slide_down);

            SetContentView(Resource.Layout.rate_workout_view);

            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("RateWorkout");

            btnOne = FindViewById<Button>(Resource.Id.rate_workout_button1);
            btnTwo = FindViewById<Button>(Resource.Id.rate_workout_button2);
            btnThree = FindViewById<Button>(Resource.Id.rate_workout_button3);
            btnFour = FindViewById<Button>(Resource.Id.rate_workout_button4);
            btnFive = FindViewById<Button>(Resource.Id.rate_workout_button5);
            var textView = FindViewById<TextView>(Resource.Id.rate_workout_title);

            var StatsLayout_ScanImageColour = Color.ParseColor("#2ba9e0");

            var popup_layout = FindViewById<RelativeLayout>(Resource.Id.popup_layout);
            WindowManagerLayoutParams wlmp = Window.Attributes;

            // Shifts the window 20 pixels horizontally and makes it 50 pixels shorter than the
            // display, so a 1920-pixel-tall screen gives a height of 1870.
            wlmp.X = 20;
            wlmp.Height = Resources.DisplayMetrics.HeightPixels - 50;
            wlmp.Width = Resources.DisplayMetrics.WidthPixels;

            // Assigning the attributes back makes the window apply the changed position and size.
            Window.Attributes = wlmp;

            popup_layout.SetBackgroundResource(Resource.Drawable.border_rectangle_workout_new_summaryDash);
            btnOne.Enabled = true;
            btnTwo.Enabled = true;
            btnThree.Enabled = true;
            btnFour.Enabled = true;
            btnFive.Enabled = true;

            textView.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

        }

        protected override void OnResume()
        {
            base.OnResume();

            // Subscribing here and unsubscribing in OnPause keeps each handler attached exactly
            // once, even across repeated pause and resume.
            btnOne.Click += btnOne_Click;
            btnTwo.Click += btnTwo_Click;
            btnThree.Click += btnThree_Click;
            btnFour.Click += btnFour_Click;
            btnFive.Click += btnFive_Click;

        }

        protected override void OnPause()
        {
            base.OnPause();

            btnOne.Click -= btnOne_Click;
            btnTwo.Click -= btnTwo_Click;
            btnThree.Click -= btnThree_Click;
            btnFour.Click -= btnFour_Click;
            btnFive.Click -= btnFive_Click;

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Each button background is disposed and then cleared, so no view keeps a reference to
            // a disposed drawable.
            btnFive.Background.Dispose();
            btnFour.Background.Dispose();
            btnThree.Background.Dispose();
            btnTwo.Background.Dispose();
            btnOne.Background.Dispose();

            btnFive.Background = null;
            btnFour.Background = null;
            btnThree.Background = null;
            btnTwo.Background = null;
            btnOne.Background = null;

            // Forces a managed collection so the released drawable wrappers are reclaimed right
            // away.
            System.GC.Collect();
        }

        void btnFive_Click(object sender, System.EventArgs e)
        {
            rating = 5;
            RateTheWorkout();
        }
        void btnFour_Click(object sender, System.EventArgs e)
        {
            rating = 4;
            RateTheWorkout();    
        }
        void btnThree_Click(object sender, System.EventArgs e)
        {
            rating = 3;
            RateTheWorkout();
        }
        void btnTwo_Click(object sender, System.EventArgs e)
        {
            rating = 2;
            RateTheWorkout();
        }
        void btnOne_Click(object sender, System.EventArgs e)
        {
            rating = 1;
            RateTheWorkout();
        }

        void RateTheWorkout()
        {
            // Tapping button four, for example, logs "RateWorkoutButton(4)".
            analyticsService.LogClick("RateWorkoutButton(" + rating.ToString() + ")");

            ((RateWorkoutViewModel)ViewModel).Rating = rating;
            ((RateWorkoutViewModel)ViewModel).RateWorkout();
            ((RateWorkoutViewModel)ViewModel).ShowSummaryCommand.Execute();
            // The rating is set on the view model before RateWorkout runs and before the summary
            // is shown, and only then does the activity finish with the slide animation.
            OverridePendingTransition(Resource.Animation.slide_up, Resource.Animation.slide_down);
            Finish();
        }

        /// <summary>
        /// The empty override swallows the back key, so the user must pick a rating.
        /// </summary>
        public override void OnBackPressed()
        {
        }
    }
}
