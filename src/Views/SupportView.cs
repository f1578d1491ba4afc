/*
 * Shows a support request form in a landscape activity: a WebView loads a fixed help-desk page,
 * and a row of navigation buttons leads to other sections. Each button executes the matching
 * SupportViewModel command and then finishes this activity, so the target screen replaces it
 * instead of stacking on top. The support button's look depends on Session.ScreenLayout.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Android.Graphics;
using Android.Content;
using System;
using FenveTro.Android.Support;
using FenveTro.MVVM.Services;
using MvvmCross;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Models;
using AndroidX.Core.Content;
using FenveTro.MVVM.Messages;
using MvvmCross.Plugin.Messenger;
using AndroidX.RecyclerView.Widget;
using Android.Content.Res;
using Android.Text.Method;
using OxyPlot;
using Xamarin.Essentials;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Messages", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class SupportView : BaseOActivity
    {
        Button btnDownloadNav, btnSubs, btnPref, btnProfile, btnSupport;
        SupportViewModel viewModel;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.supportview);

            analyticsService.LogScreen("Support");
            
            // Assumes the bound view model is a SupportViewModel; the cast throws otherwise.
            viewModel = (SupportViewModel)ViewModel;

            btnDownloadNav = FindViewById<Button>(Resource.Id.btnDownload);
            btnSubs = FindViewById<Button>(Resource.Id.btnSubs);
            btnPref = FindViewById<Button>(Resource.Id.btnPref);
            btnProfile = FindViewById<Button>(Resource.Id.btnProfile);
            btnSupport = FindViewById<Button>(Resource.Id.btnSupport);

            btnDownloadNav.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnPref.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnProfile.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSupport.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            if (btnSupport != null)
            {
                // On layouts other than normal size, the support drawable sits above the text with
                // an accent text color; on normal size it becomes the whole button background.
                if (Session.ScreenLayout != ScreenLayout.SizeNormal)
                {
                    btnSupport.SetCompoundDrawablesWithIntrinsicBounds(null, ContextCompat.GetDrawable(this, Resource.Drawable.supportwebviewbtn), null, null);
                    btnSupport.SetTextColor(Color.ParseColor("#f1511a"));
                }
                else
                {
                    btnSupport.SetBackgroundResource(Resource.Drawable.supportwebviewbtn);
                }
            }

            btnDownloadNav.Click += btnDownloadNav_Click;
            btnSubs.Click += btnSubs_Click;
            btnPref.Click += btnPref_Click;
            btnProfile.Click += btnProfile_Click;
            btnSupport.Click += btnSupport_Click;

            WebView webview = FindViewById<WebView> (Resource.Id.webview);
            // Pinch zoom is on while the on-screen zoom buttons stay hidden.
            webview.Settings.BuiltInZoomControls = true;
            webview.Settings.DisplayZoomControls = false;
            // A plain WebViewClient keeps link navigation inside this WebView instead of handing
            // it to an external browser.
            webview.SetWebViewClient(new WebViewClient());
            // Scripts and DOM storage are switched on for the form page.
            webview.Settings.JavaScriptEnabled = true;
            webview.Settings.DomStorageEnabled = true;
            webview.Settings.MixedContentMode = MixedContentHandling.AlwaysAllow;
            webview.LoadUrl("https://helpdesk.example/hc/en-us/requests/new");
            
        }

        private void btnDownloadNav_Click(object sender, EventArgs e)
        {
            // The loading dialog is posted to the UI thread before the settings command runs and
            // this activity finishes.
            RunOnUiThread(() => PopupHelper.ShowLoadingDialog(this, "Loading"));
            viewModel.ShowSettingsCommand.Execute(null);
            Finish();
        }

        private void btnSubs_Click(object sender, EventArgs e)
        {
            viewModel.ShowSubscriptionCommand.Execute(null);
            Finish();
        }

        private void btnPref_Click(object sender, EventArgs e)
        {
            viewModel.ShowPreferencesCommand.Execute(null);
            Finish();
        }

        private void btnProfile_Click(object sender, EventArgs e)
        {
            viewModel.ShowProfileCommand.Execute(null);
            Finish();
        }

        private void btnSupport_Click(object sender, EventArgs e)
        {
            // Tapping support runs the support command and closes this instance, so the screen
            // opens again through the view model.
            viewModel.ShowSupportCommand.Execute(null);
            Finish();
        }
        
    }
}
