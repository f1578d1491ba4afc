using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Resources;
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
        protected const string ConnectionErrorText = Texts.ConnectionError;
        protected const string ServerErrorText = Texts.ServerError;

        IMvxNavigationService navigationService;
        IDatabaseService dbService;
        string errorBaseText;
        bool hasException;

        public IMvxNavigationService NavigationService => navigationService ??= Mvx.IoCProvider.Resolve<IMvxNavigationService>();

        public IDatabaseService DBService => dbService ??= Mvx.IoCProvider.Resolve<IDatabaseService>();

        public string ErrorBaseText
        {
            get => errorBaseText;
            set => SetProperty(ref errorBaseText, value);
        }

        /// <summary>The last server call failed (no answer or a refused request).</summary>
        public bool HasException { get => hasException; set => SetProperty(ref hasException, value); }

        /// <summary>The last failure is one to show as an error (not an ended session).</summary>
        public bool ServerError { get; protected set; }

        /// <summary>
        /// A server call that records its outcome: the answer's body when it succeeded, else null
        /// with HasException set (and SessionContext.HasExpectationFailed when the session is no
        /// longer valid). Blocks: call it off the main thread.
        /// </summary>
        protected T Call<T>(HttpMethod method, string path, object body = null) where T : class
        {
            try
            {
                var reply = ApiClient.Send<T>(method, path, body);
                SessionContext.HasExpectationFailed = reply.Status == 401 || reply.Status == 417;
                if (reply.Ok)
                {
                    HasException = ServerError = false;
                    return reply.Body;
                }
            }
            catch (Exception)
            {
                SessionContext.HasExpectationFailed = false;
            }
            ServerError = !SessionContext.HasExpectationFailed;
            HasException = true;
            return null;
        }

        /// <summary>
        /// A request answered only with done or a refusal: null when done, else why not (the server's
        /// Reason, or the connection error). Sets HasException; status is 0 without an answer. Blocks.
        /// </summary>
        protected string Submit(HttpMethod method, string path, object body, out int status)
        {
            status = 0;
            try
            {
                var reply = ApiClient.Send<ReasonAnswer>(method, path, body);
                status = reply.Status;
                HasException = !reply.Ok;
                return reply.Ok ? null : reply.Body?.Reason ?? ServerErrorText;
            }
            catch (Exception)
            {
                HasException = true;
                return ConnectionErrorText;
            }
        }

        /// <summary>The user's program weeks for calendar reminders (empty when the server does not answer).</summary>
        public async Task<ProgramForReminderModel> GetUserProgramForCalendarReminder()
        {
            var program = await Task.Run(() => Call<UserProgramModel>(HttpMethod.Get, "api/program/my"));
            var result = new ProgramForReminderModel();
            if (program?.UserProgramWeeks != null)
            {
                var today = DateTime.Now.Date;
                result.UserProgramWeeks = program.UserProgramWeeks.Where(w => w.ProgramVideos.Any(v => v.StartedOn.Date >= today)).ToList();
            }
            return result;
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
        public IMvxCommand ShowProfileCommand => NavigateCommand<ProfileViewModel>();
        public IMvxCommand ShowPreferencesCommand => NavigateCommand<PreferencesViewModel>();
        public IMvxCommand ShowSupportCommand => NavigateCommand<SupportViewModel>();
        public IMvxCommand ShowMeasureCommand => NavigateCommand<MeasurementsViewModel>();
        public IMvxCommand ShowStatsCommand => NavigateCommand<StatsViewModel>();
        public IMvxCommand ShowProgressPicsCommand => NavigateCommand<ProgressPicsViewModel>();
        public IMvxCommand ShowLeaderboardCommand => NavigateCommand<LeaderboardViewModel>();
        public IMvxCommand ShowPrizesCommand => NavigateCommand<PrizesViewModel>();
        public IMvxCommand ShowPrizesBaseCommand => NavigateCommand<PrizesViewModel>();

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
                // The token is read before the first await, so a caller that clears the
                // SecurityContext without awaiting still logs this session out.
                var token = SecurityContext.Token;
                if (!string.IsNullOrEmpty(token))
                {
                    await Task.Run(() => ApiClient.Send<object>(HttpMethod.Post, "api/account/logout", token: token));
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

        /// <summary>The server recorded the last store receipt sent.</summary>
        public bool IsPurchaseBaseCompleted { get; protected set; }

        /// <summary>The last receipt did not get through (no answer or refused; ErrorBaseText says why).</summary>
        public bool HasReceiptBaseException { get; protected set; }

        /// <summary>Sends a Google Play purchase to the server (POST api/subscription/googleplay). Blocks.</summary>
        public void SendGooglePlayReceipt(GooglePlayRequestModel receipt) => SendReceipt("api/subscription/googleplay", receipt);

        /// <summary>Sends an Amazon purchase to the server (POST api/subscription/amazon). Blocks.</summary>
        public void SendAmazonStoreReceipt(AmazonStoreRequestModel receipt) => SendReceipt("api/subscription/amazon", receipt);

        void SendReceipt(string path, object receipt)
        {
            IsPurchaseBaseCompleted = false;
            HasReceiptBaseException = true;
            try
            {
                var reply = ApiClient.Send<ReasonAnswer>(HttpMethod.Post, path, receipt ?? new object());
                IsPurchaseBaseCompleted = reply.Ok;
                HasReceiptBaseException = !reply.Ok;
                ErrorBaseText = reply.Ok ? string.Empty : reply.Body?.Reason ?? ServerErrorText;
            }
            catch (Exception)
            {
                ErrorBaseText = ConnectionErrorText;
            }
        }

        /// <summary>
        /// Loads the subscription products of a store (2: Google Play) into SessionContext.FetchedProductList
        /// (GET api/subscription/products). Blocks; throws InvalidOperationException when the server does not answer.
        /// </summary>
        public void GetProductListBase(int mobileType)
        {
            var products = Call<List<FetchedProduct>>(HttpMethod.Get, "api/subscription/products?mobileType=" + mobileType);
            SessionContext.FetchedProductList = products ?? throw new InvalidOperationException(ServerErrorText);
        }

        // The body of a refused request.
        protected class ReasonAnswer
        {
            public string Reason { get; set; }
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
