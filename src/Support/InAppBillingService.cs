/*
 * Wraps the cross-platform in-app billing plugin for the app's store flows: looking up a product,
 * buying it, checking ownership, consuming one-time purchases and restoring the latest purchase.
 * Each public method opens the billing connection inside a try block and disconnects in its
 * finally block, so the connection is released on early returns and on exceptions alike. Errors
 * caught there become null, false or a tuple carrying a user-facing message, and billing errors go
 * through the same PurchaseError switch in each method. Consuming and restoring only consider
 * purchases whose payload equals the text form of SecurityContext.UserId.
 */
using Android.App;
using System;
using System.Linq;
using System.Threading.Tasks;
using FenveTro.MVVM;
using FenveTro.MVVM.ViewModels;
using Com.Amazon.Device.Iap.Model;
using Plugin.InAppBilling;
using FenveTro.MVVM.Models;
using Plugin.InAppBilling.Abstractions;
using MvvmCross;
using MvvmCross.Base;

namespace FenveTro.Android.Support
{
    /// <summary>
    /// Implements the shared billing contract, with GooglePlayRequestModel as the purchase record
    /// handed back to shared code.
    /// </summary>
    public class InAppBillingService : IInAppBillingService<GooglePlayRequestModel>
    {
        /// <summary>
        /// Looks up a product as a subscription first and, only if none is found, as a one-time
        /// in-app item. It returns the first match serialized to JSON, with its kind recorded in
        /// IsRenewal and ItemType. It returns null when the connection fails, nothing matches, or
        /// any exception occurs.
        /// </summary>
        public async Task<string> QueryInventoryAsync(string productId)
        {
            try
            {
                // The converter is resolved from the MvvmCross IoC container inside the try block,
                // so a missing registration ends in the generic catch and yields null.
                var jsonConverter = Mvx.IoCProvider.Resolve<IMvxJsonConverter>();
                var result = await CrossInAppBilling.Current.ConnectAsync();
                if (!result)
                {
                    return null;
                }
                var subscriptionItemInformation = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, productId);
                // Only the first product returned is used, and a subscription match skips the
                // in-app lookup, so an id known under both types is reported as a subscription.
                if (subscriptionItemInformation != null && subscriptionItemInformation.Any())
                {
                    var item = subscriptionItemInformation.FirstOrDefault();
                    InAppBillingProductWithType productItem = new InAppBillingProductWithType()
                    {
                        CurrencyCode = item.CurrencyCode,
                        Description = item.Description,
                        LocalizedIntroductoryPrice = item.LocalizedIntroductoryPrice,
                        LocalizedPrice = item.LocalizedPrice,
                        MicrosIntroductoryPrice = item.MicrosIntroductoryPrice,
                        MicrosPrice = item.MicrosPrice,
                        Name = item.Name,
                        ProductId = item.ProductId,
                        IsRenewal = true,
                        ItemType = (int)ItemType.Subscription
                    };
                    return jsonConverter.SerializeObject(productItem);
                }
                var itemInformation = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, productId);
                if (itemInformation != null && itemInformation.Any())
                {
                    var item = itemInformation.FirstOrDefault();
                    InAppBillingProductWithType productItem = new InAppBillingProductWithType()
                    {
                        CurrencyCode = item.CurrencyCode,
                        Description = item.Description,
                        LocalizedIntroductoryPrice = item.LocalizedIntroductoryPrice,
                        LocalizedPrice = item.LocalizedPrice,
                        MicrosIntroductoryPrice = item.MicrosIntroductoryPrice,
                        MicrosPrice = item.MicrosPrice,
                        Name = item.Name,
                        ProductId = item.ProductId,
                        IsRenewal = false,
                        ItemType = (int)ItemType.InAppPurchase
                    };
                    return jsonConverter.SerializeObject(productItem);
                }

                return null;
            }

            catch (InAppBillingPurchaseException ex)
            {
                var message = string.Empty;

                // Maps the plugin's error code to a user-facing message; a user cancellation maps
                // to an empty string.
                switch (ex.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailble. Try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                    case PurchaseError.UserCancelled:
                        message = "";
                        break;
                    default:
                        message = "There was a problem with the purchase, please try again later";
                        break;
                }

                // The message only reaches the console; the caller still gets null.
                Console.WriteLine("InAppBillingPurchaseException: " + message);
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
                // Runs after every return above, including the early null on a failed connect, so
                // the connection opened at the top is closed on each path.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        /// <summary>
        /// Buys productId as the item type given by its integer value and passes payload through to
        /// the store. On success it returns the purchase as a GooglePlayRequestModel with
        /// "Success". On failure the model is null and the string holds the reason, which is empty
        /// for a user cancellation.
        /// </summary>
        public async Task<Tuple<GooglePlayRequestModel, string>> PurchaseItem(string productId, int itemType, string payload)
        {
            try
            {
                var result = await CrossInAppBilling.Current.ConnectAsync();
                if (!result)
                {
                    return Tuple.Create((GooglePlayRequestModel)null, "Could not connect to in app billing service.");
                }
                // The integer is cast straight to the plugin's ItemType enum, so callers must pass
                // that enum's values, such as the ItemType that QueryInventoryAsync serializes.
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, (ItemType)itemType, payload);
                //Check if purchase is valid
                if (purchase == null)
                {
                    return Tuple.Create((GooglePlayRequestModel)null, "There was a problem with the purchase, please try again later");
                }

                // The recorded developer payload is the current user id rather than the payload
                // argument. IsRenewal is false only for the in-app item type; any other integer,
                // subscription included, counts as renewable.
                var googlePlayPurchase = new GooglePlayRequestModel()
                {
                    DeveloperPayload = SecurityContext.UserId,
                    OrderId = purchase.Id,
                    PackageName = "com.fenvetro.android",
                    ProductId = purchase.ProductId,
                    PurchaseTime = purchase.TransactionDateUtc,
                    PurchaseToken = purchase.PurchaseToken,
                    IsRenewal = itemType == (int)ItemType.InAppPurchase ? false : true
                };
                return Tuple.Create(googlePlayPurchase, "Success");
            }
            catch (InAppBillingPurchaseException ex)
            {
                var message = string.Empty;

                switch (ex.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailble. Try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                    case PurchaseError.UserCancelled:
                        message = "";
                        break;
                    default:
                        message = "There was a problem with the purchase, please try again later";
                        break;
                }

                // Billing errors return the mapped message, so a cancelled purchase comes back as
                // a null model with an empty string.
                return Tuple.Create((GooglePlayRequestModel)null, message);
            }
            catch (Exception ex)
            {
                // Any other exception gets the generic retry message.
                return Tuple.Create((GooglePlayRequestModel)null, "There was a problem with the purchase, please try again later");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        /// <summary>
        /// Reports whether any purchase on the store account, subscription or one-time, has the
        /// given product id. Purchases are not filtered by user payload, and a failed connection or
        /// any exception gives false.
        /// </summary>
        public async Task<bool> WasItemPurchased(string productId)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                var isSuccess = await billing.ConnectAsync();
                if (!isSuccess)
                {
                    return false;
                }
                // Both product catalogs are fetched concurrently; an exception from either fetch
                // ends the check with false through the catch blocks below.
                var products = await Task.WhenAll(new[]
                    {
                            billing.GetProductInfoAsync(ItemType.Subscription),
                            billing.GetProductInfoAsync(ItemType.InAppPurchase)
                        });


                if (products == null)
                {
                    return false;
                }
                // Purchases of both kinds are fetched one after the other and merged into one list
                // before the id match.
                var subscriptionList = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription);
                var prodList = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
                var subscriptions = subscriptionList.ToList();
                var prods = prodList.ToList();
                var purchases = subscriptions.Concat(prods);
                var purchasedProducts = purchases.ToList();

                // string.Equals here is an exact, case-sensitive comparison of ProductId against
                // the requested id.
                return purchasedProducts != null && purchasedProducts.Any(p => p.ProductId.Equals(productId));
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
            }
            catch (Exception ex)
            {
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            // Reached only after a swallowed exception, since every path inside the try block
            // returns.
            return false;
        }

        /// <summary>
        /// Walks the current user's one-time purchases and asks the view model whether each has
        /// been consumed on its side. Purchases it confirms are consumed in the store, and any it
        /// does not confirm set the returned flag, which tells the caller to run a restore. The
        /// string is empty on success and otherwise explains the failure.
        /// </summary>
        public async Task<Tuple<bool, string>> QueryAndConsumeNonRenewable(SubscriptionViewModel vm)
        {
            bool shouldCallRestore = false;
            try
            {
                var result = await CrossInAppBilling.Current.ConnectAsync();
                // A null view model is reported with the same no-account message as a failed
                // connection, and the flag stays false.
                if (!result || vm == null)
                {
                    return Tuple.Create(shouldCallRestore, "There is no gmail account associated with the device.");
                }

                var purchaseItems = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
                // Only purchases whose payload equals the user id's text form count, and a null
                // list from the plugin is treated as nothing to process.
                var prods = purchaseItems == null
                    ? null
                    : purchaseItems.Where(x => x.Payload == SecurityContext.UserId.ToString()).ToList();

                if (prods?.Count > 0)
                {
                    foreach (var item in prods)
                    {

                        // The view model check runs through Task.Run and is awaited before the
                        // next item, so items are handled one at a time in list order.
                        bool hasPurchaseConsumed = await Task.Run(() => vm.CheckNonRenewablePurchase(item.PurchaseToken));
                        if (hasPurchaseConsumed)
                        {
                            await CrossInAppBilling.Current.ConsumePurchaseAsync(item.ProductId, item.PurchaseToken);
                        }
                        else
                        {
                            // One unconfirmed purchase is enough to set the flag, and later items
                            // are still processed. Example: with three items where only the second
                            // is unconfirmed, the first and third are consumed and the method
                            // returns true.
                            shouldCallRestore = true;
                        }
                    }
                }

                return Tuple.Create(shouldCallRestore, "");
            }
            catch (InAppBillingPurchaseException ex)
            {
                var message = string.Empty;

                switch (ex.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailble. Try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                    case PurchaseError.UserCancelled:
                        message = "";
                        break;
                    default:
                        message = "There was a problem with the purchase, please try again later";
                        break;
                }

                // Errors keep the flag value reached so far, so purchases already found
                // unconfirmed are still reported.
                return Tuple.Create(shouldCallRestore, message);
            }
            catch (Exception ex)
            {
                return Tuple.Create(shouldCallRestore, "There was a problem with the purchase, please try again later");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        /// <summary>
        /// Finds the current user's most recent purchase across subscriptions and one-time items
        /// and returns it as a GooglePlayRequestModel with "Success" so it can be restored. The
        /// model is null with a reason when no purchase matches or a step fails.
        /// </summary>
        public async Task<Tuple<GooglePlayRequestModel, string>> CheckRestorePurchase()
        {
            try
            {
                var result = await CrossInAppBilling.Current.ConnectAsync();
                if (!result)
                {
                    return Tuple.Create((GooglePlayRequestModel)null, "There is no gmail account associated with the device.");
                }

                // Both purchase lists are fetched concurrently; Task.WhenAll keeps input order, so
                // index 0 holds subscriptions and index 1 holds one-time items.
                var products = await Task.WhenAll(new[]
                {
                                CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription),
                                CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase)
                            });

                if (products == null)
                {
                    return null;
                }
                var subscriptionList = products[0].ToList();
                var prodList = products[1].ToList();
                InAppBillingPurchase productItem = null;
                if (prodList.Count > 0)
                {
                    // Within each list only purchases carrying the user's payload count, and the
                    // newest by transaction time wins.
                    productItem = prodList.Where(x => x.Payload == SecurityContext.UserId.ToString()).OrderByDescending(x => x.TransactionDateUtc).FirstOrDefault();
                }
                var subscriptionItem = subscriptionList != null
                    ? subscriptionList.Where(x => x.Payload == SecurityContext.UserId.ToString()).OrderByDescending(x => x.TransactionDateUtc).FirstOrDefault()
                    : null;

                if (productItem == null && subscriptionItem == null)
                {
                    return Tuple.Create((GooglePlayRequestModel)null, "There are no purchases made with this user to restore.");
                }

                GooglePlayRequestModel updateSubscriptionModel;
                if (productItem != null && subscriptionItem != null)
                {
                    // Only a strictly later subscription wins, so on equal times the one-time item
                    // is chosen. Example: a subscription at 10:00 and an item at 09:00 give the
                    // subscription with IsRenewal true; both at 10:00 give the item with IsRenewal
                    // false.
                    if (subscriptionItem.TransactionDateUtc > productItem.TransactionDateUtc)
                    {
                        var purchaseDate = subscriptionItem.TransactionDateUtc;
                        updateSubscriptionModel = new GooglePlayRequestModel()
                        {
                            DeveloperPayload = SecurityContext.UserId,
                            OrderId = subscriptionItem.Id,
                            PackageName = "com.fenvetro.android",
                            ProductId = subscriptionItem.ProductId,
                            PurchaseTime = purchaseDate,
                            PurchaseToken = subscriptionItem.PurchaseToken,
                            IsRenewal = true
                        };
                    }
                    else
                    {
                        var purchaseDate = productItem.TransactionDateUtc;
                        updateSubscriptionModel = new GooglePlayRequestModel()
                        {
                            DeveloperPayload = SecurityContext.UserId,
                            OrderId = productItem.Id,
                            PackageName = "com.fenvetro.android",
                            ProductId = productItem.ProductId,
                            PurchaseTime = purchaseDate,
                            PurchaseToken = productItem.PurchaseToken,
                            IsRenewal = false
                        };
                    }
                }
                else if (subscriptionItem != null)
                {
                    // Only a subscription matched, so it is restored as renewable.
                    var purchaseDate = subscriptionItem.TransactionDateUtc;
                    updateSubscriptionModel = new GooglePlayRequestModel()
                    {
                        DeveloperPayload = SecurityContext.UserId,
                        OrderId = subscriptionItem.Id,
                        PackageName = "com.fenvetro.android",
                        ProductId = subscriptionItem.ProductId,
                        PurchaseTime = purchaseDate,
                        PurchaseToken = subscriptionItem.PurchaseToken,
                        IsRenewal = true
                    };
                }
                else
                {
                    // Only the one-time item can remain here, since the case where both are null
                    // returned earlier.
                    var purchaseDate = productItem.TransactionDateUtc;
                    updateSubscriptionModel = new GooglePlayRequestModel()
                    {
                        DeveloperPayload = SecurityContext.UserId,
                        OrderId = productItem.Id,
                        PackageName = "com.fenvetro.android",
                        ProductId = productItem.ProductId,
                        PurchaseTime = purchaseDate,
                        PurchaseToken = productItem.PurchaseToken,
                        IsRenewal = false
                    };

                }
                // "Success" is the marker string paired with a non-null model; every failure path
                // pairs null with a message.
                return Tuple.Create(updateSubscriptionModel, "Success");
            }
            catch (InAppBillingPurchaseException ex)
            {
                var message = string.Empty;

                switch (ex.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailble. Try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                    case PurchaseError.UserCancelled:
                        message = "";
                        break;
                    default:
                        message = "There was a problem with the purchase, please try again later";
                        break;
                }

                return Tuple.Create((GooglePlayRequestModel)null, message);
            }
            catch (Exception ex)
            {
                return Tuple.Create((GooglePlayRequestModel)null, "There was a problem with the purchase, please try again later.");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }
    }

    /// <summary>
    /// Product details extended with the kind found by QueryInventoryAsync. IsRenewal is true for
    /// subscriptions, and ItemType holds the plugin's ItemType as an int, the form PurchaseItem
    /// takes back.
    /// </summary>
    public class InAppBillingProductWithType : InAppBillingProduct
    {
        public bool IsRenewal { get; set; }

        public int ItemType { get; set; }
    }
}
