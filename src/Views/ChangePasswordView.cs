/*
 * Shows a dialog-styled activity where the user types the current password, a new one and a
 * confirmation, and hands them to a ChangePasswordViewModel. Every text change reruns validation,
 * which copies the three texts into the view model and enables the change button only when all are
 * filled, the new password passes the strength check and the confirmation matches. Click and text
 * handlers are attached in OnResume and detached in OnPause. Pressing change runs the view model's
 * command on a background task if a network is available, then reports the outcome on the UI
 * thread and, on success, opens the profile and closes.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.ViewModels.BluetoothDevices;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Listing orientation, screen size and keyboard changes stops Android from recreating the
    /// activity on rotation, so typed text and the setup done in OnCreate survive.
    /// </summary>
    [Activity(Label = "ChangePasswordView", Theme = "@style/CustomDialogTheme", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden))]
    public class ChangePasswordView : BaseOActivity
    {
        private static Color colorBlue = Color.ParseColor("#2ba9e0");
        private static Color colorDarkerGray = Color.ParseColor("#aaaaaa");
        private static Color colorTextFieldGray = Color.ParseColor("#3B4045");

        /// <summary>
        /// Taken from the base class in OnCreate. After the command runs, its IsSuccess and
        /// WrongPassword flags decide which message is shown.
        /// </summary>
        ChangePasswordViewModel viewModel;

        Button btnChange, btnCancel;
        View btnClose;
        EditText etNewPassword, etConfPassword, etOldPassword;
        TextView tvErrorLabel;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Android requires window features to be requested before SetContentView, so this call
            // must stay ahead of it.
            RequestWindowFeature(WindowFeatures.NoTitle);
            this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.ClearFlags(WindowManagerFlags.DimBehind);

            SetContentView(Resource.Layout.changepassword);
            // Touches outside the dialog are ignored, so only the cancel and close views or a
            // successful change end the activity.
            SetFinishOnTouchOutside(false);

            viewModel = (ChangePasswordViewModel)base.ViewModel;

            var displayMetrics = Resources.DisplayMetrics;
            var window = this.Window;
            var windowParams = window.Attributes;
            // Integer division sets the height to four fifths of the screen plus 35 pixels. A
            // 1920-pixel screen gives 1920 - 384 + 35 = 1571.
            windowParams.Height = displayMetrics.HeightPixels - displayMetrics.HeightPixels / 5 + 35;
            // Half the screen width, rounded up for odd widths: 1080 gives 540 and 1081 gives 541.
            windowParams.Width = displayMetrics.WidthPixels - displayMetrics.WidthPixels / 2;
            window.Attributes = windowParams;

            TextView title = FindViewById<TextView>(Resource.Id.changepassword_tv_title);
            TextView titleOldPassword = FindViewById<TextView>(Resource.Id.changepassword_et_oldpass_label);
            TextView titleNewPassword = FindViewById<TextView>(Resource.Id.changepassword_et_newpass_label);
            TextView titleConfPassword = FindViewById<TextView>(Resource.Id.changepassword_et_confpass_label);
            tvErrorLabel = FindViewById<TextView>(Resource.Id.changepassword_at_text);

            etOldPassword = FindViewById<EditText>(Resource.Id.changepassword_et_oldpass);
            etNewPassword = FindViewById<EditText>(Resource.Id.changepassword_et_newpass);
            etConfPassword = FindViewById<EditText>(Resource.Id.changepassword_et_confpass);

            btnChange = FindViewById<Button>(Resource.Id.changepassword_btn_save);
            btnCancel = FindViewById<Button>(Resource.Id.changepassword_btn_cancel);
            btnClose = FindViewById(Resource.Id.changepassword_btn_close);

            title.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            title.SetTextColor(colorBlue);

            titleOldPassword.SetTextColor(colorBlue);
            titleNewPassword.SetTextColor(colorBlue);
            titleConfPassword.SetTextColor(colorBlue);

            etOldPassword.SetBackgroundColor(colorTextFieldGray);
            etNewPassword.SetBackgroundColor(colorTextFieldGray);
            etConfPassword.SetBackgroundColor(colorTextFieldGray);

            etOldPassword.SetTextColor(Color.White);
            etNewPassword.SetTextColor(Color.White);
            etConfPassword.SetTextColor(Color.White);

            tvErrorLabel.SetTextColor(Color.DarkRed);
            // The button stays disabled until EtPassword_AfterTextChanged accepts all three
            // fields.
            btnChange.Enabled = false;
            tvErrorLabel.Visibility = ViewStates.Gone;
            tvErrorLabel.TextSize = 13;
        }

        protected override void OnPause()
        {
            base.OnPause();
            // These removals mirror the additions in OnResume, so each resume leaves exactly one
            // subscription per event and no handler runs while paused.
            btnChange.Click -= BtnChange_Click;
            btnCancel.Click -= BtnCancel_Click;
            btnClose.Click -= BtnCancel_Click;

            etOldPassword.AfterTextChanged -= EtPassword_AfterTextChanged;
            etNewPassword.AfterTextChanged -= EtPassword_AfterTextChanged;
            etConfPassword.AfterTextChanged -= EtPassword_AfterTextChanged;
        }

        protected override void OnResume()
        {
            base.OnResume();
            btnChange.Click += BtnChange_Click;
            btnCancel.Click += BtnCancel_Click;
            // The close view reuses the cancel handler, so both simply finish the activity.
            btnClose.Click += BtnCancel_Click;

            etOldPassword.AfterTextChanged += EtPassword_AfterTextChanged;
            etNewPassword.AfterTextChanged += EtPassword_AfterTextChanged;
            etConfPassword.AfterTextChanged += EtPassword_AfterTextChanged;
        }

        void BtnChange_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ProfileSavePasswordButton");

            // When offline, only a toast is shown and the command is not run.
            if (DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");
                // The command runs off the UI thread. The continuation runs after it whether it
                // succeeds or fails, and reads the result from the view model's flags.
                Task.Factory.StartNew(() =>
                {
                    viewModel.ChangePassword.Execute(null);
                }).ContinueWith((task) =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    if (viewModel.IsSuccess)
                    {
                        // The continuation is not guaranteed to run on the UI thread, so the field
                        // resets, toast and navigation are marshalled there.
                        RunOnUiThread(() =>
                        {
                            etOldPassword.Text = string.Empty;
                            etNewPassword.Text = string.Empty;
                            etConfPassword.Text = string.Empty;

                            Toast.MakeText(this, "Password changed successfully.", ToastLength.Short).Show();

                            // The profile is opened before Finish so the user lands on it when
                            // this dialog closes.
                            viewModel.ShowProfileCommand.Execute();
                            Finish();
                        });
                    }
                    else
                    {
                        RunOnUiThread(() =>
                        {
                            // A wrong current password gets its own toast and skips the generic
                            // error message.
                            if (!viewModel.IsSuccess && viewModel.WrongPassword)
                            {
                                Toast.MakeText(this, "Current password is wrong, please try again.", ToastLength.Short).Show();
                                return;
                            }

                            ErrorHandling.ShowErrorMessage("Change Password", this);
                        });
                    }
                });
            }
            else
            {
                RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, "Please check your internet connection.", ToastLength.Short).Show();
                    });
                return;
            }
        }

        void BtnCancel_Click(object sender, EventArgs e)
        {
            Finish();
        }

        void EtPassword_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            // If any field is empty, validation is skipped and the error label, button state and
            // view model values stay as they were.
            if (string.IsNullOrEmpty(etOldPassword.Text) ||
                    string.IsNullOrEmpty(etNewPassword.Text) ||
                    string.IsNullOrEmpty(etConfPassword.Text))
                return;

            etOldPassword.SetTextColor(colorDarkerGray);
            etNewPassword.SetTextColor(colorDarkerGray);
            etConfPassword.SetTextColor(colorDarkerGray);
            // An empty or null result means the new password passed the strength check. Any other
            // result is the message to display.
            string passwordValidation = ValidationHelper.CheckPasswordStrength(etNewPassword.Text);

            string status = string.Empty;
            // A strength failure takes priority over a mismatch. The match test trims both texts,
            // so "abc " matches "abc".
            if (!string.IsNullOrEmpty(passwordValidation))
                status = passwordValidation;
            else if (!etConfPassword.Text.Trim().Equals(etNewPassword.Text.Trim()))
                status = "Confirmation password should be the same as your new password.";

            if (!string.IsNullOrEmpty(status))
            {
                tvErrorLabel.Text = status;
                tvErrorLabel.Visibility = ViewStates.Visible;
                btnChange.Enabled = false;
            }
            else
            {
                // Only accepted input reaches the view model, and it is stored untrimmed even
                // though the match test compared trimmed text.
                viewModel.UserPassword = etOldPassword.Text;
                viewModel.NewUserPassword = etNewPassword.Text;
                viewModel.NewPasswordConfirmation = etConfPassword.Text;
                tvErrorLabel.Visibility = ViewStates.Gone;
                btnChange.Enabled = true;
            }
        }
    }
}
