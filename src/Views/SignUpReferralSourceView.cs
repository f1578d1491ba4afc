/*
 * Asks during sign-up how the user heard about the app, using a NumberPicker inside an
 * AlertDialog, and stores the chosen referral id on SessionContext.RegisterModel. NewInstance
 * copies the referral list into two static parallel arrays of ids and names. The picker shows the
 * names, and the same index selects the id. prevSelection is the index shared by the picker,
 * UpdateUserData and PopulateUi. Continue stays disabled until a source is picked or one is
 * already on the model; it then saves the id and asks the host to go to the program step.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using MvvmCross;
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.Res;
using OxyPlot;

namespace FenveTro.Android.Views
{
    public class SignUpReferralSourceView : BaseOFragment
    {
        RegisterView activity;
        RelativeLayout rlReferralSources;
        Button btnContinue;
        ImageView ivBack;
        TextView tvTitle, tvTitleSmall, tvReferralSources;

        /// <summary>
        /// Rebuilt on every ShowPicker call; Dialog_OkAction reads the current picker's Value.
        /// </summary>
        AlertDialog alertDialog;
        NumberPicker picker;
        /// <summary>
        /// Index into both static arrays, starting at 0.
        /// </summary>
        int prevSelection;
        /// <summary>
        /// Static, so these hold whatever the most recent NewInstance call set and are shared by
        /// every instance; index i of each array describes the same referral source.
        /// </summary>
        static int[] referralSourceIds;
        static string[] referralSourceNames;
        bool isReferralSourceValid;

        public static BaseOFragment NewInstance(List<ReferralModel> lReferralSources)
        {
            SignUpReferralSourceView frag = new SignUpReferralSourceView();
            // Empty arrays rather than null when no list is given, so Length checks still work and
            // ShowPicker shows its error toast instead.
            var temp1 = new int[0];
            var temp2 = new string[0];

            if (lReferralSources != null)
            {
                temp1 = new int[lReferralSources.Count];
                temp2 = new string[lReferralSources.Count];

                for (int i = 0; i < lReferralSources.Count; i++)
                {
                    temp1[i] = lReferralSources[i].Id;
                    temp2[i] = lReferralSources[i].Name;
                }
            }
            referralSourceIds = temp1;
            referralSourceNames = temp2;
            return frag;
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupReferral");
            return inflater.Inflate(Resource.Layout.signupreferral, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            tvTitle = (TextView)view.FindViewById(Resource.Id.tvTitle1);
            tvTitleSmall = (TextView)view.FindViewById(Resource.Id.textView29);
            rlReferralSources = (RelativeLayout)view.FindViewById(Resource.Id.rlReferralSources);
            tvReferralSources = (TextView)view.FindViewById(Resource.Id.tvReferralSources);
            btnContinue = (Button)view.FindViewById(Resource.Id.btncontinue);
            ivBack = (ImageView)view.FindViewById(Resource.Id.ivBack);
            // Stays disabled until CheckFormValidState sees a valid selection.
            btnContinue.Enabled = false;

            SetTypefaces();
            SetEventHandlers();
            // PopulateUi runs before CheckFormValidState, so a referral id already on the model
            // (for example when returning from the next step) marks the form valid and enables
            // Continue.
            PopulateUi();
            CheckFormValidState();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            activity = null;
        }

        private void RlReferralSources_Click(object sender, EventArgs e)
        {
            ShowPicker();
        }

        void Dialog_OkAction(object sender, DialogClickEventArgs e)
        {
            // Order matters: the picked index is saved, written to the model as an id, then
            // PopulateUi finds it again by id to refresh the label.
            prevSelection = picker.Value;
            UpdateUserData();
            PopulateUi();
            isReferralSourceValid = true;
            CheckFormValidState();
        }

        void Dialog_CancelAction(object sender, DialogClickEventArgs e)
        {
            // Cancelling leaves prevSelection and the model unchanged.
            alertDialog.Cancel();
        }

        private void BtnContinue_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupContinueBtn(SignupReferral)", null);
            // Writes referralSourceIds[prevSelection] again before navigating; Continue is enabled
            // only once a selection exists.
            UpdateUserData();
            activity.GoTo(SignUpViews.Program);
        }

        private void IvBack_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.BoldItalic);
            tvTitleSmall.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
            tvReferralSources.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
            btnContinue.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
        }

        void SetEventHandlers()
        {
            rlReferralSources.Click -= RlReferralSources_Click;
            btnContinue.Click -= BtnContinue_Click;
            ivBack.Click -= IvBack_Click;
            rlReferralSources.Click += RlReferralSources_Click;
            btnContinue.Click += BtnContinue_Click;
            ivBack.Click += IvBack_Click;
        }

        void CheckFormValidState()
        {
            bool isFormValid = isReferralSourceValid;
            btnContinue.Enabled = isFormValid;
        }

        void ShowPicker()
        {
            if (referralSourceNames == null || referralSourceNames.Length == 0)
            {
                Toast.MakeText(activity, "Error: No referral source to display.", ToastLength.Long).Show();
                return;
            }
            LayoutInflater inflater = (LayoutInflater)activity.GetSystemService("layout_inflater");
            AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(activity);
            dialogBuilder.SetTitle("HOW DID YOU HEAR ABOUT US?");
            dialogBuilder.SetView(inflater.Inflate(Resource.Layout.picker, null));
            // Not cancelable, so only OK or CANCEL closes the dialog.
            dialogBuilder.SetCancelable(false);
            dialogBuilder.SetPositiveButton(
             "OK",
             new EventHandler<DialogClickEventArgs>(Dialog_OkAction));
            dialogBuilder.SetNegativeButton(
             "CANCEL",
             new EventHandler<DialogClickEventArgs>(Dialog_CancelAction));
            alertDialog = dialogBuilder.Create();
            alertDialog.Show();
            // The platform's "alertTitle" view and the picker are looked up after Show, because
            // the dialog's views exist only once it has been shown.
            alertDialog.FindViewById<TextView>(Resources.GetIdentifier("alertTitle", "id", "android")).Gravity = GravityFlags.Center;
            picker = (NumberPicker)(alertDialog.FindViewById(Resource.Id.picker));
            picker.MinValue = 0;
            // The range 0 to Length-1 matches the array indexes; three names give values 0, 1 and
            // 2, each displayed as its name by SetDisplayedValues.
            picker.MaxValue = referralSourceNames.Length - 1;
            picker.Value = prevSelection;
            picker.SetDisplayedValues(referralSourceNames);
            // Blocking descendant focus keeps the picker's text field from taking focus, so values
            // are chosen by scrolling rather than typing.
            picker.DescendantFocusability = DescendantFocusability.BlockDescendants;
        }

        void UpdateUserData()
        {
            SessionContext.RegisterModel.ReferralId = referralSourceIds[prevSelection];
        }

        void PopulateUi()
        {
            // A ReferralId above -1 counts as already chosen. The loop keeps the last index whose
            // id matches. For ids {4, 7, 9} and ReferralId 7, prevSelection becomes 1 and names[1]
            // is shown. If nothing matches, prevSelection keeps its current value.
            if (SessionContext.RegisterModel.ReferralId > -1)
            {
                for (int i = 0; i < referralSourceIds.Length; i++)
                {
                    if (referralSourceIds[i] == SessionContext.RegisterModel.ReferralId)
                    {
                        prevSelection = i;
                    }
                }
                tvReferralSources.Text = referralSourceNames[prevSelection];
                isReferralSourceValid = true;
            }
        }
    }
}
