/*
 * Collects the user's weight during sign-up, in either pounds or kilograms, and stores it in the
 * shared registration model. When the view is created, the fragment finds its widgets, sets fonts,
 * wires handlers and restores the saved unit and weight from SessionContext.RegisterModel. Each
 * edit goes through a before/after text-changed pair that normalises the input, parses it into
 * measurementValue and enables Continue only for a positive value. The unit-switch handler and the
 * after-text handler share the doNotUpdateMeasurement flag, so text set by the code is not treated
 * as user input. Continue writes the unit and value back and moves to the gender step.
 */
using System;
using System.Globalization;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Resources;

namespace FenveTro.Android.Views
{
    public class SignUpWeightView : BaseOFragment
    {
        /// <summary>
        /// Owning activity, set in OnAttach and cleared in OnDetach; the click handlers use it for
        /// navigation.
        /// </summary>
        RegisterView activity;
        TextView tvTitle, tvTitleSmall, tvSwitchImperial, tvSwitchMetric, tvTitleUnit;
        EditText etMeasurement;
        Button btnContinue;
        ImageView ivBack;
        RelativeLayout rlBtnSwitchImperial, rlBtnSwitchMetric;
        LinearLayout llMeasurementContainer;
        /// <summary>
        /// Text captured just before each edit; the after-text handler compares against it to stop
        /// its own nested calls.
        /// </summary>
        string tempMeasurementText = "";
        bool isCurrentUnitImperial = true;
        double measurementValue;
        bool isWeightValid;
        /// <summary>
        /// Makes the next AfterTextChanged skip formatting and validation; that call resets it to
        /// false.
        /// </summary>
        bool doNotUpdateMeasurement;
        string splitChar;
        string[] textArr;

        /// <summary>
        /// Both colours are resolved from the application context when the fragment is constructed,
        /// before it is attached.
        /// </summary>
        Color colorActiveWhite = new Color(ContextCompat.GetColor(global::Android.App.Application.Context, Resource.Color.colorActiveWhite));
        Color colorPassive = new Color(ContextCompat.GetColor(global::Android.App.Application.Context, Resource.Color.colorPassive));

        public static BaseOFragment NewInstance()
        {
            var fragment = new SignUpWeightView();
            return fragment;
        }


        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            // The host must be a RegisterView, or this cast throws.
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupWeight");
            return inflater.Inflate(Resource.Layout.SignupWeightView, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            tvTitle = view.FindViewById<TextView>(Resource.Id.tv_title);
            tvTitleSmall = view.FindViewById<TextView>(Resource.Id.tv_title_small);
            etMeasurement = view.FindViewById<EditText>(Resource.Id.et_measurement);
            btnContinue = view.FindViewById<Button>(Resource.Id.btn_continue);
            ivBack = view.FindViewById<ImageView>(Resource.Id.iv_back);
            rlBtnSwitchImperial = view.FindViewById<RelativeLayout>(Resource.Id.rl_btn_switch_imperial);
            rlBtnSwitchMetric = view.FindViewById<RelativeLayout>(Resource.Id.rl_btn_switch_metric);
            tvSwitchImperial = view.FindViewById<TextView>(Resource.Id.tv_switch_imperial);
            tvSwitchMetric = view.FindViewById<TextView>(Resource.Id.tv_switch_metric);
            tvTitleUnit = view.FindViewById<TextView>(Resource.Id.tv_title_current_unit);
            llMeasurementContainer = view.FindViewById<LinearLayout>(Resource.Id.ll_measurement_container);

            // Starts disabled; PopulateUi sets the state again from the restored weight.
            btnContinue.Enabled = false;

            SetTypefaces();
            SetEventHandlers();
            PopulateUi();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            activity = null;
        }

        void EtMeasurement_AfterTextChanged(object sender, global::Android.Text.AfterTextChangedEventArgs e)
        {
            // Assigning etMeasurement.Text further down fires this handler again, with
            // tempMeasurementText set to the pre-format text; the nested call formats once more
            // and assigns again, and the chain ends when the text equals the previous value.
            var newText = etMeasurement.Text;

            // If text is same return here, we do not want to recursively invoke this method
            if (newText.Equals(tempMeasurementText))
                return;

            // When unit changed we removed text without altering value and we do not want to control validity of it
            if (doNotUpdateMeasurement)
            {
                doNotUpdateMeasurement = false;
                return;
            }

            // Strip leading zeros
            if (newText.StartsWith("0"))
                newText = newText.TrimStart('0');

            newText = FormatMesurementText(newText);
            etMeasurement.Text = newText;

            if (string.IsNullOrWhiteSpace(newText))
                measurementValue = 0;
            else
                double.TryParse(newText.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out measurementValue);

            // Moves the cursor to the end, because replacing the text would otherwise move it.
            etMeasurement.SetSelection(newText.Length);
            isWeightValid = (newText.Length > 0 && measurementValue > 0);

            CheckFormValidState();
        }

        void EtMeasurement_BeforeTextChanged(object sender, TextChangedEventArgs e)
        {
            tempMeasurementText = etMeasurement.Text;
        }

        void BtnContinue_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupContinueBtn(WeightMeasurements)");
            // The value is saved in whichever unit is selected; no conversion between pounds and
            // kilograms takes place.
            UpdateUserData();
            activity.GoTo(SignUpViews.Gender);
        }

        void IvBack_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        void RlBtnSwitch_Click(object sender, EventArgs e)
        {
            // The text views and the layouts share this handler, so both the imperial layout's id
            // and tvSwitchImperial's id select pounds.
            var id = ((View)sender).Id;
            // Both the layouts and the text views are wired to this handler, so any sender that is
            // not on the imperial side selects metric.
            var isImperialSet = (id == Resource.Id.rl_btn_switch_imperial || id == Resource.Id.tv_switch_imperial); // Flag which tells if we just pressed Imperial(lbs) switch
            // When PopulateUi sets the flag before its PerformClick, this block is skipped and the
            // restored weight stays. Otherwise the flag is set before the text is cleared, so the
            // resulting AfterTextChanged skips validation and clears the flag again.
            if (!doNotUpdateMeasurement) // This is required since AfterTextChanged method alters user input and we want to keep it intact
            {
                doNotUpdateMeasurement = true;
                measurementValue = 0;
                etMeasurement.Text = "";
            }

            // Disable Continue button on switch/change units
            btnContinue.Enabled = false;

            activity.OnTouchEvent(null); // Hides the keyboard after selecting the option.

            rlBtnSwitchImperial.SetBackgroundResource((isImperialSet) ? Resource.Drawable.rounded_corner_active_button : Resource.Drawable.rounded_corner_passive);
            rlBtnSwitchMetric.SetBackgroundResource(!isImperialSet ? Resource.Drawable.rounded_corner_active_button : Resource.Drawable.rounded_corner_passive);
            tvSwitchImperial.SetTextColor((isImperialSet) ? colorActiveWhite : colorPassive);
            tvSwitchMetric.SetTextColor((!isImperialSet) ? colorActiveWhite : colorPassive);
            rlBtnSwitchImperial.FindViewWithTag("iv_icon").Visibility = (isImperialSet) ? ViewStates.Visible : ViewStates.Gone;
            rlBtnSwitchMetric.FindViewWithTag("iv_icon").Visibility = (!isImperialSet) ? ViewStates.Visible : ViewStates.Gone;
            tvTitleUnit.Text = (isImperialSet) ? "lbs" : "kg";
            // UpdateUserData reads this flag later to set IsWeightMetric.
            isCurrentUnitImperial = isImperialSet;
        }

        void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvTitleSmall.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSwitchImperial.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSwitchMetric.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvTitleUnit.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Italic);
            btnContinue.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
            etMeasurement.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
        }

        /// <summary>
        /// Handlers are removed before being added, so running this setup again does not subscribe
        /// them twice.
        /// </summary>
        void SetEventHandlers()
        {
            btnContinue.Click -= BtnContinue_Click;
            ivBack.Click -= IvBack_Click;
            rlBtnSwitchImperial.Click -= RlBtnSwitch_Click;
            rlBtnSwitchMetric.Click -= RlBtnSwitch_Click;
            tvSwitchImperial.Click -= RlBtnSwitch_Click;
            tvSwitchMetric.Click -= RlBtnSwitch_Click;
            etMeasurement.BeforeTextChanged -= EtMeasurement_BeforeTextChanged;
            etMeasurement.AfterTextChanged -= EtMeasurement_AfterTextChanged;

            btnContinue.Click += BtnContinue_Click;
            ivBack.Click += IvBack_Click;
            rlBtnSwitchImperial.Click += RlBtnSwitch_Click;
            rlBtnSwitchMetric.Click += RlBtnSwitch_Click;
            tvSwitchImperial.Click += RlBtnSwitch_Click;
            tvSwitchMetric.Click += RlBtnSwitch_Click;
            etMeasurement.BeforeTextChanged += EtMeasurement_BeforeTextChanged;
            etMeasurement.AfterTextChanged += EtMeasurement_AfterTextChanged;
        }

        void CheckFormValidState()
        {
            // The weight is the only field on this form, so it alone decides whether Continue is
            // enabled.
            var isFormValid = isWeightValid;
            btnContinue.Enabled = isFormValid;
        }

        /// <summary>
        /// Limits input to three integer digits and one decimal digit. A comma takes precedence
        /// over a dot as the separator. Examples: "12345" becomes "123", "1234,56" becomes "123,5",
        /// "1.2.3" becomes "1.2", and "72." stays "72." because Split returns an empty second part.
        /// </summary>
        string FormatMesurementText(string text)
        {
            // textArr and splitChar are fields, so they are reset here to keep values from a
            // previous call from leaking in.
            textArr = null;
            splitChar = null;
            // Only one decimal point allowed and three integer number mas to be visible, note that default keyboard for numbers has comma(,) as a decimal separator for serb/us location, and it depends on system locale
            if (text.Contains(","))
            {
                textArr = text.Split(",");
                splitChar = ",";
            }
            else if (text.Contains("."))
            {
                textArr = text.Split(".");
                splitChar = ".";
            }

            if (splitChar != null && textArr?.Length > 1)
            {
                text = (textArr[0].Length > 3 ? textArr[0].Substring(0, 3) : textArr[0]) + splitChar + (textArr[1].Length > 1 ? textArr[1].Substring(0, 1) : textArr[1]);
            }
            else
            {
                if (text.Length > 3)
                    text = text.Substring(0, 3);
            }

            return text;
        }

        void UpdateUserData()
        {
            // The model stores metric as true, which is the inverse of the local imperial flag.
            SessionContext.RegisterModel.IsWeightMetric = !isCurrentUnitImperial;
            SessionContext.RegisterModel.Weight = measurementValue;
        }

        void PopulateUi()
        {
            isCurrentUnitImperial = !SessionContext.RegisterModel.IsWeightMetric;
            // Assigning the text runs AfterTextChanged with the flag still false. The saved weight
            // is therefore formatted and validated as normal, which sets isWeightValid; a saved 0
            // is trimmed to an empty field.
            etMeasurement.Text = SessionContext.RegisterModel.Weight.ToString();
            measurementValue = SessionContext.RegisterModel.Weight;

            // Keeps the simulated click below from clearing the restored text.
            doNotUpdateMeasurement = true;
            // Set saved unit from session
            if (isCurrentUnitImperial)
                rlBtnSwitchImperial.PerformClick();
            else
                rlBtnSwitchMetric.PerformClick();

            doNotUpdateMeasurement = false;
            // Applies the isWeightValid result from the restored text again, after the switch
            // click disabled Continue.
            CheckFormValidState();
        }
    }
}
