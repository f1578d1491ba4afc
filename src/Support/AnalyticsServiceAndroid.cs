/*
 * Sends analytics events to Firebase Analytics and keeps the user-level properties attached to
 * them in step with SecurityContext. Every event goes through LogEvent(eventId, parameters). That
 * method first refreshes the full set of user properties from SecurityContext, then packs the
 * string parameters into a Bundle and logs it. The screen, content and click helpers also set one
 * event-specific user property around the logged event through
 * LogEventWithCustomProperyToFirebase. They remember that property's name so that each later event
 * resets it to "-". Exceptions while setting properties are caught and dropped, so analytics
 * failures do not reach the calling code.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using FenveTro.MVVM;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Services;
using Firebase.Analytics;

namespace FenveTro.Android.Support
{
    public class AnalyticsServiceAndroid : IAnalyticsService
    {
        readonly FirebaseAnalytics firebaseAnalytics;
        /// <summary>
        /// Names of event-specific user properties set by LogEventWithCustomProperyToFirebase.
        /// Names are added once and never removed, and after each logged event every listed
        /// property is overwritten with "-".
        /// </summary>
        readonly List<string> customUserPropertiesToRemove;

        public AnalyticsServiceAndroid(Context context)
        {
            firebaseAnalytics = FirebaseAnalytics.GetInstance(context);

            customUserPropertiesToRemove = new List<string>();

            // Pushes the current SecurityContext values once at construction, so the properties
            // exist before the first event. Any exception inside is swallowed.
            SetUserPropertiesToFirebase();
        }

        public void LogEvent(string eventId)
        {
            LogEvent(eventId, null);
        }

        public void LogEvent(string eventId, string paramName, string value)
        {
            // Wraps the single pair in a dictionary. A null paramName makes the Dictionary
            // initializer throw ArgumentNullException before anything is logged.
            LogEvent(eventId, new Dictionary<string, string> { { paramName, value } });
        }

        public void LogEvent(string eventId, IDictionary<string, string> parameters)
        {
            if (firebaseAnalytics == null)
                return;

            // Refreshing on every event means each event carries the SecurityContext values
            // current at that moment. It also rewrites any properties emptied by
            // ClearUserPropertiesForFirebase.
            SetUserPropertiesToFirebase();

            Bundle bundle = new Bundle();
            // Null parameters log the event with an empty Bundle.
            if (parameters != null)
                foreach (KeyValuePair<string, string> parameter in parameters)
                    bundle.PutString(parameter.Key, parameter.Value);

            firebaseAnalytics.LogEvent(eventId, bundle);

            // Runs after the event is logged, so the event still carries the custom property's
            // real value while later events see "-".
            foreach (string customUserPropertyToRemove in customUserPropertiesToRemove)
                firebaseAnalytics.SetUserProperty(customUserPropertyToRemove, "-");
        }

        public void LogScreen(string screenName)
        {
            // The visit date uses UTC and the pattern month/day/four-digit year. In a .NET custom
            // format string each "/" is replaced by the current culture's date separator.
            Dictionary<string, string> parameters = new Dictionary<string, string> {
                { AnalyticsParameters.ScreenName, screenName },
                { AnalyticsParameters.VisitedDate, DateTime.UtcNow.ToString("MM/dd/yyyy") }
            };
            LogEventWithCustomProperyToFirebase(AnalyticsEvents.ScreenDisplayed, parameters, "ScreenName", screenName);
        }

        public void LogContent(string contentName, string contentType, string screenName, string duration, string percentage, string timeSpent = null)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string> {
                { AnalyticsParameters.ContentName, contentName },
                { AnalyticsParameters.ContentType, contentType },
                { AnalyticsParameters.ScreenName, screenName },
                { AnalyticsParameters.Duration, duration },
                { AnalyticsParameters.Percentage, percentage }
            };
            // Time spent is added only when given, so callers that omit it send no such parameter
            // rather than an empty one.
            if (!string.IsNullOrEmpty(timeSpent))
                parameters.Add(AnalyticsParameters.TimeSpent, timeSpent);

            LogEventWithCustomProperyToFirebase(AnalyticsEvents.ContentDisplayed, parameters, "ContentName", contentName);
        }

        public void LogTime(string screenName, string duration)
        {
            LogEvent(AnalyticsEvents.TimeSpent, new Dictionary<string, string> {
                { AnalyticsParameters.ScreenName, screenName },
                { AnalyticsParameters.Duration, duration }
            });
        }

        public void LogClick(string itemName, string itemValue = null)
        {
            // A null or empty itemValue is reported as "StandardItemClick", so every click event
            // carries an item value.
            Dictionary<string, string> parameters = new Dictionary<string, string> {
                { AnalyticsParameters.ItemName, itemName },
                { AnalyticsParameters.ItemValue, !string.IsNullOrEmpty(itemValue) ? itemValue : "StandardItemClick" },
            };
            LogEventWithCustomProperyToFirebase(AnalyticsEvents.ItemClicked, parameters, "ItemName", itemName);
        }

        /// <summary>
        /// Sets propertyName to propertyValue, logs the event, then sets the property to null. In
        /// between, LogEvent itself writes "-" to it. Any exception is swallowed, and the steps
        /// after the failing call are skipped.
        /// </summary>
        public void LogEventWithCustomProperyToFirebase(string eventId, IDictionary<string, string> parameters, string propertyName, string propertyValue)
        {
            try
            {
                // The Contains check keeps each name in the removal list only once.
                if (!customUserPropertiesToRemove.Contains(propertyName))
                    customUserPropertiesToRemove.Add(propertyName);
                firebaseAnalytics.SetUserProperty(propertyName, propertyValue);
                LogEvent(eventId, parameters);
                firebaseAnalytics.SetUserProperty(propertyName, null);
            }
            catch (Exception)
            {
                //Ignored
            }
        }

        /// <summary>
        /// Writes fifteen user properties from SecurityContext, turning missing values into empty
        /// strings and booleans into fixed labels. Weight loss and weight gained come from
        /// CalculationHelper, using the starting and current weights. Everything runs in one try
        /// block, so an exception stops the remaining properties from being written.
        /// </summary>
        public void SetUserPropertiesToFirebase()
        {
            try
            {
                string gender = null;
                // A null Gender leaves the property empty; 0 maps to "Male" and any other value to
                // "Female".
                if (SecurityContext.Gender != null)
                    gender = SecurityContext.Gender == 0 ? "Male" : "Female";

                firebaseAnalytics.SetUserProperty("UserId", SecurityContext.UserId.ToString());
                firebaseAnalytics.SetUserProperty("Nickname", SecurityContext.Nickname ?? string.Empty);
                firebaseAnalytics.SetUserProperty("UserRole", SecurityContext.UserRoleType ?? string.Empty);
                firebaseAnalytics.SetUserProperty("UserAge", SecurityContext.Age?.ToString() ?? string.Empty);
                firebaseAnalytics.SetUserProperty("CurrentWeight", SecurityContext.CurrentWeight?.ToString() ?? string.Empty);
                firebaseAnalytics.SetUserProperty("StartWeight", SecurityContext.StartingWeight?.ToString() ?? string.Empty);
                firebaseAnalytics.SetUserProperty("UserWeightLoss", CalculationHelper.CalculateWeightLoss(SecurityContext.StartingWeight, SecurityContext.CurrentWeight));
                firebaseAnalytics.SetUserProperty("UserWeightGained", CalculationHelper.CalculateWeightGained(SecurityContext.StartingWeight, SecurityContext.CurrentWeight));
                firebaseAnalytics.SetUserProperty("TargetHRZoneLB", SecurityContext.TargetHRZoneLB?.ToString() ?? string.Empty);
                firebaseAnalytics.SetUserProperty("TargetHRZoneUB", SecurityContext.TargetHRZoneUB?.ToString() ?? string.Empty);
                firebaseAnalytics.SetUserProperty("DeviceTimeZone", TimeZoneInfo.Local?.ToString() ?? string.Empty);
                firebaseAnalytics.SetUserProperty("UserGender", gender ?? string.Empty);
                firebaseAnalytics.SetUserProperty("HRMStatus", SecurityContext.HasHRM ? "HasHRM" : "NoHRM");
                firebaseAnalytics.SetUserProperty("OrganizationName", SecurityContext.OrganizationName ?? string.Empty);
                firebaseAnalytics.SetUserProperty("MeasurementType", SecurityContext.IsMeasurementMetric ? "Metric" : "Imperial");
            }
            catch (Exception)
            {
                //Ignored
            }
        }

        /// <summary>
        /// Sets to null the same fifteen property names that SetUserPropertiesToFirebase writes.
        /// The next LogEvent call writes them all again from SecurityContext.
        /// </summary>
        public void ClearUserPropertiesForFirebase()
        {
            try
            {
                firebaseAnalytics.SetUserProperty("UserId", null);
                firebaseAnalytics.SetUserProperty("Nickname", null);
                firebaseAnalytics.SetUserProperty("UserRole", null);
                firebaseAnalytics.SetUserProperty("UserAge", null);
                firebaseAnalytics.SetUserProperty("CurrentWeight", null);
                firebaseAnalytics.SetUserProperty("StartWeight", null);
                firebaseAnalytics.SetUserProperty("UserWeightLoss", null);
                firebaseAnalytics.SetUserProperty("UserWeightGained", null);
                firebaseAnalytics.SetUserProperty("TargetHRZoneLB", null);
                firebaseAnalytics.SetUserProperty("TargetHRZoneUB", null);
                firebaseAnalytics.SetUserProperty("DeviceTimeZone", null);
                firebaseAnalytics.SetUserProperty("UserGender", null);
                firebaseAnalytics.SetUserProperty("HRMStatus", null);
                firebaseAnalytics.SetUserProperty("OrganizationName", null);
                firebaseAnalytics.SetUserProperty("MeasurementType", null);
            }
            catch (Exception)
            {
                //Ignored
            }
        }
    }
}
