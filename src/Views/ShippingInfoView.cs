/*
 * Shows and submits a shipping-address form for claiming a prize. OnCreate binds the views, loads
 * countries and then states from the view model behind a loading dialog, and reveals the form only
 * after both loads finish. Country and state selections write into vm.ShippingInfo; picking a
 * country narrows the states and chooses between a state spinner and a free-text state field.
 * Submitting validates through the view model, runs the submission on a background task, then
 * shows an error, an out-of-stock dialog, or a success panel. OnResume and OnPause attach and
 * detach the same set of handlers, so each resume cycle leaves exactly one subscription per event.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content.Resources;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.ViewModels;
using FFImageLoading.Views;
using MvvmCross;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using FenveTro.MVVM.Models;

namespace FenveTro.Android.Views
{
    [Activity(Label = "ShippingInfo", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.SensorLandscape)]
    public class ShippingInfoView : BaseOActivity, View.IOnTouchListener
    {
        Button btnStats;
        Button btnMsr;
        Button btnAchi;
        Button btnProgPic;
        Button btnLeaderboard;
        /// <summary>
        /// View model cast from ViewModel in OnCreate; every handler below reads and writes the
        /// form state through it.
        /// </summary>
        ShippingInfoViewModel vm;
        RelativeLayout rootLayout;
        Button btnSubmit;
        View btnClose;
        EditText txtName;
        EditText txtAd1;
        EditText txtAd2;
        EditText txtCity;
        EditText txtZip;
        EditText txtState;
        RelativeLayout spinLayout;
        RelativeLayout spinLayout2;
        MvxSpinner spinnerState;
        MvxSpinner spinnerCountry;
        RelativeLayout successLayout;

        ImageView imgSuccess;
        Button btnBackToLeader;
        private IMvxMessenger _messenger;
        /// <summary>
        /// Highlight colour for filled-in fields, assigned in OnCreate only after both data loads
        /// have been awaited.
        /// </summary>
        Color blue;

        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
			
            SetContentView(Resource.Layout.ShippingInfoView);

            // The checks are chained with else, so at most one banner shows: the expired message
            // takes priority over the grace-period message.
            if (FenveTro.MVVM.SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else
            {
                if (FenveTro.MVVM.SecurityContext.IsGracePeriod)
                {
                    ShowAccountExpiredText("Update your payment information for uninterrupted service");
                }
            }

            // Marks menu entry 3 as the selected one in the static CustomAdapter state that other
            // screens share.
            CustomAdapter.SelectedMenu = 3;

            var color = Color.ParseColor("#f1511a");

            var tvComplete = FindViewById<TextView>(Resource.Id.txtComplete);
            var tvRedeem = FindViewById<TextView>(Resource.Id.textView2);
            txtName = FindViewById<EditText>(Resource.Id.txtName);
            txtAd1 = FindViewById<EditText>(Resource.Id.txtAd1);
            txtAd2 = FindViewById<EditText>(Resource.Id.txtAd2);
            txtCity = FindViewById<EditText>(Resource.Id.txtCity);
            txtZip = FindViewById<EditText>(Resource.Id.txtZip);
            txtState = FindViewById<EditText>(Resource.Id.txtState);

            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMsr);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);

            spinLayout = FindViewById<RelativeLayout>(Resource.Id.spinLayout);
            spinLayout2 = FindViewById<RelativeLayout>(Resource.Id.spinLayout2);
            spinnerState = FindViewById<MvxSpinner>(Resource.Id.spinnerState);
            spinnerCountry = FindViewById<MvxSpinner>(Resource.Id.spinnerCountry);
            btnSubmit = FindViewById<Button>(Resource.Id.btnSubmit);
            btnClose = FindViewById<View>(Resource.Id.btnClose);
            btnBackToLeader = FindViewById<Button>(Resource.Id.btnBackToLeader);

            tvComplete.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvRedeem.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtName.SetTypeface(Session.FontAvenirItalic, TypefaceStyle.Normal);
            txtAd1.SetTypeface(Session.FontAvenirItalic, TypefaceStyle.Normal);
            txtAd2.SetTypeface(Session.FontAvenirItalic, TypefaceStyle.Normal);
            txtCity.SetTypeface(Session.FontAvenirItalic, TypefaceStyle.Normal);
            txtZip.SetTypeface(Session.FontAvenirItalic, TypefaceStyle.Normal);

            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InSampleSize = 1;
            options.InScaled = false;

            // Layouts other than SizeNormal get the custom font on every nav button, plus the
            // leaderboard icon drawn above its text in the accent colour; the normal layout only
            // uses the icon as the leaderboard button's background.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {


                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                btnLeaderboard.SetCompoundDrawablesWithIntrinsicBounds(null, ResourcesCompat.GetDrawable(Resources, Resource.Drawable.nav_u_icon, null), null, null);
                btnLeaderboard.SetTextColor(color);
            }
            else
            {
                btnLeaderboard.SetBackgroundResource(Resource.Drawable.nav_u_icon);
            }

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            rootLayout = FindViewById<RelativeLayout>(Resource.Id.rootLayout);
            successLayout = FindViewById<RelativeLayout>(Resource.Id.successLayout);

            // Runs before any awaits, so touching outside a text box hides the keyboard as soon as
            // the form appears.
            SetupUI(rootLayout);

            imgSuccess = FindViewById<ImageView>(Resource.Id.imgSuccess);
            // The form stays hidden until both lists have loaded, so no one can use the spinners
            // while they are empty.
            rootLayout.Visibility = ViewStates.Invisible;
            vm = (ShippingInfoViewModel) ViewModel;
            PopupHelper.ShowLoadingDialog(this, "Loading");
            // Countries and states load one after the other, not in parallel; the outcome is
            // judged after both finish.
            var countryResult = await vm.GetCountriesAsync();
            var stateResult = await vm.GetStatesAsync();
            blue = Color.ParseColor("#2ba9e0");
            rootLayout.Visibility = ViewStates.Visible;
            PopupHelper.DismissLoadingDialog(this);

            // The load counts as failed only when both loads return false, or when the view model
            // reports an exception; if just one of them succeeds, execution goes on.
            if ((!countryResult && !stateResult) || vm.HasException)
            {
                ErrorHandling.ShowErrorMessage("ShippingInfo", this);
            }
            else
            {
                // Each manual call passes position 0 through the normal selection path. If that
                // handler's first-time flag is still set, the call only clears it; otherwise it
                // applies the first country or state. Either way, the first flag clear is used up
                // here.
                if (vm.States.Count > 0)
                {
                    SpinnerCountry_ItemSelected(spinnerCountry, new AdapterView.ItemSelectedEventArgs(null, null, 0, 0));
                    SpinnerState_ItemSelected(spinnerState, new AdapterView.ItemSelectedEventArgs(null, null, 0, 0));
                }
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // The five navigation buttons are wired only when btnStats was found; OnPause checks
            // the same field so that detaching matches attaching.
            if (btnStats != null)
            {
                btnStats.Click += btnStats_Click;
                btnMsr.Click += btnMsr_Click;
                btnProgPic.Click += btnProgPic_Click;
                btnAchi.Click += btnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }


            spinnerCountry.ItemSelected += SpinnerCountry_ItemSelected;
            spinnerState.ItemSelected += SpinnerState_ItemSelected;
            spinLayout.Click += SpinLayout_Click;
            spinLayout2.Click += SpinLayout2_Click;
            btnSubmit.Click += BtnSubmit_Click;
            btnBackToLeader.Click += BtnBackToLeader_Click;
            btnClose.Click += BtnClose_Click;

            txtName.AfterTextChanged += TxtName_AfterTextChanged;
            txtAd1.AfterTextChanged += TxtName_AfterTextChanged;
            txtZip.AfterTextChanged += TxtName_AfterTextChanged;
            txtCity.AfterTextChanged += TxtName_AfterTextChanged;

            // Refresh is a static event, so it has to be detached in OnPause; otherwise it would
            // keep this activity reachable.
            ErrorHandling.Refresh += ErrorHandling_RefreshAsync;
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (btnStats != null)
            {
                btnStats.Click -= btnStats_Click;
                btnMsr.Click -= btnMsr_Click;
                btnProgPic.Click -= btnProgPic_Click;
                btnAchi.Click -= btnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }

            spinnerCountry.ItemSelected -= SpinnerCountry_ItemSelected;
            spinnerState.ItemSelected -= SpinnerState_ItemSelected;
            spinLayout.Click -= SpinLayout_Click;
            spinLayout2.Click -= SpinLayout2_Click;
            btnSubmit.Click -= BtnSubmit_Click;
            btnBackToLeader.Click -= BtnBackToLeader_Click;
            btnClose.Click -= BtnClose_Click;

            txtName.AfterTextChanged -= TxtName_AfterTextChanged;
            txtAd1.AfterTextChanged -= TxtName_AfterTextChanged;
            txtZip.AfterTextChanged -= TxtName_AfterTextChanged;
            txtCity.AfterTextChanged -= TxtName_AfterTextChanged;

            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The drawable is cleared and the view disposed so the success image's bitmap is not
            // held after the activity is destroyed.
            imgSuccess.SetImageDrawable(null);
            imgSuccess.Dispose();
            imgSuccess = null;
        }

        /// <summary>
        /// Retry path raised by ErrorHandling. It repeats the loading and checks from OnCreate, but
        /// shows no loading dialog. By this point the first-time flags have usually been cleared,
        /// so the two calls apply position 0 directly.
        /// </summary>
        async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            var countryResult = await vm.GetCountriesAsync();
            var stateResult = await vm.GetStatesAsync();

            if ((!countryResult && !stateResult) || vm.HasException)
            {
                ErrorHandling.ShowErrorMessage("ShippingInfo", this);
            }
            else
            {
                if (vm.States.Count > 0)
                {
                    SpinnerCountry_ItemSelected(spinnerCountry, new AdapterView.ItemSelectedEventArgs(null, null, 0, 0));
                    SpinnerState_ItemSelected(spinnerState, new AdapterView.ItemSelectedEventArgs(null, null, 0, 0));
                }
            }
        }

        private void TxtName_AfterTextChanged(object sender, global::Android.Text.AfterTextChangedEventArgs e)
        {
            var temp = sender as TextView;

            if (string.IsNullOrWhiteSpace(temp.Text))
            {
                return;
            }

            temp.SetTextColor(blue);
            temp.SetHintTextColor(blue);
        }

        private void BtnBackToLeader_Click(object sender, EventArgs e)
        {
            // The close-session message with argument 2 is published before navigating, so
            // subscribers can react before this activity finishes.
            _messenger.Publish(new CloseSessionMessage(this, 2));
            vm.ShowLeaderboardCommand.Execute();
            this.Finish();
        }

        private async void BtnSubmit_Click(object sender, EventArgs e)
        {
            // Without a network connection the handler returns early, before validating or showing
            // any dialog.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                Toast.MakeText(this, "Please make sure you are connected to the internet", ToastLength.Long).Show();
                return;
            }

            var validateFields = vm.ValidateFields();

            if (validateFields)
            {
                PopupHelper.ShowLoadingDialog (this, "Loading");

                // A free-text state is used only when the selected country has no states to
                // filter, meaning FilteredStates exists but is empty. In that case the trimmed
                // text replaces StateName, which the state spinner would otherwise have set.
                if (vm.ShippingInfo != null && vm.FilteredStates != null && vm.FilteredStates.Count == 0
                    && !string.IsNullOrWhiteSpace(txtState.Text))
                {
                    vm.ShippingInfo.StateName = txtState.Text.Trim();
                }

                // SubmitShippingInfo runs synchronously on a worker thread so the UI thread can
                // keep the loading dialog drawn; its results are read from the view model
                // afterwards.
                await Task.Run(() =>
                {
                    vm.SubmitShippingInfo();
                });

                PopupHelper.DismissLoadingDialog (this);

                // Results are checked in order: an exception shows ErrorText, out of stock offers
                // to return to prizes, and anything else swaps the form for the success panel.
                if (vm.HasException)
                {
                    Toast.MakeText(this, vm.ErrorText, ToastLength.Long).Show ();
                }
                else if (vm.IsOutOfStock)
                {
                    PopupHelper.ShowAlertDialog(this,
                "",
                "The prize is out-of-stock.",
                GetString(Resource.String.dialog_ok),
                (c, args) => { NavigateTo<PrizesViewModel>(true); }
                , "", null
                , "", null);
                }
                else
                {
                    rootLayout.Visibility = ViewStates.Gone;
                    successLayout.Visibility = ViewStates.Visible;
                    imgSuccess.SetImageResource(Resource.Drawable.claim_porfile_verify);
                }
            }
            else
            {
				// After failed validation, each required field that is still empty in ShippingInfo
				// turns dark red. Zip counts as required only when the selected country sets
				// IsZipRequired.
				Toast.MakeText(this, vm.ErrorText, ToastLength.Long).Show ();

                if (string.IsNullOrEmpty(vm.ShippingInfo.Fullname))
                {
                    txtName.SetTextColor(Color.DarkRed);
                    txtName.SetHintTextColor(Color.DarkRed);
                }

                if (string.IsNullOrEmpty(vm.ShippingInfo.Address1))
                {
                    txtAd1.SetTextColor(Color.DarkRed);
                    txtAd1.SetHintTextColor(Color.DarkRed);
                }

                if (string.IsNullOrEmpty(vm.ShippingInfo.City))
                {
                    txtCity.SetTextColor(Color.DarkRed);
                    txtCity.SetHintTextColor(Color.DarkRed);
                }

                if(vm.IsZipRequired && string.IsNullOrEmpty(vm.ShippingInfo.Zip))
                {
                    txtZip.SetTextColor(Color.DarkRed);
                    txtZip.SetHintTextColor(Color.DarkRed);
                }
            }
        }

        /// <summary>
        /// The surrounding layout forwards its click so that tapping anywhere on the row opens the
        /// state dropdown.
        /// </summary>
        private void SpinLayout2_Click(object sender, EventArgs e)
        {
            spinnerState.PerformClick();
        }

        private void SpinLayout_Click(object sender, EventArgs e)
        {
            spinnerCountry.PerformClick();
        }

        /// <summary>
        /// Each flag makes its handler ignore the first selection it receives, whether that comes
        /// from the spinner itself or from the manual call in OnCreate, and then resets to false
        /// for good.
        /// </summary>
        bool countryFirstTime = true;
        bool stateFirstTime = true;

        private void SpinnerState_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (stateFirstTime)
            {
                stateFirstTime = false;
                return;
            }

            // The adapter's raw item is cast to State; its Value carries the name that is stored
            // on ShippingInfo.
            var state = (FenveTro.MVVM.Models.State)spinnerState.Adapter.GetRawItem(e.Position);

            if (state != null)
            {
                vm.ShippingInfo.StateName = state.Value.Name;
            }
        }

        private void SpinnerCountry_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (countryFirstTime)
            {
                countryFirstTime = false;
                return;
            }

            // The raw item at the position is cast to Country; a null item leaves every field
            // unchanged.
            var country = (Country)spinnerCountry.Adapter.GetRawItem(e.Position);
            if (country == null)
                return;

            if (vm.States.Count > 0 && country != null)
                {
                    // States are filtered by CountryId equal to the country's Key. For example, a
                    // Key with no matching states gives an empty list, which hides the state
                    // spinner and shows the free-text field that BtnSubmit_Click then reads.
                    vm.FilteredStates = vm.States.Where(x => x.Value.CountryId == country.Key).ToList();

                if (vm.FilteredStates.Count > 0)
                {
                    txtState.Visibility = ViewStates.Gone;
                    spinLayout2.Visibility = ViewStates.Visible;
                }
                else
                {
                    txtState.Visibility = ViewStates.Visible;
                    spinLayout2.Visibility = ViewStates.Gone;
                }
            }

            // These assignments happen even when vm.States is empty, in which case FilteredStates
            // and the visibility of both state inputs stay as they were.
            vm.IsZipRequired = country.RequireZip;
            vm.SelectedCountry = country.Name;
            vm.ShippingInfo.CountryId = country.Key;
        }


        private void BtnClose_Click(object sender, EventArgs e)
        {
            this.Finish();
        }



        /// <summary>
        /// Each navigation handler runs its view-model command and then finishes this activity, so
        /// the form is not left on the back stack.
        /// </summary>
        private void btnAchi_Click(object sender, EventArgs e)
        {
            vm.ShowScorecard.Execute();
            this.Finish();
        }

        private void btnMsr_Click(object sender, EventArgs e)
        {
            vm.ShowMeasureCommand.Execute();
            this.Finish();
        }

        private void btnStats_Click(object sender, EventArgs e)
        {
            vm.ShowStatsCommand.Execute();
            this.Finish();
        }

        private void btnProgPic_Click(object sender, EventArgs e)
        {
            vm.ShowProgressPicsCommand.Execute();
            this.Finish();
        }

        private void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            vm.ShowLeaderboardCommand.Execute();
            this.Finish();
        }

        /// <summary>
        /// Returning false hides the keyboard without consuming the touch, so the touched view
        /// still receives the event.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            LayoutMethods.HideSoftInput(this, null);
            return false;
        }

        /// <summary>
        /// Walks the view tree from the given view. Both checks compare exact runtime types with
        /// GetType() rather than testing for inheritance, so a view counts as EditText or ViewGroup
        /// only if its runtime type is exactly that class.
        /// </summary>
        public void SetupUI(View view)
        {
            //Set up touch listener for non-text box views to hide keyboard.
            if (view.GetType() != typeof(EditText))
            {
                view.SetOnTouchListener(this);
            }

            //If a layout container, iterate over children and seed recursion.
            if (view.GetType() == typeof(ViewGroup))
            {
                for (int i = 0; i < ((ViewGroup)view).ChildCount; i++)
                {

                    var innerView = ((ViewGroup)view).GetChildAt(i);
                    // Recursion goes depth-first, one child at a time, applying the same listener
                    // rule to each child.
                    SetupUI(innerView);
                }
            }
        }
    }
}
