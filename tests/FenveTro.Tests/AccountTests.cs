/*
 * Drives the account flows end to end. Each test starts the server replacement and launches the
 * device process against one data folder, then sends it commands and checks the screen dumps and
 * the server's store. Starting a second device on the same folder acts as a relaunch, which is how
 * the tests check what survives a restart.
 */
using System.Linq;
using Xunit;

namespace FenveTro.Tests
{
    public class AccountTests : AppTest
    {
        /// <summary>
        /// Other tests replay prefixes of this script: Take(2) passes the intro pages, Take(8)
        /// stops with the email typed, and Take(11) submits the email step. The height pickers 5
        /// and 7 are expected to store 67 (5 × 12 + 7).
        /// </summary>
        internal static readonly string[] SignUpToReferral =
        {
            "item introPager 3", "tap introPageButton2",
            "type etFirstName Carla", "type etLastName Diaz", "type etNickName Cee", "type etPhoneNumber 5551234567", "tap btnContinue",
            "type signup_step2_email_edittext carla@example.com", "type signup_step2_password_edittext Str0ngPass!",
            "type signup_step2_passwordconfirm_edittext Str0ngPass!", "tap signup_step2_continue_button", "tap btnYesMarketingEmail",
            "type datePicker 1990-03-07", "dialog positive", "tap signup_birth_continue_button",
            "tap tvMeasurement0", "item number_picker_0 5", "item number_picker_1 7", "dialog positive", "tap btnContinue",
            "type et_measurement 150", "tap btn_continue", "tap llGenderFemale",
            "tap rlReferralSources", "item picker 2", "dialog positive",
        };

        [Fact]
        public void LogInLowersTheEmailShowsTheServersReasonAndIsKeptAcrossRestarts()
        {
            StartServer();
            using (var device = StartDevice())
            {
                // On a first launch the login form is reached through backToLogin. The email is
                // typed in capitals so the test can check that the field lowers it. With no
                // password typed yet, the login button must still be disabled.
                device.Send("tap backToLogin", "type et_login_email ANNA@EXAMPLE.COM");
                var typed = device.Screen();
                Assert.Contains("#et_login_email \"anna@example.com\"", typed);
                Assert.Contains("#btn_login_login \"LOG IN\" [disabled]", typed);

                device.Send("type et_login_password wrongpass1", "tap btn_login_login");
                Assert.Contains("#tv_login_error \"Invalid email or password.\"", device.Screen());

                device.Send("type et_login_password Passw0rd!", "tap btn_login_login");
                Assert.StartsWith("activity: DashboardView", device.Screen());
            }
            // Same data folder, new process: opening straight on the dashboard shows the session
            // was kept.
            using (var device = StartDevice())
            {
                Assert.StartsWith("activity: DashboardView", device.Screen());
            }
        }

        [Fact]
        public void ForgotPasswordAnswersKnownEmailsAndRefusesOthers()
        {
            StartServer();
            using var device = StartDevice();
            // The unknown address gets a dialog, and the next step dismisses it before trying a
            // known address.
            device.Send("tap backToLogin", "tap tv_login_forgot_password", "type et_login_email nobody@example.com", "tap btn_forgot_password_send");
            Assert.Contains("dialog: Forgot Password", device.Screen());

            device.Send("dialog positive", "type et_login_email anna@example.com", "tap btn_forgot_password_send");
            Assert.Contains("#tv_forgot_password_done_title \"CHECK YOUR EMAIL\"", device.Screen());
            Assert.Equal("anna@example.com", Assert.Single(Store.Outbox).To);
        }

        [Fact]
        public void SignUpStepsRegisterAndLogInTheNewUserOnce()
        {
            StartServer();
            using (var device = StartDevice())
            {
                device.Send(SignUpToReferral.Take(2).ToArray());
                // A two-digit phone number is expected to be refused with a validation error.
                device.Send("type etFirstName Carla", "type etPhoneNumber 12");
                Assert.Contains("#tvValidationError", device.Screen());

                // A comma in the weight is its decimal point.
                device.Send(SignUpToReferral.Skip(2).Select(c => c == "type et_measurement 150" ? "type et_measurement 72,5" : c).ToArray());
                device.Send("tap btncontinue", "item rvPrograms 0");
                Assert.Contains("fragment: SignUpSubscriptionView", device.Screen());
                device.Send("item rvSubscriptions 0");
                Assert.Contains("toast: There was a problem with the purchase", device.Screen());
                // Logged in, the new user on the sign-up program (the seven-day challenge) is asked to choose a program.
                device.Send("tap textView20");
                Assert.StartsWith("activity: ProgramSelectionView", device.Screen());
            }
            // The store must hold the sign-up answers: a Trial role now, the typed birth date,
            // female as gender 1, height 67, and the comma-typed weight read as 72.5.
            var user = Store.FindByEmail("carla@example.com");
            Assert.Equal("Trial", user.RoleType(System.DateTime.UtcNow));
            Assert.Equal((1990, 3, 7), (user.Birthdate.Value.Year, user.Birthdate.Value.Month, user.Birthdate.Value.Day));
            Assert.Equal((1, 67, 72.5), (user.Gender, user.Height, user.Weight));

            // The server keeps the account while the app starts fresh, so the same email is
            // refused when the 11th command submits it.
            ClearAppData();
            using (var device = StartDevice())
            {
                device.Send(SignUpToReferral.Take(11).ToArray());
                Assert.Contains("An account has already been created with this email address.", device.Screen());
            }
        }

        [Fact]
        public void ChangePasswordChecksTheOldOneAndTheNewOneLogsIn()
        {
            using (var device = LoggedInDevice())
            {
                device.Send("item LlSideMenu 8", "tap btnProfileHome", "tap btnChangePassword",
                    "type changepassword_et_oldpass wrongOld1!", "type changepassword_et_newpass NewPassw0rd!",
                    "type changepassword_et_confpass NewPassw0rd!", "tap changepassword_btn_save");
                Assert.Contains("toast: Current password is wrong", device.Screen());

                // Only the old password is retyped; the new and confirm fields keep their values
                // from the failed attempt.
                device.Send("type changepassword_et_oldpass Passw0rd!", "tap changepassword_btn_save");
                var saved = device.Screen();
                Assert.StartsWith("activity: ProfileView", saved);
                Assert.Contains("toast: Password changed successfully.", saved);
                // Logging out makes the next launch open on the login screen. That is why the
                // relaunch below types credentials without tapping backToLogin.
                device.Send("item LlSideMenu 9", "dialog negative");
            }
            using (var device = StartDevice())
            {
                device.Send("type et_login_email anna@example.com", "type et_login_password NewPassw0rd!", "tap btn_login_login");
                Assert.StartsWith("activity: DashboardView", device.Screen());
            }
        }

        [Fact]
        public void LogOutFromTheSideMenuAsksThenReturnsToTheLoginScreen()
        {
            using (var device = LoggedInDevice())
            {
                // Side-menu item 9 asks before logging out, and the dialog's negative button is
                // the one that confirms it.
                device.Send("item LlSideMenu 9");
                Assert.Contains("Do you want to logout ?", device.Screen());
                device.Send("dialog negative");
                Assert.StartsWith("activity: LoginView", device.Screen());
            }
            using (var device = StartDevice())
            {
                Assert.StartsWith("activity: LoginView", device.Screen());
            }
        }
    }
}
