/*
 * Shows the birthdate step of sign-up and writes the chosen date into the shared registration
 * model. When the view is created, the date fields are filled from a default or from the stored
 * date, and the picker opens at once if no date is stored yet. A date picked in the dialog runs
 * through PopulateUi, which refreshes the fields and the age check. It then runs through
 * CheckFormValidState, which enables Continue only for a valid age. Continue parses the displayed
 * fields back into a date, stores it and moves to the height step.
 */
using System;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Helpers;

namespace FenveTro.Android.Views
{
    public class SignUpBirthDayView : BaseOFragment
    {
        /// <summary>
        /// Set in OnAttach and cleared in OnDetach, so handlers that run after detaching would find
        /// it null.
        /// </summary>
        private RegisterView activity;
        private LinearLayout llDateContainer;
        private TextView tvDateMonth;
        private TextView tvDateDay;
        private TextView tvDateYear;
        private TextView tvTitle;
        private TextView tvTitleSmall;
        private TextView tvDateMonthText;
        private TextView tvDateDayText;
        private TextView tvDateYearText;
        private Button btnContinue;
        private ImageView ivBack;

        /// <summary>
        /// Left at its default DateTime.MinValue unless seeded, and PopulateUi reads MinValue as
        /// "not set" and falls back to the model's stored date.
        /// </summary>
        private DateTime birthDate;
        /// <summary>
        /// Recomputed on every PopulateUi call, and read by Dialog_OkAction and
        /// CheckFormValidState.
        /// </summary>
        private bool isDateValid;

        public static BaseOFragment NewInstance()
        {
            var fragment = new SignUpBirthDayView() { };
            return fragment;
        }

        public override void OnAttach(global::Android.Content.Context context)
        {
            base.OnAttach(context);
            // The host must be a RegisterView, or this cast throws InvalidCastException.
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupBirthdate");
            return inflater.Inflate(Resource.Layout.signup_birthday, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            tvTitle = view.FindViewById<TextView>(Resource.Id.signup_birthday_title);
            tvTitleSmall = view.FindViewById<TextView>(Resource.Id.signup_birthday_subtitle);
            llDateContainer = view.FindViewById<LinearLayout>(Resource.Id.ll_date_container);
            tvDateMonth = view.FindViewById<TextView>(Resource.Id.signup_birthday_month);
            tvDateDay = view.FindViewById<TextView>(Resource.Id.signup_birthday_day);
            tvDateYear = view.FindViewById<TextView>(Resource.Id.signup_birthday_year);
            tvDateMonthText = view.FindViewById<TextView>(Resource.Id.signup_birthday_month_text);
            tvDateDayText = view.FindViewById<TextView>(Resource.Id.signup_birthday_day_text);
            tvDateYearText = view.FindViewById<TextView>(Resource.Id.signup_birthday_year_text);
            btnContinue = view.FindViewById<Button>(Resource.Id.signup_birth_continue_button);
            ivBack = view.FindViewById<ImageView>(Resource.Id.iv_back);
            // Continue starts enabled only when the model already holds a date from an earlier
            // visit to this step.
            btnContinue.Enabled = SessionContext.RegisterModel.Birthdate != DateTime.MinValue;

            if (SessionContext.RegisterModel.Birthdate == DateTime.MinValue)
            {
                // Default that seeds the fields when nothing is stored yet; it is kept on this
                // instance only, so the model still tells later that no date was chosen.
                birthDate = new DateTime(1980, 1, 1);
            }

            SetTypefaces();
            SetEventHandlers();
            PopulateUi();

            // A disabled Continue means no stored date, so the user is sent straight into the
            // picker.
            if (!btnContinue.Enabled)
            {
                ShowDatePicker();
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();
            this.activity = null;
        }

        private void TvDate_Click(object sender, EventArgs e)
        {
            this.ShowDatePicker();
        }

        private void BtnContinue_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupContinueBtn(SignupBirthdate)");
            this.UpdateUserData();
            this.activity.GoTo(SignUpViews.Height);
        }

        private void Dialog_OkAction(DateTime dateTime)
        {
            // PopulateUi must run before isDateValid is read below, since it recomputes the flag
            // from this new date.
            this.birthDate = dateTime;
            this.PopulateUi();
            if (!isDateValid)
                PopupHelper.ShowAlertDialog(activity, "Warning", 
                    "Users must be 13 or above to create an account.");
            // For an underage date the warning is shown and Continue is disabled, so the user
            // stays on this step.
            this.CheckFormValidState();
        }

        private void IvBack_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        private void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvTitleSmall.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);

            tvDateMonth.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvDateDay.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvDateYear.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvDateMonthText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Italic);
            tvDateDayText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Italic);
            tvDateYearText.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Italic);

            btnContinue.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
        }

        private void SetEventHandlers()
        {
            // Removing the handlers before adding them keeps each one attached only once if this
            // runs again on the same views.
            llDateContainer.Click -= TvDate_Click;
            btnContinue.Click -= BtnContinue_Click;
            ivBack.Click -= IvBack_Click;

            llDateContainer.Click += TvDate_Click;
            btnContinue.Click += BtnContinue_Click;
            ivBack.Click += IvBack_Click;
        }

        private void ShowDatePicker()
        {
            DateTime initialDate;
            try
            {
                initialDate = new DateTime(int.Parse(tvDateYear.Text), int.Parse(tvDateMonth.Text), int.Parse(tvDateDay.Text));
            }
            catch
            {
                initialDate = SessionContext.RegisterModel.Birthdate;
            }

            // The dialog's OK callback is Dialog_OkAction, so the picked date flows back through
            // PopulateUi.
            this.activity.RunOnUiThread(() =>
            {
                DatePickerFragment dialog = new DatePickerFragment("ENTER BIRTHDAY", Dialog_OkAction);
                dialog.Show(FragmentManager, "datePicker");
            });

        }

        private void CheckFormValidState()
        {
            var isBtnEnabled = isDateValid;

            btnContinue.Enabled = isBtnEnabled;
        }

        private void UpdateUserData()
        {
            // The fields hold padded text such as " 1980 ", and int.Parse accepts leading and
            // trailing whitespace, so this yields 1980-01-01 for the default seed.
            var date = new DateTime(int.Parse(tvDateYear.Text), int.Parse(tvDateMonth.Text), int.Parse(tvDateDay.Text));
            SessionContext.RegisterModel.Birthdate = date;
        }

        private void PopulateUi()
        {
            // For example, when nothing is stored the seed 1980-01-01 is kept, and otherwise the
            // model's date is shown.
            if (birthDate == DateTime.MinValue)
                birthDate = SessionContext.RegisterModel.Birthdate;

            // The spaces pad the digits, so January 1, 1980 shows as " 1 ", " 1 " and " 1980 ".
            this.tvDateMonth.Text = $" {this.birthDate.Month} ";
            this.tvDateDay.Text = $" {this.birthDate.Day} ";
            this.tvDateYear.Text = $" {this.birthDate.Year} ";

            var defaultTextColor = new Color(ContextCompat.GetColor(activity, Resource.Color.digit_text_color));
            this.tvDateMonth.SetTextColor(defaultTextColor);
            this.tvDateDay.SetTextColor(defaultTextColor);
            this.tvDateYear.SetTextColor(defaultTextColor);

            isDateValid = ValidationHelper.IsValidAge(birthDate);
        }
    }
}
