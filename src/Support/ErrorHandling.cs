/*
 * Turns the HTTP-style status code held in SessionContext into an alert dialog, which is shown
 * through PopupHelper.ShowAlertDialog. ShowErrorMessage picks the message, button labels and click
 * handlers for each code. Retry clicks go out through the static Refresh event, update clicks open
 * the store page, and the fallback case can log out through the hosting activity.
 * ShowNoNetworkMessage is a fixed variant with the default single OK button.
 */
using System;
using Android.Content;
using FenveTro.Android.Views;
using FenveTro.MVVM;

namespace FenveTro.Android.Support
{
    public static class ErrorHandling
    {
        #region Variables

        const string playStoreAppLink = "https://play.google.com/store/apps/details?id=com.fenvetro.android";

        #endregion

        #region Events

        /// <summary>
        /// Starts with an empty handler, so the event is never null before subscribers attach.
        /// Retry raises it with a null sender and true.
        /// </summary>
        public static event Action<object, bool> Refresh = ((a, c) => { });

        #endregion

        public static void ShowNoNetworkMessage(global::Android.App.Activity activity)
        {
            PopupHelper.ShowAlertDialog(activity, "Network Error", "Make sure you are connected to the internet and try again.");
        }

        /// <summary>
        /// Reads SessionContext.StatusCode, so the status must be stored before this is called.
        /// sectionName appears only in the 408/500 message.
        /// </summary>
        public static void ShowErrorMessage(string sectionName, global::Android.App.Activity activity)
        {
            string message = null;
            string negativeButtonText = null;
            string neutralButtonText = null;
            EventHandler<global::Android.Content.DialogClickEventArgs> onNegativeButtonClicked = null;
            EventHandler<global::Android.Content.DialogClickEventArgs> onNeutralButtonClicked = null;
            // Parsed once up front and captured by both update handlers below.
            var uri = global::Android.Net.Uri.Parse(playStoreAppLink);

            // For example, a stored 500 gives "Error Code : 500" plus the section name, with
            // Cancel and Retry buttons. 404 and 400 offer Check for Update. Any other value,
            // including codes not listed, falls to the default with Logout and Cancel.
            switch (SessionContext.StatusCode)
            {
                case 408:
                case 500:

                    message = string.Format("Error Code : {0}\nUnable to load {1}. We are experiencing a problem. Please try again later.", SessionContext.StatusCode, sectionName);
                    negativeButtonText = "Cancel";
                    neutralButtonText = "Retry";

                    onNeutralButtonClicked = (se, de) =>
                    {
                        Refresh?.Invoke(null, true);
                    };

                    break;

                case 404:

                    message = string.Format("Error Code : {0}\nPlease ensure that you have the latest version of DORVEFEN YOGA NOW.", SessionContext.StatusCode);
                    negativeButtonText = "Cancel";
                    neutralButtonText = "Check for Update";

                    onNeutralButtonClicked = (se, de) =>
                    {
                        // Open Play Store
                        activity?.StartActivity(new Intent(Intent.ActionView, uri));
                    };

                    break;

                case 400:

                    message = string.Format("Error Code : {0}\nAn error has occurred. Our support team is notified of the issue. Please ensure that you have the latest version of DORVEFEN YOGA NOW.", SessionContext.StatusCode);
                    negativeButtonText = "Cancel";
                    neutralButtonText = "Check for Update";

                    onNeutralButtonClicked = (se, de) =>
                    {
                        // Open Play Store
                        activity?.StartActivity(new Intent(Intent.ActionView, uri));
                    };

                    break;

                default:

                    message = "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.";
                    negativeButtonText = "Logout";
                    neutralButtonText = "Cancel";

                    onNegativeButtonClicked = (se, de) =>
                    {
                        // Logout is skipped when the hosting activity is not a BaseOActivity.
                        if (!(activity is BaseOActivity))
                            return;

                        (activity as BaseOActivity).TriggerLogout();
                    };

                    break;
            }

            // The Cancel or Logout label and its handler go into the dialog's positive slot, and
            // the Retry, update or Cancel label goes into its negative slot. A null handler in
            // either slot makes ShowAlertDialog fall back to a dismiss-only click.
            PopupHelper.ShowAlertDialog(activity, "", message: message, positiveButtonText: negativeButtonText,
                                    positiveButtonCallback: onNegativeButtonClicked,
                                    negativeButtonText: neutralButtonText, negativeButtonCallback: onNeutralButtonClicked);
        }
    }
}
