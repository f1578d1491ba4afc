/*
 * Shows a title and a block of privacy or terms text inside the registration activity, with two
 * Done buttons that both go back through the host activity. NewInstance stores the strings in
 * static fields that OnViewCreated later copies into the views, so the values from the most recent
 * NewInstance call are the ones shown. A shadow under the top bar appears once the text has been
 * scrolled.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Support;
using FFImageLoading.Views;
using MvvmCross;
using System;
using System.Runtime.ConstrainedExecution;

namespace FenveTro.Android.Views
{
    public class SignUpPrivacyAndTermsView : BaseOFragment
    {
        /// <summary>
        /// Host activity, cast on attach and cleared on detach; the Done handlers require the
        /// fragment to be attached.
        /// </summary>
        RegisterView activity;
        Button btnDone;
        Button btnDoneBig;
        ScrollView svMain;
        private View shadowTopBar;
        private TextView tvTitle;
        private TextView tvPrivacyPolicy;
        /// <summary>
        /// Static, so it is shared by every instance rather than kept per fragment.
        /// </summary>
        private static string text;
        private static string titleTop;
        
        public static BaseOFragment NewInstance(string title, string privacyOrTermsText)
        {
            titleTop = title;
            text = privacyOrTermsText;
            SignUpPrivacyAndTermsView signUpPrivacyAndTermsView = new SignUpPrivacyAndTermsView();
            return signUpPrivacyAndTermsView;
        }

        
        /// <summary>
        /// The cast throws InvalidCastException when the hosting activity is not a RegisterView.
        /// </summary>
        public override void OnAttach(global::Android.Content.Context context)
        {
            base.OnAttach(context);
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupPrivacy");
            return inflater.Inflate(Resource.Layout.fragment_login_signup_privacy, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            this.tvTitle = (TextView)view.FindViewById(Resource.Id.tvTitle);
            this.shadowTopBar = view.FindViewById(Resource.Id.viewShadowTopBar);
            this.svMain = (ScrollView)view.FindViewById(Resource.Id.svMain);
            this.btnDone = (Button)view.FindViewById(Resource.Id.btnDone);
            this.btnDoneBig = (Button)view.FindViewById(Resource.Id.btnDoneBig);
            this.tvPrivacyPolicy = (TextView)view.FindViewById(Resource.Id.tvPrivacyPolicy);
            SetTypefaces();
            SetEventHandlers();
            tvTitle.Text = titleTop;
            tvPrivacyPolicy.Text = text;
        }

        public override void OnDetach()
        {
            base.OnDetach();
            activity = null;
        }
        void BtnDone_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        void BtnDoneBig_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        void SvMain_ScrollChanged(object sender, EventArgs e)
        {
            // The shadow shows whenever the scroll view is scrolled below its top, as with a
            // ScrollY of 1 or more, and hides at exactly 0.
            shadowTopBar.Visibility = svMain.ScrollY > 0 ? ViewStates.Visible : ViewStates.Invisible;
        }

        private void SetTypefaces()
        {
            tvTitle.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.BoldItalic);
            this.btnDone.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            this.btnDoneBig.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            tvPrivacyPolicy.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
        }

        /// <summary>
        /// Removing before adding keeps one subscription per event, even when the view is created
        /// again for the same fragment.
        /// </summary>
        private void SetEventHandlers()
        {
            svMain.ViewTreeObserver.ScrollChanged -= SvMain_ScrollChanged;
            btnDone.Click -= BtnDone_Click;
            btnDoneBig.Click -= BtnDoneBig_Click;

            svMain.ViewTreeObserver.ScrollChanged += SvMain_ScrollChanged;
            btnDone.Click += BtnDone_Click;
            btnDoneBig.Click += BtnDoneBig_Click;
        }
    }
}
