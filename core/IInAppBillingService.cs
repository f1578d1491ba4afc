using System;
using System.Threading.Tasks;
using FenveTro.MVVM.ViewModels;

namespace FenveTro.MVVM
{
    /// <summary>
    /// Store billing, implemented per platform. TRequest is the purchase record sent on to the server.
    /// </summary>
    public interface IInAppBillingService<TRequest>
    {
        Task<string> QueryInventoryAsync(string productId);
        Task<Tuple<TRequest, string>> PurchaseItem(string productId, int itemType, string payload);
        Task<bool> WasItemPurchased(string productId);
        Task<Tuple<bool, string>> QueryAndConsumeNonRenewable(SubscriptionViewModel vm);
        Task<Tuple<TRequest, string>> CheckRestorePurchase();
    }
}
