/*
 * Shows the signed-in user's subscription status and lets them buy, change or restore a store
 * subscription. OnCreate binds and styles the views, subscribes to BuyProductMessage, and starts
 * GetSubscriptionData, which loads the status (and, for non-subscribers, the product list) on
 * background threads and then fills the labels from the SubscriptionResult. A purchase arrives as
 * a BuyProductMessage handled by OnSignupPurchase. That path and RestorePurchase both end by
 * sending the store receipt through the view model and reading IsPurchaseBaseCompleted. Click
 * handlers are attached in OnResume and detached in OnPause. RedirectToSubscriptionsTierIfNeeded
 * runs after loading dialogs close, so a pending request to open the tier picker fires once.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using Xamarin.Facebook;
using Xamarin.Facebook.AppEvents;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The activity stays in landscape, turning between the two landscape directions as the sensor
    /// reports.
    /// </summary>
    [Activity(Label = "Subscription",ScreenOrientation=global::Android.Content.PM.ScreenOrientation.SensorLandscape)]
    public class SubscriptionView : BaseOActivity
    {

        /// <summary>
        /// Set from the MvvmCross ViewModel in OnCreate. Several of its blocking calls run inside
        /// Task.Run, and their results are read back from its properties on the UI thread
        /// afterwards.
        /// </summary>
        private SubscriptionViewModel vm;
        private RelativeLayout tierLayout;
        private CorrectMvxRecyclerView productList;
        /// <summary>
        /// Holds the BuyProductMessage subscription made in OnCreate, which keeps it in force;
        /// OnDestroy unsubscribes with it.
        /// </summary>
        MvxSubscriptionToken _token;

        Button btnBuy;
        Button btnDownload;
        Button btnProfile;
        Button btnSubs;
        Button btnPref;
        Button btnSupport;
        Button btnClose;
        TextView txtRenew;
        TextView txtTerm;
        TextView txtTermText;
        TextView txtMemSinceDate;
        TextView txtExpDate;
        TextView txtStatus;
        TextView txtExpOn;
        TextView txtMemSince;
        TextView txtSubText;
        TextView txtSubsText;
        LinearLayout renewLayout;
        LinearLayout termLayout;
        LinearLayout expLayout;
        LinearLayout switchLayout;
        LinearLayout memberSinceLayout;
        LinearLayout organizationLayout;
        TextView txtOrganizationName;
        TextView txtOrganizationLabel;
        Button btnRestore;
        /// <summary>
        /// Builder for the "unable to load subscription info" dialog in GetSubscriptionData,
        /// disposed in OnDestroy. The retry dialog in the catch block uses a local of the same
        /// name, not this field.
        /// </summary>
        AndroidX.AppCompat.App.AlertDialog.Builder errorDialog;
        /// <summary>
        /// Recreated on every OnResume; used only to log the purchase event after a successful
        /// purchase in OnSignupPurchase.
        /// </summary>
        AppEventsLogger logger;
        /// <summary>
        /// One bundle for the life of the activity; each successful purchase writes the same keys
        /// again before logging.
        /// </summary>
        Bundle parameters = new Bundle();

        /// <summary>
        /// Resolved when the activity object is constructed, so the MvvmCross IoC container must
        /// already be set up by then.
        /// </summary>
        IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

        /// <summary>
        /// Parsed once per activity and reused for the blue labels and the green/red status text.
        /// </summary>
        global::Android.Graphics.Color blue = global::Android.Graphics.Color.ParseColor("#2ba9e0");
		global::Android.Graphics.Color green = global::Android.Graphics.Color.ParseColor("#8BC53F");
		global::Android.Graphics.Color red = global::Android.Graphics.Color.ParseColor("#C41A2F");

      
        
		/// <summary>
		/// The order matters: the content view must be set before any FindViewById, and the views
		/// must be bound before GetSubscriptionData touches them at the end.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Subscription);

            analyticsService.LogScreen("Subscription");

            // Billing status messages are routed to OnBuilderLoadingChange; the handler is created
            // on the UI thread here, so those callbacks run on it.
            PurchasingService.StatusHandler = new Handler(OnBuilderLoadingChange);

            // An "Expired" role shows the expired notice. Any other role hides that notice view,
            // and grace-period users then get a payment reminder through the same helper.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else
            {
                if (TvExpired != null)
                {
                    TvExpired.Visibility = ViewStates.Gone;
                }

                if (SecurityContext.IsGracePeriod)
                {
                    ShowAccountExpiredText("Update your payment information for uninterrupted service");
                }
            }

            // Marks this screen as the selected entry in the side menu adapter.
            CustomAdapter.SelectedMenu = (int)MenuListEnum.SUBSCRIPTION;

            vm = (SubscriptionViewModel)ViewModel;
            // Subscribing on the main thread lets OnSignupPurchase show dialogs and toasts
            // directly without marshalling.
            _token = messenger.SubscribeOnMainThread<BuyProductMessage>(OnSignupPurchase);

            btnDownload = FindViewById<Button>(Resource.Id.btnDownload);
            btnSubs = FindViewById<Button>(Resource.Id.btnSubs);
            btnPref = FindViewById<Button>(Resource.Id.btnPref);
            btnProfile = FindViewById<Button>(Resource.Id.btnProfile);
            btnSupport = FindViewById<Button>(Resource.Id.btnSupport);
            // On any layout other than the normal size, btnSubs shows the drawable above its text
            // with highlighted text color. On the normal layout, the same drawable becomes its
            // background instead.
            if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
            {
                if (btnSubs != null)
                {
                    btnSubs.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.ContextCompat.GetDrawable(this, Resource.Drawable.ssub3), null, null);
                    btnSubs.SetTextColor(global::Android.Graphics.Color.ParseColor("#f1511a"));

                    btnDownload.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    btnProfile.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    btnSupport.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                }
            }
            else
            {
                btnSubs.SetBackgroundResource(Resource.Drawable.ssub3);
            }

            switchLayout = FindViewById<LinearLayout>(Resource.Id.switchLayout);
            expLayout = FindViewById<LinearLayout>(Resource.Id.expLayout);
            termLayout = FindViewById<LinearLayout>(Resource.Id.termLayout);
            renewLayout = FindViewById<LinearLayout>(Resource.Id.renewLayout);
            memberSinceLayout = FindViewById<LinearLayout>(Resource.Id.memberSinceLayout);
            organizationLayout = FindViewById<LinearLayout>(Resource.Id.organizationLayout);
            txtOrganizationName = FindViewById<TextView>(Resource.Id.txtOrganizationName);
            txtOrganizationLabel = FindViewById<TextView>(Resource.Id.txtOrganizationLabel);
            tierLayout = FindViewById<RelativeLayout>(Resource.Id.tierLayout);
            productList = FindViewById<CorrectMvxRecyclerView>(Resource.Id.productList);
            // Kept invisible until GetSubscriptionData has a non-null SubscriptionResult, so empty
            // status fields are not shown.
            switchLayout.Visibility = global::Android.Views.ViewStates.Invisible;
            btnBuy = FindViewById<Button>(Resource.Id.btnBuy);
            btnClose = FindViewById<Button>(Resource.Id.btnClose);
            btnRestore = FindViewById<Button>(Resource.Id.btnRestore);
            txtSubsText = FindViewById<TextView>(Resource.Id.txtSubsText);
            txtSubText = FindViewById<TextView>(Resource.Id.txtSubText);
            txtMemSince = FindViewById<TextView>(Resource.Id.txtMemSince);
            txtExpOn = FindViewById<TextView>(Resource.Id.txtExpOn);
            txtStatus = FindViewById<TextView>(Resource.Id.txtStatus);
            txtExpDate = FindViewById<TextView>(Resource.Id.txtExpDate);
            txtMemSinceDate = FindViewById<TextView>(Resource.Id.txtMemSinceDate);
            txtTermText = FindViewById<TextView>(Resource.Id.txtTermText);
            txtTerm = FindViewById<TextView>(Resource.Id.txtTerm);
            txtRenew = FindViewById<TextView>(Resource.Id.txtRenew);
            
            
            txtSubsText.SetTextColor(blue);
            txtSubText.SetTextColor(blue);
            txtMemSince.SetTextColor(blue);
            txtOrganizationLabel.SetTextColor(blue);
            txtExpOn.SetTextColor(blue);
            txtTermText.SetTextColor(blue);
            txtSubsText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtSubText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtMemSince.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtOrganizationLabel.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtOrganizationName.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtExpOn.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtStatus.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtExpDate.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtMemSinceDate.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtTerm.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtTermText.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtRenew.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnRestore.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnDownload.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnPref.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnBuy.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // Records the screen size category as text for use elsewhere in the session.
            SessionContext.ScreenSize = Session.ScreenLayout.ToString();

            //Organization user must not see option for customers
            if (!string.IsNullOrEmpty(SecurityContext.OrganizationName))
            {
                // GetSubscriptionData later sets btnRestore's visibility again (Invisible while
                // loading, Visible for an inactive subscription), so this only holds until that
                // runs.
                btnRestore.Visibility = ViewStates.Gone;
                btnBuy.Visibility = ViewStates.Gone;
                txtOrganizationName.Text = SecurityContext.OrganizationName;
                organizationLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                organizationLayout.Visibility = ViewStates.Gone;
            }

            // An async void call: OnCreate returns before the data arrives, and the views are
            // filled in when the awaits complete.
            GetSubscriptionData();
		}

       
        /// <summary>
        /// Mirrors OnResume. Without detaching here, each resume would add the handlers again, and
        /// one click would run them several times.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            btnRestore.Click -= btnRestore_Click;
            btnDownload.Click -= btnDownload_Click;
            btnSubs.Click -= btnSubs_Click;
            btnPref.Click -= btnPref_Click;
            btnProfile.Click -= btnProfile_Click;
            btnSupport.Click -= btnSupport_Click;
            btnBuy.Click -= btnBuy_Click;
            btnClose.Click -= btnClose_Click;
        }

        protected override async void OnResume()
        {
            base.OnResume();


       
            // An unsupported app version logs the user out and closes the screen before any click
            // handler is attached.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            // Same version checks are repeated in GetSubscriptionData after loading, since the
            // load can change these session flags.
            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this);
            }

            // The app events logger is reconfigured and replaced on every resume; only the latest
            // instance is used for purchase logging.
            FacebookSdk.ApplicationId = "YOUR_FACEBOOK_APP_ID";
            AppEventsLogger.ActivateApp(Application, "YOUR_FACEBOOK_APP_ID");
            logger = AppEventsLogger.NewLogger(this, "YOUR_FACEBOOK_APP_ID");

            // Attached here rather than in OnCreate so they pair with the removals in OnPause.
            btnRestore.Click += btnRestore_Click;
            btnDownload.Click += btnDownload_Click;
            btnSubs.Click += btnSubs_Click;
            btnPref.Click += btnPref_Click;
            btnProfile.Click += btnProfile_Click;
            btnSupport.Click += btnSupport_Click;
            btnBuy.Click += btnBuy_Click;
            btnClose.Click += btnClose_Click;

           
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();


            // The loading bitmap lives on the shared Session and is decoded lazily in
            // btnBuy_Click. Nulling it after disposal lets the next Buy click decode a fresh one.
            if (Session.LoadingImageSub != null)
            {
                Session.LoadingImageSub.Dispose();
                Session.LoadingImageSub = null;
            }

            if (errorDialog != null)
            {
                errorDialog.Dispose();
            }

            if (_token != null)
            {
                messenger.Unsubscribe<BuyProductMessage>(_token);
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Forwards the result to the in-app billing plugin so it can complete a purchase flow
            // it started through this activity.
            Plugin.InAppBilling.InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
        }
       
        /// <summary>
        /// Runs on the main thread for each BuyProductMessage. The flow is: look up the product by
        /// id, deserialize it, start the store purchase, then send the receipt and check the
        /// result. A blank lookup result, a null product, or a purchase with no receipt each
        /// dismiss the loading dialog and return early.
        /// </summary>
        async void OnSignupPurchase(BuyProductMessage obj)
        {
            var purchaseService = Mvx.IoCProvider.Resolve<IInAppBillingService<GooglePlayRequestModel>>();
            PopupHelper.ShowLoadingDialog(this, "Purchasing Product");

            string jsonString = await purchaseService.QueryInventoryAsync(obj.ProductToBuy.ProductId);
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                analyticsService.LogClick("SelectSubscriptionTierButton(Failed)", obj?.ProductToBuy?.ProductId?.ToString());
                Toast.MakeText(this, "There was a problem with the purchase, please make sure you have a gmail account associated with the device.", ToastLength.Long).Show();
                PopupHelper.DismissLoadingDialog(this);
                return;
            }

            var serializerService = Mvx.IoCProvider.Resolve<IMvxJsonConverter>();
            var product = serializerService.DeserializeObject<InAppBillingProductWithType>(jsonString);
            if(product == null)
			{
                analyticsService.LogClick("SelectSubscriptionTierButton(Failed)", obj?.ProductToBuy?.ProductId?.ToString());
                Toast.MakeText(this, "There was a problem with the purchase, please make sure you have a gmail account associated with the device.", ToastLength.Long).Show();
                PopupHelper.DismissLoadingDialog(this);
                return;
            }
            // The user id is passed as the purchase's third argument. The tuple carries the
            // purchase in Item1 and a message in Item2; a null Item1 with a blank Item2 ends
            // without a toast.
            var value = await purchaseService.PurchaseItem(product.ProductId, product.ItemType, SecurityContext.UserId.ToString());

            if (value.Item1 == null)
            {

                if (!string.IsNullOrWhiteSpace(value.Item2))
                {
                    Toast.MakeText(this, value.Item2, ToastLength.Long).Show();
                }
                PopupHelper.DismissLoadingDialog(this);

                return;
            }
            PopupHelper.DismissLoadingDialog(this);
            PopupHelper.ShowLoadingDialog(this, "Sending Receipt");

            // SendGooglePlayReceipt blocks, so it runs on the thread pool; its outcome is read
            // afterwards from IsPurchaseBaseCompleted and ErrorBaseText.
            await Task.Run(() =>
            {
                vm.SendGooglePlayReceipt(value.Item1);
            });
            PopupHelper.DismissLoadingDialog(this);
            // Runs before the success check, so a pending tier-picker request is consumed even
            // when the receipt failed.
            RedirectToSubscriptionsTierIfNeeded();
            if (!vm.IsPurchaseBaseCompleted)
            {
                analyticsService.LogClick("SelectSubscriptionTierButton(Failed)", obj?.ProductToBuy?.ProductId?.ToString());
                Toast.MakeText(this, vm.ErrorBaseText, ToastLength.Long).Show();
            }
            else
            {
                // Event parameters for the custom purchase event: promo_code is always empty, and
                // both value and arb_value carry the localized price string.
                string targetPlatform = "Android";
                parameters.PutString("user_id", SecurityContext.UserId.ToString());
                parameters.PutString("user_age", SecurityContext.Age.ToString());
                parameters.PutString("user_type", SecurityContext.UserRoleType);
                parameters.PutString("platform", targetPlatform);
                parameters.PutString("content_id", product.ProductId);
                parameters.PutString("content_name", product.Name);
                parameters.PutString("value", product.LocalizedPrice);
                parameters.PutString("promo_code", "");
                parameters.PutString("arb_value", product.LocalizedPrice);
                logger.LogEvent("CustomPurchase", parameters);

                analyticsService.LogClick("SelectSubscriptionTierButton(Success)", obj?.ProductToBuy?.ProductId?.ToString());

                // On success, the subscription screen is opened anew and this instance closes, so
                // the new status is loaded fresh.
                vm.ShowSubscriptionCommand.Execute(null);
                Finish();
            }            
        }

      
		private void btnRestore_Click(object sender, EventArgs e)
		{
            analyticsService.LogClick("RestoreSubscriptionButton");
            RestorePurchase();
		}

		/// <summary>
		/// Each navigation handler runs its view-model command and then finishes this activity, so
		/// it is not left on the back stack.
		/// </summary>
		private void btnPref_Click(object sender, EventArgs e)
		{
            vm.ShowPreferencesCommand.Execute(null);
            this.Finish();
		}

		private void btnSubs_Click(object sender, EventArgs e)
		{
            vm.ShowSubscriptionCommand.Execute(null);
            this.Finish();
		}

		private void btnDownload_Click(object sender, EventArgs e)
		{
            vm.ShowSettingsCommand.Execute(null);
            this.Finish();
		}

		private void btnProfile_Click(object sender, EventArgs e)
		{
            vm.ShowProfileCommand.Execute(null);
            this.Finish();
		}

		/// <summary>
		/// Clearing ItemsSource empties the tier list; the next Buy click assigns the fetched
		/// product list again.
		/// </summary>
		private void btnClose_Click(object sender, EventArgs e)
		{
            tierLayout.Visibility = ViewStates.Gone;
            productList.ItemsSource = null;
		}

        /// <summary>
        /// Handle support option selection
        /// </summary>
        private void btnSupport_Click(object sender, EventArgs e)
        {
            vm.ShowSupportCommand.Execute(null);

            this.Finish();
        }

        /// <summary>
        /// Does nothing until the status has loaded. A gift subscription sends the user to the
        /// dashboard. An active mobile subscription of type 2 opens the payments page in a browser.
        /// Any other case opens the tier panel with the product list already cached in
        /// SessionContext.
        /// </summary>
        private async void btnBuy_Click(object sender, EventArgs e)
		{
            if (vm.SubscriptionInfoResult != null)
            {
                analyticsService.LogClick("ChangeSubscriptionButton");
                // The gift check blocks, so it runs on the thread pool; HasUserGiftSubscription is
                // read once it completes.
                await Task.Run(() =>
                {
                    vm.CheckUserPurchasedGiftSubscription(SecurityContext.Email);
                });
                if (vm.HasUserGiftSubscription)
                {
                    CustomAdapter.SelectedMenu = (int)MenuListEnum.DASHBOARD;
                    vm.ShowDashboardCommand.Execute(null);
                    // Finishes any activity this one started with request code 100, then this one.
                    FinishActivity(100);
                    Finish();
                }

                if (vm.SubscriptionInfoResult.IsMobSubActive && vm.SubscriptionInfoResult.MobileType == 2)
                {
                    global::Android.Net.Uri uri = global::Android.Net.Uri.Parse(@"http://payments.google.com");
                    StartActivity(new Intent(Intent.ActionView, uri));
                }
                else
                {
                    // The loading bitmap is decoded only when absent and kept on Session for reuse
                    // across Buy clicks.
                    if (Session.LoadingImageSub == null)
                    {
                        Session.LoadingImageSub = BitmapFactory.DecodeResource(Resources, Resource.Drawable.loading_anim_app_purple);
                    }
                    productList.ItemsSource = SessionContext.FetchedProductList;
                    tierLayout.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Loads the status on the thread pool, and loads the product list only when the role is
        /// not "Subscriber". It then chooses which rows, texts and buttons to show from the result.
        /// </summary>
        private async void GetSubscriptionData()
        {

            btnRestore.Visibility = ViewStates.Invisible;
            PopupHelper.ShowLoadingDialog(this, "Loading");
            try
            {
                await Task.Run(() => {
                    vm.GetSubscriptionStatusInformation();
                });
                if (!SecurityContext.UserRoleType.Equals("Subscriber"))
                {
                    await Task.Run(() =>
                    {
                        // The argument 2 is passed through to the view model as it stands.
                        vm.GetProductListBase(2);
                    });
                }
            }
            catch (InvalidOperationException)
            {
                // Only an InvalidOperationException from the loading calls shows this dialog.
                // Retry reruns the whole method, including its loading dialog; Cancel just closes
                // the dialog.
                global::Android.App.AlertDialog.Builder errorDialog = new global::Android.App.AlertDialog.Builder(this, Resource.Style.MyAlertDialogStyle);
                errorDialog.SetMessage(" Unable to load Subscription Tiers. We are experiencing a problem. Please try again later.");
                errorDialog.SetPositiveButton("Retry", new EventHandler<DialogClickEventArgs>((object sender, DialogClickEventArgs a) =>
                {
                    GetSubscriptionData();
                    return;
                }));

                errorDialog.SetNegativeButton("Cancel", new EventHandler<DialogClickEventArgs>((object sender, DialogClickEventArgs a) =>
                {
                    return;
                }));

                // A dialog is not shown on a finishing activity, whose window may already be gone.
                if (!IsFinishing)
                {
                    errorDialog.Show();
                }
           }
            // Dismissed whether loading succeeded or failed, before the result is inspected.
            PopupHelper.DismissLoadingDialog(this);

            RedirectToSubscriptionsTierIfNeeded();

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




            // HasExpectationFailed forces a logout. This block returns, so the code below does not
            // run against the cleared security context while the activity finishes.
            if (SessionContext.HasExpectationFailed)
			{
                await vm.Logout();
                SecurityContext.Clear();
                Finish();
                return;
			}
           
            SubscriptionResult model = vm.SubscriptionInfoResult;

            // With no result, only the Ok dialog appears. switchLayout stays invisible and the
            // rest of the method is skipped.
            if (model == null)
            {
                errorDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.MyAlertDialogStyle);
                errorDialog.SetTitle("Subscription");
                errorDialog.SetMessage("Unable to load subscription info.  Make sure you are connected to the internet and try again.");
                errorDialog.SetPositiveButton("Ok", (de, e) => { });
                if (!IsFinishing)
                {
                    errorDialog.Show();
                }
                return;
            }

            switchLayout.Visibility = global::Android.Views.ViewStates.Visible;
            txtMemSinceDate.Text = model.FormattedMemberSince;

            // An active mobile or web subscription counts as active, and VIP overrides the
            // "Active" text. The order and term fields come from the web ("Sub") values for gift
            // tiers and web subscriptions, and from the mobile ("Mob") values otherwise.
            if (model.IsMobSubActive || model.IsSubActive)
            {
                txtStatus.Text = "Active";
                if (vm.SubscriptionInfoResult.IsVIP)
                {
                    txtStatus.Text = "VIP";
                }
                txtStatus.SetTextColor(green);
                txtExpOn.Text = "SUBSCRIPTION PURCHASED VIA:";
                btnBuy.Visibility = ViewStates.Invisible;

                if (model.IsGiftTier)
                {
                    txtExpDate.Text = model.SubOrderSource;
                    txtTerm.Text = model.SubTerm;
                    // Invisible rather than Gone, so the term row keeps its space in the layout.
                    txtTerm.Visibility = ViewStates.Invisible;
                    txtTermText.Visibility = ViewStates.Invisible;
                    txtRenew.Text = model.SubRenewalText;
                }
                else if (model.IsSubActive)
                {
                    txtExpDate.Text = model.SubOrderSource;
                    txtTerm.Text = model.SubTerm;
                    txtRenew.Text = model.SubRenewalText;
                }
                else
                {
                    txtExpDate.Text = model.MobOrderSource;
                    txtTerm.Text = model.MobTerm;
                    txtRenew.Text = model.MobRenewalText;
                    // Example: IsMobSubActive true, IsSubActive false and MobileType 2 gives
                    // "Active" with the mobile order source and a "CHANGE SUBSCRIPTION" button. In
                    // btnBuy_Click, that button opens the payments page rather than the tier
                    // panel.
                    if (model.MobileType == 2)
                    {
                        btnBuy.Visibility = ViewStates.Visible;
                        btnBuy.Text = "CHANGE SUBSCRIPTION";
                    }
                }
            }
            else
            {
                // No active subscription: restore is offered and the term row is dropped. A
                // "Subscriber" role still shows as Active/VIP, with the renewal line showing the
                // formatted expiry date and the buy, restore, expiry and term rows removed.
                btnRestore.Visibility = ViewStates.Visible;

                termLayout.Visibility = ViewStates.Gone;
                if (SecurityContext.UserRoleType.Equals("Subscriber"))
                {
                    txtStatus.Text = "Active";
                    if (vm.SubscriptionInfoResult.IsVIP)
                    {
                        txtStatus.Text = "VIP";
                    }
                    txtStatus.SetTextColor(green);
                    btnBuy.Visibility = btnRestore.Visibility = expLayout.Visibility = termLayout.Visibility = ViewStates.Gone;
                    txtRenew.Text = model.FormattedSubscriptionExpiresDate;
                }
                else
                {
                    // The trial and expiry checks are independent. When both dates are set, the
                    // expiry block runs last, so the status ends as red "Expired".
                    if (model.TrialExpiresOn != null)
                    {
                        txtStatus.Text = "Trial";
                        txtStatus.SetTextColor(global::Android.Graphics.Color.ParseColor("#F1E41A"));
                        expLayout.Visibility = ViewStates.Gone;
                        txtRenew.Text = "Your trial perod will be expired on " + model.FormattedTrialExpiresOn;
                    }
                    if (model.MembershipExpiredOn != null)
                    {
                        txtStatus.Text = "Expired";
                        txtStatus.SetTextColor(red);
                        txtExpDate.Text = model.FormattedMembershipExpiredOn;
                        renewLayout.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        // With neither expiry nor renewal rows shown, the member-since row gets a
                        // 20-pixel bottom margin and fills the width.
                        var p1 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                        p1.SetMargins(0, 0, 0, 20);
                        memberSinceLayout.LayoutParameters = p1;
                        expLayout.Visibility = ViewStates.Gone;
                        renewLayout.Visibility = ViewStates.Gone;
                    }

                    //check for nonrenewable subscriptions that need to be consumed
                    var purchaseService = Mvx.IoCProvider.Resolve<IInAppBillingService<GooglePlayRequestModel>>();
                    PopupHelper.ShowLoadingDialog(this, "Checking Non-Renewable Purchases");
                    // Item1 true means a receipt is waiting to be sent, so RestorePurchase runs
                    // afterwards. Item2, when not blank, is shown as a toast.
                    var value = await purchaseService.QueryAndConsumeNonRenewable(vm);
                    if (!string.IsNullOrWhiteSpace(value.Item2))
                    {
                        Toast.MakeText(this, value.Item2, ToastLength.Long).Show();
                    }
                    PopupHelper.DismissLoadingDialog(this);
                    RedirectToSubscriptionsTierIfNeeded();
                    if (value.Item1)
                    {
                        RestorePurchase();
					}
				}
			}
        }

        /// <summary>
        /// Asks the store for a restorable purchase. A null Item1 dismisses any loading dialog and
        /// shows Item2 as a toast. Otherwise the receipt is sent as in OnSignupPurchase, and
        /// success reopens the subscription screen.
        /// </summary>
        private async void RestorePurchase()
		{
            var purchaseService = Mvx.IoCProvider.Resolve<IInAppBillingService<GooglePlayRequestModel>>();
            var value = await purchaseService.CheckRestorePurchase();
            var purchase = value;

            if (value.Item1 == null)
            {
                PopupHelper.DismissLoadingDialog(this);
                Toast.MakeText(this, purchase.Item2, ToastLength.Long).Show();
                return;
            }
            PopupHelper.ShowLoadingDialog(this, "Sending Receipt");
            // Blocking receipt upload kept off the UI thread; the result is read afterwards from
            // the view model.
            await Task.Run(() =>
            {
                vm.SendGooglePlayReceipt(value.Item1);
            });


            PopupHelper.DismissLoadingDialog(this);
            RedirectToSubscriptionsTierIfNeeded();
            if (!vm.IsPurchaseBaseCompleted)
            {
				Toast.MakeText(this, vm.ErrorBaseText, ToastLength.Long).Show();
            }
            else
            {
                vm.ShowSubscriptionCommand.Execute(null);
                Finish();
            }
        }

        /// <summary>
        /// One-shot request: the flag is cleared before the simulated click, so a path that calls
        /// this again does not repeat the click.
        /// </summary>
        private void RedirectToSubscriptionsTierIfNeeded()
		{
            if (!SessionContext.RedirectToSubscriptionTier)
            {
                return;
            }

            SessionContext.RedirectToSubscriptionTier = false;

            // The click only acts through the handler attached in OnResume, and btnBuy_Click only
            // acts once SubscriptionInfoResult is set. If neither holds, nothing opens, though the
            // flag is already cleared.
            btnBuy.PerformClick();
        }

        /// <summary>
        /// The text of Obj decides the dialog: "Show" opens the loading dialog, "Dismiss" closes
        /// it, and any other text is closed and shown as an error toast. What then picks the
        /// follow-up: 1 checks the purchase result and goes to the dashboard on success, and 2
        /// reopens the subscription screen.
        /// </summary>
        private void OnBuilderLoadingChange(Message obj)
        {
            if (obj != null)
            {
                if (obj.Obj.ToString() == "Show")
                {
                    PopupHelper.ShowLoadingDialog(this, "Loading");
                }
                else if (obj.Obj.ToString() == "Dismiss")
                {
                    PopupHelper.DismissLoadingDialog(this);
                    RedirectToSubscriptionsTierIfNeeded();

                }
                else
                {
                    PopupHelper.DismissLoadingDialog(this);
                    Toast.MakeText(this, obj.Obj.ToString(), ToastLength.Long).Show();
                    RedirectToSubscriptionsTierIfNeeded();
                }

                if (obj.What == 1)
                {

                    if (!vm.IsPurchaseBaseCompleted)
                    {
                        Toast.MakeText(this, vm.ErrorBaseText, ToastLength.Long).Show();
                    }
                    else
                    {
                        CustomAdapter.SelectedMenu = (int)MenuListEnum.DASHBOARD;
                        vm.ShowDashboardCommand.Execute(null);
                        FinishActivity(100);
                        Finish();
                    }
                }
                else if(obj.What == 2)
                {
                    vm.ShowSubscriptionCommand.Execute(null);
                    Finish();
                }
            }
        }

    }
}
