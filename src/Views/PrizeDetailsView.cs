/*
 * Shows one prize's details for the chosen size and lets the user redeem it or ask to be told when
 * it is back in stock. OnCreate loads the prize on a background thread, then finds and styles the
 * views, attaches handlers and calls UpdateUi. UpdateUi runs again on each later size selection
 * from the spinner. OnPause and OnResume share the handlersDetached flag so handlers are never
 * subscribed twice. The tab buttons and close finish the activity after handing off to the view
 * model; redeem finishes it except for custom prizes.
 */
using System;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using FenveTro.MVVM.ViewModels;
using MvvmCross.Platforms.Android.Binding.ResourceHelpers;
using FenveTro.MVVM.Models;
using FenveTro.MVVM;
using System.Threading.Tasks;
using FenveTro.Android.Support;
using FenveTro.Android.Adapters;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using System.Linq;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Prize", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class PrizeDetailsView : BaseOActivity
    {
        /// <summary>
        /// Cast from ViewModel in OnCreate; holds the selected prize, point totals and the
        /// navigation commands the buttons run.
        /// </summary>
        PrizeDetailsViewModel viewModel;

        Button btnStats;
        Button btnMsr;
        Button btnAchi;
        Button btnProgPic;
        Button btnLeaderboard;
        Button btnRedeem;
        Button btnNotifyMe;

        TextView txtStockText;
        TextView txtPrize;
        TextView txtDesc;
        TextView txtCost;
        TextView txtAvPts;
        TextView txtRedeem;
        TextView txtDisc;

        ImageView ivStockStatus;

        View btnClose;

        RelativeLayout spinLayout;

        MvvmCross.Platforms.Android.Binding.Views.MvxSpinner spinnerSize;
        /// <summary>
        /// Set until the spinner's first ItemSelected event, which is ignored because OnCreate has
        /// already run UpdateUi for the starting selection.
        /// </summary>
        bool isInitialSelection = true;
        /// <summary>
        /// True only between an OnPause that removed the handlers and the next OnResume; keeps
        /// OnResume from adding a second copy on top of the handlers OnCreate attached.
        /// </summary>
        bool handlersDetached;

        /// <summary>
        /// Being async void, control goes back to Android at the await below, so OnResume and even
        /// OnPause can run before any view field is assigned.
        /// </summary>
        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.PrizeDetailsView);

            viewModel = (PrizeDetailsViewModel)ViewModel;

            analyticsService.LogScreen("PrizeDetail");

            // Account status
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            // Marks menu entry 3 as selected in CustomAdapter, the same value the prize list
            // screen sets.
            CustomAdapter.SelectedMenu = 3;
            // The loading dialog stays up through the fetch and the view setup; UpdateUi dismisses
            // it at its end, or just before its error alert.
            PopupHelper.ShowLoadingDialog(this, "Loading");

            // GetPrizeDetails runs off the UI thread; the rest of OnCreate resumes on the UI
            // thread, which the view lookups and text changes below need.
            await Task.Run(() => { viewModel.GetPrizeDetails(); });

            txtPrize = FindViewById<TextView>(Resource.Id.txtPrize);
            txtDesc = FindViewById<TextView>(Resource.Id.txtDesc);
            txtCost = FindViewById<TextView>(Resource.Id.txtCost);
            txtAvPts = FindViewById<TextView>(Resource.Id.txtAvPts);
            txtRedeem = FindViewById<TextView>(Resource.Id.txtRedeem);
            txtStockText = FindViewById<TextView>(Resource.Id.txtStockText);

            ivStockStatus = FindViewById<ImageView>(Resource.Id.ivStockStatus);

            btnNotifyMe = FindViewById<Button>(Resource.Id.btnNotifyMe);
            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMsr);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);
            spinnerSize = FindViewById<MvvmCross.Platforms.Android.Binding.Views.MvxSpinner>(Resource.Id.spinnerSize);
            btnRedeem = FindViewById<Button>(Resource.Id.btnRedeem);
            btnClose = FindViewById(Resource.Id.btnClose);
            spinLayout = FindViewById<RelativeLayout>(Resource.Id.spinLayout);
            txtDisc = FindViewById<TextView>(Resource.Id.txtDisc);

            // These labels are only given a font here, so they stay locals instead of fields.
            var txtDescSize = FindViewById<TextView>(Resource.Id.txtDescSize);
            var txtReqPts = FindViewById<TextView>(Resource.Id.txtReqPts);
            var txtMyPts = FindViewById<TextView>(Resource.Id.txtMyPts);
            var txtCheerS = FindViewById<TextView>(Resource.Id.txtCheerS);

            txtPrize.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtDesc.SetTypeface(Session.FontAvenirRegular, TypefaceStyle.Normal);
            txtDisc.SetTypeface(Session.FontAvenirRegular, TypefaceStyle.Normal);
            txtDescSize.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtCost.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtReqPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtAvPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtRedeem.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtMyPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtStockText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtCheerS.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // On non-normal screen layouts the tab buttons get the custom font and the leaderboard
            // tab is marked with an icon above its text and a text color; on normal layouts it is
            // marked by a background drawable instead.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_selected, null), null, null);
                btnLeaderboard.SetTextColor(Color.ParseColor("#f1511a"));
            }
            else
                btnLeaderboard.SetBackgroundResource(Resource.Drawable.ic_selected);


            AttachHandlers();

            // UpdateUi needs the loaded prize and every view field assigned above, so it runs
            // last.
            UpdateUi();
        }

        /// <summary>
        /// Handlers are attached in OnCreate, detached in OnPause and attached again in OnResume.
        /// </summary>
        void AttachHandlers()
        {
            // The five tab buttons are wired as a group keyed on btnStats; if btnStats is not in
            // the layout none of them are wired.
            if (btnStats != null)
            {
                btnStats.Click += btnStats_Click;
                btnMsr.Click += btnMsr_Click;
                btnProgPic.Click += btnProgPic_Click;
                btnAchi.Click += btnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }

            spinLayout.Click += SpinLayout_Click;
            spinnerSize.ItemSelected += SpinnerState_ItemSelected;
            btnRedeem.Click += BtnRedeem_Click;
            btnClose.Click += BtnClose_Click;
            btnNotifyMe.Click += BtnNotifyMe_ClickAsync;
        }

        /// <summary>
        /// If this runs while OnCreate is still awaiting the fetch, spinLayout is still null and
        /// nothing is attached yet, so it returns without setting handlersDetached and OnCreate
        /// attaches the handlers itself later.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            if (spinLayout == null)
                return;

            if (btnStats != null)
            {
                btnStats.Click -= btnStats_Click;
                btnMsr.Click -= btnMsr_Click;
                btnProgPic.Click -= btnProgPic_Click;
                btnAchi.Click -= btnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }

            spinLayout.Click -= SpinLayout_Click;
            spinnerSize.ItemSelected -= SpinnerState_ItemSelected;
            btnRedeem.Click -= BtnRedeem_Click;
            btnClose.Click -= BtnClose_Click;
            btnNotifyMe.Click -= BtnNotifyMe_ClickAsync;
            handlersDetached = true;
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Skipped on the first resume, since OnCreate attaches the handlers, and after an
            // OnPause that returned early.
            if (!handlersDetached)
                return;

            handlersDetached = false;
            AttachHandlers();
        }

        /// <summary>
        /// Each tab button runs its view-model navigation command and then finishes this activity.
        /// </summary>
        void btnAchi_Click(object sender, EventArgs e)
        {
            viewModel.ShowScorecard.Execute(null);
            Finish();
        }

        void btnMsr_Click(object sender, EventArgs e)
        {
            viewModel.ShowMeasureCommand.Execute(null);
            Finish();
        }

        void btnStats_Click(object sender, EventArgs e)
        {
            viewModel.ShowStatsCommand.Execute(null);
            Finish();
        }

        void btnProgPic_Click(object sender, EventArgs e)
        {
            viewModel.ShowProgressPicsCommand.Execute(null);
            Finish();
        }

        void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            viewModel.ShowLeaderboardCommand.Execute(null);
            Finish();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// Standard prizes go on to the shipping-info screen; custom prizes are submitted right
        /// here with no shipping info.
        /// </summary>
        private void BtnRedeem_Click(object sender, EventArgs e)
        {
            if (!viewModel.SelectedPrize.isCustom)
            {
                analyticsService.LogClick("RedeemPrizeDetailsButton(" + viewModel.SelectedPrize.Id + ")", null);

                // The button text set by UpdateUi carries the redeemable state: when it matches
                // the not-yet string, compared case-insensitively, redeem only closes the screen.
                if (btnRedeem.Text.ToLower().Equals(GetString(Resource.String.prize_btn_redeem_notyetText).ToLower()))
                {
                    Finish();
                }
                else
                {
                    viewModel.ShowShippingInfoCommand.Execute(viewModel.SelectedPrize);
                    Finish();
                }
            }
            else
            {
                // A ShippingInfoViewModel is built with a null ShippingInfo and the selected
                // prize, and submitted synchronously on the UI thread.
                var shippingInfo = new ShippingInfoViewModel()
                {
                    ShippingInfo = null,
                    SelectedPrize = viewModel.SelectedPrize
                };

                shippingInfo.SubmitShippingInfo();

                // In this path only a successful submission is logged to analytics, while standard
                // prizes are logged before the button text is checked.
                if (!shippingInfo.HasException)
                {
                    PopupHelper.ShowAlertDialog(this, "", "Your request has been processed! An email will be sent to you for instructions.", "OK", null, "", null, "", null, -1);
                    analyticsService.LogClick("RedeemPrizeDetailsButton(" + viewModel.SelectedPrize.Id + ")", null);
                }
                else
                {
                    PopupHelper.ShowAlertDialog(this, "", "There was an error while redeeming your prize, please try again later.", "OK", null, "", null, "", null, -1);
                }
            }
        }

        /// <summary>
        /// Asks, through the view model on a background thread, for a notice when the selected
        /// prize is back in stock.
        /// </summary>
        private async void BtnNotifyMe_ClickAsync(object sender, EventArgs e)
        {
            PopupHelper.ShowLoadingDialog(this, "Loading");

            await Task.Run(() => { return viewModel.SendPrizeStockNotification(); });

            if (viewModel.HasException)
            {
                // An expectation-failed response ends the session: log out, clear credentials and
                // close. Any other error dismisses the dialog and shows an error message.
                if (SessionContext.HasExpectationFailed)
                {
                    PopupHelper.DismissLoadingDialog(this);
                    viewModel.Logout();
                    SecurityContext.Clear();
                    Finish();
                }
                else
                {
                    PopupHelper.DismissLoadingDialog(this);
                    PopupHelper.ShowAlertDialog(this, "", "There was an error while processing your request, please try again later.", "OK", null, "", null, "", null, -1);
                }

                return;
            }
            else
            {
                // On success the alert's button navigates to the leaderboard screen.
                PopupHelper.ShowAlertDialog(this, "", "Your request has been processed!", "Back to leaderboard", (a, de) =>
                {
                    NavigateTo<LeaderboardViewModel>(true);
                },
                    "", null, "", null, -1);
            }
        }

        /// <summary>
        /// The whole spinner row is tappable; a tap anywhere on it opens the spinner's dropdown.
        /// </summary>
        private void SpinLayout_Click(object sender, EventArgs e)
        {
            spinnerSize.PerformClick();
        }

        /// <summary>
        /// Every later selection re-runs UpdateUi, which reads the new size straight from the
        /// spinner.
        /// </summary>
        private void SpinnerState_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (isInitialSelection)
            {
                isInitialSelection = false;
                return;
            }

            UpdateUi();
        }

        /// <summary>
        /// Fills in the prize text for the current size, stores that size on the prize, and sets
        /// the redeem button, stock line and notify and close buttons from the per-size stock and
        /// notify lists.
        /// </summary>
        private void UpdateUi()
        {
            // A missing prize means the load failed; tapping OK on the alert finishes the
            // activity.
            if (viewModel.SelectedPrize == null)
            {
                PopupHelper.DismissLoadingDialog(this);

                PopupHelper.ShowAlertDialog(this, "", "An error occurred while loading the page. Please try again in a few minutes.", "OK", (se, de) =>
                {
                    Finish();
                }, "", null, "", null, -1);

                return;
            }

            string size = "";

            // Single-size prizes use OneSize; otherwise position 2 yields raw item 2, while
            // position 0, or -1 with nothing selected, falls back to item 0.
            if (viewModel.IsOneSize)
            {
                size = viewModel.OneSize;
            }
            else if (spinnerSize.SelectedItemPosition > 0)
            {
                size = spinnerSize.Adapter.GetRawItem(spinnerSize.SelectedItemPosition).ToString();
            }
            else
            {
                size = spinnerSize.Adapter.GetRawItem(0).ToString();
            }

            PopupHelper.ShowLoadingDialog(this, "Loading");

            txtDisc.Text = "Subject to available inventory. DORVEFEN YOGA reserves the right to adjust any\nuser's prize point levels or prize eligibility if any account abuse is detected.";
            txtPrize.Text = viewModel.SelectedPrize.FormattedProductName;
            txtDesc.Text = viewModel.SelectedPrize.Description;
            txtCost.Text = viewModel.SelectedPrize.FormattedCost;
            txtAvPts.Text = viewModel.FormattedAvailablePoints;
            // Stored on SelectedPrize, which BtnRedeem passes to the shipping command or to the
            // custom submission.
            viewModel.SelectedPrize.PrizeSize = size;

            // When either list is null, the redeem, stock and notify controls below are left as
            // they were.
            if (viewModel.SelectedPrize.PrizeStockList != null && viewModel.SelectedPrize.NotifyList != null)
            {
                // Both lookups match the size case-insensitively and take the first match; a size
                // with no stock entry gives null, which the checks below treat as out of stock.
                PrizeStockModel pStockModel = viewModel.SelectedPrize.PrizeStockList.FirstOrDefault(x => x.PrizeSize.ToLower().Equals(size.ToLower()));
                NotifyListModel notifyListModel = viewModel.SelectedPrize.NotifyList.FirstOrDefault(x => x.PrizeSize.ToLower().Equals(size.ToLower()));

                if (viewModel.SelectedPrize.CanRedeem)
                {
                    // Strict comparison: a cost of 500 with exactly 500 available points counts as
                    // not enough.
                    bool hasEnoughPts = viewModel.SelectedPrize.Cost < viewModel.AvailablePoints;

                    // The button reads not-yet when points are short or the size is not in stock,
                    // and BtnRedeem branches on this text.
                    if (!hasEnoughPts || pStockModel?.StockQuantity != true)
                    {
                        btnRedeem.Text = GetString(Resource.String.prize_btn_redeem_notyetText);
                    }
                    else
                    {
                        btnRedeem.Text = GetString(Resource.String.prize_btn_redeem_text);
                    }

                    if (!hasEnoughPts)
                    {
                        txtRedeem.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        txtRedeem.Visibility = ViewStates.Invisible;
                    }

                    // The two stock checks are exact opposites, so exactly one of them runs; a
                    // null pStockModel fails this one and passes the next.
                    if (pStockModel?.StockQuantity == true)
                    {
                        txtStockText.Text = GetString(Resource.String.prize_in_stock);
                        ivStockStatus.SetImageResource(Resource.Drawable.ic_inStock);
                        btnNotifyMe.Visibility = ViewStates.Gone;
                        btnNotifyMe.Enabled = false;
                        btnClose.Visibility = ViewStates.Visible;
                    }

                    if (pStockModel?.StockQuantity != true)
                    {
                        txtStockText.Text = GetString(Resource.String.prize_out_of_stock);
                        ivStockStatus.SetImageResource(Resource.Drawable.ic_outOfStock);
                        // Out of stock with enough points shows the notify button in place of
                        // close; it is disabled when this size's notify entry already has IsNotify
                        // set.
                        btnNotifyMe.Visibility = hasEnoughPts ? ViewStates.Visible : ViewStates.Gone;
                        btnNotifyMe.Enabled = !(notifyListModel != null && notifyListModel.IsNotify);
                        btnClose.Visibility = hasEnoughPts ? ViewStates.Gone : ViewStates.Visible;
                    }
                }
                else
                {
                    // Users who cannot redeem get a reason chosen by role in txtRedeem and the
                    // not-yet button text.
                    if (IsUserTrialOrExpired())
                    {
                        txtRedeem.Text = "You must be a subscriber to redeem prize.";
                    }
                    else
                    {
                        txtRedeem.Text = "VIP or Promo users are not allowed to redeem prize.";
                    }


                    btnRedeem.Text = GetString(Resource.String.prize_btn_redeem_notyetText);
                }
            }

            PopupHelper.DismissLoadingDialog(this);
        }

        bool IsUserTrialOrExpired()
        {
            // Exact, case-sensitive matches against the role strings.
            return SecurityContext.UserRoleType.Equals("Trial") || SecurityContext.UserRoleType.Equals("Expired");
        }
    }
}
