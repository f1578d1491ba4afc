/*
 * First registration step: collects first name, last name, optional nickname and phone number,
 * validating them as they change. Continue is enabled only when the three required fields are
 * filled and valid. Each text change updates one validity flag, restyles that field and
 * re-evaluates the whole form. Continue copies the values into the shared
 * SessionContext.RegisterModel and asks the host activity for step two, while the login link
 * discards that model. Returning to this step refills the fields from the same model.
 */
using AndroidX.Core.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Commands;
using System;
using System.Runtime.ConstrainedExecution;
using Xamarin.Essentials;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.CurrentActivity;
using FenveTro.Android.Services;

namespace FenveTro.Android.Views
{
    public class SignUpStep1View : BaseOFragment
    {
        /// <summary>
        /// The flags start true so untouched fields are not marked as errors; they change only in
        /// the AfterTextChanged handlers.
        /// </summary>
        private bool isFirstNameValid = true;
        private bool isLastNameValid = true;
        private bool isPhoneNumberValid = true;
        RegisterView activity;
        EditText etFirstName;
        EditText etLastName;
        EditText etNickName;
        EditText etPhoneNumber;
        Button btnContinue;
        TextView tvTitle;
        TextView tvLogin;
        TextView tvLoginText;
        TextView tvValidationError;

        public static BaseOFragment NewInstance()
        {
            SignUpStep1View signUpStep1View = new SignUpStep1View();
            return signUpStep1View;
        }



        public override void OnAttach(global::Android.Content.Context context)
        {
            base.OnAttach(context);
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupFirstStep");
            return inflater.Inflate(Resource.Layout.fragment_login_signup_step_1, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            this.tvTitle = (TextView)view.FindViewById(Resource.Id.tvTitle);
            this.etFirstName = (EditText)view.FindViewById(Resource.Id.etFirstName);
            this.etLastName = (EditText)view.FindViewById(Resource.Id.etLastName);
            this.etNickName = (EditText)view.FindViewById(Resource.Id.etNickName);
            this.etPhoneNumber = (EditText)view.FindViewById(Resource.Id.etPhoneNumber);
            this.btnContinue = (Button)view.FindViewById(Resource.Id.btnContinue);
            this.tvLogin = (TextView)view.FindViewById(Resource.Id.tvLogin);
            this.tvLoginText = (TextView)view.FindViewById(Resource.Id.tvLoginText);
            this.tvValidationError = (TextView)view.FindViewById(Resource.Id.tvValidationError);

            // Stays disabled until CheckFormValidState finds all required fields filled and valid.
            btnContinue.Enabled = false;

            SetTypefaces();
            // Handlers are attached before PopulateUi because setting EditText.Text fires
            // AfterTextChanged. Restored values are therefore validated and can enable Continue
            // right away.
            SetEventHandlers();
            PopulateUi();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            activity = null;
        }

        void EtFirstName_AfterTextChanged(object sender, global::Android.Text.AfterTextChangedEventArgs e)
        {
            // Whitespace-only text counts as invalid; for example, "  " turns the field red and
            // blocks Continue.
            isFirstNameValid = !string.IsNullOrWhiteSpace(etFirstName.Text);
            MarkEditText(etFirstName, !isFirstNameValid);
            CheckFormValidState();
        }

        void EtLastName_AfterTextChanged(object sender, global::Android.Text.AfterTextChangedEventArgs e)
        {
            isLastNameValid = !string.IsNullOrWhiteSpace(etLastName.Text);
            MarkEditText(etLastName, !isLastNameValid);
            CheckFormValidState();
        }

        void EtPhoneNumber_AfterTextChanged(object sender, global::Android.Text.AfterTextChangedEventArgs e)
        {
            // The accepted phone formats are decided by ValidationHelper.IsValidPhoneNumber.
            isPhoneNumberValid = ValidationHelper.IsValidPhoneNumber(etPhoneNumber.Text);
            MarkEditText(etPhoneNumber, !isPhoneNumberValid);
            CheckFormValidState();
        }

        void BtnContinue_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupContinueBtn(SignupFirstStep)");

            // Expects SessionContext.RegisterModel to be set, since the values are written
            // straight into it.
            UpdateUserData();

            activity.GoTo(SignUpViews.Step2);
        }

        void TvLogin_Click(object sender, EventArgs e)
        {
            // Clearing the model drops the partly entered data before switching to login.
            SessionContext.RegisterModel = null;
            activity.GoTo(SignUpViews.Login);
        }

        

        private void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.BoldItalic);
            this.etFirstName.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            this.etLastName.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            this.etNickName.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            this.etPhoneNumber.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            this.btnContinue.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            tvLoginText.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
            tvLogin.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
            tvValidationError.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
        }

        private void SetEventHandlers()
        {
            this.etFirstName.AfterTextChanged -= EtFirstName_AfterTextChanged;
            this.etLastName.AfterTextChanged -= EtLastName_AfterTextChanged;
            this.etPhoneNumber.AfterTextChanged -= EtPhoneNumber_AfterTextChanged;
            btnContinue.Click -= BtnContinue_Click;
            tvLogin.Click -= TvLogin_Click;

            this.etFirstName.AfterTextChanged += EtFirstName_AfterTextChanged;
            this.etLastName.AfterTextChanged += EtLastName_AfterTextChanged;
            this.etPhoneNumber.AfterTextChanged += EtPhoneNumber_AfterTextChanged;
            btnContinue.Click += BtnContinue_Click;
            tvLogin.Click += TvLogin_Click;
        }

        /// <summary>
        /// Combines the flags with an emptiness check, because a field never typed in keeps a true
        /// flag while its text is empty. Example: with first name and phone filled and last name
        /// untouched, isFormCompletelyValid and areFieldsEmpty are both true, so the error stays
        /// hidden and Continue stays disabled. Clearing the first name afterwards sets its flag
        /// false, which shows the message and keeps Continue disabled.
        /// </summary>
        private void CheckFormValidState()
        {
            bool areFieldsEmpty = false;
            bool isFormCompletelyValid = isFirstNameValid && isLastNameValid && isPhoneNumberValid;

            if (isFormCompletelyValid)
            {
                if (string.IsNullOrEmpty(etFirstName.Text) || string.IsNullOrEmpty(etLastName.Text) || string.IsNullOrEmpty(etPhoneNumber.Text))
                {
                    areFieldsEmpty = true;
                }
            }

            tvValidationError.Visibility = !isFormCompletelyValid && !areFieldsEmpty ? ViewStates.Visible : ViewStates.Gone;
            btnContinue.Enabled = isFormCompletelyValid && !areFieldsEmpty;
            string errorMessage = "";
            if (!isFormCompletelyValid)
            {
                errorMessage = "Please complete the highlighted fields.";
            }
            tvValidationError.Text = errorMessage;
        }

        /// <summary>
        /// isError selects the error background with error hint and text colors; otherwise it uses
        /// the normal selector with gray hint and black text. Colors are resolved through the
        /// attached activity, so this must run while the fragment is attached.
        /// </summary>
        private void MarkEditText(EditText editText, bool isError = true)
        {
            int bg, color, color2;

            if (isError)
            {
                bg = Resource.Drawable.text_error;
                color = Resource.Color.text_error_light;
                color2 = Resource.Color.text_error;
            }
            else
            {
                bg = Resource.Drawable.edittext_selector;
                color = Resource.Color.text_gray;
                color2 = Resource.Color.black;
            }

            editText.SetBackgroundResource(bg);
            editText.SetHintTextColor(new Color(ContextCompat.GetColor(activity, color)));
            editText.SetTextColor(new Color(ContextCompat.GetColor(activity, color2)));
        }

        private void UpdateUserData()
        {
            SessionContext.RegisterModel.FirstName = etFirstName.Text;
            SessionContext.RegisterModel.LastName = etLastName.Text;
            // The nickname is optional, and a null value is stored as an empty string.
            SessionContext.RegisterModel.Nickname = etNickName.Text ?? string.Empty;
            SessionContext.RegisterModel.Phone = etPhoneNumber.Text;
        }

        private void PopulateUi()
        {
            // No saved model means a fresh form. Only non-blank saved values are written back, so
            // fields whose saved value is blank keep whatever the layout gives them.
            if (SessionContext.RegisterModel == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.FirstName))
            {
                this.etFirstName.Text = SessionContext.RegisterModel.FirstName;
            }

            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.LastName))
            {
                this.etLastName.Text = SessionContext.RegisterModel.LastName;
            }

            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.Nickname))
            {
                this.etNickName.Text = SessionContext.RegisterModel.Nickname;
            }

            if (!string.IsNullOrWhiteSpace(SessionContext.RegisterModel.Phone))
            {
                this.etPhoneNumber.Text = SessionContext.RegisterModel.Phone;
            }
        }



    }
}
