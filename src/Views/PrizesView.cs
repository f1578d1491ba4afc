/*
 * Shows the prize screen's redeemable points total and tab bar, loading the prize data on a
 * background thread while the root layout stays hidden. Tab and back handlers and the
 * ErrorHandling.Refresh subscription are added in OnResume and removed in OnPause, so they are
 * live only while the activity is in the foreground. A CloseSessionMessage subscription, taken in
 * OnCreate and released in OnDestroy, finishes the activity. DisplayUI shows the layout after a
 * good load and otherwise hands the failure to ErrorHandling, whose Refresh event fetches and
 * tries again.
 */
using System;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using FenveTro.MVVM.ViewModels;
using FenveTro.Android.Adapters;
using FenveTro.MVVM.Models;
using FenveTro.MVVM;
using FenveTro.Android.Support;
using System.Threading.Tasks;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.Messages;
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Prizes", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class PrizesView : BaseOActivity
    {
        Button btnStats;
        Button btnMsr;
        Button btnAchi;
        Button btnProgPic;
        Button btnLeaderboard;

        View btnBack;

        PrizesViewModel vm;
        RelativeLayout rootLayout;

        /// <summary>
        /// The messenger and token are kept so OnDestroy can unsubscribe; the MvvmCross messenger
        /// keeps a subscription only while its token is referenced.
        /// </summary>
        IMvxMessenger _messenger;
        MvxSubscriptionToken _token;

        TextView txtRdmPts;

        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.PrizesView);

            analyticsService.LogScreen("Prizes");

            // Account status
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            // Marks menu entry 3 as selected, the same value PrizeDetailsView sets.
            CustomAdapter.SelectedMenu = 3;

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // SubscribeOnMainThread delivers the message on the UI thread, so CloseThis can call
            // Finish directly.
            _token = _messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis);

            var btnTitle = FindViewById<TextView>(Resource.Id.btnRedeemablePoints);
            txtRdmPts = FindViewById<TextView>(Resource.Id.txtRdmPts);

            txtRdmPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            var headerPink = Color.ParseColor("#f1511a");

            // Every view OnResume wires is found before the first await, so the fields are set
            // even when OnResume runs while the fetch is still pending.
            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMsr);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);
            btnBack = FindViewById(Resource.Id.btnBack);

            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_selected, null), null, null);
                btnLeaderboard.SetTextColor(headerPink);
            }
            else
                btnLeaderboard.SetBackgroundResource(Resource.Drawable.ic_selected);

            vm = (PrizesViewModel)ViewModel;

            rootLayout = FindViewById<RelativeLayout>(Resource.Id.rootPrizesView);

            // Kept hidden until DisplayUI confirms the load succeeded.
            rootLayout.Visibility = ViewStates.Invisible;

            PopupHelper.ShowLoadingDialog(this, "Loading");

            // GetPrizes runs off the UI thread; the code below resumes on the UI thread for the
            // dialog and view work.
            await Task.Run(() => { vm.GetPrizes(); });

            if (vm.HasException)
            {
                // An expectation-failed result logs out, clears credentials and finishes; the
                // dialog is still dismissed and DisplayUI still runs afterward and sees
                // HasException.
                if (SessionContext.HasExpectationFailed)
                {
                    await vm.Logout();
                    SecurityContext.Clear();
                    Finish();
                }
            }

            PopupHelper.DismissLoadingDialog(this);

            DisplayUI();
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (btnStats != null)
            {
                btnStats.Click += btnStats_Click;
                btnMsr.Click += btnMsr_Click;
                btnProgPic.Click += btnProgPic_Click;
                btnAchi.Click += btnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }

            btnBack.Click += BtnBack_Click;

            ErrorHandling.Refresh += ErrorHandling_RefreshAsync;
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (btnStats != null)
            {
                btnStats.Click -= btnStats_Click;
                btnMsr.Click -= btnMsr_Click;
                btnProgPic.Click -= btnProgPic_Click;
                btnAchi.Click -= btnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }

            btnBack.Click -= BtnBack_Click;

            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Session.LoadingPrize is shared session state; it is disposed and set to null here so
            // nothing uses it once this screen is gone.
            if (Session.LoadingPrize != null)
            {
                Session.LoadingPrize.Dispose();
                Session.LoadingPrize = null;
            }

            _messenger.Unsubscribe<CloseSessionMessage>(_token);
        }

        void btnAchi_Click(object sender, EventArgs e)
        {
            vm.ShowScorecard.Execute(null);
            Finish();
        }

        void btnMsr_Click(object sender, EventArgs e)
        {
            vm.ShowMeasureCommand.Execute(null);
            Finish();
        }

        void btnStats_Click(object sender, EventArgs e)
        {
            vm.ShowStatsCommand.Execute(null);
            Finish();
        }

        void btnProgPic_Click(object sender, EventArgs e)
        {
            vm.ShowProgressPicsCommand.Execute(null);
            Finish();
        }

        void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            vm.ShowLeaderboardCommand.Execute(null);
            Finish();
        }

        /// <summary>
        /// Subscribed only while resumed; fetches the prizes again and re-runs DisplayUI, which
        /// either shows the layout or reports the error again.
        /// </summary>
        private async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            await Task.Run(() => { vm.GetPrizes(); });

            DisplayUI();
        }

        /// <summary>
        /// Back goes to the leaderboard through the same command as the leaderboard tab, then
        /// finishes.
        /// </summary>
        void BtnBack_Click(object sender, EventArgs e)
        {
            vm.ShowLeaderboardCommand.Execute(null);
            Finish();
        }

        void DisplayUI()
        {
            // Either an exception or a null PrResult leaves the root layout hidden and reports the
            // failure under the Prizes name.
            if (vm.HasException || vm.PrResult == null)
            {
                ErrorHandling.ShowErrorMessage("Prizes", this);
                return;
            }

            rootLayout.Visibility = ViewStates.Visible;
            txtRdmPts.Text = "REDEEMABLE POINTS: " + vm.PrResult.FormattedRedeemablePts ;
        }

        void CloseThis(CloseSessionMessage obj)
        {
            Finish();
        }
    }
}
