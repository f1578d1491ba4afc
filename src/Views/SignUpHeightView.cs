/*
 * Lets the user enter their height during sign-up as two whole-number parts, feet and inches or
 * meters and centimeters, and saves them to SessionContext.RegisterModel. When the view is created
 * it reads the stored unit and parts, styles the unit toggle through a simulated click, and
 * validates. Tapping the measurement opens a dialog with three NumberPickers: the two parts and
 * the unit. OK copies the chosen values into the npPrev fields and the text views, and switches
 * the toggle if the unit changed. The fields isImperial, isCurrentUnitImperial and
 * doNotUpdateMeasurement are shared by the handlers and decide which unit a click applies and
 * whether typed values survive it. Continue turns the parts into one number, inches or
 * centimeters, saves it and moves to the weight screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Mappers;
using Xamarin.Auth;
using Xamarin.Essentials;
using static FenveTro.Android.Support.Constants;

namespace FenveTro.Android.Views
{
    public class SignUpHeightView : BaseOFragment
    {
        /// <summary>
        /// Index 0 is imperial and index 1 is metric; this index is the unit picker's value and the
        /// value kept in npPrevMeasurement2Value.
        /// </summary>
        private string[] lengthUnits = new string[] { "ft/in", "m/cm" };
        /// <summary>
        /// The unit the screen currently shows; it sets the picker ranges and labels when the
        /// dialog opens and picks the conversion in UpdateUserData.
        /// </summary>
        private bool isCurrentUnitImperial = true;

        // Colors
        private Color colorActiveWhite = new Color(ContextCompat.GetColor(Application.Context, Resource.Color.colorActiveWhite));
        private Color colorPassive = new Color(ContextCompat.GetColor(Application.Context, Resource.Color.colorTvMeasurementActive));
        private Color colorTvMeasurementActive = new Color(ContextCompat.GetColor(Application.Context, Resource.Color.colorTvMeasurementActive));
        private Color colorTvMeasurementPassive = new Color(ContextCompat.GetColor(Application.Context, Resource.Color.colorTvMeasurementPassive));

        // Pickers' limits
        private readonly int picker0MaxImperial = 9;   // Max foot value displayed on picker 0
        private readonly int picker1MaxImperial = 11;  // Max inch value displayed on picker 1
        private readonly int picker0MaxMetric = 2;     // Max meter value displayed on picker 0
        private readonly int picker1MaxMetric = 99;    // Max cm value displayed on picker 1
        /// <summary>
        /// These four minimums are never assigned, so they stay 0. Each picker's value therefore
        /// equals the number it shows; for example, value 5 on picker 0 means 5 feet.
        /// </summary>
        private readonly int picker0MinImperial;
        private readonly int picker1MinImperial;
        private readonly int picker0MinMetric;
        private readonly int picker1MinMetric;
        /// <summary>
        /// Labels built by CalculatePickerDisplayValues, such as "0 '" to "9 '" for feet or "0 m"
        /// to "2 m" for meters; NumberPicker2_ValueChanged and PopulateUi read them.
        /// </summary>
        private List<string> arrDisplayValues0;
        private List<string> arrDisplayValues1;
        /// <summary>
        /// Bounds copied from the limits for the unit stored in the session, so the labels and
        /// MaxValue always match in length.
        /// </summary>
        private int maxValPicker0;
        private int maxValPicker1;
        private int minValPicker0;
        private int minValPicker1;

        private RegisterView activity;
        private LinearLayout llMeasurementContainer;
        private TextView tvTitle;
        private TextView tvTitleSmall;
        private TextView tvMeasurement0;
        private TextView tvMeasurement1;
        private TextView tvSwitchImperial;
        private TextView tvSwitchMetric;
        private TextView tvTitleUnit0;
        private TextView tvTitleUnit1;
        private TextView tvMeasurement0Symbol;
        private TextView tvMeasurement1Symbol;
        private Button btnContinue;
        private ImageView ivBack;
        private AlertDialog alertDialog;
        private NumberPicker numberPicker0;
        private NumberPicker numberPicker1;
        private NumberPicker numberPicker2;
        private RelativeLayout rlBtnSwitchImperial;
        private RelativeLayout rlBtnSwitchMetric;
        /// <summary>
        /// The last confirmed picks: part 0, part 1 and the unit index. They outlive the dialog and
        /// feed UpdateUserData and the next opening of the picker.
        /// </summary>
        private int npPrevMeasurement0Value;
        private int npPrevMeasurement1Value;
        private int npPrevMeasurement2Value;
        /// <summary>
        /// After every toggle click this is flipped, so it holds the unit the next click will apply
        /// rather than the unit on screen.
        /// </summary>
        private bool isImperial = true; // Will be initialized with the proper value in OnViewCreated
        private bool isHeightValid;
        /// <summary>
        /// While true, RlBtnSwitch_Click only restyles the toggle and keeps the entered values; it
        /// is set around programmatic PerformClick calls.
        /// </summary>
        private bool doNotUpdateMeasurement;

        #region Lifecycle

        public static BaseOFragment NewInstance()
        {
            SignUpHeightView fragment = new SignUpHeightView();
            return fragment;
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            // The cast throws InvalidCastException if the host activity is not a RegisterView; the
            // fragment relies on it for navigation and for building the dialog.
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupHeight");
            return inflater.Inflate(Resource.Layout.signup_height_view, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitleSmall = view.FindViewById<TextView>(Resource.Id.tvTitleSmall);
            llMeasurementContainer = view.FindViewById<LinearLayout>(Resource.Id.llMeasurementContainer);
            tvMeasurement0 = view.FindViewById<TextView>(Resource.Id.tvMeasurement0);
            tvMeasurement1 = view.FindViewById<TextView>(Resource.Id.tvMeasurement1);
            btnContinue = view.FindViewById<Button>(Resource.Id.btnContinue);
            ivBack = view.FindViewById<ImageView>(Resource.Id.ivBack);
            rlBtnSwitchImperial = view.FindViewById<RelativeLayout>(Resource.Id.rlBtnSwitchImperial);
            rlBtnSwitchMetric = view.FindViewById<RelativeLayout>(Resource.Id.rlBtnSwitchMetric);
            tvSwitchImperial = view.FindViewById<TextView>(Resource.Id.tvSwitchImperial);
            tvSwitchMetric = view.FindViewById<TextView>(Resource.Id.tvSwitchMetric);
            tvTitleUnit0 = view.FindViewById<TextView>(Resource.Id.tvTitleUnit0);
            tvTitleUnit1 = view.FindViewById<TextView>(Resource.Id.tvTitleUnit1);
            tvMeasurement0Symbol = view.FindViewById<TextView>(Resource.Id.tvMeasurement0Symbol);
            tvMeasurement1Symbol = view.FindViewById<TextView>(Resource.Id.tvMeasurement1Symbol);

            // Continue stays disabled until PopulateUi validates the stored height.
            btnContinue.Enabled = false;
            isImperial = !SessionContext.RegisterModel.IsHeightMetric;

            // Views must be found before these calls. Handlers are attached before PopulateUi
            // because its PerformClick only styles the toggle if RlBtnSwitch_Click is already
            // attached.
            SetTypefaces();
            SetEventHandlers();
            // This must run before PopulateUi, which loops over arrDisplayValues0 and
            // arrDisplayValues1 and would hit null lists otherwise.
            CalculatePickerDisplayValues();
            PopulateUi();
        }

        public override void OnDetach()
        {
            base.OnDetach();

            activity = null;
        }

        #endregion
        #region Handlers

        private void LlMeasurementContainer_Click(object sender, EventArgs e)
        {
            ShowMeasurementPicker();
        }

        private void BtnContinue_Click(object sender, EventArgs e)
        {
            // Log for Analytics
            analyticsService.LogClick("SignupContinueBtn(SignupHeight)");

            // The height is saved before leaving, so the stored parts are there to restore when
            // this screen is built again.
            UpdateUserData();

            activity.GoTo(SignUpViews.Weight);
        }

        private void Dialog_OkAction(object sender, DialogClickEventArgs e)
        {
            // Because each minimum is 0, a picker's value is the shown number itself, and it is
            // stored as a plain integer.
            npPrevMeasurement0Value = numberPicker0.Value;
            npPrevMeasurement1Value = numberPicker1.Value;
            npPrevMeasurement2Value = numberPicker2.Value;

            int value0Int = npPrevMeasurement0Value;
            int value1Int = npPrevMeasurement1Value;
            string lengthUnit = lengthUnits[npPrevMeasurement2Value];

            // Update UI
            tvMeasurement0.Text = " " + value0Int + " ";
            tvMeasurement1.Text = " " + value1Int + " ";

            // Keeps the programmatic click below from resetting the values just entered to 0.
            doNotUpdateMeasurement = true;
            // A toggle click is forced only when the picked unit differs from the one shown. For
            // example, picking m/cm while ft/in is shown clicks the metric button;
            // NumberPicker2_ValueChanged has already set isImperial to false, so metric is
            // applied.
            if (lengthUnit.Equals(lengthUnits[0]) && !isCurrentUnitImperial)
            {
                rlBtnSwitchImperial.PerformClick();
            }
            else if (lengthUnit.Equals(lengthUnits[1]) && isCurrentUnitImperial)
            {
                rlBtnSwitchMetric.PerformClick();
            }
            doNotUpdateMeasurement = false;

            // The pickers exist now, so ValidateHeight reads their values instead of parsing the
            // text views.
            ValidateHeight();
            CheckFormValidState();
        }

        private void Dialog_CancelAction(object sender, DialogClickEventArgs e)
        {
            // Cancel leaves the npPrev fields and the texts unchanged. A unit change made in the
            // picker has still already reached isImperial and the session flag through
            // NumberPicker2_ValueChanged.
            alertDialog.Cancel();
        }

        private void IvBack_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        private void NumberPicker2_ValueChanged(object sender, NumberPicker.ValueChangeEventArgs e)
        {
            isImperial = e.NewVal == 0;
            // The session is written first because CalculatePickerDisplayValues reads isImperial
            // back from it; the reverse order would rebuild the labels for the old unit.
            SessionContext.RegisterModel.IsHeightMetric = !isImperial;

            // Reset max value to avoid array index out of bounds exception
            numberPicker0.MaxValue = 0;
            // For example, the metric picker 0 has only three labels, "0 m" to "2 m", while feet
            // leave MaxValue at 9, which needs ten labels.
            numberPicker1.MaxValue = 0;

            // Display new display values
            CalculatePickerDisplayValues();

            // Convert lists to arrays to be set
            numberPicker0.SetDisplayedValues(arrDisplayValues0.ToArray());
            numberPicker1.SetDisplayedValues(arrDisplayValues1.ToArray());

            // Set new MaxValue
            numberPicker0.MaxValue = maxValPicker0;
            // These maximums come from CalculatePickerDisplayValues for the new unit.
            numberPicker1.MaxValue = maxValPicker1;

            // Set values to 0
            numberPicker0.Value = 0;
            // Both parts restart at 0 because numbers in the old unit mean nothing in the new one.
            numberPicker1.Value = 0;
        }

        /// <summary>
        /// The sender is not checked, so any of the four toggle views switches the unit. The click
        /// applies the unit in isImperial and then flips it; for example, imperial on screen with
        /// isImperial false becomes metric, and isImperial turns true.
        /// </summary>
        private void RlBtnSwitch_Click(object sender, EventArgs e)
        {
            bool oldIsImperial = isImperial;

            // Reset values
            if (!doNotUpdateMeasurement)
            {
                // A manual switch discards the entered height, since it was in the other unit.
                npPrevMeasurement0Value = 0;
                npPrevMeasurement1Value = 0;

                tvMeasurement0.Text = " 0 ";
                tvMeasurement1.Text = " 0 ";

                tvMeasurement0.SetTextColor(colorTvMeasurementPassive);
                tvMeasurement1.SetTextColor(colorTvMeasurementPassive);

                // A zero height is invalid, so Continue is disabled until a new value is
                // confirmed.
                btnContinue.Enabled = false;
            }

            // This records the unit being applied, 0 for ft/in and 1 for m/cm, so the unit picker
            // opens on it.
            npPrevMeasurement2Value = isImperial ? 0 : 1;

            // Update control
            rlBtnSwitchImperial.SetBackgroundResource(isImperial ? Resource.Drawable.btn_rounded_left_on : Resource.Drawable.btn_rounded_left_off);
            rlBtnSwitchMetric.SetBackgroundResource(isImperial ? Resource.Drawable.btn_rounded_left_off : Resource.Drawable.btn_rounded_left_on);

            tvSwitchImperial.SetTextColor(isImperial ? colorActiveWhite : colorPassive);
            tvSwitchMetric.SetTextColor(isImperial ? colorPassive : colorActiveWhite);

            rlBtnSwitchImperial.FindViewWithTag("iv_icon").Visibility = isImperial ? ViewStates.Visible : ViewStates.Gone;
            rlBtnSwitchMetric.FindViewWithTag("iv_icon").Visibility = isImperial ? ViewStates.Gone : ViewStates.Visible;

            tvTitleUnit0.Text = isImperial ? " feet " : " meters ";
            tvTitleUnit1.Text = isImperial ? " inches " : " centimeters ";
            tvMeasurement0Symbol.Text = isImperial ? "' " : "";
            tvMeasurement1Symbol.Text = isImperial ? "'' " : "";

            // The shown unit becomes the applied one, and isImperial then holds the opposite unit
            // ready for the next click.
            isCurrentUnitImperial = isImperial;
            isImperial = !oldIsImperial;
        }

        private void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvTitleSmall.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvMeasurement0.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvMeasurement1.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvSwitchImperial.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvSwitchMetric.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvTitleUnit0.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Italic);
            tvTitleUnit1.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Italic);
            tvMeasurement0Symbol.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvMeasurement1Symbol.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
        }

        private void SetEventHandlers()
        {
            // This prevents duplicate event handling if this Fragment is already running in the app
            llMeasurementContainer.Click -= LlMeasurementContainer_Click;
            btnContinue.Click -= BtnContinue_Click;
            ivBack.Click -= IvBack_Click;
            rlBtnSwitchImperial.Click -= RlBtnSwitch_Click;
            rlBtnSwitchMetric.Click -= RlBtnSwitch_Click;
            tvSwitchImperial.Click -= RlBtnSwitch_Click;
            tvSwitchMetric.Click -= RlBtnSwitch_Click;
            
            llMeasurementContainer.Click += LlMeasurementContainer_Click;
            btnContinue.Click += BtnContinue_Click;
            ivBack.Click += IvBack_Click;
            // Both switch layouts and both of their labels share one handler, so a tap on the text
            // also toggles.
            rlBtnSwitchImperial.Click += RlBtnSwitch_Click;
            rlBtnSwitchMetric.Click += RlBtnSwitch_Click;
            tvSwitchImperial.Click += RlBtnSwitch_Click;
            tvSwitchMetric.Click += RlBtnSwitch_Click;
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Continue is enabled exactly when isHeightValid is true, so callers must run
        /// ValidateHeight first.
        /// </summary>
        private void CheckFormValidState()
        {
            var valid = isHeightValid;

            btnContinue.Enabled = valid;
        }

        /// <summary>
        /// Builds a new dialog from the number_picker_height layout on each call, configures its
        /// three pickers from the shown unit and the saved parts, and keeps references to them in
        /// fields for Dialog_OkAction and ValidateHeight.
        /// </summary>
        private void ShowMeasurementPicker()
        {
            var inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);

            AlertDialog.Builder alert = new AlertDialog.Builder(activity);
            alert.SetTitle("ENTER HEIGHT");
            alert.SetView(inflater.Inflate(Resource.Layout.number_picker_height, null));

            // Off TV, the builder supplies OK and CANCEL, and the dialog cannot be cancelled, so
            // only those buttons close it.
            if (DeviceInfo.Idiom != DeviceIdiom.TV)
            {
                alert.SetCancelable(false);
                alert.SetPositiveButton("OK", Dialog_OkAction);
                alert.SetNegativeButton("CANCEL", Dialog_CancelAction);
            }

            alertDialog = alert.Create();
            alertDialog.Show();

            // On TV no builder buttons are set. The button views are wired by hand after Show, and
            // each one also dismisses and disposes the dialog.
            if(DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                var viewOk = alertDialog.FindViewById(Resource.Id.button1);
                var viewCancel = alertDialog.FindViewById(Resource.Id.button2);
                viewOk.Click += delegate {
                    // The handlers never read their arguments, so passing nulls is harmless.
                    Dialog_OkAction(null, null);
                    alertDialog?.Dismiss();
                    alertDialog?.Dispose();
                };
                viewCancel.Click += delegate {
                    Dialog_CancelAction(null, null);
                    alertDialog?.Dismiss();
                    alertDialog?.Dispose();
                };
            } else
            {
                // Keep OK and CANCEL buttons shown
                alertDialog.FindViewById(Resource.Id.button1).Visibility = ViewStates.Visible;
                alertDialog.FindViewById(Resource.Id.button2).Visibility = ViewStates.Visible;
            }

            // Center dialog title
            var alertTitle = alertDialog.FindViewById<TextView>(Resources.GetIdentifier("alertTitle", "id", "android"));
            alertTitle.Gravity = GravityFlags.Center;

            // Previously selected value
            try
            {
                // A first part of 0 keeps the previous picks. A null or non-numeric stored part
                // throws, and the catch block below then zeroes both picks.
                if (int.Parse(SessionContext.RegisterModel.HeightMeterFeetPart) != 0)
                {
                    npPrevMeasurement0Value = int.Parse(SessionContext.RegisterModel.HeightMeterFeetPart);
                    npPrevMeasurement1Value = int.Parse(SessionContext.RegisterModel.HeightCmInchPart);
                }
            }catch(Exception)
            {
                npPrevMeasurement0Value = npPrevMeasurement1Value = 0;
            }

            // Set metric or imperial system as default number picker value
            numberPicker0 = alertDialog.FindViewById<NumberPicker>(Resource.Id.number_picker_0);
            // Ranges follow the shown unit, isCurrentUnitImperial, not the session flag.
            numberPicker0.MaxValue = isCurrentUnitImperial ? picker0MaxImperial : picker0MaxMetric;
            numberPicker0.MinValue = isCurrentUnitImperial ? picker0MinImperial : picker0MinMetric;
            List<string> displayValues0 = new List<string>();
            for (int i = numberPicker0.MinValue; i <= numberPicker0.MaxValue; i++)
            {
                displayValues0.Add(i + (isCurrentUnitImperial ? " '" : " m"));
            }
            // The labels are set before Value so that the label count matches MinValue..MaxValue
            // when the value is applied.
            numberPicker0.SetDisplayedValues(displayValues0.ToArray());
            numberPicker0.Value = npPrevMeasurement0Value; // At the moment, only supports integers

            numberPicker1 = alertDialog.FindViewById<NumberPicker>(Resource.Id.number_picker_1);
            numberPicker1.MaxValue = isCurrentUnitImperial ? picker1MaxImperial : picker1MaxMetric;
            numberPicker1.MinValue = isCurrentUnitImperial ? picker1MinImperial : picker1MinMetric;
            List<string> displayValues1 = new List<string>();
            for (int i = numberPicker1.MinValue; i <= numberPicker1.MaxValue; i++)
            {
                displayValues1.Add(i + (isCurrentUnitImperial ? " ''" : " cm"));
            }
            numberPicker1.SetDisplayedValues(displayValues1.ToArray());
            numberPicker1.Value = npPrevMeasurement1Value;

            numberPicker2 = alertDialog.FindViewById<NumberPicker>(Resource.Id.number_picker_2);
            // There are two entries, so the unit picker runs from 0 to 1.
            numberPicker2.MaxValue = lengthUnits.Length - 1;
            numberPicker2.MinValue = 0;
            numberPicker2.SetDisplayedValues(lengthUnits);
            // The unit picker opens on the last applied or confirmed unit.
            numberPicker2.Value = npPrevMeasurement2Value;

            // Prevent keyboard from showing
            numberPicker0.DescendantFocusability = DescendantFocusability.BlockDescendants;
            numberPicker1.DescendantFocusability = DescendantFocusability.BlockDescendants;
            numberPicker2.DescendantFocusability = DescendantFocusability.BlockDescendants;

            // On value changed listener for the unit picker
            numberPicker2.ValueChanged -= NumberPicker2_ValueChanged; // This avoids duplication of listeners and calls
            numberPicker2.ValueChanged += NumberPicker2_ValueChanged;
        }

        /// <summary>
        /// Sets isHeightValid, which is true when either part is above 0, and colors both
        /// measurement texts. It reads the pickers once the dialog has been shown, and parses the
        /// text views before that.
        /// </summary>
        private void ValidateHeight()
        {
            if (numberPicker0 != null)
                isHeightValid = numberPicker0?.Value > 0 || numberPicker1?.Value > 0;
            else
            {
                try
                {
                    // int.Parse accepts the padding spaces, so " 5 " reads as 5. Blank text from a
                    // null stored part throws and is caught.
                    isHeightValid = int.Parse(tvMeasurement0.Text) > 0 || int.Parse(tvMeasurement1.Text) > 0;
                }catch
                {
                    isHeightValid = false;
                }
            }

            var color = isHeightValid ? colorTvMeasurementActive : colorTvMeasurementPassive;
            tvMeasurement0.SetTextColor(color);
            tvMeasurement1.SetTextColor(color);
        }

        private void CalculatePickerDisplayValues()
        {
            // The session flag is the source of the unit here, so it must be updated before this
            // runs.
            isImperial = !SessionContext.RegisterModel.IsHeightMetric;

            maxValPicker0 = isImperial ? picker0MaxImperial : picker0MaxMetric;
            maxValPicker1 = isImperial ? picker1MaxImperial : picker1MaxMetric;
            minValPicker0 = isImperial ? picker0MinImperial : picker0MinMetric;
            minValPicker1 = isImperial ? picker1MinImperial : picker1MinMetric;

            arrDisplayValues0 = new List<string>();
            arrDisplayValues1 = new List<string>();

            // With minimums of 0, the lists hold 10 and 12 labels for feet and inches, or 3 and
            // 100 for meters and centimeters.
            for (int i = minValPicker0; i <= maxValPicker0; i++)
            {
                arrDisplayValues0.Add(i + (isImperial ? " '" : " m"));
            }
            for (int i = minValPicker1; i <= maxValPicker1; i++)
            {
                arrDisplayValues1.Add(i + (isImperial ? " ''" : " cm"));
            }
        }

        /// <summary>
        /// Turns the confirmed parts into one height in the smaller unit, saves it with the unit
        /// flag and the parts, and then revalidates.
        /// </summary>
        private void UpdateUserData()
        {
            int height = 0;

            if (isCurrentUnitImperial)
            {
                // Height is in inches; for example, 5 ft 11 in gives 5 * 12 + 11 = 71.
                height = Convert.ToInt32((npPrevMeasurement0Value * 12) + npPrevMeasurement1Value);
            }
            else
            {
                // Height is in centimeters; for example, 1 m 75 cm gives 1 * 100 + 75 = 175.
                height = Convert.ToInt32((npPrevMeasurement0Value * 100) + npPrevMeasurement1Value);
            }
            SessionContext.RegisterModel.IsHeightMetric = !isCurrentUnitImperial;
            // Both stored parts change only when the first part is above 0; otherwise the earlier
            // strings are kept.
            SessionContext.RegisterModel.HeightMeterFeetPart = npPrevMeasurement0Value > 0 ? npPrevMeasurement0Value.ToString() : SessionContext.RegisterModel.HeightMeterFeetPart;
            SessionContext.RegisterModel.HeightCmInchPart = npPrevMeasurement0Value > 0 ? npPrevMeasurement1Value.ToString() : SessionContext.RegisterModel.HeightCmInchPart;
            // This restores the pickers from the saved parts. Nothing is restored if a saved part is
            // null or not numeric.
            if (npPrevMeasurement0Value == 0 && numberPicker0 != null && numberPicker1 != null
                && int.TryParse(SessionContext.RegisterModel.HeightMeterFeetPart, out int savedPart0)
                && int.TryParse(SessionContext.RegisterModel.HeightCmInchPart, out int savedPart1))
            {
                numberPicker0.Value = savedPart0;
                numberPicker1.Value = savedPart1;
                npPrevMeasurement0Value = numberPicker0.Value;
                npPrevMeasurement1Value = numberPicker1.Value;
            }
            // A zero height leaves the earlier stored height in place.
            SessionContext.RegisterModel.Height = height > 0 ? height : SessionContext.RegisterModel.Height;

            ValidateHeight();
        }

        private void PopulateUi()
        {
            // The shown unit starts from the stored flag, which matches isImperial as set by
            // CalculatePickerDisplayValues, so the forced click applies that same unit.
            isCurrentUnitImperial = !SessionContext.RegisterModel.IsHeightMetric;
            // This keeps the forced click from zeroing the texts filled in below.
            doNotUpdateMeasurement = true;
            if (isCurrentUnitImperial)
            {
                rlBtnSwitchImperial.PerformClick();
            }
            else
            {
                rlBtnSwitchMetric.PerformClick();
            }
            doNotUpdateMeasurement = false;

            // Null stored parts leave the texts blank, and ValidateHeight then treats the height
            // as invalid.
            tvMeasurement0.Text = " " + SessionContext.RegisterModel.HeightMeterFeetPart + " ";
            tvMeasurement1.Text = " " + SessionContext.RegisterModel.HeightCmInchPart + " ";

            // An index is kept only where a label equals the stored part string exactly; otherwise
            // the current value stays.
            for (int i = 0; i < arrDisplayValues0.Count; i++)
            {
                if(arrDisplayValues0[i] == SessionContext.RegisterModel.HeightMeterFeetPart)
                {
                    npPrevMeasurement0Value = i;
                }
            }

            for (int i = 0; i < arrDisplayValues1.Count; i++)
            {
                if (arrDisplayValues1[i] == SessionContext.RegisterModel.HeightCmInchPart)
                {
                    npPrevMeasurement1Value = i;
                }
            }

            for (int i = 0; i < lengthUnits.Length; i++)
            {
                if (lengthUnits[i] == SessionContext.RegisterModel.HeightCmInchPart)
                {
                    npPrevMeasurement2Value = i;
                }
            }
            // The unit picker index comes from the stored flag: 0 for ft/in and 1 for m/cm.
            npPrevMeasurement2Value = SessionContext.RegisterModel.IsHeightMetric ? 1 : 0;

            // On first creation the pickers are still null, so validation parses the texts just
            // filled from the session.
            ValidateHeight();
            CheckFormValidState();
        }

        #endregion
    }
}
