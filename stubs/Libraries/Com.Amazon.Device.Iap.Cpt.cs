// Stand-in for Amazon In-App Purchasing's cross-platform plugin (com.amazon.device.iap.cpt) (not the program): the store answers unpaid (no user data, no products, purchases fail, nothing to restore). Only a test's own call may set otherwise, through AmazonIapTestStore. Answers reach the listeners on the main looper, as the store's broadcast does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Android.OS;

namespace com.amazon.device.iap.cpt
{
    // Test hook (not part of the plugin): the signed-in store user and what they own.
    public static class AmazonIapTestStore
    {
        public static AmazonUserData UserData { get; set; }
        public static readonly List<PurchaseReceipt> Receipts = new List<PurchaseReceipt>();
        public static Func<string, PurchaseReceipt> OnPurchase { get; set; }
        public static readonly List<(string ReceiptId, string FulfillmentResult)> Fulfilled = new List<(string, string)>();
        public static void Reset() { UserData = null; lock (Receipts) Receipts.Clear(); OnPurchase = null; lock (Fulfilled) Fulfilled.Clear(); }
    }

    public class AmazonException : Exception
    {
        public AmazonException(string message) : base(message) { }
    }

    public abstract class Jsonable
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        public string ToJson() => JsonSerializer.Serialize(this, GetType(), options);
    }

    public sealed class RequestOutput : Jsonable { public string RequestId { get; set; } }
    public sealed class SkuInput : Jsonable { public string Sku { get; set; } }
    public sealed class SkusInput : Jsonable { public List<string> Skus { get; set; } }
    public sealed class ResetInput : Jsonable { public bool Reset { get; set; } }
    public sealed class NotifyFulfillmentInput : Jsonable { public string ReceiptId { get; set; } public string FulfillmentResult { get; set; } }
    public sealed class AmazonUserData : Jsonable { public string UserId { get; set; } public string Marketplace { get; set; } }

    public sealed class PurchaseReceipt : Jsonable
    {
        public string ReceiptId { get; set; }
        public long CancelDate { get; set; }
        public long PurchaseDate { get; set; }
        public string Sku { get; set; }
        public string ProductType { get; set; }
    }

    public sealed class GetUserDataResponse : Jsonable { public string RequestId { get; set; } public AmazonUserData AmazonUserData { get; set; } public string Status { get; set; } }
    public sealed class PurchaseResponse : Jsonable { public string RequestId { get; set; } public AmazonUserData AmazonUserData { get; set; } public PurchaseReceipt PurchaseReceipt { get; set; } public string Status { get; set; } }
    public sealed class GetProductDataResponse : Jsonable { public string RequestId { get; set; } public List<string> UnavailableSkus { get; set; } public string Status { get; set; } }
    public sealed class GetPurchaseUpdatesResponse : Jsonable { public string RequestId { get; set; } public AmazonUserData AmazonUserData { get; set; } public List<PurchaseReceipt> Receipts { get; set; } public string Status { get; set; } public bool HasMore { get; set; } }

    public delegate void GetUserDataResponseDelegate(GetUserDataResponse eventName);
    public delegate void PurchaseResponseDelegate(PurchaseResponse eventName);
    public delegate void GetProductDataResponseDelegate(GetProductDataResponse eventName);
    public delegate void GetPurchaseUpdatesResponseDelegate(GetPurchaseUpdatesResponse eventName);

    public interface IAmazonIapV2
    {
        RequestOutput GetUserData();
        RequestOutput Purchase(SkuInput skuInput);
        RequestOutput GetProductData(SkusInput skusInput);
        RequestOutput GetPurchaseUpdates(ResetInput resetInput);
        void NotifyFulfillment(NotifyFulfillmentInput notifyFulfillmentInput);
        void AddGetUserDataResponseListener(GetUserDataResponseDelegate responseDelegate);
        void RemoveGetUserDataResponseListener(GetUserDataResponseDelegate responseDelegate);
        void AddPurchaseResponseListener(PurchaseResponseDelegate responseDelegate);
        void RemovePurchaseResponseListener(PurchaseResponseDelegate responseDelegate);
        void AddGetProductDataResponseListener(GetProductDataResponseDelegate responseDelegate);
        void RemoveGetProductDataResponseListener(GetProductDataResponseDelegate responseDelegate);
        void AddGetPurchaseUpdatesResponseListener(GetPurchaseUpdatesResponseDelegate responseDelegate);
        void RemoveGetPurchaseUpdatesResponseListener(GetPurchaseUpdatesResponseDelegate responseDelegate);
    }

    public sealed class AmazonIapV2Impl : IAmazonIapV2
    {
        public static IAmazonIapV2 Instance { get; } = new AmazonIapV2Impl();
        readonly List<GetUserDataResponseDelegate> userData = new List<GetUserDataResponseDelegate>();
        readonly List<PurchaseResponseDelegate> purchase = new List<PurchaseResponseDelegate>();
        readonly List<GetProductDataResponseDelegate> productData = new List<GetProductDataResponseDelegate>();
        readonly List<GetPurchaseUpdatesResponseDelegate> updates = new List<GetPurchaseUpdatesResponseDelegate>();
        AmazonIapV2Impl() { }

        static RequestOutput Answer<T>(List<T> listeners, Func<string, Action<T>> make) where T : Delegate
        {
            var id = Guid.NewGuid().ToString();
            var call = make(id);
            new Handler(Looper.MainLooper).Post(() => { T[] all; lock (listeners) all = listeners.ToArray(); foreach (var l in all) call(l); });
            return new RequestOutput { RequestId = id };
        }

        public RequestOutput GetUserData()
        {
            var user = AmazonIapTestStore.UserData;
            return Answer(userData, id => { var r = new GetUserDataResponse { RequestId = id, AmazonUserData = user, Status = user == null ? "FAILED" : "SUCCESSFUL" }; return l => l(r); });
        }

        public RequestOutput Purchase(SkuInput skuInput)
        {
            var user = AmazonIapTestStore.UserData;
            // A purchase succeeds only when a test has set both a user and OnPurchase, and
            // OnPurchase returns a receipt. No purchase dialog is shown, unlike the real store,
            // which shows its own purchase screen.
            var receipt = user == null ? null : AmazonIapTestStore.OnPurchase?.Invoke(skuInput?.Sku);
            if (receipt != null) lock (AmazonIapTestStore.Receipts) AmazonIapTestStore.Receipts.Add(receipt);
            return Answer(purchase, id => { var r = new PurchaseResponse { RequestId = id, AmazonUserData = user ?? new AmazonUserData(), PurchaseReceipt = receipt, Status = receipt == null ? "FAILED" : "SUCCESSFUL" }; return l => l(r); });
        }

        /// <summary>
        /// Every requested SKU comes back in UnavailableSkus with status SUCCESSFUL and no product
        /// data, whereas the real store returns product details for the SKUs it knows.
        /// </summary>
        public RequestOutput GetProductData(SkusInput skusInput)
            => Answer(productData, id => { var r = new GetProductDataResponse { RequestId = id, UnavailableSkus = skusInput?.Skus?.ToList() ?? new List<string>(), Status = "SUCCESSFUL" }; return l => l(r); });

        /// <summary>
        /// The reset flag is ignored and HasMore stays false, so each call returns all uncanceled
        /// receipts the test store holds. The real store returns only updates since the last call
        /// unless reset is true.
        /// </summary>
        public RequestOutput GetPurchaseUpdates(ResetInput resetInput)
        {
            var user = AmazonIapTestStore.UserData;
            List<PurchaseReceipt> owned;
            lock (AmazonIapTestStore.Receipts) owned = AmazonIapTestStore.Receipts.Where(x => x.CancelDate == 0).ToList();
            return Answer(updates, id => { var r = new GetPurchaseUpdatesResponse { RequestId = id, AmazonUserData = user, Receipts = user == null ? null : owned, Status = user == null ? "FAILED" : "SUCCESSFUL" }; return l => l(r); });
        }

        /// <summary>
        /// Only records the receipt id and result for a test to check, whereas the real plugin
        /// reports the fulfillment to the Amazon store.
        /// </summary>
        public void NotifyFulfillment(NotifyFulfillmentInput notifyFulfillmentInput) { lock (AmazonIapTestStore.Fulfilled) AmazonIapTestStore.Fulfilled.Add((notifyFulfillmentInput?.ReceiptId, notifyFulfillmentInput?.FulfillmentResult)); }

        static void Add<T>(List<T> list, T d) { if (d != null) lock (list) list.Add(d); }
        static void Remove<T>(List<T> list, T d) { lock (list) list.Remove(d); }
        public void AddGetUserDataResponseListener(GetUserDataResponseDelegate responseDelegate) => Add(userData, responseDelegate);
        public void RemoveGetUserDataResponseListener(GetUserDataResponseDelegate responseDelegate) => Remove(userData, responseDelegate);
        public void AddPurchaseResponseListener(PurchaseResponseDelegate responseDelegate) => Add(purchase, responseDelegate);
        public void RemovePurchaseResponseListener(PurchaseResponseDelegate responseDelegate) => Remove(purchase, responseDelegate);
        public void AddGetProductDataResponseListener(GetProductDataResponseDelegate responseDelegate) => Add(productData, responseDelegate);
        public void RemoveGetProductDataResponseListener(GetProductDataResponseDelegate responseDelegate) => Remove(productData, responseDelegate);
        public void AddGetPurchaseUpdatesResponseListener(GetPurchaseUpdatesResponseDelegate responseDelegate) => Add(updates, responseDelegate);
        public void RemoveGetPurchaseUpdatesResponseListener(GetPurchaseUpdatesResponseDelegate responseDelegate) => Remove(updates, responseDelegate);
    }
}
