/*
 * Lets the signed-in user view and edit their profile, change the profile picture from the gallery
 * or the camera, and save the result. OnCreate finds and styles the views, shows a loading dialog
 * and calls LoadData. LoadData fetches the profile on a background task, then DisplayUI fills the
 * form on the UI thread and attaches the edit handlers. Each edit handler writes its value
 * straight into VM.UserProfile and turns the Save button on or off, and BtnSave_Click sends that
 * same object. Click handlers are attached in OnResume and removed in OnPause; the form handlers
 * and the messenger subscription are removed in OnDestroy. The static IsOnCamera and IsOnGallery
 * flags mark a pending picture pick, so that a reload does not replace the picked picture with the
 * server copy.
 */
using FFImageLoading;
using Microsoft.AppCenter.Analytics;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.Plugin.Messenger;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Analytic;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Graphics.Drawables;


namespace FenveTro.Android.Views
{
    /// <summary>
    /// Portrait-only activity whose form stays hidden until the profile has been loaded.
    /// </summary>
    [Activity(Label = "Profile", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ProfileView : BaseOActivity
    {
        Button btnSubs;
        Button btnDownload;
        Button btnPref;
        Button btnProfile;
        Button btnSave;
        Button btnChangePass;
        Button btnSupport;
        ImageView imgProfilePicture;
        EditText txtFirstName;
        EditText txtLastName;
        EditText txtNickname;
        EditText txtBirthDate;
        EditText txtHeight;
        EditText txtWeight;
        EditText birthDateAndTxt;
        RadioGroup radioGroup;
        RadioButton radioMale;
        RadioButton radioFemale;
        MvxSpinner fitnessSpinner;
        FrameLayout mainFrameLayout;
        /// <summary>
        /// Photo-source dialog. A new one is built on every tap of the picture, and any earlier one
        /// is cancelled first.
        /// </summary>
        Dialog builderPic;
        /// <summary>
        /// Gallery thumbnail, kept until it has been encoded into the PNG bytes stored on the
        /// profile.
        /// </summary>
        Bitmap bitmapToSend;
        ProfileViewModel VM;
        TextView txtEmail;
        TextView txtProfileTitle, txtFNameLabel, txtLNameLabel, txtNickLabel, txtEmailLabel, txtBirthdateLabel, txtHeightLabel, txtWeightLabel, genderLabel, textFitnessLvlLabel;

        /// <summary>
        /// Gets one new GUID-named .png path under the personal folder for each gallery pick.
        /// </summary>
        List<string> localImageUrls = new List<string>();
        private IMvxMessenger messenger;
        /// <summary>
        /// Kept so that OnDestroy can end the CloseSessionMessage subscription made in OnCreate.
        /// </summary>
        private MvxSubscriptionToken token;
        /// <summary>
        /// True until the first ItemSelected event. That first event comes from the code setting
        /// the spinner, not from the user.
        /// </summary>
        private bool isInitialLaunchSpinnerValue = true;
        /// <summary>
        /// Static, so the value is shared by every instance in the process and survives a new
        /// instance of this activity. LoadData and DisplayUI read it to decide whether to keep a
        /// picture the user has just picked.
        /// </summary>
        private static bool IsOnCamera { get; set; } = false;
        private static bool IsOnGallery { get; set; } = false;
        /// <summary>
        /// Accent colour for titles and for labels whose field is valid; errorRed marks a label
        /// whose field is invalid.
        /// </summary>
        private static Color blue = Color.ParseColor("#2ba9e0");
        private static Color errorRed = Color.ParseColor("#ff0000");
        /// <summary>
        /// The order matters here: the views must be found before they are styled, and the loading
        /// dialog must be shown before LoadData, because LoadData's continuation dismisses it on
        /// both the success path and the error path.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.profile);

            analyticsService.LogScreen("Profile");

            // The base activity supplies the bound view model. This screen needs the
            // profile-specific commands and the UserProfile member.
            VM = (ProfileViewModel)ViewModel;

            messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // The subscription's callbacks run on the main thread, so the handler can touch the
            // image view directly.
            token = messenger.SubscribeOnMainThread<CloseSessionMessage>(SetProfilePictureBitmap);

            mainFrameLayout = FindViewById<FrameLayout>(Resource.Id.profileFrameLayout);
            btnDownload = FindViewById<Button>(Resource.Id.btn_download);
            btnSubs = FindViewById<Button>(Resource.Id.btn_subs);
            btnPref = FindViewById<Button>(Resource.Id.btn_pref);
            btnProfile = FindViewById<Button>(Resource.Id.btn_profile);
            btnSupport = FindViewById<Button>(Resource.Id.btn_support);
            imgProfilePicture = FindViewById<ImageView>(Resource.Id.imgProfilePicture);
            txtFirstName = FindViewById<EditText>(Resource.Id.txtFirstName);
            txtLastName = FindViewById<EditText>(Resource.Id.txtLastName);
            txtNickname = FindViewById<EditText>(Resource.Id.txtNickname);
            txtEmail = FindViewById<TextView>(Resource.Id.txtEmail);
            txtBirthDate = FindViewById<EditText>(Resource.Id.txtBirthDate);
            txtHeight = FindViewById<EditText>(Resource.Id.txtHeight);
            txtWeight = FindViewById<EditText>(Resource.Id.txtWeight);
            birthDateAndTxt = FindViewById<EditText>(Resource.Id.datep);
            txtProfileTitle = FindViewById<TextView>(Resource.Id.txtProfileTitle);
            textFitnessLvlLabel = FindViewById<TextView>(Resource.Id.txtFitnessLevelLabel);
            txtFNameLabel = FindViewById<TextView>(Resource.Id.txtFNameLabel);
            txtLNameLabel = FindViewById<TextView>(Resource.Id.txtLNameLabel);
            txtNickLabel = FindViewById<TextView>(Resource.Id.txtNickLabel);
            txtEmailLabel = FindViewById<TextView>(Resource.Id.txtEmailLabel);
            txtBirthdateLabel = FindViewById<TextView>(Resource.Id.txtBirthDateLabel);
            txtHeightLabel = FindViewById<TextView>(Resource.Id.txtHeightLabel);
            txtWeightLabel = FindViewById<TextView>(Resource.Id.txtWeightLabel);
            genderLabel = FindViewById<TextView>(Resource.Id.genderLabel);

            btnSave = FindViewById<Button>(Resource.Id.btnSave);
            btnChangePass = FindViewById<Button>(Resource.Id.btnChangePassword);
            radioGroup = FindViewById<RadioGroup>(Resource.Id.genderRadioGroup);
            radioMale = FindViewById<RadioButton>(Resource.Id.genderMaleRadio);
            radioFemale = FindViewById<RadioButton>(Resource.Id.genderFemaleRadio);
            fitnessSpinner = FindViewById<MvxSpinner>(Resource.Id.profilePicker);

            // An expired role shows the expiry notice. Otherwise the notice is hidden, and it is
            // shown again with payment wording only during a grace period.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else
            {
                if (TvExpired != null)
                    TvExpired.Visibility = ViewStates.Gone;

                if(SecurityContext.IsGracePeriod)
                {
                    ShowAccountExpiredText("Update your payment information for uninterrupted service");
                }
            }
            // Kept invisible until a successful load. On a failed load the form stays hidden
            // behind the error message.
            mainFrameLayout.Visibility = ViewStates.Invisible;

            // TV devices are recorded under a fixed screen-size name. Other devices use the screen
            // layout bucket.
            if (Xamarin.Essentials.DeviceInfo.Idiom == Xamarin.Essentials.DeviceIdiom.TV)
            {
                SessionContext.ScreenSize = "FireTV";
            }
            else
            {
                SessionContext.ScreenSize = Session.ScreenLayout.ToString();
            }

            txtFirstName.SetBackgroundColor(Color.Black);
            txtLastName.SetBackgroundColor(Color.Black);
            txtBirthDate.SetBackgroundColor(Color.Black);
            txtHeight.SetBackgroundColor(Color.Black);
            txtWeight.SetBackgroundColor(Color.Black);
            txtNickname.SetBackgroundColor(Color.Black);
            birthDateAndTxt.SetBackgroundColor(Color.Black);


            // Save begins disabled. The edit, picker, radio, spinner and photo handlers turn it on
            // once something changes.
            btnSave.Enabled = false;

            // The email can be shown but not edited: it cannot be clicked, cannot take focus and
            // has no keyboard input type.
            txtEmail.Clickable = false;
            txtEmail.Focusable = false;
            txtEmail.InputType = InputTypes.Null;

            #region Setting fonts
            txtProfileTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtProfileTitle.SetTextColor(blue);
            txtFNameLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            txtLNameLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            txtNickLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            txtEmailLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            txtBirthdateLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            txtHeightLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            txtWeightLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            textFitnessLvlLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            genderLabel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            btnDownload.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnPref.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnProfile.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            btnSupport.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            txtFNameLabel.SetTextColor(blue);
            txtLNameLabel.SetTextColor(blue);
            txtNickLabel.SetTextColor(blue);
            txtEmailLabel.SetTextColor(blue);
            txtBirthdateLabel.SetTextColor(blue);
            txtFNameLabel.SetTextColor(blue);
            txtWeightLabel.SetTextColor(blue);
            genderLabel.SetTextColor(blue);
            txtHeightLabel.SetTextColor(blue);



            #endregion
            //date Picker
            txtBirthDate.InputType = InputTypes.ClassNumber;
            // The visible birth-date box is the one that opens the picker. txtBirthDate stays
            // hidden but is still filled by DisplayUI.
            birthDateAndTxt.Visibility = ViewStates.Visible;
            txtBirthDate.Visibility = ViewStates.Gone;

            // On non-normal screen layouts the Profile tab is highlighted with a top icon and
            // orange text. On normal layouts it is highlighted by swapping its background.
            if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
            {
                if (btnProfile != null)
                {
                    btnProfile.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.ContextCompat.GetDrawable(this, Resource.Drawable.nav_profile_over), null, null);
                    btnProfile.SetTextColor(Color.ParseColor("#f1511a"));
                }
            }
            else
            {
                btnProfile.SetBackgroundResource(Resource.Drawable.nav_profile_over);
            }

            // LoadData's continuation dismisses this dialog.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            LoadData();

        }
        /// <summary>
        /// Click handlers are attached here and detached in OnPause, so every pause/resume pair
        /// leaves one subscription on each, the birth-date handler included.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            ErrorHandling.Refresh += ErrorHandling_Refresh;
            btnChangePass.Click += BtnChange_Click;

            //date picker stuff
            birthDateAndTxt.Focusable = false;
            // Because the box cannot take focus, a tap is delivered as a click and opens the date
            // picker, not the keyboard.
            birthDateAndTxt.Click += BirthDateAndTxt_Click;

            // The handler is removed before it is added because DisplayUI also attaches it. This
            // keeps at most one subscription.
            fitnessSpinner.ItemSelected -= FitnessSpinner_ItemSelected;
            fitnessSpinner.ItemSelected += FitnessSpinner_ItemSelected;

            btnSave.Click += BtnSave_Click;
            imgProfilePicture.Click += ImgProfile_Click;
            // The base activity's picture view and this screen's picture view both open the same
            // photo-source dialog.
            IvProfilePicture.Click += ImgProfile_Click;
            btnDownload.Click += btnDownloadNav_Click;
            btnSubs.Click += btnSubs_Click;
            btnPref.Click += btnPref_Click;
            btnProfile.Click += btnProfile_Click;
            btnSupport.Click += btnSupport_Click;
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Once paused, this screen no longer reacts to error-refresh requests, so only a
            // visible screen reloads itself.
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
            btnChangePass.Click -= BtnChange_Click;
            btnSave.Click -= BtnSave_Click;
            btnDownload.Click -= btnDownloadNav_Click;
            btnSubs.Click -= btnSubs_Click;
            btnPref.Click -= btnPref_Click;
            btnProfile.Click -= btnProfile_Click;
            btnSupport.Click -= btnSupport_Click;
            fitnessSpinner.ItemSelected -= FitnessSpinner_ItemSelected;
            birthDateAndTxt.Click -= BirthDateAndTxt_Click;
            imgProfilePicture.Click -= ImgProfile_Click;
            IvProfilePicture.Click -= ImgProfile_Click;
        }

        /// <summary>
        /// Show only commits the fragment transaction. The following lines run straight away,
        /// before the user picks a date, so Save is enabled by the tap alone.
        /// </summary>
        private void BirthDateAndTxt_Click(object sender, EventArgs e)
        {
            var newFragment = new DatePickerFragment(VM);
            newFragment.Show(SupportFragmentManager, "datePicker");
            birthDateAndTxt.Text = VM.FormattedBirthDate;
            btnSave.Enabled = true;
        }
        /// <summary>
        /// Text, radio and focus handlers are removed here rather than in OnPause, since DisplayUI
        /// attaches them once per load and not once per resume.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            txtFirstName.AfterTextChanged -= text_AfterTextChanged;
            txtLastName.AfterTextChanged -= text_AfterTextChanged;
            txtEmail.AfterTextChanged -= textEmail_AfterTextChanged;
            txtHeight.AfterTextChanged -= textHeight_AfterTextChanged;
            txtWeight.AfterTextChanged -= textWeight_AfterTextChanged;
            txtNickname.AfterTextChanged -= text_AfterTextChanged;
            radioGroup.CheckedChange -= radioGroup_CheckedChange;
            imgProfilePicture.Click -= ImgProfile_Click;
            IvProfilePicture.Click -= ImgProfile_Click;
            txtFirstName.FocusChange -= TxtFirstName_FocusChange;
            txtLastName.FocusChange -= TxtLastName_FocusChange;
            txtHeight.FocusChange -= TxtHeight_FocusChange;
            txtWeight.FocusChange -= TxtWeight_FocusChange;
            txtNickname.FocusChange -= TxtNickname_FocusChange;
            // Ends the subscription made in OnCreate, using the stored token.
            messenger?.Unsubscribe<CloseSessionMessage>(token);
        }

        /// <summary>
        /// The request code is not checked; the static flags decide which source the result belongs
        /// to. A gallery result that is not Ok changes nothing and leaves IsOnGallery set. A camera
        /// result only enables Save.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (IsOnGallery)
            {
                if (resultCode == Result.Ok)
                {
                    // Builds a unique file name such as <guid>.png inside the app's personal
                    // folder and records the path.
                    var folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string localPath = System.IO.Path.Combine(folder, Guid.NewGuid().ToString() + ".png");

                    bitmapToSend = CameraPicHelper.GetThumbnail(this, data.Data);
                    localImageUrls.Add(localPath);

                    var stream = new MemoryStream();
                    // PNG is lossless, so Android ignores the quality argument and 0 does not
                    // degrade the image.
                    bitmapToSend.Compress(Bitmap.CompressFormat.Png, 0, stream);
                    // The same byte array becomes the large picture, the profile's picture and the
                    // small picture. A later save therefore uploads exactly what is shown.
                    SecurityContext.ProfilePictureBig = stream.ToArray();
                    VM.UserProfile.ProfilePic = SecurityContext.ProfilePictureBig;
                    SecurityContext.ProfilePicture = SecurityContext.ProfilePictureBig;

                    stream.Close();
                    stream.Dispose();

                    // Redraws the image view from the freshly stored picture bytes.
                    SetProfileBitmap(imgProfilePicture);
                    btnSave.Enabled = true;
                }
            }
            else if (IsOnCamera)
            {
                btnSave.Enabled = true;
            }
        }

        /// <summary>
        /// Reloads after the user asks to retry from the error message. Unlike LoadData, it always
        /// fetches, ignores the pending-pick flags and skips the app-version checks.
        /// </summary>
        void ErrorHandling_Refresh(object sender, bool e)
        {
            PopupHelper.ShowLoadingDialog(this, "Loading");

            Task.Run(() =>
            {
                VM.GetProfile();
            }).ContinueWith((task) =>
            {
                // When the session has failed an expectation, the user is logged out, the session
                // is cleared and the activity is finished. The error message is still queued in
                // that case.
                if (VM.HasException)
                {
                    if (SessionContext.HasExpectationFailed)
                    {
                        VM.Logout();
                        SecurityContext.Clear();
                        Finish();
                    }
                    RunOnUiThread(() =>
                    {
                        ShowErrorMessage();
                        PopupHelper.DismissLoadingDialog(this);
                    });
                    return;
                }
                // On success the form is filled and revealed, and the loading dialog from the
                // start of this method is dismissed.
                RunOnUiThread(() =>
                {
                    DisplayUI();
                    mainFrameLayout.Visibility = ViewStates.Visible;
                    PopupHelper.DismissLoadingDialog(this);
                });
            });
        }
        void FitnessSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Ignore the first item selection. Analytics to log after actual user's interaction
            if (isInitialLaunchSpinnerValue == false)
            {
                // Logs the chosen level's Id. From the second selection on, every change also
                // enables Save.
                analyticsService.LogClick("ProfileSelectFitnessLevelButton", VM.SelectedFitnessLevel.Id.ToString());

                btnSave.Enabled = true;
            }
            isInitialLaunchSpinnerValue = false; // This will be ignored on next change of selection.
        }
        /// <summary>
        /// The dialog's buttons come from a freshly inflated layout, so each new dialog gets its
        /// own handler set.
        /// </summary>
        void ImgProfile_Click(object sender, EventArgs e)
        {
            if (builderPic != null)
            {
                builderPic?.Cancel();
                builderPic?.Dismiss();
            }
            builderPic = new Dialog(this);
            var dialogView = LayoutInflater.Inflate(Resource.Layout.photo_popoup, null);
            // Android requires RequestFeature before any content is set, so this call must stay
            // ahead of SetContentView.
            builderPic.Window.RequestFeature(WindowFeatures.NoTitle);
            builderPic.SetContentView(dialogView);

            var btnTake = dialogView.FindViewById<Button>(Resource.Id.btnTakePhoto);
            var btnChoose = dialogView.FindViewById<Button>(Resource.Id.btnChoosePhoto);
            var btnCancel = dialogView.FindViewById<Button>(Resource.Id.btnCancel);

            btnTake.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            btnChoose.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            btnCancel.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);

            if (!btnTake.HasOnClickListeners)
            {
                btnTake.Click += BtnTakePhoto_Click;
            }
            if (!btnCancel.HasOnClickListeners)
            {
                btnCancel.Click += BtnCancel_Click;
            }
            if (!btnChoose.HasOnClickListeners)
            {
                btnChoose.Click += BtnChoose_Click;
            }

            builderPic.Show();


        }
        /// <summary>
        /// The flags are set so that, on return from the camera, LoadData skips refetching and
        /// DisplayUI keeps the picture. Save is enabled before any photo exists.
        /// </summary>
        private void BtnTakePhoto_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ProfileTakePhotoButton");

            PermissionHelper.CheckStoragePermissions(this);
            builderPic.Dismiss();
            VM.TakePictureCommand.Execute(null);
            IsOnCamera = true;
            IsOnGallery = false;
            btnSave.Enabled = true;
        }

        /// <summary>
        /// Opens the system chooser for any image type with request code 0. The result arrives in
        /// OnActivityResult, and IsOnGallery routes it to the gallery branch there.
        /// </summary>
        private void BtnChoose_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ProfileChoosePhotoButton");

            PermissionHelper.CheckStoragePermissions(this);
            builderPic.Dismiss();
            Intent intent = new Intent();
            intent.SetType("image/*");
            intent.SetAction(Intent.ActionGetContent);
            StartActivityForResult(Intent.CreateChooser(intent, "Select photo"), 0);
            IsOnGallery = true;
            IsOnCamera = false;
            btnSave.Enabled = true;
        }
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            builderPic.Dismiss();
        }
        /// <summary>
        /// Shared by the first-name, last-name and nickname boxes, and checks all three on every
        /// change. Empty text is never written to the model, so the model keeps the last non-empty
        /// value.
        /// </summary>
        void text_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtFirstName.Text))
            {
                txtFNameLabel.SetTextColor(errorRed);
            }
            else
            {
                VM.UserProfile.FirstName = txtFirstName.Text;
            }

            if (string.IsNullOrEmpty(txtLastName.Text))
            {
                txtLNameLabel.SetTextColor(errorRed);
            }
            else
            {
                VM.UserProfile.LastName = txtLastName.Text;
            }
            if (string.IsNullOrEmpty(txtNickname.Text))
            {
                txtNickLabel.SetTextColor(errorRed);
            }
            else
            {
                VM.UserProfile.Nickname = txtNickname.Text;
            }
            txtFNameLabel.SetTextColor(blue);
            txtLNameLabel.SetTextColor(blue);
            txtNickLabel.SetTextColor(blue);
            txtBirthdateLabel.SetTextColor(blue);
            txtHeightLabel.SetTextColor(blue);
            txtWeightLabel.SetTextColor(blue);
            txtEmailLabel.SetTextColor(blue);
            genderLabel.SetTextColor(blue);

            // Save follows only the box that changed. For example, clearing the first name
            // disables Save, and then typing into the nickname enables it again even though the
            // first name is still empty.
            var textCrtl = (EditText)sender;

            if (!string.IsNullOrEmpty(textCrtl.Text))
            {
                btnSave.Enabled = true;
            }
            else
            {
                btnSave.Enabled = false;
            }
        }

        /// <summary>
        /// The email box has no input type, so changes reach here when code sets its text. Each
        /// such change disables Save.
        /// </summary>
        void textEmail_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            btnSave.Enabled = false;
        }
        /// <summary>
        /// IsValidHeight decides the label colour. int.Parse then reads the text with the current
        /// culture, and any parse failure is caught and disables Save. For example, "180" sets
        /// Height to 180 and enables Save.
        /// </summary>
        void textHeight_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            var valid = ValidationHelper.IsValidHeight(txtHeight.Text);

            if (valid)
            {
                try
                {
                    txtHeightLabel.SetTextColor(blue);
                    VM.UserProfile.Height = int.Parse(txtHeight.Text);
                    btnSave.Enabled = true;
                }
                catch (Exception)
                {
                    btnSave.Enabled = false;
                }
            }
            else
            {
                txtHeightLabel.SetTextColor(errorRed);
                btnSave.Enabled = false;
            }
        }
        /// <summary>
        /// Weight is parsed with the invariant culture, matching how DisplayUI writes it, so "72.5"
        /// reads back as 72.5 on any locale. NumberStyles.Float allows no thousands separator, so
        /// "72,5" throws if the validator accepts it, and the catch disables Save.
        /// </summary>
        void textWeight_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            var valid = ValidationHelper.IsValidWeight(txtWeight.Text);

            if (valid)
            {
                try
                {
                    txtWeightLabel.SetTextColor(blue);

                    VM.UserProfile.Weight = double.Parse(txtWeight.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    btnSave.Enabled = true;
                }
                catch (Exception)
                {
                    btnSave.Enabled = false;
                }
            }
            else
            {
                txtWeightLabel.SetTextColor(errorRed);
                btnSave.Enabled = false;
            }
        }

        /// <summary>
        /// These five focus handlers move the cursor to the end of the text each time focus is
        /// gained or lost.
        /// </summary>
        void TxtNickname_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            txtNickname.SetSelection(txtNickname.Text.Length);
        }
        void TxtWeight_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            txtWeight.SetSelection(txtWeight.Text.Length);
        }
        void TxtHeight_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            txtHeight.SetSelection(txtHeight.Text.Length);
        }
        void TxtLastName_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            txtLastName.SetSelection(txtLastName.Text.Length);
        }
        void TxtFirstName_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            txtFirstName.SetSelection(txtFirstName.Text.Length);
        }
        /// <summary>
        /// Maps the checked radio id to a GenderType on the model and enables Save. An id matching
        /// neither button leaves the model unchanged.
        /// </summary>
        void radioGroup_CheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            int checkedId = e.CheckedId;

            if (radioMale.Id == checkedId)
            {
                radioFemale.Checked = false;
                radioMale.Checked = true;
                btnSave.Enabled = true;
                VM.UserProfile.Gender = GenderType.Male;

            }
            else if (radioFemale.Id == checkedId)
            {
                radioFemale.Checked = true;
                radioMale.Checked = false;
                btnSave.Enabled = true;
                VM.UserProfile.Gender = GenderType.Female;
            }

            EditableFactory factory = new EditableFactory();
        }

        void btnPref_Click(object sender, EventArgs e)
        {
            VM.ShowPreferencesCommand.Execute(null);
            // Remove this activity from the stack
            // So back button from subs screen will return not to this screen but to previous one
            Finish();
        }

        /// <summary>
        /// Runs the profile navigation command and then finishes this instance, so the screen that
        /// opens loads its own data.
        /// </summary>
        void btnProfile_Click(object sender, EventArgs e)
        {
            VM.ShowProfileCommand.Execute(null);
            // Remove this activity from the stack
            // So back button from subs screen will return not to this screen but to previous one
            Finish();

        }

        void btnSubs_Click(object sender, EventArgs e)
        {
            VM.ShowSubscriptionCommand.Execute(null);
            // Remove this activity from the stack
            // So back button from subs screen will return not to this screen but to previous one
            Finish();

        }

        /// <summary>
        /// The download tab runs the settings command.
        /// </summary>
        void btnDownloadNav_Click(object sender, EventArgs e)
        {
            VM.ShowSettingsCommand.Execute(null);
            // Remove this activity from the stack
            // So back button from subs screen will return not to this screen but to previous one
            Finish();

        }
        /// <summary>
        /// This button does not finish the activity, so going back from the password screen returns
        /// here.
        /// </summary>
        void BtnChange_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ProfileChangePasswordButton");

            VM.ShowChangePasswordCommand.Execute(null);

        }
        /// <summary>
        /// Sends whatever VM.UserProfile holds at this moment; the edit handlers have already
        /// written each change into it. The continuation runs on the UI thread because it touches
        /// views.
        /// </summary>
        void BtnSave_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ProfileSaveButton");

            PopupHelper.ShowLoadingDialog(this, "Loading");

            Task.Run(() =>
            {
                VM.SaveProfile(VM.UserProfile);
            }).ContinueWith((task) =>
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    if (VM.HasException)
                    {
                        // This path logs out through a message, whereas LoadData and
                        // ErrorHandling_Refresh call VM.Logout directly.
                        if (SessionContext.HasExpectationFailed)
                        {
                            MessageHelper.SendLogoutMessage();
                        }
                        else
                        {
                            ShowErrorMessage();
                        }
                        return;
                    }
                    if (IvProfilePicture != null)
                    {
                        SetProfileBitmap(imgProfilePicture);
                    }

                    // Clearing the flags after a successful save lets the next LoadData fetch from
                    // the server again.
                    IsOnCamera = false;
                    IsOnGallery = false;
                    Toast.MakeText(this, "Profile saved successfully.", ToastLength.Short).Show();
                    btnSave.Enabled = false;
                });
            });
        }
        void btnSupport_Click(object sender, EventArgs e)
        {
            // Uses the base view model's command instead of the profile view model's.
            baseViewModel.ShowSupportCommand.Execute(null);
            // Remove this activity from the stack
            // So back button from subs screen will return not to this screen but to previous one
            Finish();
        }

        /// <summary>
        /// Fetches only when no picture pick is pending or no profile exists yet. For example, on
        /// return from the camera with a profile already loaded, GetProfile is skipped and
        /// DisplayUI shows the profile held in memory.
        /// </summary>
        void LoadData()
        {
            Task.Run(() =>
            {
                if ((IsOnCamera == false && IsOnGallery == false) || VM.UserProfile == null)
                {
                    IsOnCamera = false;
                    IsOnGallery = false;
                    VM.GetProfile();
                }
            }).ContinueWith((task) =>
            {
                // The version checks run before the error check. An unsupported app version logs
                // out and closes the screen, even if the load succeeded.
                if (!SessionContext.IsAppVersionSupported)
                {
                    TriggerLogout();
                    Finish();
                    return;
                }

                if (!SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this);
                }

                // The error path behaves the same as in ErrorHandling_Refresh: the user is logged
                // out on a failed expectation, an error is shown, and the form stays hidden.
                if (VM.HasException)
                {
                    if (SessionContext.HasExpectationFailed)
                    {
                        VM.Logout();
                        SecurityContext.Clear();
                        Finish();
                    }
                    RunOnUiThread(() =>
                    {
                        ShowErrorMessage();
                        PopupHelper.DismissLoadingDialog(this);
                    });
                    return;
                }
                // DisplayUI posts its work to the UI thread. The reveal is posted after it from
                // the same background thread, so the form becomes visible only once it is filled.
                DisplayUI();
                RunOnUiThread(() =>
                {
                    mainFrameLayout.Visibility = ViewStates.Visible;
                    PopupHelper.DismissLoadingDialog(this);
                });
            });
        }

        /// <summary>
        /// Requires VM.UserProfile and its FitnessLevels to be set, since both are read directly.
        /// </summary>
        void DisplayUI()
        {
            RunOnUiThread(() =>
            {
                txtFirstName.Text = VM.UserProfile.FirstName;
                txtLastName.Text = VM.UserProfile.LastName;
                txtEmail.Text = VM.UserProfile.Email;
                txtBirthDate.Text = VM.FormattedBirthDate;
                txtHeight.Text = VM.UserProfile.Height.ToString();
                // An unset weight leaves the box with no text. Using the invariant culture lets
                // textWeight_AfterTextChanged parse the value back.
                txtWeight.Text = VM.UserProfile.Weight?.ToString(CultureInfo.InvariantCulture);
                txtNickname.Text = VM.UserProfile.Nickname;

                birthDateAndTxt.Text = VM.FormattedBirthDate;

                fitnessSpinner.ItemsSource = VM.UserProfile.FitnessLevels;
                // FindIndex gives -1 when FitnessLevelId matches no level in the list.
                var index = VM.UserProfile.FitnessLevels.FindIndex(i => i.Id == VM.UserProfile.FitnessLevelId);
                fitnessSpinner.SetSelection(index);
                // Any gender other than Male is shown as Female.
                if (VM.UserProfile.Gender == GenderType.Male)
                {
                    radioMale.Checked = true;
                    radioFemale.Checked = false;
                }
                else
                {
                    radioMale.Checked = false;
                    radioFemale.Checked = true;
                }
                if (VM.UserProfile != null && VM.UserProfile.FitnessLevels != null && VM.UserProfile.FitnessLevels.Count > 0)
                {
                    Console.WriteLine("Profile View: Fetched fitness level list");
                }

                // The labels show the unit of the stored numbers; the values are not converted.
                if (VM.UserProfile.IsMeasurementMetric == true)
                {
                    txtHeightLabel.Text = "HEIGHT(cm): ";
                    txtWeightLabel.Text = "STARTING WEIGHT(kg): ";
                }
                else
                {
                    txtHeightLabel.Text = "HEIGHT(inch): ";
                    txtWeightLabel.Text = "STARTING WEIGHT(lbs): ";
                }

                // While a pick is pending, the picked bytes already in SecurityContext are kept
                // instead of being overwritten with the profile's stored picture.
                if (IsOnCamera == false && IsOnGallery == false)
                {
                    SecurityContext.ProfilePictureBig = VM.UserProfile.ProfilePic;
                }

                SetProfileBitmap(imgProfilePicture);

                // Each handler is removed before it is added, so repeated loads leave one
                // subscription each. They are attached only after the fields are filled, so the
                // first fill neither writes back to the model nor enables Save.
                txtFirstName.AfterTextChanged -= text_AfterTextChanged;
                txtLastName.AfterTextChanged -= text_AfterTextChanged;
                txtEmail.AfterTextChanged -= textEmail_AfterTextChanged;
                txtHeight.AfterTextChanged -= textHeight_AfterTextChanged;
                txtWeight.AfterTextChanged -= textWeight_AfterTextChanged;
                txtNickname.AfterTextChanged -= text_AfterTextChanged;
                radioGroup.CheckedChange -= radioGroup_CheckedChange;
                fitnessSpinner.ItemSelected -= FitnessSpinner_ItemSelected;

                txtFirstName.AfterTextChanged += text_AfterTextChanged;
                txtLastName.AfterTextChanged += text_AfterTextChanged;
                txtEmail.AfterTextChanged += textEmail_AfterTextChanged;
                txtHeight.AfterTextChanged += textHeight_AfterTextChanged;
                txtWeight.AfterTextChanged += textWeight_AfterTextChanged;
                txtNickname.AfterTextChanged += text_AfterTextChanged;
                radioGroup.CheckedChange += radioGroup_CheckedChange;
                fitnessSpinner.ItemSelected += FitnessSpinner_ItemSelected;

                txtFirstName.FocusChange -= TxtFirstName_FocusChange;
                txtLastName.FocusChange -= TxtLastName_FocusChange;
                txtHeight.FocusChange -= TxtHeight_FocusChange;
                txtWeight.FocusChange -= TxtWeight_FocusChange;
                txtNickname.FocusChange -= TxtNickname_FocusChange;

                txtFirstName.FocusChange += TxtFirstName_FocusChange;
                txtLastName.FocusChange += TxtLastName_FocusChange;
                txtHeight.FocusChange += TxtHeight_FocusChange;
                txtWeight.FocusChange += TxtWeight_FocusChange;
                txtNickname.FocusChange += TxtNickname_FocusChange;
            });
        }

        /// <summary>
        /// Handles CloseSessionMessage. The picture is redrawn only when the message's UserRoleType
        /// is 2; all other messages are ignored.
        /// </summary>
        private void SetProfilePictureBitmap(CloseSessionMessage obj)
        {
            if (obj.UserRoleType == 2)
            {
                SetProfileBitmap(imgProfilePicture);
            }
        }

        /// <summary>
        /// Shows the shared error message under the screen name "Profile". A retry from it raises
        /// the Refresh event handled above.
        /// </summary>
        public void ShowErrorMessage()
        {
            ErrorHandling.ShowErrorMessage("Profile", this);
        }
    }
}
