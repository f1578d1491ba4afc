/*
 * Shows the signed-in user's leaderboard rank, monthly points and redeemable points, with a ranked
 * list that switches between the organization board and the overall board. OnCreate hides the
 * layout behind a loading dialog and fetches the data through the view model on a background
 * thread. It then binds the list, runs the session and version checks, and only after those
 * reveals the layout. Click, scroll and refresh handlers are attached in OnResume and detached in
 * OnPause, and each navigation button runs a view model command and then finishes this activity. A
 * drop in redeemable points since the last stored value is shown as a count-down animation.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.Core.Content.Resources;
using AndroidX.SwipeRefreshLayout.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.CS.ViewModels;
using FenveTro.Android.Services;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Enumerations;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewAndViewModelAssociation;
using FenveTro.MVVM.ViewModels;
using FFImageLoading;
using FFImageLoading.Views;
using FFImageLoading.Work;
using Java.IO;
using Microsoft.AppCenter.Analytics;
using MvvmCross.Platforms.Android.Binding.Views;
using Org.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Android.Content.Res.Resources;
using static FenveTro.Android.Adapters.LeaderboardAdapter;
using Android.Animation;
using Android.Provider;
using Android.Text;
using Android.Text.Method;
using Android.Views.InputMethods;
using FenveTro.MVVM.ViewModels.Messages;
using MvvmCross.Commands;
using static FenveTro.Android.Services.AmazonPurchaseService;
using MvvmCross.ViewModels;
using static Android.Widget.ExpandableListView;
using Android.Bluetooth;
using Android.Net;
using Android.Content;
using System.Globalization;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Leaderboard", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class LeaderboardView : BaseOActivity
    {
        /// <summary>
        /// Cast from the base ViewModel in OnCreate; OnCreate reads LbResult from it after
        /// GetLeaderboard returns and treats null as a failed load.
        /// </summary>
        LeaderboardViewModel viewModel;
        /// <summary>
        /// Decoded only while still null, so the resource is not decoded again once it is held
        /// here.
        /// </summary>
        Bitmap bmpDefImage;
        /// <summary>
        /// PNG bytes of bmpDefImage, produced near the end of OnCreate only while this is still
        /// null.
        /// </summary>
        byte[] defBytes;
        /// <summary>
        /// Created only by AnimateTextView; OnDestroy detaches its handlers and disposes it when it
        /// is set.
        /// </summary>
        ValueAnimator valueAnimator;
        MvxListView lvLeader;
        Button btnStats;
        Button btnMsr;
        Button btnAchi;
        Button btnProgPic;
        Button btnLeaderboard;
        TextView tvRdmPts;
        TextView tvGroupName;
        TextView tvOverall;
        View btnRedeem;

        /// <summary>
        /// OnCreate returns to the framework at its first await, so OnResume can run before the
        /// data has loaded; every field OnResume uses is assigned above that await. Code after each
        /// await resumes on the UI thread, which lets it touch views directly.
        /// </summary>
        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.content_leaderboard);

            
            analyticsService.LogScreen("Leaderboard");

            // The expired notice takes precedence; the grace-period notice is shown only when the
            // role is not "Expired".
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            // Set on the adapter type rather than an instance, so this selection is shared state.
            CustomAdapter.SelectedMenu = 3;

            
            ImageView ivProfile = FindViewById<ImageView>(Resource.Id.ivProfile);
            TextView tvName = FindViewById<TextView>(Resource.Id.txName);
            TextView tvYourRank = FindViewById<TextView>(Resource.Id.txtYourRank);
            TextView tvRank = FindViewById<TextView>(Resource.Id.txtRank);
            TextView tvMonthlyPts = FindViewById<TextView>(Resource.Id.txtMonthlyPts);
            tvRdmPts = FindViewById<TextView>(Resource.Id.txtRedeemedPts);
            tvGroupName = FindViewById<TextView>(Resource.Id.txGrpName);
            tvOverall = FindViewById<TextView>(Resource.Id.txOverall);
            lvLeader = FindViewById<MvxListView>(Resource.Id.lvMyPrgs);


            tvRank.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvYourRank.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvName.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvRdmPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvMonthlyPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            SetProfileBitmap(ivProfile);
            var colorMatch = Color.ParseColor("#f1511a");
            

            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMsr);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPics);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);
            this.btnRedeem = FindViewById(Resource.Id.btnRedeem);

            // On screens other than normal size, the bottom buttons get the custom font and the
            // leaderboard button shows the leader_orange icon above its text in the highlight
            // color. On normal-size screens that drawable becomes the whole button background
            // instead.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetCompoundDrawablesWithIntrinsicBounds(null, ResourcesCompat.GetDrawable(Resources, Resource.Drawable.leader_orange, null), null, null);
                btnLeaderboard.SetTextColor(colorMatch);
            }
            else
            {
                btnLeaderboard.SetBackgroundResource(Resource.Drawable.leader_orange);
            }

            
            this.viewModel = (LeaderboardViewModel)ViewModel;
            RelativeLayout rootLayout = FindViewById<RelativeLayout>(Resource.Id.relLayout);
            // Kept invisible until every check below has passed, so a failed load leaves only the
            // error message on screen.
            rootLayout.Visibility = ViewStates.Invisible;
            PopupHelper.ShowLoadingDialog(this, "Loading");

            // Without a network, the dialog is dismissed and the error is shown before any request
            // is attempted.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                this.RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    ErrorHandling.ShowErrorMessage("Leaderboard", this);
                });

                return;
            }

            // GetLeaderboard runs on a thread-pool thread; LbResult and HasException are read only
            // after it completes.
            await Task.Run(() => viewModel.GetLeaderboard());

            PopupHelper.DismissLoadingDialog(this);

            // A null result is handled one of two ways. A failed session expectation logs out,
            // clears credentials and closes the screen; any other failure shows the error and
            // leaves the layout hidden.
            if (viewModel.LbResult == null)
            {
                if (SessionContext.HasExpectationFailed)
                {
                    await viewModel.Logout();
                    SecurityContext.Clear();
                    Finish();
                    return;
                }
                ErrorHandling.ShowErrorMessage("Leaderboard", this);
                return;
            }

            LinearLayout lyGrp = FindViewById<LinearLayout>(Resource.Id.lyGrp);
            AndroidX.AppCompat.Widget.SwitchCompat org_switch = FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.org_switchCompat);

            // Default label. When the user belongs to an organization it is replaced by the
            // upper-cased name, and the screen starts on the organization list and rank; otherwise
            // it starts on the overall list.
            tvGroupName.Text = "GROUP";
            if (!String.IsNullOrEmpty(SecurityContext.OrganizationName))
            {
                lyGrp.Visibility = ViewStates.Visible;
                tvGroupName.Text = SecurityContext.OrganizationName.ToUpper();

                lvLeader.ItemsSource = viewModel.LbResult.OrganizationLeaderboard;
                tvRank.Text = viewModel.LbResult.FormattedOrganizationRank;
            }

            else 
            {
                tvRank.Text = viewModel.LbResult.FormattedRank;
                lvLeader.ItemsSource = viewModel.LbResult.Leaderboard;
            }

            // Unchecked shows the organization board and rank, and checked shows the overall board
            // and rank. The active label gets the accent color and the other the dimmed one.
            // LbResult is non-null inside this handler because the null case returned above.
            org_switch.CheckedChange += (sender, e) =>
            {

                if (e.IsChecked == false)
                {
                    analyticsService.LogClick("OrganizationalLeaderboardButton");

                    tvGroupName.SetTextColor(Color.ParseColor("#2ba9e0"));
                    tvOverall.SetTextColor(Color.ParseColor("#E7E7E7"));

                    lvLeader.ItemsSource = viewModel.LbResult.OrganizationLeaderboard;
                    tvRank.Text = viewModel.LbResult.FormattedOrganizationRank;
                }

                else
                {
                    analyticsService.LogClick("LeaderboardButton");

                    tvOverall.SetTextColor(Color.ParseColor("#2ba9e0"));
                    tvGroupName.SetTextColor(Color.ParseColor("#E7E7E7"));

                    lvLeader.ItemsSource = viewModel.LbResult.Leaderboard;
                    tvRank.Text = viewModel.LbResult.FormattedRank;
                }
            };

            // An unsupported app version logs out and closes the screen. Otherwise the
            // recommend-version dialog is offered while the session has not yet recorded a version
            // check; OnResume repeats the same check.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();

                Finish();
                return;
            }
            else if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this, null);
            }

            // After Finish the method returns, so nothing below runs while the activity is
            // closing.
            if (SessionContext.HasExpectationFailed)
            {
                await viewModel.Logout();
                SecurityContext.Clear();
                Finish();
                return;
            }

            // These checks run after LbResult has already been read for the rank and list above. A
            // null result is caught before that read.
            if (viewModel.HasException || viewModel.LbResult == null)
            {
                ErrorHandling.ShowErrorMessage("Leaderboard", this);
                return;
            }

            rootLayout.Visibility = ViewStates.Visible;
            tvMonthlyPts.Text = "MONTHLY PTS: " + viewModel.LbResult.FormattedUserMonthlyPoints;
            // Example: a stored AvailablePoints of 1500 and a new UserRedeemablePoints of 1200
            // animate the label from 1,500 down to 1,200. An equal or higher new value is shown
            // directly, and the stored value is left unchanged.
            if(SessionContext.AvailablePoints > viewModel.LbResult.UserRedeemablePoints)
            {
                AnimateTextView(SessionContext.AvailablePoints, viewModel.LbResult.UserRedeemablePoints);
            }
            else
            {
                tvRdmPts.Text = "REDEEMABLE PTS: " + viewModel.LbResult.FormattedUserRedeemablePoints;
            }

            // Both fields are null on a fresh activity, so this decode and PNG encode run once per
            // activity instance. PNG is lossless, so the quality argument of 0 does not degrade
            // the image.
            if (defBytes == null)
            {
                if (bmpDefImage == null)
                {
                    bmpDefImage = await BitmapFactory.DecodeResourceAsync(Resources, Resource.Drawable.user_no_image);
                }
                MemoryStream stream = new MemoryStream();
                bmpDefImage.Compress(Bitmap.CompressFormat.Png, 0, stream);
                defBytes = stream.ToArray();
                stream.Close();
                stream.Dispose();
            }

            // The pending deep-link message is cleared first, so a later visit does not redirect
            // again; then the prizes screen opens and this activity closes.
            if (SessionContext.DeepLinkingMessageContent != null)
            {
                SessionContext.DeepLinkingMessageContent = null;
                viewModel.ShowPrizesCommand.Execute();
                Finish();
            }
        }

        /// <summary>
        /// Runs after every return from pause. Handlers are added here and removed in OnPause, so
        /// each is attached once while the activity is in the foreground.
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
            else if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this, null);
            }

            // The navigation buttons are wired only when they have been looked up.
            if (btnStats != null)
            {
                btnStats.Click += BtnStats_Click;
                btnMsr.Click += BtnMsr_Click;
                btnProgPic.Click += BtnProgPic_Click;
                btnAchi.Click += BtnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }

            btnRedeem.Click += BtnRedeem_Click;
            lvLeader.Scroll += LeaderList_Scroll;
            lvLeader.ScrollStateChanged += LeaderList_ScrollStateChanged;
            // Refresh is a static event, so a subscription left in place would keep this activity
            // reachable from it and let a refresh act on a paused screen.
            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (btnStats != null)
            {
                btnStats.Click -= BtnStats_Click;
                btnMsr.Click -= BtnMsr_Click;
                btnProgPic.Click -= BtnProgPic_Click;
                btnAchi.Click -= BtnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }

            btnRedeem.Click -= BtnRedeem_Click;
            lvLeader.Scroll -= LeaderList_Scroll;
            lvLeader.ScrollStateChanged -= LeaderList_ScrollStateChanged;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
            System.GC.Collect();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // valueAnimator is set only when the points animation has run.
            if (valueAnimator != null)
            {
                valueAnimator.AnimationEnd -= ValueAnimator_AnimationEnd;
                valueAnimator.Update -= ValueAnimator_Update;
                valueAnimator.Dispose();
            }
        }

        /// <summary>
        /// Replaces this screen with a newly loaded leaderboard: the navigation is awaited before
        /// Finish closes the current instance.
        /// </summary>
        async void ErrorHandling_Refresh(object sender, bool e)
        {
            await NavigateTo<LeaderboardViewModel>(true);
            Finish();
        }

        /// <summary>
        /// Like the other navigation handlers, this executes a view model command and then finishes
        /// this activity, so it does not stay on the back stack behind the next screen.
        /// </summary>
        void BtnRedeem_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("RedeemPrizeButton");
            viewModel.ShowPrizesCommand.Execute();
            this.Finish();
        }

        void BtnAchi_Click(object sender, EventArgs e)
        {
            viewModel.ShowScorecard.Execute();
            this.Finish();
        }

        void BtnMsr_Click(object sender, EventArgs e)
        {
            viewModel.ShowMeasureCommand.Execute();
            this.Finish();
        }

        void BtnStats_Click(object sender, EventArgs e)
        {
            viewModel.ShowStatsCommand.Execute();
            this.Finish();
        }

        void BtnProgPic_Click(object sender, EventArgs e)
        {
            viewModel.ShowProgressPicsCommand.Execute();

            this.Finish();
        }

        void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            viewModel.ShowLeaderboardCommand.Execute();

            this.Finish();
        }

        /// <summary>
        /// Stores the new balance once the count-down ends, so the next load compares against it
        /// and does not animate the same drop again.
        /// </summary>
        void ValueAnimator_AnimationEnd(object sender, EventArgs e)
        {
            SessionContext.AvailablePoints = viewModel.LbResult.UserRedeemablePoints;
        }

        /// <summary>
        /// Called on every animation frame. OfInt produces integers, which are formatted with group
        /// separators in the invariant culture; for example, 1350 becomes "1,350".
        /// </summary>
        void ValueAnimator_Update(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
        {
            tvRdmPts.Text = "REDEEMABLE POINTS: " + string.Format(CultureInfo.InvariantCulture, "{0:N0}", (int)e.Animation.GetAnimatedValue(string.Empty));
        }

        void LeaderList_ScrollStateChanged(object sender, AbsListView.ScrollStateChangedEventArgs e)
        {
        }

        void LeaderList_Scroll(object sender, AbsListView.ScrollEventArgs e)
        {
        }

        /// <summary>
        /// Counts the label from initialValue to finalValue over 2000 ms; OnDestroy removes the
        /// handlers attached here.
        /// </summary>
        void AnimateTextView(int initialValue, int finalValue)
        {
            valueAnimator = ValueAnimator.OfInt(initialValue, finalValue);
            valueAnimator.SetDuration(2000);
            valueAnimator.AnimationEnd += ValueAnimator_AnimationEnd;
            valueAnimator.Update += ValueAnimator_Update;
            valueAnimator.Start();
        }

    }

}
