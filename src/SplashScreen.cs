/*
 * Runs as the launcher activity: it starts App Center, asks Google Play Services to update the
 * security provider, records the screen size class and fonts, and then routes the user. The first
 * launch stores a ViewIntro row and opens the intro carousel, and later launches go to login. The
 * activity then finishes. Because it is single-task, a deep link that arrives while it is still
 * alive comes through OnNewIntent, which handles the link and then navigates to login.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Security;
using Android.OS;
using Android.Util;

using FenveTro.Android.Support;
using FenveTro.Android.Views;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.ViewModels;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace FenveTro.Android
{
    [Activity(Label = "STRETCH STUDIO", NoHistory = true, LaunchMode = LaunchMode.SingleTask, Theme = "@style/Theme.Splash", MainLauncher = true)]
    public class SplashScreen
        : BaseOActivity
    {
        protected async override void OnCreate(Bundle bundle)
        {
            // The flag is set before base.OnCreate runs, so the base activity already sees it
            // during creation.
            doSkipProcessDeepLinking = true;
            
            base.OnCreate(bundle);

            RegisterAppCenter();

            try
            {
                ProviderInstaller.InstallIfNeeded(this);
            }
            catch (GooglePlayServicesRepairableException ex)
            {
                // Thrown when Google Play Services is not installed, up-to-date, or enabled
                var apiAvailability = GoogleApiAvailability.Instance;
                apiAvailability?.GetErrorDialog(this, ex.ConnectionStatusCode, 0);
            }
            catch (GooglePlayServicesNotAvailableException)
            {
                Log.Error("SecurityException", "Google Play Services not available.");
            }


            // Masking with SizeMask keeps only the screen-size bits, leaving values 1 to 4 for
            // small through extra large.
            Session.ScreenLayout = Resources.Configuration.ScreenLayout & global::Android.Content.Res.ScreenLayout.SizeMask;
            Session.SetupFonts(this);

            // A row count of zero marks the first launch. The row is inserted before leaving, so
            // later launches skip the intro.
            if (databaseService.Count<ViewIntro>() == 0)
            {
                databaseService.InsertUpdateItem<ViewIntro>(new ViewIntro());
                StartActivity(typeof(IntroCarouselView));               
            }
            else
            {
                await this.NavigateTo<LoginViewModel>(true);
            }

            // This reset runs after either route has started, just before the splash closes.
            SessionContext.IsMaintenanceMode = false;

            Finish();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Drops the window's reference to the splash background drawable once the activity is
            // gone.
            Window.SetBackgroundDrawable(null);
        }

        protected override async void OnNewIntent(Intent intent)
        {
            doSkipProcessDeepLinking = false;

            base.OnNewIntent(intent);

            // Replacing Intent makes later reads of Intent see the link that just arrived, not the
            // one that launched the activity.
            Intent = intent;

            if (Intent != null && Intent.Data != null)
            {
                CheckDeepLinkingContent();

                await this.NavigateTo<LoginViewModel>(true);

                Finish();
            }

        }

        void RegisterAppCenter()
        {
            AppCenter.Start("<app-center-app-secret>", typeof(Analytics), typeof(Crashes));
        }
    }

}
