// Stand-in for Plugin.InAppBilling (not the program): the store answers unpaid (no products, no purchases, purchases cancelled). Only a test's own call may set otherwise, through InAppBillingTestStore.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling
    {
        static readonly IInAppBilling current = new InAppBillingImplementation();
        public static IInAppBilling Current => current;
    }

    // Test hook (not part of the plugin): what the stand-in store offers and owns.
    public static class InAppBillingTestStore
    {
        public static readonly List<(ItemType Type, InAppBillingProduct Product)> Products = new List<(ItemType, InAppBillingProduct)>();
        public static readonly List<(ItemType Type, InAppBillingPurchase Purchase)> Purchases = new List<(ItemType, InAppBillingPurchase)>();
        public static bool CanConnect { get; set; } = true;
        public static Func<string, ItemType, string, InAppBillingPurchase> OnPurchase { get; set; }
        public static void Reset() { Products.Clear(); Purchases.Clear(); CanConnect = true; OnPurchase = null; }
    }

    public class InAppBillingImplementation : IInAppBilling
    {
        // The stand-in store answers at once, so no purchase waits on an activity result.
        public static void HandleActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data) { }
        public Task<bool> ConnectAsync() => Task.FromResult(InAppBillingTestStore.CanConnect);
        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            lock (InAppBillingTestStore.Products)
                return Task.FromResult<IEnumerable<InAppBillingProduct>>(InAppBillingTestStore.Products
                    .Where(p => p.Type == itemType && (productIds == null || productIds.Length == 0 || productIds.Contains(p.Product.ProductId)))
                    .Select(p => p.Product).ToList());
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            lock (InAppBillingTestStore.Purchases)
                return Task.FromResult<IEnumerable<InAppBillingPurchase>>(InAppBillingTestStore.Purchases
                    .Where(p => p.Type == itemType).Select(p => p.Purchase).ToList());
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
        {
            // productId need not be among Products: whatever OnPurchase returns is recorded as
            // owned, unlike a real store, which sells only the products it lists.
            var purchase = InAppBillingTestStore.OnPurchase?.Invoke(productId, itemType, payload);
            if (purchase == null)
                return Task.FromException<InAppBillingPurchase>(new InAppBillingPurchaseException(PurchaseError.UserCancelled));
            lock (InAppBillingTestStore.Purchases)
                InAppBillingTestStore.Purchases.Add((itemType, purchase));
            return Task.FromResult(purchase);
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken)
        {
            lock (InAppBillingTestStore.Purchases)
            {
                var i = InAppBillingTestStore.Purchases.FindIndex(p => p.Purchase.ProductId == productId && p.Purchase.PurchaseToken == purchaseToken);
                if (i < 0)
                    return Task.FromException<InAppBillingPurchase>(new InAppBillingPurchaseException(PurchaseError.ItemUnavailable));
                var p = InAppBillingTestStore.Purchases[i].Purchase;
                InAppBillingTestStore.Purchases.RemoveAt(i);
                return Task.FromResult(p);
            }
        }
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseError
    {
        BillingUnavailable, ItemUnavailable, UserCancelled, AppStoreUnavailable, PaymentNotAllowed, PaymentInvalid
    }

    public class InAppBillingPurchaseException : Exception
    {
        public PurchaseError PurchaseError { get; }
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString()) { PurchaseError = error; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);
        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken);
    }

    public class InAppBillingProduct
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
        public long MicrosPrice { get; set; }
        public string LocalizedIntroductoryPrice { get; set; }
        public long MicrosIntroductoryPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public string Payload { get; set; }
    }
}
