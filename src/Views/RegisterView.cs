/*
 * Runs the sign-up flow as one landscape activity that swaps step fragments into a single content
 * frame and then either registers and logs in the user or sells a subscription. OnCreate seeds a
 * shared registration model in SessionContext, loads basic data and shows the first step; the step
 * fragments then call back into GoTo, DoSignUp and OnBackPressed. GoTo records the simple class
 * name of the last fragment shown, which both blocks pushing the same step twice and lets back
 * navigation leave the subscription screen for login. Purchases arrive as BuyProductMessage on the
 * main thread, and registration and login calls run on background threads before the UI reacts.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using Xamarin.Facebook;
using Xamarin.Facebook.AppEvents;

using MvvmCross.Plugin.Json;
using Plugin.InAppBilling;
using Android.Content.PM;

using FenveTro.MVVM.ViewModels;
using System.Threading.Tasks;
using FenveTro.MVVM;
using System;
using System.Collections.Generic;
using FenveTro.MVVM.Models;
using FenveTro.Android.Support;
using Android;
using Android.Util;
using Android.App.Admin;
using Android.Content.Res;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Webkit;
using AndroidX.Core.Content;
using AndroidX.Core.Widget;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Services;
using Fragment = AndroidX.Fragment.App.Fragment;
using Insets = AndroidX.Core.Graphics.Insets;
using Logger = FenveTro.MVVM.Helpers.Logger;
using StringHelper = FenveTro.MVVM.Helpers.StringHelper;
using Uri = Android.Net.Uri;
using WebSettings = Android.Webkit.WebSettings;
using System.ComponentModel.Design;
using System.Linq;
using System.Reactive;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Because orientation, screen size and keyboard changes are declared as handled here, rotating
    /// the device does not recreate the activity, so OnCreate, with its model seeding and data
    /// load, does not run again.
    /// </summary>
    [Activity(Label = "Flex Studio", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/Theme.MyAppTheme.FullScreen", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class RegisterView : BaseOActivity
    {
        /// <summary>
        /// The same id goes to the Facebook SDK and to the event logger in OnResume.
        /// </summary>
        private const string FacebookAppId = "YOUR_FACEBOOK_APP_ID";

        private PurchasingService purchasingService;


        public RegisterViewModel viewModel { get; private set; }

        /// <summary>
        /// Resolved once when the activity is constructed, so the IoC container must already be set
        /// up by then.
        /// </summary>
        readonly IMvxMessenger messenger = MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>();

        /// <summary>
        /// Kept so OnDestroy can unsubscribe; without that, the subscription would outlive the
        /// activity.
        /// </summary>
        MvxSubscriptionToken _token;

        /// <summary>
        /// One bundle is reused by the purchase event and the registration event, so keys put for
        /// one event stay in it for any later event.
        /// </summary>
        readonly Bundle parameters = new Bundle();

        /// <summary>
        /// Runs in order: subscribe to purchases, inflate the layout, seed the model, await the
        /// basic data, then show Step1, so the first fragment always finds RegisterModel set and
        /// the referral, privacy and terms data loaded.
        /// </summary>
        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            viewModel = new RegisterViewModel();
            _token = this.messenger.SubscribeOnMainThread<BuyProductMessage>(OnSignupPurchase);

            this.SetContentView(Resource.Layout.signup_view);
            // An existing model is kept so a sign-up already in progress keeps its answers;
            // DoSignIn clears it once registration completes.
            if (SessionContext.RegisterModel == null)
            {
                // Gender -1 means no choice yet, which SignUpGenderView reads as nothing to
                // highlight.
                SessionContext.RegisterModel = new RegisterModel()
                {
                    Birthdate = DateTime.MinValue,
                    IsHeightMetric = false,
                    HeightMeterFeetPart = "0",
                    HeightCmInchPart = "0",
                    Height = 0,
                    Weight = 0,
                    ReferralId = FenveTro.MVVM.Constants.Defaults.UnknownReferralId,
                    Gender = -1
                };
            }

            // Step1 is shown only after this await, so nothing that depends on the basic data is
            // displayed early.
            await viewModel.GetRegisterBasicData();

            this.GoTo(SignUpViews.Step1);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Set on every resume, so the logger used by the purchase and registration events
            // exists once the activity has resumed.
            FacebookSdk.ApplicationId = FacebookAppId;
            AppEventsLogger.ActivateApp(Application, FacebookAppId);
            logger = AppEventsLogger.NewLogger(this, FacebookAppId);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_token != null)
                messenger.Unsubscribe<BuyProductMessage>(_token);

            if (purchasingService != null)
            {
                purchasingService.RemoveListeners();
            }
        }

        /// <summary>
        /// Back is checked in order: from the subscription screen, go to login; with more than one
        /// step stacked, pop one step; with no intro record stored, return to the intro carousel;
        /// otherwise close.
        /// </summary>
        public override void OnBackPressed()
        {
            if (this.previousFragment != null  && this.previousFragment.Equals("SignUpSubscriptionView"))
            {
                // The registration is already complete at this point, so back jumps to login
                // instead of returning to earlier steps.
                this.SupportFragmentManager.PopBackStackImmediate(null, 1);
                this.GoTo(SignUpViews.Login);
                return;
            }

            if (this.SupportFragmentManager.BackStackEntryCount > 1)
            {
                // Cleared so GoTo's duplicate check does not compare against the step just popped;
                // otherwise moving forward again to that step would be ignored.
                this.previousFragment = null;
                this.SupportFragmentManager.PopBackStack();             
                return;
            }

            // A count of zero means no intro record exists, so the user is sent to the intro
            // carousel rather than simply leaving.
            if (databaseService.Count<MVVM.Database.ViewIntro>() == 0)
            {
                this.StartActivity(typeof(IntroCarouselView));
                this.Finish();
                return;
            }

            base.OnBackPressed();
            this.Finish();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Hands the billing result to the in-app billing plugin, which needs the activity
            // result to finish a pending purchase.
            InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Purchase path: look up the product, deserialize it, buy it with the user id as payload,
        /// send the receipt, and only after the view model reports success log the event and open
        /// the dashboard. Every early exit dismisses the loading dialog first.
        /// </summary>
        async void OnSignupPurchase(BuyProductMessage obj)
        {
            var purchaseService =
           MvvmCross.Mvx.IoCProvider.Resolve<IInAppBillingService<GooglePlayRequestModel>>();
            this.ShowLoadingDialog("Purchasing Product");

            var inventoryStr = await purchaseService.QueryInventoryAsync(obj.ProductToBuy.ProductId);
            // An empty inventory string means no product data came back, and the toast asks the
            // user to check that a Google account is on the device.
            if (string.IsNullOrWhiteSpace(inventoryStr))
            {
                Toast.MakeText(this, "There was a problem with the purchase, please make sure you have a gmail account associated with the device.", ToastLength.Long).Show();
                this.DismissLoadingDialog();
                return;
            }
            var converted = MvvmCross.Mvx.IoCProvider.Resolve<IMvxJsonConverter>();
            var product = converted.DeserializeObject<InAppBillingProductWithType>(inventoryStr);
            if (product == null)
            {
                Toast.MakeText(this, "There was a problem with the purchase, please make sure you have a gmail account associated with the device.", ToastLength.Long).Show();
                this.DismissLoadingDialog();
                return;
            }

            var receipt = await purchaseService.PurchaseItem(product.ProductId, product.ItemType, SecurityContext.UserId.ToString());

            // Item1 is the receipt and Item2 an optional message; with no receipt, the message is
            // shown only when there is text to show.
            if (receipt.Item1 == null)
            {
                if (!string.IsNullOrWhiteSpace((receipt.Item2)))
                {
                    Toast.MakeText(this, receipt.Item2, ToastLength.Long).Show();
                }
                this.DismissLoadingDialog();
                return;
            }

            this.DismissLoadingDialog();
            this.ShowLoadingDialog("Sending Receipt");
            // The receipt call runs off the UI thread, and IsPurchaseBaseCompleted is read only
            // after this await returns.
            await Task.Run(() => { viewModel.SendGooglePlayReceipt(receipt.Item1); });
            this.DismissLoadingDialog();

            if (!viewModel.IsPurchaseBaseCompleted)
            {
                Toast.MakeText(this, viewModel.ErrorBaseText, ToastLength.Long).Show();
            }
            else
            {

                var platForm = "Android";

                parameters.PutString("user_id", SecurityContext.UserId.ToString());
                parameters.PutString("user_age", SecurityContext.Age.ToString());
                parameters.PutString("user_type", SecurityContext.UserRoleType);
                parameters.PutString("platform", platForm);

                parameters.PutString("content_id", product.ProductId);
                parameters.PutString("content_name", product.Name);

                // The localized price string is sent both as value and as arb_value, and
                // promo_code is left empty.
                parameters.PutString("value", product.LocalizedPrice);
                parameters.PutString("promo_code", "");
                parameters.PutString("arb_value", product.LocalizedPrice);

                this.logger.LogEvent("CustomPurchase", parameters);

                analyticsService.LogScreen("Dashboard");
                viewModel.ShowDashboardCommand.Execute();
                // The activity closes once the dashboard command has run, so back from the
                // dashboard does not return to sign-up.
                this.Finish();
            }
        }


        /// <summary>
        /// Called once sign-up data is complete; it stamps DayOff, sends the registration on a
        /// background thread and, if that succeeds, logs the user in through DoSignIn.
        /// </summary>
        public async void DoSignUp()
        {
            this.ShowLoadingDialog("Loading");
            int dayOff;
            DateTime today = DateTime.Today;
            today = today.ToLocalTime();
            // DayOfWeek counts from Sunday as 0, so a Wednesday stores DayOff = 3.
            dayOff = (int)today.DayOfWeek;
            SessionContext.RegisterModel.DayOff = dayOff;

            await Task.Run(() => { viewModel.SendRegistrationInfo(SessionContext.RegisterModel); })
                .ContinueWith(task =>
                {
                    // The continuation runs on a thread-pool thread, so dialog and navigation work
                    // is sent back to the UI thread.
                    this.RunOnUiThread(() =>
                    {
                        this.DismissLoadingDialog();
                        if (viewModel.HasException)
                        {
                            this.ShowAlertDialog("Signup Error",
                                                 "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.",
                                                 "OK");
                        }
                        else
                        {
                            Logger.Track("SignupFinished", new Dictionary<string, string>() { { "track-local-time", DateTime.Now.ToString() } });
                            DoSignIn();
                        }
                    });
                });
        }

        /// <summary>
        /// Logs in with the email and password typed during sign-up, using a LoginViewModel built
        /// from the container, then routes to login or the subscription screen.
        /// </summary>
        private async void DoSignIn()
        {
            var loginViewModel = MvvmCross.Mvx.IoCProvider.IoCConstruct<LoginViewModel>();
            loginViewModel.Init(null);
            loginViewModel.ErrorText = string.Empty;
            loginViewModel.Email = SessionContext.RegisterModel?.Email;
            loginViewModel.Password = SessionContext.RegisterModel?.Password;

            // Needed to get Device Type and insert it into the session.
            string deviceType = global::Android.OS.Build.Manufacturer.ToUpper() + " "  + global::Android.OS.Build.Model;
            SessionContext.DeviceType = deviceType;

            if (DownloadSupport.IsNetworkAvailable(this))
            {
                this.ShowLoadingDialog("Loading");
                await Task.Run(() => { loginViewModel.DoLogin(); });

                // if there is no result, we will just stay put, and allow them to try again.
                // the critical path here is that the device is authorized with the central servers
                // checking versions and making sure we have the correct data is secondary, and if there are any
                // issues they will be handled on the post login views.
                if (loginViewModel.LoginResult != null && !loginViewModel.LoginResult.PassedVersionControl)
                {
                    // this shouldn't happen (this person can't log to us anyways), but just in case...
                    this.DismissLoadingDialog();
                    return;
                }
                else if (loginViewModel.IsAuthorized)
                {

                    // If the user is authorized but LoginResult is null, nothing here runs, so the
                    // loading dialog is not dismissed on that path.
                    if (loginViewModel.LoginResult != null)
                    {
                        // This check reads RegisterModel.Email, so it has to finish before
                        // RegisterModel is cleared below.
                        await Task.Run(() =>
                        {
                            return viewModel.CheckUserPurchasedGiftSubscription(SessionContext.RegisterModel.Email);
                        });

                        this.DismissLoadingDialog();

                        var platForm = "Android";

                        parameters.PutString("user_id", SecurityContext.UserId.ToString());
                        parameters.PutString("email", "");
                        parameters.PutString("phone", "");
                        parameters.PutString("platform", platForm);

                        this.logger.LogEvent("CustomCompleteRegistration", parameters);

                        // Cleared so the next OnCreate seeds a fresh model instead of reusing this
                        // user's answers.
                        SessionContext.RegisterModel = null;
                        // Subscribers and users holding a gift subscription go straight to login;
                        // everyone else is offered a subscription.
                        if (SecurityContext.UserRoleType == "Subscriber")
                        {
                            this.GoTo(SignUpViews.Login);
                        }
                        else
                        {
                            if (viewModel.HasUserGiftSubscription)
                            {
                                this.GoTo(SignUpViews.Login);
                            }
                            else
                            {
                                this.GoTo(SignUpViews.Subscription);
                            }
                        }
                    }
                }
                else
                {
                    this.DismissLoadingDialog();
                    // The server's reason is shown when there is one, and the generic connection
                    // message otherwise.
                    Toast.MakeText(this, loginViewModel.LoginResult?.Reason ?? "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.", ToastLength.Long).Show();
                }
            }
            else
            {
                loginViewModel.ErrorText = "Please check your internet connection.";
            }
        }

        /// <summary>
        /// The dashboard and login cases navigate away and close the activity without creating a
        /// fragment; each other case builds one step fragment and replaces the content frame with
        /// it, adding the step to the back stack.
        /// </summary>
        public async void GoTo(SignUpViews viewEnum)
        {
            BaseOFragment fragment = null;
            switch (viewEnum)
            {
                case SignUpViews.DashBoard:
                    analyticsService.LogScreen("Dashboard");
                    await this.NavigateTo<DashboardViewModel>(true);
                    this.Finish();
                    break;
                case SignUpViews.Login:
                    await this.NavigateTo<LoginViewModel>(true);
                    this.Finish();
                    break;
                case SignUpViews.Step1:
                    fragment = SignUpStep1View.NewInstance();
                    break;
                case SignUpViews.Step2:
                    fragment = SignUpStep2View.NewInstance();
                    break;
                case SignUpViews.PrivacyPolicy:
                    fragment = SignUpPrivacyAndTermsView.NewInstance(" PRIVACY POLICY ", this.viewModel.PrivacyPolicy);
                    break;
                case SignUpViews.TermsOfUser:
                    fragment = SignUpPrivacyAndTermsView.NewInstance(" TERMS OF USE ", this.viewModel.TermsConditions);
                    break;
                case SignUpViews.Birthday:
                    fragment = SignUpBirthDayView.NewInstance();
                    break;
                case SignUpViews.Height:
                    fragment = SignUpHeightView.NewInstance();
                    break;
                case SignUpViews.Weight:
                    fragment = SignUpWeightView.NewInstance();
                    break;
                case SignUpViews.Gender:
                    fragment = SignUpGenderView.NewInstance();
                    break;
                // With no referral options, the referral screen is skipped and the user goes
                // straight to the program step.
                case SignUpViews.ReferralSource:
                    // With no referral options, the referral screen is skipped for the program
                    // step, whose choice starts registration.
                    if (this.viewModel?.RegisterBasicInfoModel?.ReferralList == null || this.viewModel.RegisterBasicInfoModel.ReferralList.Count <= 0)
                    {
                        // The nested call shows Program itself; fragment stays null here, so this
                        // call returns at the guard below.
                        this.GoTo(SignUpViews.Program);
                    }
                    else
                    {
                        fragment = SignUpReferralSourceView.NewInstance(this.viewModel.RegisterBasicInfoModel.ReferralList);
                    }
                    break;
                case SignUpViews.Program:
                    fragment = SignUpProgramView.NewInstance();
                    break;
                case SignUpViews.Subscription:
                    fragment = SignUpSubscriptionView.NewInstance();
                    break;
            }
            
            // The Java simple class name of the fragment, for example "SignUpSubscriptionView",
            // which OnBackPressed compares against.
            var fragmentName = fragment?.Class?.SimpleName;
            // Asking for the step already on screen, for example after a double tap, does nothing,
            // so the same fragment is never stacked twice in a row.
            if (fragment == null || (previousFragment != null && previousFragment.Equals(fragmentName)))
            {
                return;
            }

            previousFragment = fragmentName;
            // Each step goes on the back stack, which is what lets OnBackPressed pop one step at a
            // time.
            this.SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, fragment).AddToBackStack(fragment.ToString()).Commit();
        }

        /// <summary>
        /// Creates the purchasing service only once and then loads user data through it; OnDestroy
        /// removes its listeners.
        /// </summary>
        public async void SetupIAPOnCreateAsync()
        {
            if (purchasingService == null)
            {
                purchasingService = new PurchasingService(viewModel);
            }
            await PurchasingService.GetUserDataAsync();
        }

        /// <summary>
        /// Simple name of the last fragment shown by GoTo, or null after a back pop.
        /// </summary>
        string previousFragment;
        AppEventsLogger logger;

    }
}
