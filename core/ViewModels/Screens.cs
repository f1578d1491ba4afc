using System;
using System.Net.Http;
using FenveTro.MVVM.Services;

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
    public class RegisterViewModel : BaseViewModel { }
    public class DashboardViewModel : BaseViewModel { }
    public class MyProgramViewModel : BaseViewModel { }
    public class WorkoutsViewModel : BaseViewModel { }
    public class ScoreCardViewModel : BaseViewModel { }
    public class GuideViewModel : BaseViewModel { }
    public class NutritionViewModel : BaseViewModel { }
    public class DdptvViewModel : BaseViewModel { }
    public class MessagesViewModel : BaseViewModel { }
    public class SettingsViewModel : BaseViewModel { }
}
