using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>
    /// Base of the app's view models: services, the side-menu navigation commands, the version
    /// check, logout and the upload of cached workouts. Views also create it directly.
    /// </summary>
    public class BaseViewModel : MvxViewModel
    {
        protected const string ConnectionErrorText = "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.";
        protected const string ServerErrorText = "We are experiencing a problem. Please try again later.";

        IMvxNavigationService navigationService;
        IDatabaseService dbService;
        string errorBaseText;

        public IMvxNavigationService NavigationService => navigationService ??= Mvx.IoCProvider.Resolve<IMvxNavigationService>();

        public IDatabaseService DBService => dbService ??= Mvx.IoCProvider.Resolve<IDatabaseService>();

        public string ErrorBaseText
        {
            get => errorBaseText;
            set => SetProperty(ref errorBaseText, value);
        }

        public IMvxCommand ShowDashboardCommand => NavigateCommand<DashboardViewModel>();
        public IMvxCommand ShowMyProgramCommand => NavigateCommand<MyProgramViewModel>();
        public IMvxCommand ShowWorkoutCommand => NavigateCommand<WorkoutsViewModel>();
        public IMvxCommand ShowScorecard => NavigateCommand<ScoreCardViewModel>();
        public IMvxCommand ShowGuideCommand => NavigateCommand<GuideViewModel>();
        public IMvxCommand ShowNutritionCommand => NavigateCommand<NutritionViewModel>();
        public IMvxCommand ShowDdptvCommand => NavigateCommand<DdptvViewModel>();
        public IMvxCommand ShowMessagesCommand => NavigateCommand<MessagesViewModel>();
        public IMvxCommand ShowSettingsCommand => NavigateCommand<SettingsViewModel>();
        public IMvxCommand ShowSubscriptionCommand => NavigateCommand<SubscriptionViewModel>();

        IMvxCommand NavigateCommand<TViewModel>() where TViewModel : IMvxViewModel =>
            new MvxCommand(() => NavigationService.Navigate<TViewModel>());

        /// <summary>
        /// Asks the server about this app version. True when it answered: SessionContext then says
        /// whether the version is supported and whether a newer one exists. False with an error
        /// text when it did not answer; false in maintenance, after opening the maintenance screen.
        /// Blocks: call it off the main thread.
        /// </summary>
        public bool GetVersionCheckParams(string platform, string appVersion)
        {
            SessionContext.AppVersion = appVersion;
            VersionCheckModel check;
            try
            {
                var path = "api/app/version?platform=" + Uri.EscapeDataString(platform ?? "android") + "&version=" + Uri.EscapeDataString(appVersion ?? string.Empty);
                var reply = ApiClient.Send<VersionCheckModel>(HttpMethod.Get, path);
                check = reply.Body;
                if (!reply.Ok || check == null)
                {
                    SetErrorText(ServerErrorText);
                    return false;
                }
            }
            catch (Exception)
            {
                SetErrorText(ConnectionErrorText);
                return false;
            }

            if (check.IsMaintenance)
            {
                SetErrorText(check.Message);
                EnterMaintenance();
                return false;
            }
            SessionContext.IsMaintenanceMode = false;
            SessionContext.IsAppVersionSupported = check.IsSupported;
            SessionContext.IsVersionUpdateAvailable = check.IsSupported && !check.IsMostRecent;
            return true;
        }

        protected virtual void SetErrorText(string text) => ErrorBaseText = text;

        // Opens the maintenance screen once per maintenance period.
        protected void EnterMaintenance()
        {
            if (!SessionContext.IsMaintenanceMode)
            {
                SessionContext.IsMaintenanceMode = true;
                NavigationService.Navigate<MaintenanceViewModel>();
            }
        }

        /// <summary>Ends the session on the server and on the device, then shows the login screen.</summary>
        public async Task Logout()
        {
            try
            {
                if (!string.IsNullOrEmpty(SecurityContext.Token))
                {
                    await Task.Run(() => ApiClient.Send<object>(HttpMethod.Post, "api/account/logout"));
                }
            }
            catch (Exception)
            {
                // Offline: the token is forgotten here anyway.
            }
            foreach (var login in DBService.GetItems<Login>(x => x.Token != null))
            {
                login.Token = null;
                DBService.InsertUpdateItem(login);
            }
            SecurityContext.Token = null;
            await NavigationService.Navigate<LoginViewModel>();
        }

        /// <summary>Uploads one cached workout; it leaves the cache once the server has it.</summary>
        public async Task SynchronizeWorkoutData(WorkoutsCache item)
        {
            try
            {
                var reply = await Task.Run(() => ApiClient.Send<object>(HttpMethod.Post, "api/workouts/session", item.Data ?? "{}"));
                if (reply.Ok)
                {
                    DBService.DeleteItem(item);
                }
            }
            catch (Exception)
            {
                // Kept for the next synchronization.
            }
        }
    }
}
