using System;
using System.Net.Http;
using FenveTro.MVVM.Services;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>Shown while the server is in maintenance.</summary>
    public class MaintenanceViewModel : BaseViewModel { }

    public class SubscriptionViewModel : BaseViewModel
    {
        /// <summary>True when the server has recorded this non-renewable purchase (so the store may consume it).</summary>
        public bool CheckNonRenewablePurchase(string purchaseToken)
        {
            try
            {
                var reply = ApiClient.Send<NonRenewableAnswer>(HttpMethod.Post, "api/subscription/nonrenewable", new { PurchaseToken = purchaseToken });
                return reply.Ok && reply.Body != null && reply.Body.IsConsumed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        class NonRenewableAnswer
        {
            public bool IsConsumed { get; set; }
        }
    }

    // Screens whose views come with later jobs; for now they are navigation targets.
    public class MyProgramViewModel : BaseViewModel { }
    public class ScoreCardViewModel : BaseViewModel { }
    public class GuideViewModel : BaseViewModel { }
    public class NutritionViewModel : BaseViewModel { }
    public class DdptvViewModel : BaseViewModel { }
    public class MessagesViewModel : BaseViewModel { }
    // Settings: the downloads limit (the view keeps it) and the commands to the screens behind it (in BaseViewModel).
    public class SettingsViewModel : BaseViewModel { }
    public class SupportViewModel : BaseViewModel { }
    public class CustomVideoDetailViewModel : BaseViewModel { }
    public class WorkoutsWeekPopupViewModel : BaseViewModel { }
    public class PreferencesViewModel : BaseViewModel { }

    /// <summary>A workout's details; the screen loads them with VideoId.</summary>
    public class VideosDetailViewModel : BaseViewModel
    {
        public int VideoId { get; set; }
        public int UserProgramVideoId { get; set; }
        public string PreviousSection { get; set; }
        public bool IsWeeklyGuide { get; set; }
    }

    public class LiveWorkoutDetailsViewModel : BaseViewModel
    {
        public int VideoId { get; set; }
    }

    public class ProgramSelectionViewModel : BaseViewModel
    {
        public bool IsFromDashboard { get; set; }
        public System.Collections.Generic.List<Models.ProgramModel> Programs { get; set; }
    }

    /// <summary>Shown when the program is finished; the parameter says it was opened from the dashboard.</summary>
    public class ChangeProgramViewModel : BaseViewModel, IMvxViewModel<bool>
    {
        public bool IsFromDashboard { get; set; }
        public void Prepare(bool parameter) => IsFromDashboard = parameter;
    }
}
