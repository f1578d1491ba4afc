/*
 * Lets the user pick a gender during sign-up, stores the choice in the shared registration model
 * and moves on to the referral step. Tapping a choice updates the model, highlights that choice,
 * dims the other and navigates; PopulateUi replays the same handlers with a null sender, so a
 * choice made earlier is highlighted again without navigating. Navigation and back both go through
 * the hosting RegisterView, which is captured in OnAttach and cleared in OnDetach.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;

using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Services;
using System;
namespace FenveTro.Android.Views
{
    public class SignUpGenderView : BaseOFragment
    {
        /// <summary>
        /// Colors are resolved from the application context when the fragment is constructed,
        /// before it is attached to an activity.
        /// </summary>
        private Color colorGenderFemaleActive = new Color(ContextCompat.GetColor(global::Android.App.Application.Context, Resource.Color.error_color_material_light_light));
        private Color colorGenderMaleActive = new Color(ContextCompat.GetColor(global::Android.App.Application.Context, Resource.Color.success_material_dark_bk));
        private Color colorGenderInactive = new Color(ContextCompat.GetColor(global::Android.App.Application.Context, Resource.Color.primary_material_dark_set_pwd));

        private RegisterView activity;
        private LinearLayout llGenderFemale;
        private LinearLayout llGenderMale;
                
        private ImageView ivGenderFemale;
        private ImageView ivGenderMale;
        private ImageView ivBack;

        private TextView tvTitle;
        private TextView tvTitleSmall;        
        private TextView tvGenderFemale;
        private TextView tvGenderMale;
        

        public static BaseOFragment NewInstance()
        {
            var fragment = new SignUpGenderView();            
            return fragment;
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            // The cast means this fragment works only inside RegisterView; any other host throws
            // when it attaches.
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupGender");
            return inflater.Inflate(Resource.Layout.signup_gender_fragment, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            this.tvTitle = (TextView)view.FindViewById(Resource.Id.tvTitle);
            this.tvTitleSmall = (TextView)view.FindViewById(Resource.Id.tvTitleSmall);
            this.llGenderFemale = (LinearLayout)view.FindViewById(Resource.Id.llGenderFemale);
            this.llGenderMale = (LinearLayout)view.FindViewById(Resource.Id.llGenderMale);
            this.ivGenderFemale = (ImageView)view.FindViewById(Resource.Id.ivGenderFemale);
            this.ivGenderMale = (ImageView)view.FindViewById(Resource.Id.ivGenderMale);
            this.tvGenderFemale = (TextView)view.FindViewById(Resource.Id.tvGenderFemale);
            this.tvGenderMale = (TextView)view.FindViewById(Resource.Id.tvGenderMale);            
            this.ivBack = (ImageView)view.FindViewById(Resource.Id.ivBack);            

            // Handlers are set before PopulateUi because PopulateUi calls the click handlers
            // directly.
            SetTypefaces();
            SetEventHandlers();                        
            PopulateUi();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            this.activity = null;
        }


        private void LlGenderFemale_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupSelectGenderFemaleBtn", null);
            // Passing false records the female choice; PopulateUi later reads Gender 1 as female.
            UpdateUserData(false);
            this.ivGenderFemale.SetColorFilter(this.colorGenderFemaleActive);
            this.tvGenderFemale.SetTextColor(this.colorGenderFemaleActive);
            this.ivGenderMale.ClearColorFilter();
            this.tvGenderMale.SetTextColor(this.colorGenderInactive);
            // A null sender means PopulateUi is restoring a stored choice, so the view is updated
            // without moving to the next step.
            if (sender != null)
            {
                this.activity.GoTo(SignUpViews.ReferralSource);
            }
        }

        private void LlGenderMale_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupSelectGenderMaleBtn", null);
            UpdateUserData(true);
            this.ivGenderMale.SetColorFilter(this.colorGenderMaleActive);
            this.tvGenderMale.SetTextColor(this.colorGenderMaleActive);
            this.ivGenderFemale.ClearColorFilter();
            this.tvGenderFemale.SetTextColor(this.colorGenderInactive);
            if (sender != null)
            {
                this.activity.GoTo(SignUpViews.ReferralSource);
            }
        }

        private void IvBack_Click(object sender, EventArgs e)
        {            
            // Goes through the activity's back logic, so this button behaves exactly like the
            // system back key.
            this.activity.OnBackPressed();
        }
        
        private void SetTypefaces()
        {
            this.tvTitle.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold | global::Android.Graphics.TypefaceStyle.Italic);
            this.tvTitleSmall.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
            this.tvGenderFemale.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
            this.tvGenderMale.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Bold);
        }

        private void SetEventHandlers()
        {
            // Handlers are removed before being added, so a view built again from the back stack
            // never gets two handlers and one tap never navigates twice.
            this.ivBack.Click -= this.IvBack_Click;
            this.llGenderFemale.Click -= this.LlGenderFemale_Click;
            this.llGenderMale.Click -= this.LlGenderMale_Click;
            this.ivBack.Click += this.IvBack_Click;
            this.llGenderFemale.Click += this.LlGenderFemale_Click;
            this.llGenderMale.Click += this.LlGenderMale_Click;
        }

        private void UpdateUserData(bool isMale)
        {
            FenveTro.MVVM.SessionContext.RegisterModel.SetGender(isMale);
        }
        
        /// <summary>
        /// Gender below zero (the -1 RegisterView seeds) means nothing chosen; 1 restores female,
        /// and any other non-negative value restores male.
        /// </summary>
        private void PopulateUi()
        {
            if (FenveTro.MVVM.SessionContext.RegisterModel.Gender < 0)
            {
                return;
            }

            if (FenveTro.MVVM.SessionContext.RegisterModel.Gender == 1)
            {
                LlGenderFemale_Click(null, null);
                return;
            }
            LlGenderMale_Click(null, null);
        }
    }
}
