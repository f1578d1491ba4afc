/*
 * Collects the email and password step of sign-up and checks it against the server before moving
 * on to the birthdate step. Each field's text watcher recomputes one validity flag and highlights
 * that field. CheckFormValidState then combines the three flags into the Continue button state and
 * one error message. Continue copies the fields into the shared registration model and asks the
 * view model whether the email belongs to a Groupon user or to an existing account. Only when
 * neither holds does it proceed, showing the marketing-mail dialog on the first such pass in the
 * process and going straight to Birthday after that.
 */
using System;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Text;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Services;
using Java.Lang;

namespace FenveTro.Android.Views
{
    public class SignUpStep2View : BaseOFragment
    {
        private RegisterView activity;
        private EditText etEmail;
        private EditText etPassword;
        private EditText etPasswordConfirm;
        private Button btnContinue;
        private TextView tvTitle;
        private TextView tvPrivacyPolicy;
        private TextView tvTermsOfUse;
        private TextView tvValidationError;
        private TextView tvSignUpDescText;
        private TextView tvSignUpDescTextAnd;
        private ImageView ivBack;

        /// <summary>
        /// Each flag is updated only by its own field's AfterTextChanged handler, and all three
        /// start false, so Continue stays disabled until every field has been edited into a valid
        /// state.
        /// </summary>
        private bool isEmailValid = false;
        private bool isPasswordValid = false;
        private bool isPasswordConfirmValid = false;

        /// <summary>
        /// Static, so the flag is shared by every instance and lasts for the whole process. Once
        /// set, later passes through Continue skip the dialog and leave HasMarketingMailRestriction
        /// as it already is.
        /// </summary>
        private static bool ISMARKETINGPOPUPSHOWN = false;

        public static BaseOFragment NewInstance()
        {
            var fragment = new SignUpStep2View() { };
            return fragment;
        }

        public override void OnAttach(global::Android.Content.Context context)
        {
            base.OnAttach(context);
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupSecondStep");
            return inflater.Inflate(Resource.Layout.signup_email_password, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            tvTitle = view.FindViewById<TextView>(Resource.Id.signup_step2_title);
            etEmail = view.FindViewById<EditText>(Resource.Id.signup_step2_email_edittext);
            etPassword = view.FindViewById<EditText>(Resource.Id.signup_step2_password_edittext);
            etPasswordConfirm = view.FindViewById<EditText>(Resource.Id.signup_step2_passwordconfirm_edittext);
            btnContinue = view.FindViewById<Button>(Resource.Id.signup_step2_continue_button);
            tvPrivacyPolicy = view.FindViewById<TextView>(Resource.Id.signup_privary_policy_text);
            tvTermsOfUse = view.FindViewById<TextView>(Resource.Id.signup_terms_of_use_text);
            tvValidationError = view.FindViewById<TextView>(Resource.Id.signup_step2_validation_error);
            ivBack = view.FindViewById<ImageView>(Resource.Id.iv_back);
            tvSignUpDescText = view.FindViewById<TextView>(Resource.Id.signup_complete_description);
            tvSignUpDescTextAnd = view.FindViewById<TextView>(Resource.Id.signup_complete_description_and);

            btnContinue.Enabled = false;
            // HtmlCompat turns the <u> tags into underlined spans on the two link-style labels.
            tvPrivacyPolicy.TextFormatted = HtmlCompat.FromHtml("<u>PRIVACY POLICY</u>", HtmlCompat.FromHtmlModeLegacy);
            tvTermsOfUse.TextFormatted = HtmlCompat.FromHtml("<u>TERMS OF USE</u>", HtmlCompat.FromHtmlModeLegacy);

            SetTypefaces();
            SetEventHandlers();

            // Handlers are attached before this runs, so setting the restored text fires the
            // AfterTextChanged handlers and recomputes the validity flags for those values.
            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.FirstName))
            {
                PopulateUi();
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();
            this.activity = null;
        }

        private void EtEmail_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            if (this.etEmail.Text.Any(char.IsUpper))
            {
                this.etEmail.Text = this.etEmail.Text.ToLower();
                this.etEmail.SetSelection(this.etEmail.Text.Length);
                return;
            }

            this.isEmailValid = ValidationHelper.IsValidEmailAddress(this.etEmail.Text);
            // An empty field is left in the neutral style, and only non-empty invalid text is
            // marked red.
            this.MarkEditText(etEmail, !string.IsNullOrEmpty(etEmail.Text) && !isEmailValid);

            this.CheckFormValidState();
        }

        private void EtPassword_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            var errorMessage = ValidationHelper.CheckPasswordStrength(etPassword.Text);
            // CheckPasswordStrength reports a problem as a message, so a blank result is what
            // marks the password as acceptable.
            this.isPasswordValid = string.IsNullOrWhiteSpace(errorMessage);

            this.MarkEditText(etPassword, !string.IsNullOrEmpty(etPassword.Text) && !isPasswordValid);
            this.CheckFormValidState();
        }

        private void EtPasswordConfirm_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            this.isPasswordConfirmValid = !string.IsNullOrWhiteSpace(etPasswordConfirm.Text)
                                          && etPassword.Text.Equals(etPasswordConfirm.Text);

            // A mismatch highlights both password fields, not just the confirmation.
            this.MarkEditText(etPassword, !string.IsNullOrEmpty(etPassword.Text) && !isPasswordConfirmValid);
            this.MarkEditText(etPasswordConfirm, !string.IsNullOrEmpty(etPasswordConfirm.Text) && !isPasswordConfirmValid);
            this.CheckFormValidState();
        }

        private async void BtnContinue_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupContinueBtn(SignupSecondStep)");
            this.UpdateUserData();
            PopupHelper.ShowLoadingDialog(Activity, "Loading");

            // The field is kept in a local because OnDetach nulls it while the await is pending.
            // The local is still needed afterwards to dismiss the loading dialog on the host.
            var host = activity;
            var val = await host.viewModel.IsGrouponUser(etEmail.Text);
            // A null field after the await means the fragment detached during the call, so only
            // the dialog is dismissed and nothing else runs.
            if (activity == null)
            {
                PopupHelper.DismissLoadingDialog(host);
                return;
            }
            var res = val;
            // A missing view model or a recorded exception is treated as a connection failure and
            // ends the flow before the Groupon result is used.
            if (activity.viewModel == null || activity.viewModel.HasException)
            {
                PopupHelper.DismissLoadingDialog(Activity);
                PopupHelper.ShowAlertDialog(activity, "Signup",
                    "There is a problem connecting to the server. Please ensure your internet connection is active. " +
                    "If the problem persists try again later.");
                return;
            }
            // Groupon users are not signed up in the app. The alert offers to open the web sign-up
            // page through an ACTION_VIEW intent, and this step stays open.
            if(res)
            {
                PopupHelper.DismissLoadingDialog(Activity);
                var webSignupUrl = ServicesConfiguration.SignupBaseUrl + "/signup#0";
                PopupHelper.ShowAlertDialog(activity, "Signup",
                    "Please create your account through the web application to activate your Groupon subscription.", "Go to Web App",
                    (sender1, de) =>
                    {
                        global::Android.Content.Intent i = new global::Android.Content.Intent(global::Android.Content.Intent.ActionView);
                        i.SetData(global::Android.Net.Uri.Parse(webSignupUrl));
                        this.StartActivity(i);
                    });
                return;
            }

            var resp = await host.viewModel.CheckEmailExistAsync(etEmail.Text);
            // The loading dialog is dismissed on the captured host before the detach check, so it
            // closes even if the fragment has gone.
            PopupHelper.DismissLoadingDialog(host);
            if (activity == null)
            {
                return;
            }

            // The toast does not return, so the flow continues and uses whatever result came back.
            if (activity.viewModel.HasException)
            {
                Toast.MakeText(activity, "An error occured. Please try again later.", ToastLength.Long).Show();
            }

            if (resp)
            {
                PopupHelper.ShowAlertDialog(Activity, "Signup", "An account has already been created with this email address.");
                return;
            }

            if (ISMARKETINGPOPUPSHOWN)
            {
                this.activity.GoTo(SignUpViews.Birthday);
                return;
            }
            // The flag is set right after the dialog is shown. Navigation then happens in
            // Dialog_YesAction or Dialog_NoAction rather than here.
            PopupHelper.ShowMarketingEmailDialog(Activity, Dialog_YesAction, Dialog_NoAction);
            ISMARKETINGPOPUPSHOWN = true;
        }

        private void TvPrivacyPolicy_Click(object sender, EventArgs e)
        {
            this.activity.GoTo(SignUpViews.PrivacyPolicy);
        }

        private void TvTermsOfUse_Click(object sender, EventArgs e)
        {
            this.activity.GoTo(SignUpViews.TermsOfUser);
        }

        private void IvBack_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        private void Dialog_YesAction()
        {
            // Accepting marketing mail clears the restriction, and declining sets it, in
            // Dialog_NoAction. Both paths then continue to Birthday.
            SessionContext.RegisterModel.HasMarketingMailRestriction = false;
            this.activity.GoTo(SignUpViews.Birthday);
        }

        private void Dialog_NoAction()
        {
            SessionContext.RegisterModel.HasMarketingMailRestriction = true;
            this.activity.GoTo(SignUpViews.Birthday);
        }

        private void SetTypefaces()
        {
            this.tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            this.etEmail.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
            this.etPassword.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
            this.etPasswordConfirm.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
            this.btnContinue.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
            this.tvSignUpDescText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            this.tvPrivacyPolicy.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            this.tvSignUpDescTextAnd.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            this.tvTermsOfUse.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            this.tvValidationError.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
        }

        private void SetEventHandlers()
        {
            this.etEmail.AfterTextChanged -= EtEmail_AfterTextChanged;
            this.etPassword.AfterTextChanged -= EtPassword_AfterTextChanged;
            this.etPasswordConfirm.AfterTextChanged -= EtPasswordConfirm_AfterTextChanged;
            this.btnContinue.Click -= BtnContinue_Click;
            this.tvPrivacyPolicy.Click -= TvPrivacyPolicy_Click;
            this.tvTermsOfUse.Click -= TvTermsOfUse_Click;
            this.ivBack.Click -= IvBack_Click;

            this.etEmail.AfterTextChanged += EtEmail_AfterTextChanged;
            this.etPassword.AfterTextChanged += EtPassword_AfterTextChanged;
            this.etPasswordConfirm.AfterTextChanged += EtPasswordConfirm_AfterTextChanged;
            this.btnContinue.Click += BtnContinue_Click;
            this.tvPrivacyPolicy.Click += TvPrivacyPolicy_Click;
            this.tvTermsOfUse.Click += TvTermsOfUse_Click;
            this.ivBack.Click += IvBack_Click;
        }

        private void CheckFormValidState()
        {
            // The texts are compared directly as well, since isPasswordConfirmValid is only
            // recomputed when the confirmation field changes.
            var isBtnEnabled = isEmailValid
                               && isPasswordValid
                               && isPasswordConfirmValid
                               && etPassword.Text.Equals(etPasswordConfirm.Text);

            // The error is hidden when every field is empty or valid, unless both password fields
            // are filled and differ. For example, all fields empty keeps it hidden. An empty email
            // with the password "abc", if it fails the strength check, shows it.
            var isVisible = !((string.IsNullOrEmpty(etEmail.Text) || isEmailValid)
                              && (string.IsNullOrEmpty(etPassword.Text) || isPasswordValid)
                              && (string.IsNullOrEmpty(etPasswordConfirm.Text) || isPasswordConfirmValid))
                            || (!string.IsNullOrEmpty(etPassword.Text) && !string.IsNullOrEmpty(etPasswordConfirm.Text)
                                 && !etPassword.Text.Equals(etPasswordConfirm.Text));

            this.tvValidationError.Visibility = isVisible ? ViewStates.Visible : ViewStates.Gone;
            this.btnContinue.Enabled = isBtnEnabled;
            var validationErrorMessage = "";
            // The message names the first failing check in the order email, password,
            // confirmation. In the example above, the empty email gives "Please complete the
            // highlighted fields." even though the password is what is wrong.
            if (!isEmailValid) { validationErrorMessage = "Please complete the highlighted " + "fields."; }
            else if (!isPasswordValid) { validationErrorMessage = "Password must contain at least 2 of the following: lower case, upper case, number, special characters."; }
            else if (!isPasswordConfirmValid) { validationErrorMessage = "Passwords must match."; }
            tvValidationError.Text = validationErrorMessage;
        }

        /// <summary>
        /// Swaps the background, hint color and text color between the error and normal styles. The
        /// colors are resolved through the attached activity, so this needs the fragment attached.
        /// </summary>
        private void MarkEditText(EditText editText, bool isError = true)
        {
            int bgResource;
            int colorHintId, colorTextId;
            if (isError)
            {
                bgResource = Resource.Drawable.red_edittext_bg;
                colorHintId = Resource.Color.error_color;
                colorTextId = Resource.Color.error_color_text;
            }
            else
            {
                bgResource = Resource.Drawable.edittext_bg;
                colorHintId = Resource.Color.editext_hint_color;
                colorTextId = Resource.Color.editext_color;
            }

            editText.SetBackgroundResource(bgResource);
            editText.SetHintTextColor(new Color(ContextCompat.GetColor(activity, colorHintId)));
            editText.SetTextColor(new Color(ContextCompat.GetColor(activity, colorTextId)));
        }

        /// <summary>
        /// Copies the raw field text into the shared model before the server checks run, so the
        /// values are already stored even when Continue stops at an alert.
        /// </summary>
        private void UpdateUserData()
        {
            SessionContext.RegisterModel.Email = etEmail.Text;
            SessionContext.RegisterModel.Password = etPassword.Text;
            SessionContext.RegisterModel.PasswordConfirmation = etPasswordConfirm.Text;
        }

        private void PopulateUi()
        {
            if (SessionContext.RegisterModel == null) return;

            // Blank stored values never overwrite a field, so only fields saved earlier are
            // refilled.
            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.Email))
            {
                etEmail.Text = SessionContext.RegisterModel.Email;
            }

            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.Password))
            {
                etPassword.Text = SessionContext.RegisterModel.Password;
            }

            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.PasswordConfirmation))
            {
                etPasswordConfirm.Text = SessionContext.RegisterModel.PasswordConfirmation;
            }
        }
    }
}
