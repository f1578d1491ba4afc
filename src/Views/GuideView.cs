/*
 * Shows a user guide web page in a WebView inside the app's menu shell. OnCreate opens a loading
 * dialog that the private WebViewClient closes when a page finishes loading. The back and forward
 * buttons step through the WebView's history and are wired only between OnResume and OnPause. On
 * destroy, the view model's ReceivedBytes counter is reset to zero.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.ViewModels;
using System;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Guide", ScreenOrientation = ScreenOrientation.Sensor)]
    public class GuideView : BaseOActivity
    {
        GuideViewModel viewModel;

        WebView wvGuide;
        View btnGuideBack;
        View btnGuideForward;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.GuideLayout);

            viewModel = (GuideViewModel)base.ViewModel;

            analyticsService.LogScreen("UserGuide");

            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                this.ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                this.ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }
            CustomAdapter.SelectedMenu = 4;

            // The loading dialog stays up until OnPageFinished runs the callback passed below.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            var txtGuide = base.FindViewById<TextView>(Resource.Id.textGuide);
            btnGuideBack = FindViewById(Resource.Id.buttonGuideBack);
            btnGuideForward = FindViewById(Resource.Id.buttonGuideForward);
            wvGuide = base.FindViewById<WebView>(Resource.Id.wvGuide);
            txtGuide.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtGuide.SetTextColor(Color.Black);
            // DOM storage and JavaScript are enabled for the guide page, and compatibility
            // mixed-content mode lets some HTTP resources load inside an HTTPS page.
            wvGuide.Settings.DomStorageEnabled = true;
            wvGuide.SetWebViewClient(new CustomWebviewClient(new Action(() =>
            {
                PopupHelper.DismissLoadingDialog(this);
            })));
            wvGuide.Settings.JavaScriptEnabled = true;
            wvGuide.Settings.MixedContentMode = MixedContentHandling.CompatibilityMode;
            wvGuide.LoadUrl("https://www.user-manual.example/");


        }

        /// <summary>
        /// Runs its callback after every finished page load, not only the first, so each navigation
        /// inside the guide also calls the dismiss action.
        /// </summary>
        private class CustomWebviewClient : WebViewClient
        {
            private readonly Action callbackMethod;

            public CustomWebviewClient(Action callbackMethod)
            {
                this.callbackMethod = callbackMethod;
            }

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                this.callbackMethod();
            }
        }

        /// <summary>
        /// The version checks run before the buttons get handlers; an unsupported version logs out
        /// and closes the activity.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this);
            }

            // Attached here and detached in OnPause, so each button holds one handler per resume.
            btnGuideBack.Click += BtnGuideBack_Click;
            btnGuideForward.Click += BtnGuideForward_Click;
        }

        protected override void OnPause()
        {
            base.OnPause();
            btnGuideBack.Click -= BtnGuideBack_Click;
            btnGuideForward.Click -= BtnGuideForward_Click;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            viewModel.ReceivedBytes = 0;
        }

        /// <summary>
        /// Both buttons do nothing when there is no history in their direction.
        /// </summary>
        void BtnGuideForward_Click(object sender, EventArgs e)
        {
            if (wvGuide.CanGoForward())
                wvGuide.GoForward();
        }

        void BtnGuideBack_Click(object sender, EventArgs e)
        {
            if (wvGuide.CanGoBack())
                wvGuide.GoBack();
        }

    }
}
