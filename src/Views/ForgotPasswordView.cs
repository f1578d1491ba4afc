/*
 * Drives a screen where the user enters an email address to request a password reset. OnCreate
 * builds its own LoginViewModel, looks up the views, keeps the send button disabled and wires the
 * handlers. Each edit of the email field lowercases, validates and restyles it, and toggles the
 * send button. Sending copies the trimmed address into the view model and runs its ForgotPassword
 * command on a worker task; back on the UI thread it either shows a connection alert or swaps the
 * form for the done panel. The login and sign-up links navigate away and then finish this
 * activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Views;
using AndroidX.Core.Content;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Widget;
using Plugin.CurrentActivity;

#pragma warning disable 0618

namespace FenveTro.Android.Views
{
    [Activity(
        Label = "DORVEFEN YOGA",
        Theme = "@style/Theme.MyAppTheme.FullScreen",
        ScreenOrientation = ScreenOrientation.Portrait,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.Keyboard | ConfigChanges.ScreenSize)]
    public class ForgotPasswordView : BaseOActivity
    {
        /// <summary>
        /// Created directly in OnCreate rather than supplied by a base class; ForgotEmail and
        /// IsSuccess on it carry the request and its outcome between the click handler and its
        /// continuation.
        /// </summary>
        private LoginViewModel viewModel;
        /// <summary>
        /// Result of the last email validation and the only input to CheckFormValidState.
        /// </summary>
        private bool isEmailValid;

        EditText etEmail;
        Button btnSend;
        Button btnLogin;
        TextView tvTitle;
        TextView tvSignUp;
        TextView tvSignUpText;
        TextView tvValidationError;
        TextView tvDoneTitle;
        TextView tvDoneDescription;
        LinearLayout llContainerForm, llContainerBottom;
        RelativeLayout rlContainerDone;
        ImageView ivBack;

        protected override void OnCreate(Bundle bundle)
        {
            viewModel = new LoginViewModel();
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.forgot_password_view);

            tvTitle = FindViewById<TextView>(Resource.Id.login_title);
            etEmail = FindViewById<EditText>(Resource.Id.et_login_email);
            btnSend = FindViewById<Button>(Resource.Id.btn_forgot_password_send);
            btnLogin = FindViewById<Button>(Resource.Id.btn_login_login);
            tvSignUpText = FindViewById<TextView>(Resource.Id.tv_login_signup_text);
            tvSignUp = FindViewById<TextView>(Resource.Id.tv_login_signup);
            tvValidationError = FindViewById<TextView>(Resource.Id.tv_forgot_password_validation_error);
            llContainerForm = FindViewById<LinearLayout>(Resource.Id.ll_forgot_password_container_form);
            llContainerBottom = FindViewById<LinearLayout>(Resource.Id.ll_forgot_password_container_bottom);
            rlContainerDone = FindViewById<RelativeLayout>(Resource.Id.rl_forgot_password_container_done);
            ivBack = FindViewById<ImageView>(Resource.Id.iv_toolbar_transparent_back);
            tvDoneTitle = FindViewById<TextView>(Resource.Id.tv_forgot_password_done_title);
            tvDoneDescription = FindViewById<TextView>(Resource.Id.tv_forgot_password_done_description);

            // Starts disabled because isEmailValid stays false until the first text change
            // validates the field.
            btnSend.Enabled = false;

            SetTypefaces();
            SetEventHandlers();
        }



        public override void OnBackPressed()
        {
            Finish();
        }

        private void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            etEmail.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            btnSend.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            btnLogin.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSignUpText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSignUp.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvDoneTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvDoneDescription.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
        }

        /// <summary>
        /// Each handler is removed before it is added, so a repeated call leaves one subscription
        /// per event instead of stacking duplicates.
        /// </summary>
        private void SetEventHandlers()
        {

            etEmail.AfterTextChanged -= EtEmail_AfterTextChanged;
            btnSend.Click -= BtnSend_Click;
            btnLogin.Click -= BtnLogin_Click;
            tvSignUp.Click -= TvSignUp_Click;
            ivBack.Click -= IvBack_Click;

            etEmail.AfterTextChanged += EtEmail_AfterTextChanged;
            btnSend.Click += BtnSend_Click;
            btnLogin.Click += BtnLogin_Click;
            tvSignUp.Click += TvSignUp_Click;
            ivBack.Click += IvBack_Click;
        }

        /// <summary>
        /// The email is the only field on this form, so the send button simply follows
        /// isEmailValid.
        /// </summary>
        private void CheckFormValidState()
        {
            var isFormValid = isEmailValid;

            btnSend.Enabled = isFormValid;
        }

        /// <summary>
        /// Switches the background drawable, hint color and text color between an error set and a
        /// normal set; ContextCompat.GetColor turns the color resource ids into actual color values
        /// for this context.
        /// </summary>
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

        private void EtEmail_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            // Assigning the lowercased text raises AfterTextChanged again, so this pass returns
            // early and the nested call, which now sees no upper-case letters, does the
            // validation. The cursor is moved to the end because replacing the text would
            // otherwise reset it.
            if (etEmail.Text.Any(char.IsUpper))
            {
                etEmail.Text = etEmail.Text.ToLower();
                etEmail.SetSelection(etEmail.Text.Length);
                return;
            }

            isEmailValid = etEmail.Text.IsValidEmailAddress();
            MarkEditText(etEmail, !isEmailValid);

            tvValidationError.Visibility = isEmailValid ? ViewStates.Gone : ViewStates.Visible;

            CheckFormValidState();
        }

        private void BtnSend_Click(object sender, EventArgs e)
        {
            // The dialog stays up until the continuation dismisses it on the UI thread.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            viewModel.ForgotEmail = etEmail.Text.Trim();
            // The command runs off the UI thread. ContinueWith runs after any completion,
            // including a faulted task, so the dialog is dismissed either way, and the view
            // changes are marshalled back through RunOnUiThread.
            Task.Factory.StartNew(() => { viewModel.ForgotPassword.Execute(null); }).ContinueWith(task =>
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    // Any failure reported through IsSuccess appears as a connection problem and
                    // leaves the form visible, so the user can try again.
                    if (!viewModel.IsSuccess)
                    {
                        PopupHelper.ShowAlertDialog(this, "Forgot Password", "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.", "OK");
                        return;
                    }

                    // On success the form and bottom links are hidden and the done panel is shown;
                    // ForgotEmail is cleared only after that.
                    llContainerForm.Visibility = ViewStates.Gone;
                    llContainerBottom.Visibility = ViewStates.Gone;
                    rlContainerDone.Visibility = ViewStates.Visible;
                    viewModel.ForgotEmail = string.Empty;
                });
            });
        }

        /// <summary>
        /// Navigation is awaited before Finish, so this activity closes only after the login screen
        /// has been requested.
        /// </summary>
        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            await NavigateTo<LoginViewModel>(true);
            Finish();
        }

        private async void TvSignUp_Click(object sender, EventArgs e)
        {
            await NavigateTo<RegisterViewModel>(true);
            Finish();
        }

        /// <summary>
        /// Goes through OnBackPressed, so the toolbar arrow and the hardware back key both just
        /// finish the activity.
        /// </summary>
        private void IvBack_Click(object sender, EventArgs e)
        {
            OnBackPressed();
        }
    }
}
