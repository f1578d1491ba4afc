using System;
using System.Net.Http;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The subscription screen: the user's status as the server works it out, gifts and store purchases.</summary>
    public class SubscriptionViewModel : BaseViewModel
    {
        public SubscriptionResult SubscriptionInfoResult { get; private set; }
        public bool HasUserGiftSubscription { get; private set; }

        /// <summary>
        /// Loads the status (GET api/subscription/status); the signed-in user's role, grace period and
        /// organization follow it. Blocks; SubscriptionInfoResult stays null without an answer.
        /// </summary>
        public void GetSubscriptionStatusInformation()
        {
            var status = Call<SubscriptionResult>(HttpMethod.Get, "api/subscription/status");
            SubscriptionInfoResult = status;
            if (status == null)
                return;
            SecurityContext.UserRoleType = status.UserRoleType ?? string.Empty;
            SecurityContext.IsGracePeriod = status.IsGracePeriod;
            SecurityContext.OrganizationName = status.OrganizationName;
            var userId = SecurityContext.UserId;
            var login = DBService.GetItem<Login>(x => x.UserId == userId && x.Token != null);
            if (login != null && login.UserRoleType != SecurityContext.UserRoleType)
            {
                login.UserRoleType = SecurityContext.UserRoleType;
                DBService.InsertUpdateItem(login);
            }
        }

        /// <summary>Someone gave this address a subscription (GET api/account/giftsubscription). Blocks.</summary>
        public void CheckUserPurchasedGiftSubscription(string email)
        {
            var answer = Call<GiftAnswer>(HttpMethod.Get, "api/account/giftsubscription?email=" + Uri.EscapeDataString(email?.Trim() ?? string.Empty));
            HasUserGiftSubscription = SessionContext.HasUserGiftSubscription = answer?.HasGiftSubscription == true;
        }

        /// <summary>A product tapped in the tier list: the view buys it through the store (BuyProductMessage).</summary>
        public IMvxCommand<FetchedProduct> BuyProductCommand => new MvxCommand<FetchedProduct>(product =>
        {
            if (product != null)
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new BuyProductMessage(this, product));
        });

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

        class GiftAnswer
        {
            public bool HasGiftSubscription { get; set; }
        }

        class NonRenewableAnswer
        {
            public bool IsConsumed { get; set; }
        }
    }
}
