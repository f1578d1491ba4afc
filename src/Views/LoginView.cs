/*
 * Runs the login screen as an MvvmCross activity. OnCreate ensures MvvmCross is initialised and
 * bumps a persisted version-check counter on the stored Device record. It then either heads
 * straight to the dashboard for an authorised user whose sign-up is complete, or logs the screen
 * to analytics. After that it wires the form, fills in any remembered email, reports session
 * cookie errors and checks the app version. Edits to the email and password fields validate both
 * and enable login only when both pass. Login runs DoLogin off the UI thread and then picks a
 * forced update, a recommended update, the dashboard or an error toast, with SessionContext flags
 * shared across these steps.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Extensions;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Views;
using Plugin.CurrentActivity;
using Plugin.DeviceInfo;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using Android.Widget;
using Plugin.InAppBilling;
using AndroidX.Core.Content;

namespace FenveTro.Android.Views
{
    [Activity(
        Label = "DORVEFEN YOGA",
        Theme = "@style/Theme.MyAppTheme.FullScreen",
        ScreenOrientation = ScreenOrientation.Portrait,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.Keyboard | ConfigChanges.ScreenSize)]
    public class LoginView : MvxActivity
    {
        /// <summary>
        /// Resolved lazily: in OnCreate only when the user is not sent to the dashboard, otherwise
        /// in GoToDashboardView.
        /// </summary>
        private IAnalyticsService analyticsService;
        private LoginViewModel viewModel;
        /// <summary>
        /// The email and password results are combined by CheckFormValidState, which needs both to
        /// be true.
        /// </summary>
        private bool isEmailValid;
        private bool isPasswordValid;
        /// <summary>
        /// Stored Device record whose CheckVersionCount decides, in NotifyDeviceOS, whether the
        /// recommended-update prompt may appear after this launch's login.
        /// </summary>
        private Device device { get; set; }

        EditText etEmail;
        EditText etPassword;
        TextView tvForgotPassword;
        TextView tvSignUp;
        TextView tvLoginError;
        TextView tvTitle;
        TextView tvSignUpText;
        Button btnLogin;
        public IDatabaseService DBService { get; set; }

        protected override async void OnCreate(Bundle bundle)
        {
            // MvvmCross setup must be complete before a view model can be built from the IoC
            // container or attached by base.OnCreate.
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext)
                .EnsureInitialized();
            // With deep-link content pending, a LoginViewModel is built and initialised before
            // base.OnCreate; right after the layout is set, viewModel is reassigned from
            // this.ViewModel.
            if (SessionContext.DeepLinkingMessageContent != null)
            {
                viewModel = Mvx.IoCProvider.IoCConstruct<LoginViewModel>();
                viewModel.Init(null);
            }
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.login_view);
            viewModel = (LoginViewModel)this.ViewModel;
            // NotifyDeviceOS dereferences this record straight away, so a null result would throw
            // there.
            device = viewModel.DBService.GetItem<Device>(null);

            NotifyDeviceOS();
            viewModel.CheckIfLoggedIn();
            // Both authorisation and completed sign-up are needed to skip the form.
            // GoToDashboardView is not awaited, so the rest of OnCreate still runs while
            // navigation proceeds.
            if (viewModel.IsAuthorized && SecurityContext.IsSignupCompleted)
            {
                GoToDashboardView();
            }
            else
            {
                analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
                analyticsService.LogScreen("Login");
            }
            tvTitle = FindViewById<TextView>(Resource.Id.login_title);
            etEmail = FindViewById<EditText>(Resource.Id.et_login_email);
            etPassword = FindViewById<EditText>(Resource.Id.et_login_password);
            tvForgotPassword = FindViewById<TextView>(Resource.Id.tv_login_forgot_password);
            btnLogin = FindViewById<Button>(Resource.Id.btn_login_login);
            tvSignUp = FindViewById<TextView>(Resource.Id.tv_login_signup);
            tvLoginError = FindViewById<TextView>(Resource.Id.tv_login_error);
            tvSignUpText = FindViewById<TextView>(Resource.Id.tv_login_signup_text);

            // Stays disabled until both fields validate.
            btnLogin.Enabled = false;

            SetTypefaces();
            SetEventHandlers();
            // PopulateUi runs after SetEventHandlers, so a remembered email assigned to the field
            // raises AfterTextChanged and is validated and styled at once.
            PopulateUi();
            // A cookie exception shows an alert and clears both flags; an expectation failure on
            // its own is cleared silently.
            if (SessionContext.HasCookieException)
            {
                PopupHelper.ShowAlertDialog(this, "Cookie Exception", "An error occurred. Please log in to resolve the issue.", "OK");
                SessionContext.HasExpectationFailed = false;
                SessionContext.HasCookieException = false;
            }
            else if (SessionContext.HasExpectationFailed)
            {
                SessionContext.HasExpectationFailed = false;
            }
            // A version already known to be unsupported shows the blocking update dialog with no
            // network call; otherwise the version is checked only when a network is available.
            if (!SessionContext.IsAppVersionSupported)
            {
                DisplayVersionError();
            }
            else
            {
                if (DownloadSupport.IsNetworkAvailable(this))
                    await CheckVersion();
            }
        }

        /// <summary>
        /// Records whether both calendar read and write permissions are granted, and asks for them
        /// through PermissionHelper when either is missing; in every case it marks the login
        /// calendar popup as displayed.
        /// </summary>
        public void checkLoginPremission()
        {
            if (CheckSelfPermission(global::Android.Manifest.Permission.ReadCalendar) == Permission.Granted && CheckSelfPermission(global::Android.Manifest.Permission.WriteCalendar) == Permission.Granted)
            {
                SessionContext.CalendarPermissionGranted = true;
            }
            else
            {
                SessionContext.CalendarPermissionGranted = false;
                PermissionHelper.CheckCalendarPermissions(this, true);
            }
            SessionContext.IsCalendarPopupDisplayedLogin = true;
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Closes any loading dialog still open, for example when the activity is destroyed
            // while DoLogin is running.
            PopupHelper.DismissLoadingDialog(this);
        }

        public override void OnBackPressed()
        {
            // With no ViewIntro rows stored, back opens the intro carousel and closes login;
            // otherwise the default back handling applies.
            var introCarousels = viewModel.DBService.Count<ViewIntro>();
            if (introCarousels == 0)
            {
                var intent = new Intent(this, typeof(IntroCarouselView));

                StartActivity(intent);
                Finish();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        #region EventHandlers
        private void EtEmail_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            // Unlike the forgot-password screen there is no early return, so validation runs both
            // in the nested AfterTextChanged raised by the Text assignment and here; both passes
            // see the lowercased text.
            if (etEmail.Text.Any(char.IsUpper))
            {
                etEmail.Text = etEmail.Text.ToLower();
                etEmail.SetSelection(etEmail.Text.Length);
            }
            isEmailValid = etEmail.Text.IsValidEmailAddress();
            MarkEditText(etEmail, !isEmailValid);
            CheckFormValidState();
        }

        private void EtPassword_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            // CheckPasswordStrength returns a message on failure, and a null, empty or whitespace
            // result counts as a valid password.
            string result = ValidationHelper.CheckPasswordStrength(etPassword.Text);
            isPasswordValid = string.IsNullOrWhiteSpace(result) ? true : false;

            MarkEditText(etPassword, !isPasswordValid);
            CheckFormValidState();
        }

        private void TvForgotPassword_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(ForgotPasswordView));
            StartActivity(intent);
        }

        /// <summary>
        /// Copies the form into the view model and records the device name in SessionContext. When
        /// online it runs DoLogin on a worker thread behind a loading dialog and then acts on
        /// LoginResult.
        /// </summary>
        private async void BtnLogin_ClickAsync(object sender, EventArgs e)
        {
            viewModel.ErrorText = string.Empty;

            viewModel.Email = etEmail.Text;
            viewModel.Password = etPassword.Text;

            // Example: manufacturer "acme" and model "X1" give the device name "ACME X1".
            string manufacturer = global::Android.OS.Build.Manufacturer.ToUpper();
            string model = global::Android.OS.Build.Model;
            string deviceName = manufacturer + " " + model;
            SessionContext.DeviceType = deviceName;

            if (DownloadSupport.IsNetworkAvailable(this))
            {
                // login
                PopupHelper.ShowLoadingDialog(this, "Loading");

                await Task.Run(() => viewModel.DoLogin());

                PopupHelper.DismissLoadingDialog(this);

                // A failed version control takes priority: the blocking update dialog appears
                // before authorisation is even looked at.
                if (viewModel.LoginResult != null && !viewModel.LoginResult.PassedVersionControl)
                {
                    DisplayVersionError();
                    return;
                }

                if (viewModel.IsAuthorized)
                {
                    if (viewModel.LoginResult != null)
                    {
                        // An authorised user on an accepted but not the newest version is offered
                        // the recommended update while IsVersionAlreadyChecked is false. Its
                        // callback then navigates to the dashboard because loggedInYet is true;
                        // otherwise navigation happens directly.
                        if (viewModel.LoginResult.PassedVersionControl && !viewModel.LoginResult.IsMostRecentVer && !SessionContext.IsVersionAlreadyChecked)
                        {
                            DisplayRecommendedUpdate(true);
                        }
                        else
                        {
                            viewModel.NavigateToDashboard();
                        }
                    }
                }
                else
                {
                    // Prefers the server's Reason and falls back to the view model's ErrorText.
                    Toast.MakeText(this, viewModel?.LoginResult?.Reason ?? viewModel?.ErrorText, ToastLength.Long).Show();
                }
            }
            else
            {
                // When offline, no login is attempted; the error text is set and the no-network
                // message shown.
                viewModel.ErrorText = "Please check your internet connection.";
                ErrorHandling.ShowNoNetworkMessage(this);
            }

            DBService = Mvx.IoCProvider.Resolve<IDatabaseService>();
            CalendarHelper _calendarHelper = new CalendarHelper(viewModel, this);

            var latestLogin = DBService.GetItem<LatestLogin>(null);
        }

        private async void TvSignUp_Click(object sender, EventArgs e)
        {
            // Awaits navigation to registration before closing login.
            await viewModel.NavigationService.Navigate<RegisterViewModel>();
            Finish();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Any touch that reaches the activity hides the soft keyboard; returning true marks the
        /// event as consumed.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            LayoutMethods.HideSoftInput(this, null);
            return true;
        }

        private void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            etEmail.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            etPassword.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvForgotPassword.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvLoginError.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            btnLogin.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSignUpText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSignUp.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
        }

        /// <summary>
        /// Only a non-blank remembered value is written into the field.
        /// </summary>
        private void PopulateUi()
        {
            string rememberMeEmail = viewModel.GetRememberMeEmail();
            if (!string.IsNullOrWhiteSpace(rememberMeEmail))
            {
                etEmail.Text = rememberMeEmail;
            }
        }

        private void MarkEditText(EditText editText, bool isError = true)
        {
            int background, hintTextColor, textColor;
            if (isError)
            {
                background = Resource.Drawable.bg_fill_f74c7e_stroke_c4c4c4;
                hintTextColor = Resource.Color.gray_b2b2b2;
                textColor = Resource.Color.pink_f74c7e;
            }
            else
            {
                background = Resource.Drawable.bg_fill_white_stroke_c4c4c4;
                hintTextColor = Resource.Color.gray;
                textColor = Resource.Color.gray_4d;
            }

            editText.SetBackgroundResource(background);
            editText.SetHintTextColor(new Color(ContextCompat.GetColor(this, hintTextColor)));
            editText.SetTextColor(new Color(ContextCompat.GetColor(this, textColor)));
        }

        /// <summary>
        /// The Update button tries the store app's market URI first, and falls back to the store
        /// web page when no activity can handle that URI.
        /// </summary>
        private void DisplayVersionError()
        {
            PopupHelper.ShowAlertDialog(this, "Unsupported Version", "You are running a version of DORVEFEN YOGA Now that is currently out of date. Please visit the App Store to get the latest update.",
                "Update", delegate
                {
                    var PackageName = "com.fenvetro.android";
                    try
                    {
                        StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://details?id=" + PackageName)));
                    }
                    catch (ActivityNotFoundException)
                    {
                        StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + PackageName)));
                    }
                });
        }

        /// <summary>
        /// Sets IsVersionAlreadyChecked as soon as the dialog is shown, so the login path does not
        /// offer the prompt again while the flag stays true. The callback navigates only when the
        /// dialog was raised after a login.
        /// </summary>
        private void DisplayRecommendedUpdate(bool loggedInYet = false)
        {
            PopupHelper.ShowRecommendVersionDialog(this, delegate
            {
                if (loggedInYet)
                {
                    viewModel.NavigateToDashboard();
                }
            });
            SessionContext.IsVersionAlreadyChecked = true;
        }

        /// <summary>
        /// Handles removing and assigning event handlers used by this activity
        /// </summary>
        private void SetEventHandlers()
        {
            etEmail.AfterTextChanged -= EtEmail_AfterTextChanged;
            etPassword.AfterTextChanged -= EtPassword_AfterTextChanged;
            tvForgotPassword.Click -= TvForgotPassword_Click;
            btnLogin.Click -= BtnLogin_ClickAsync;
            tvSignUp.Click -= TvSignUp_Click;

            etEmail.AfterTextChanged += EtEmail_AfterTextChanged;
            etPassword.AfterTextChanged += EtPassword_AfterTextChanged;
            tvForgotPassword.Click += TvForgotPassword_Click;
            btnLogin.Click += BtnLogin_ClickAsync;
            tvSignUp.Click += TvSignUp_Click;
        }

        private void CheckFormValidState()
        {
            // Both fields must pass, so a remembered email alone leaves the button disabled until
            // a valid password is typed.
            var isFormValid = isEmailValid && isPasswordValid;

            btnLogin.Enabled = isFormValid;
        }

        /// <summary>
        /// Tags the device as Android and uses the persisted counter to limit the
        /// recommended-update prompt. The flag is cleared only when the count before incrementing
        /// is a multiple of five: counts 0, 5 and 10 allow the prompt, while 1 to 4 suppress it.
        /// The incremented record is then saved back.
        /// </summary>
        private void NotifyDeviceOS()
        {
            device.OS = OS.Android;
            if (device.CheckVersionCount % 5 == 0)
            {
                SessionContext.IsVersionAlreadyChecked = false;
            }
            else
            {
                SessionContext.IsVersionAlreadyChecked = true;
            }
            device.CheckVersionCount++;
            viewModel.DBService.InsertUpdateItem(device);
        }

        /// <summary>
        /// Runs GetVersionCheckParams on a worker thread with the installed app version. On
        /// success, the timestamp and the result handling run on the UI thread: an unsupported
        /// version shows the blocking dialog, and an available update shows the recommended dialog
        /// without any navigation.
        /// </summary>
        private async Task CheckVersion()
        {
            if (await Task.Run(() => viewModel.GetVersionCheckParams(null, CrossDeviceInfo.Current.AppVersion)))
            {
                RunOnUiThread(() =>
                {
                    SessionContext.LastVersionCheck = DateTime.UtcNow;
                    if (!SessionContext.IsAppVersionSupported)
                    {
                        DisplayVersionError();
                        return;
                    }
                    if (SessionContext.IsVersionUpdateAvailable)
                    {
                        DisplayRecommendedUpdate();
                    }
                });
            }
            else
            {
                // On failure, maintenance mode closes the activity. Otherwise a dialog offers Try
                // Again, which calls CheckVersion again, or Contact Support, which opens the
                // support URI and ignores any failure to start that activity.
                if (SessionContext.IsMaintenanceMode)
                {
                    Finish();
                    return;
                }
                PopupHelper.ShowAlertDialog(this, "Connection Error", viewModel.ErrorText,
                    "Try Again", async delegate
                    {
                        await CheckVersion();
                    }, "Contact Support", delegate
                    {
                        try
                        {
                            StartActivity(new Intent(Intent.ActionView, Session.GetSupportUri(this)));
                        }
                        catch (Exception)
                        {
                        }
                    });
            }
        }

        /// <summary>
        /// Sets CameFromLoginActivity before navigating and resolves analytics here when OnCreate
        /// skipped it; Finish runs only after the dashboard navigation completes.
        /// </summary>
        private async void GoToDashboardView()
        {
            SessionContext.CameFromLoginActivity = true;

            if (analyticsService == null)
            {
                analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            }
            analyticsService.LogScreen("Dashboard");

            await viewModel.NavigationService.Navigate<DashboardViewModel>();
            Finish();
        }
        #endregion


    }
}
