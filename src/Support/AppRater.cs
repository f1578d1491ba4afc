/*
 * Runs a two-step rating prompt. A first dialog asks whether the user likes the app and, depending
 * on the answer, opens either a rating dialog or a feedback dialog. Only the second-step buttons
 * log a click through IAnalyticsService and record the outcome on the DashboardViewModel as an
 * AppRateTypes value. The rate and feedback choices also open a store or support URI with an
 * ACTION_VIEW intent.
 */
using Android.Content;
using AndroidX.AppCompat.App;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;

namespace FenveTro.Android.Support
{
    public static class AppRater
    {
        /// <summary>
        /// The buttons here only chain to the next dialog and log nothing. No cancel handler is
        /// set, so dismissing this dialog without a button records nothing in this code.
        /// </summary>
        public static void ShowLoveDialog(Context context, DashboardViewModel dashboardViewModel, IAnalyticsService analyticsService)
        {
            var builder = new AlertDialog.Builder(context, Resource.Style.LightDialogTheme);
            builder.SetTitle("Do You Love Our App?");
            builder.SetMessage("Thanks for using what we built - we're super proud of it! Are you enjoying it so far?");

            builder.SetPositiveButton("Yeah, I love it!", (sender, e) =>
            {
                ShowRateDialog(context, dashboardViewModel, analyticsService);
            });

            builder.SetNegativeButton("It could be better", (sender, e) =>
            {
                ShowFeedbackDialog(context, dashboardViewModel, analyticsService);
            });

            var alert = builder.Show();
        }

        private static void ShowRateDialog(Context context, DashboardViewModel dashboardViewModel, IAnalyticsService analyticsService)
        {
            var builder = new AlertDialog.Builder(context, Resource.Style.LightDialogTheme);
            builder.SetTitle("Rate Us");
            builder.SetMessage("★★★★★\nWould you be willing to support our app by rating us 5 stars?");

            // The click is logged first. UpdateRateSelectionInfo runs after StartActivity, so an
            // exception from StartActivity leaves the selection unrecorded.
            builder.SetPositiveButton("Absolutely!", (sender, e) =>
            {
                analyticsService.LogClick("RateButton", "Yeah, I love it!, rated");
                context.StartActivity(new Intent(Intent.ActionView, Session.GetGooglePlayStoreUri(context)));
                dashboardViewModel.UpdateRateSelectionInfo(AppRateTypes.Rated);
            });

            builder.SetNeutralButton("Not Right Now", (sender, e) =>
            {
                analyticsService.LogClick("RateButton", "Yeah, I love it!, not rated");
                // Declining to rate is stored as NotAskedAfterVersionUpdate, while declining
                // feedback below is stored as AskAgain.
                dashboardViewModel.UpdateRateSelectionInfo(AppRateTypes.NotAskedAfterVersionUpdate);
            });

            var alert = builder.Show();
        }

        private static void ShowFeedbackDialog(Context context, DashboardViewModel dashboardViewModel, IAnalyticsService analyticsService)
        {
            var builder = new AlertDialog.Builder(context, Resource.Style.LightDialogTheme);
            builder.SetTitle("Leave Feedback");
            builder.SetMessage("Help us improve Lotus Flow by telling us what we could do better");

            // Follows the same order as the rate dialog: log the click, open the support URI, then
            // store GaveFeedback.
            builder.SetPositiveButton("Send Feedback", (sender, e) =>
            {
                analyticsService.LogClick("RateButton", "It could be better, sent feedback");
                context.StartActivity(new Intent(Intent.ActionView, Session.GetSupportUri(context)));
                dashboardViewModel.UpdateRateSelectionInfo(AppRateTypes.GaveFeedback);
            });

            builder.SetNeutralButton("Not Right Now", (sender, e) =>
            {
                analyticsService.LogClick("RateButton", "It could be better, no feedback");
                dashboardViewModel.UpdateRateSelectionInfo(AppRateTypes.AskAgain);
            });

            var alert = builder.Show();
        }
    }
}
