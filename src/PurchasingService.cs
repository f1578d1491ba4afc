/*
 * Wraps the Amazon in-app purchasing client for a view model: the constructor takes the
 * AmazonIapV2Impl singleton and registers four response listeners, request methods start purchase,
 * user-data, purchase-update and product-data calls, and results return later through the
 * callbacks. The callbacks post Show and Dismiss messages to StatusHandler, pass receipts to the
 * view model via SendAmazonStoreReceipt, and call NotifyFulfillment only once the view model
 * reports the purchase completed without an exception. The client, cached user data, last receipt
 * and restored-subscription list are static, so every instance shares them.
 */
using Android.OS;
using Android.Widget;
using com.amazon.device.iap.cpt;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using Java.Lang;
using Newtonsoft.Json;
using Org.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FenveTro.Android
{
    public class PurchasingService
    {
        private readonly BaseViewModel viewModel;

        /// <summary>
        /// Static, so the client set by the most recent constructor is the one every instance and
        /// the static request methods use.
        /// </summary>
        public static IAmazonIapV2 AmazonIapV2 { get; set; }

        public static AmazonUserData AmazonUserData { get; set; }

        public static PurchaseReceipt PurchaseReceipt { get; set; }

        /// <summary>
        /// Set by GetUserDataResponseCallBack to the literal status text on SUCCESSFUL or FAILED
        /// and to a readable message otherwise.
        /// </summary>
        public static string UserDataErrorMesssage { get; set; }

        /// <summary>
        /// Receives the Show and Dismiss messages; when null, callbacks still do their work but
        /// post no status.
        /// </summary>
        public static global::Android.OS.Handler StatusHandler { get; set; }

        /// <summary>
        /// Checked before the restore path sends a receipt; when true, NotifyFulfillment skips the
        /// send.
        /// </summary>
        public static bool IsReceiptAlreadySent { get; set; }

        public PurchasingService(BaseViewModel viewModel)
        {
            AmazonIapV2 = AmazonIapV2Impl.Instance;
            // Listeners are bound to this instance's methods, so they stay registered until
            // RemoveListeners is called on the same instance; viewModel is assigned just after,
            // and callbacks guard against it being null.
            InitListeners();
            this.viewModel = viewModel;
        }

        public void RemoveListeners()
        {
            AmazonIapV2?.RemoveGetUserDataResponseListener(GetUserDataResponseCallBack);
            AmazonIapV2?.RemovePurchaseResponseListener(PurchaseResponseCallback);
            AmazonIapV2?.RemoveGetProductDataResponseListener(GetProductDataResponseCallback);
            AmazonIapV2?.RemoveGetPurchaseUpdatesResponseListener(GetPurchaseUpdatesResponseCallbackAsync);
            ListOfPurchasedSubs?.Clear();
        }

        public void InitListeners()
        {
            AmazonIapV2?.AddGetUserDataResponseListener(GetUserDataResponseCallBack);
            AmazonIapV2?.AddPurchaseResponseListener(PurchaseResponseCallback);
            AmazonIapV2?.AddGetProductDataResponseListener(GetProductDataResponseCallback);
            AmazonIapV2?.AddGetPurchaseUpdatesResponseListener(GetPurchaseUpdatesResponseCallbackAsync);
        }

        public async Task Purchase(SkuInput request)
        {
            try
            {
                var operationResult = "NULL";

                if (AmazonIapV2 != null)
                {
                    // Task.Run keeps the plugin call off the caller's thread; the purchase outcome
                    // arrives in PurchaseResponseCallback, and only AmazonException is caught
                    // here, so other exceptions reach the awaiting caller.
                    operationResult = await Task.Run(() => AmazonIapV2.Purchase(request).ToJson());
                }
            }
            catch (AmazonException e)
            {
                System.Console.WriteLine("Caught exception: " + e);
            }
        }

        /// <summary>
        /// Reports a receipt as FULFILLED to Amazon. With IsComingFrom null it expects a full
        /// purchase response JSON and reads its purchaseReceipt object; with Restore it expects a
        /// bare receipt JSON and first lets the view model record the purchase; any other
        /// IsComingFrom value does nothing.
        /// </summary>
        public async Task NotifyFulfillment(string responseAfterPurchase = null, string IsComingFrom = null)
        {
            if (string.IsNullOrEmpty(responseAfterPurchase))
            {
                return;
            }

            if (IsComingFrom == null)
            {
                var jsonObj = new JSONObject(responseAfterPurchase);
                var purchaseReceipt = jsonObj.GetJSONObject("purchaseReceipt");
                // The receipt is cached in the static PurchaseReceipt before fulfillment, so it is
                // kept even if the notify call fails.
                PurchaseReceipt = JsonConvert.DeserializeObject<PurchaseReceipt>(purchaseReceipt.ToString());
                var receiptId = purchaseReceipt.GetString("receiptId");

                var requestNF = new NotifyFulfillmentInput
                {
                    ReceiptId = receiptId,
                    FulfillmentResult = "FULFILLED",
                };

                await Task.Run(() => AmazonIapV2.NotifyFulfillment(requestNF));
            }
            else if (IsComingFrom.Equals("Restore"))
            {
                PurchaseReceipt = JsonConvert.DeserializeObject<PurchaseReceipt>(responseAfterPurchase);
                var requestNF = new NotifyFulfillmentInput
                {
                    ReceiptId = PurchaseReceipt.ReceiptId,
                    FulfillmentResult = "FULFILLED",
                };

                if (viewModel != null && !IsReceiptAlreadySent && !viewModel.IsPurchaseBaseCompleted)
                {
                    // Sends the list's first entry, and only when no receipt was already sent and
                    // the view model has not completed the purchase.
                    await Task.Run(() => viewModel.SendAmazonStoreReceipt(ListOfPurchasedSubs.FirstOrDefault()));
                }
                // Read after the send, so a send that marks the purchase completed without
                // exception lets fulfillment happen in this same call.
                if (viewModel != null && AmazonIapV2 != null && !viewModel.HasReceiptBaseException && viewModel.IsPurchaseBaseCompleted)
                {
                    await Task.Run(() => AmazonIapV2.NotifyFulfillment(requestNF));
                }

                viewModel?.ShowSubscriptionCommand.Execute(null);
            }
        }

        public static async Task GetUserDataAsync()
        {
            try
            {
                if (AmazonIapV2 != null)
                {
                    // The user data itself arrives in GetUserDataResponseCallBack, which caches it
                    // in AmazonUserData.
                    await Task.Run(() => AmazonIapV2.GetUserData().ToJson());
                }
            }
            catch (AmazonException e)
            {
                System.Console.WriteLine("Caught exception: " + e);
            }
        }

        public async Task GetPurchaseUpdatesAsync(bool reset)
        {
            try
            {
                var operationResult = "NULL";

                // The flag is passed through unchanged as ResetInput.Reset; the receipts come back
                // in GetPurchaseUpdatesResponseCallbackAsync.
                var resetInput = new ResetInput
                {
                    Reset = reset
                };

                if (AmazonIapV2 != null)
                {
                    operationResult = await Task.Run(() => AmazonIapV2.GetPurchaseUpdates(resetInput).ToJson());
                }
            }
            catch (AmazonException e)
            {
                System.Console.WriteLine("Caught exception: " + e);
            }
        }

        public static async Task GetProductDataAsync(SkusInput skusInput)
        {
            try
            {
                var operationResult = "NULL";

                if (AmazonIapV2 != null)
                {
                    operationResult = await Task.Run(() => AmazonIapV2.GetProductData(skusInput).ToJson());
                }
            }
            catch (AmazonException e)
            {
                System.Console.WriteLine("Caught exception: " + e);
            }
        }

        /// <summary>
        /// Handles a purchase result: posts Show, and only on SUCCESSFUL sends the receipt to the
        /// view model and, once the view model reports completion without exception, fulfills it;
        /// Dismiss is posted for every status. Being async void, its exceptions are not returned to
        /// the plugin that invokes it.
        /// </summary>
        public async void PurchaseResponseCallback(PurchaseResponse eventName)
        {
            if (StatusHandler != null)
            {
                var messenger = new Messenger(StatusHandler);

                var message = Message.Obtain();
                message.What = 0;
                message.Obj = "Show";
                messenger.Send(message);
            }


            if (eventName.Status.Equals("SUCCESSFUL"))
            {
                // Prefers the user id in the response, then the cached AmazonUserData, then an
                // empty string: an empty response id with cached id u1 gives u1. The marketplace
                // below follows the same order.
                var requestUserId = !string.IsNullOrEmpty(eventName.AmazonUserData.UserId) ? eventName.AmazonUserData.UserId : !string.IsNullOrEmpty(AmazonUserData?.UserId) ? AmazonUserData?.UserId : "";
                var requestMarketplace = !string.IsNullOrEmpty(eventName.AmazonUserData.Marketplace) ? eventName.AmazonUserData.Marketplace : !string.IsNullOrEmpty(AmazonUserData?.Marketplace) ? AmazonUserData?.Marketplace : "";

                var amazonStoreRequest = new AmazonStoreRequestModel
                {
                    SubscriptionUserId = requestUserId,
                    ReceiptId = eventName.PurchaseReceipt.ReceiptId,
                    SystemUserId = FenveTro.MVVM.SecurityContext.UserId,
                    PackageName = requestMarketplace,
                };
                if (viewModel != null && !viewModel.IsPurchaseBaseCompleted)
                {
                    await Task.Run(() => viewModel.SendAmazonStoreReceipt(amazonStoreRequest));
                }
                // Checked after the send, so fulfillment happens in this call only if sending left
                // IsPurchaseBaseCompleted set without a receipt exception; NotifyFulfillment then
                // parses purchaseReceipt from this response's JSON.
                if (AmazonIapV2 != null && viewModel != null && !viewModel.HasReceiptBaseException && viewModel.IsPurchaseBaseCompleted)
                {
                    await NotifyFulfillment(eventName.ToJson(), null);
                }
            }

            if (StatusHandler != null)
            {
                var messenger = new Messenger(StatusHandler);
                var message = Message.Obtain();
                // The Dismiss code depends on the view model type, so register forms and other
                // screens each get their own close message.
                if (viewModel is RegisterViewModel)
                {
                    message.What = (int)HandlerMessages.CloseDialogOnRegisterForm;
                }
                else
                {
                    message.What = (int)HandlerMessages.CloseDialogOnSubscription;
                }
                message.Obj = "Dismiss";
                messenger.Send(message);
            }
        }

        public void GetProductDataResponseCallback(GetProductDataResponse eventName)
        {
        }

        /// <summary>
        /// Handles restore results: on SUCCESSFUL it takes only the first receipt in the response,
        /// records it with the response's user data in ListOfPurchasedSubs and fulfills it through
        /// NotifyFulfillment's Restore path; an empty receipt array sets a warning instead.
        /// </summary>
        public async void GetPurchaseUpdatesResponseCallbackAsync(GetPurchaseUpdatesResponse eventName)
        {
            string MessageForWarning = null;
            if (StatusHandler != null)
            {
                var messenger = new Messenger(StatusHandler);

                var message = Message.Obtain();
                message.What = 0;
                message.Obj = "Show";
                messenger.Send(message);
            }

            switch (eventName.Status)
            {
                case "SUCCESSFUL":
                    var jsonObj = new JSONObject(eventName.ToJson());
                    // The receipts array is serialized back to text and deserialized into plain
                    // objects so each receipt can be handed on as its own JSON string.
                    var receipts = jsonObj.GetJSONArray("receipts").ToString();
                    if (!string.IsNullOrWhiteSpace(receipts))
                    {
                        var objList = JsonConvert.DeserializeObject<List<object>>(receipts);
                        var ListOfReceipts = objList.Select(x => x.ToString()).ToArray();
                        if (objList is null || objList.Count == 0 || ListOfReceipts.Length == 0)
                        {
                            MessageForWarning = "There are no purchases made with this user to restore.";
                        }
                        else
                        {
                            var jsonReceiptsObj = new JSONObject(objList[0].ToString());
                            var receiptId = jsonReceiptsObj.GetString("receiptId");
                            var jsonAmazonUserData = jsonObj.GetJSONObject("amazonUserData");
                            var amazonRequestData = new AmazonStoreRequestModel
                            {
                                ReceiptId = receiptId,
                                SubscriptionUserId = jsonAmazonUserData.GetString("userId"),
                                SystemUserId = FenveTro.MVVM.SecurityContext.UserId,
                                PackageName = jsonAmazonUserData.GetString("marketplace"),
                            };
                            // The list is static and cleared only by RemoveListeners, so repeated
                            // restores keep appending, while NotifyFulfillment sends the first
                            // entry.
                            ListOfPurchasedSubs.Add(amazonRequestData);
                            if (ListOfPurchasedSubs.Count > 0 && ListOfReceipts.Length != 0)
                            {
                                await NotifyFulfillment(ListOfReceipts[0], "Restore");
                            }
                            else
                            {
                                MessageForWarning = "There are no purchases made with this user to restore.";
                            }
                        }
                    }
                    else
                    {
                        MessageForWarning = "There are no purchases made with this user to restore.";
                    }
                    break;
                // Statuses other than SUCCESSFUL set no warning, so the closing message is a plain
                // Dismiss.
                default:
                    break;
            }

            if (StatusHandler != null)
            {
                var messenger = new Messenger(StatusHandler);
                var message = Message.Obtain();
                message.What = (int)HandlerMessages.CloseDialogOnAccount;
                message.Obj = "Dismiss";
                // Obj carries the warning text in place of Dismiss when no restorable purchase was
                // found, so the handler can show it.
                if (MessageForWarning != null)
                {
                    message.Obj = MessageForWarning;
                }
                messenger.Send(message);
            }
        }

        /// <summary>
        /// Caches the user id and marketplace on success for PurchaseResponseCallback to fall back
        /// on; on other statuses AmazonUserData keeps whatever it held before and only the message
        /// changes.
        /// </summary>
        public void GetUserDataResponseCallBack(GetUserDataResponse eventName)
        {
            switch (eventName.Status)
            {
                case "SUCCESSFUL":
                    var jsonObj = new JSONObject(eventName.ToJson());
                    var jsonAmazonUserData = jsonObj.GetJSONObject("amazonUserData");
                    var userId = jsonAmazonUserData.GetString("userId");
                    var marketplace = jsonAmazonUserData.GetString("marketplace");

                    AmazonUserData = new AmazonUserData
                    {
                        UserId = userId,
                        Marketplace = marketplace,
                    };

                    UserDataErrorMesssage = "SUCCESSFUL";
                    break;
                case "FAILED":
                    UserDataErrorMesssage = "FAILED";
                    break;
                case "NOT_SUPPORTED":
                    UserDataErrorMesssage = "Amazon Credentials not supported";
                    break;
                default:
                    UserDataErrorMesssage = "Error occured related with Amazon Services.";
                    break;
            }
        }

        public void GetPurchaseUpdatesResponseCallback(GetPurchaseUpdatesResponse eventName)
        {
        }

        /// <summary>
        /// Shared by all instances; filled by the restore callback and read by NotifyFulfillment's
        /// Restore branch.
        /// </summary>
        public static List<AmazonStoreRequestModel> ListOfPurchasedSubs { get; set; } = new List<AmazonStoreRequestModel>();
    }
}
