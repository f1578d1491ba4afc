/*
 * A tracker screen fragment that logs a screen view, inflates a data-bound layout, styles three
 * buttons and shows or hides a panel of buttons when a menu button is clicked. OnCreateView stores
 * the views in fields. OnResume reads those fields to attach click handlers, and OnPause reads
 * them to detach the same handlers. The screen size and the typeface are read from the shared
 * Session state.
 */
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.LocalBroadcastManager.Content;
using FenveTro.MVVM;
using FenveTro.MVVM.Services;
using MvvmCross;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Views.Fragments;
using System;
using System.Collections.Generic;

namespace FenveTro.Android.Views
{
    public class TrackerView : MvxFragment
    {
        /// <summary>
        /// Resolved from the MvvmCross IoC container each time the view is created.
        /// </summary>
        IAnalyticsService analyticsService;
        private Button btnStats, btnMsr;
        private Button btnProgPic;
        private Button spinnerMenu;
        private RelativeLayout buttonsLayout;
        /// <summary>
        /// Static, so the colour string is parsed once and shared by every instance.
        /// </summary>
        private static global::Android.Graphics.Color orange = Color.ParseColor("#f1511a");

        /// <summary>
        /// The fields set here must be filled before OnResume, OnPause and spinnerMenu_Click use
        /// them.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            analyticsService.LogScreen("Tracker");
            base.OnCreateView(inflater, container, savedInstanceState);
            // BindingInflate connects the layout's bindings to the view model, and the null root
            // means the layout is not attached to the container here.
            View view = this.BindingInflate(Resource.Layout.fragment_tracker, null);
            btnStats = view.FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = view.FindViewById<Button>(Resource.Id.btnMsr);
            btnProgPic = view.FindViewById<Button>(Resource.Id.btnProgPic);
            spinnerMenu = view.FindViewById<Button>(Resource.Id.spinnerMenu);
            List<string> menuItems = new List<string>();
            menuItems.Add("LOGS");
            menuItems.Add("MEASUREMENTS");
            menuItems.Add("PROGRESS PICS");
            buttonsLayout = view.FindViewById<RelativeLayout>(Resource.Id.buttonsLayout);
            // Normal-size screens show text only, while other sizes also get the chart icon in the
            // top drawable position.
            if (Session.ScreenLayout == ScreenLayout.SizeNormal)
            {
                btnStats.SetTextColor(orange);
            }
            else
            {
                btnStats.SetCompoundDrawablesWithIntrinsicBounds(null, ContextCompat.GetDrawable(base.Activity, Resource.Drawable.ic_log_chart), null, null);
                btnStats.SetTextColor(orange);
            }
            btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
            try
            {
                // The btnStats check also covers btnMsr and btnProgPic. Pairing each subscription
                // with the removal in OnPause keeps a pause-resume cycle from adding a second
                // handler.
                if (btnStats != null)
                {
                    btnStats.Click += btnStats_Click;
                    btnMsr.Click += btnMsr_Click;
                    btnProgPic.Click += btnProgPic_Click;
                }

                if (spinnerMenu != null)
                {
                    spinnerMenu.Click += spinnerMenu_Click;
                }
            }
            catch (Exception exc)
            {
                // Any exception during subscription is written to the console and swallowed, so
                // resuming continues.
                Console.WriteLine(exc.Message);
            }
        }

        public override void OnPause()
        {
            base.OnPause();
            if (btnStats != null)
            {
                btnStats.Click -= btnStats_Click;
                btnMsr.Click -= btnMsr_Click;
                btnProgPic.Click -= btnProgPic_Click;
            }

            if (spinnerMenu != null)
            {
                spinnerMenu.Click -= spinnerMenu_Click;
            }
        }
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            GC.Collect();
        }
        private void btnMsr_Click(object sender, EventArgs e)
        {
        }
        

        private void btnStats_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A Visible panel becomes Invisible, and any other state, including Gone, becomes Visible.
        /// Invisible keeps the panel's layout space.
        /// </summary>
        private void spinnerMenu_Click(object sender, EventArgs e)
        {
            if (this.buttonsLayout.Visibility == ViewStates.Visible)
            {
                this.buttonsLayout.Visibility = ViewStates.Invisible;
            }
            else
            {
                this.buttonsLayout.Visibility = ViewStates.Visible;
            }
        }

        void btnProgPic_Click(object sender, EventArgs e)
        {
        }
    }
}
