using System;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross.Commands;

namespace FenveTro.MVVM.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        string email;
        string password;
        string errorText;

        public string Email { get => email; set => SetProperty(ref email, value); }

        public string Password { get => password; set => SetProperty(ref password, value); }

        public string ErrorText { get => errorText; set => SetProperty(ref errorText, value); }

        // Forgot password: the address to send the reset to, and whether the server took it.
        public string ForgotEmail { get; set; }
        public bool IsSuccess { get; private set; }

        /// <summary>Asks the server to send a password reset to ForgotEmail (POST api/account/forgotpassword). Blocks.</summary>
        public IMvxCommand ForgotPassword => new MvxCommand(() =>
        {
            IsSuccess = false;
            if (!ForgotEmail.IsValidEmailAddress())
            {
                ErrorText = "Please enter a valid email address.";
                return;
            }
            try
            {
                var reply = ApiClient.Send<LoginResultModel>(HttpMethod.Post, "api/account/forgotpassword", new { Email = ForgotEmail.Trim() });
                IsSuccess = reply.Ok;
                ErrorText = reply.Ok ? string.Empty : reply.Body?.Reason ?? ServerErrorText;
            }
            catch (Exception)
            {
                ErrorText = ConnectionErrorText;
            }
        });

        /// <summary>The server's answer to the last login; null when it did not answer.</summary>
        public LoginResultModel LoginResult { get; private set; }

        public bool IsAuthorized { get; private set; }

        public void Init(string email)
        {
            ErrorText = string.Empty;
            if (!string.IsNullOrWhiteSpace(email))
            {
                Email = email;
            }
        }

        protected override void SetErrorText(string text)
        {
            base.SetErrorText(text);
            ErrorText = text;
        }

        /// <summary>A user still logged in on this device (stored token) is signed in again.</summary>
        public void CheckIfLoggedIn()
        {
            var login = DBService.GetItem<Login>(x => x.Token != null && x.Token != "");
            IsAuthorized = login != null;
            if (IsAuthorized)
            {
                SecurityContext.SignIn(login);
            }
        }

        public string GetRememberMeEmail() => DBService.GetItem<LatestLogin>().Email;

        /// <summary>
        /// Logs in with Email and Password (POST api/account/login). Blocks: call it off the main
        /// thread. Afterwards IsAuthorized, LoginResult and ErrorText tell the outcome.
        /// </summary>
        public void DoLogin()
        {
            LoginResult = null;
            IsAuthorized = false;
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
            {
                ErrorText = "Please enter your email and password.";
                return;
            }

            ApiClient.Reply<LoginResultModel> reply;
            try
            {
                reply = ApiClient.Send<LoginResultModel>(HttpMethod.Post, "api/account/login",
                    new { Email = Email.Trim(), Password, SessionContext.AppVersion, Platform = "android" });
            }
            catch (Exception)
            {
                ErrorText = ConnectionErrorText;
                return;
            }

            if (reply.Status == 503)
            {
                LoginResult = new LoginResultModel { PassedVersionControl = true, Reason = reply.Body?.Reason ?? ServerErrorText };
                ErrorText = LoginResult.Reason;
                EnterMaintenance();
                return;
            }
            LoginResult = reply.Body;
            if (LoginResult == null)
            {
                ErrorText = ServerErrorText;
                return;
            }
            if (!LoginResult.PassedVersionControl)
            {
                SessionContext.IsAppVersionSupported = false;
                ErrorText = LoginResult.Reason;
                return;
            }
            if (!reply.Ok || LoginResult.User == null || string.IsNullOrEmpty(LoginResult.Token))
            {
                ErrorText = LoginResult.Reason ?? ServerErrorText;
                return;
            }

            SessionContext.IsAppVersionSupported = true;
            SessionContext.IsVersionUpdateAvailable = !LoginResult.IsMostRecentVer;
            SaveLogin(LoginResult);
            ErrorText = string.Empty;
            IsAuthorized = true;
        }

        // One stored login per user; only the one that just logged in keeps a token.
        void SaveLogin(LoginResultModel result)
        {
            var user = result.User;
            foreach (var other in DBService.GetItems<Login>(x => x.Token != null))
            {
                other.Token = null;
                DBService.InsertUpdateItem(other);
            }
            var userName = user.Email;
            var login = DBService.GetItem<Login>(x => x.UserName == userName) ?? new Login();
            login.UserName = userName;
            login.UserId = user.Id;
            login.Email = user.Email;
            login.Name = user.Name;
            login.Nickname = user.Nickname;
            login.UserRoleType = user.UserRoleType;
            login.IsSignupCompleted = user.IsSignupCompleted;
            login.Gender = user.Gender;
            login.Age = user.Age;
            login.Weight = user.Weight;
            login.Token = result.Token;
            DBService.InsertUpdateItem(login);

            var latest = DBService.GetItem<LatestLogin>();
            latest.Email = user.Email;
            latest.LoginDate = DateTime.UtcNow;
            DBService.InsertUpdateItem(latest);

            SecurityContext.SignIn(login);
            // The points hub learns the user from the connection's token: the session's client connects
            // again with its handler; only a failed connect leaves the next screen to register it anew.
            try
            {
                SessionContext.PointsClient?.Connect().Wait();
            }
            catch (Exception)
            {
                SessionContext.IsRegisteredSignalRService = false;
            }
        }

        public Task NavigateToDashboard() => NavigationService.Navigate<DashboardViewModel>();
    }
}
