/*
 * Declares the app's analytics calls for screens, clicks, viewed content, and the user's
 * properties in Firebase.
 */
namespace FenveTro.MVVM.Services
{
    public interface IAnalyticsService
    {
        void LogScreen(string screenName);
        void LogClick(string itemName, string itemValue = null);
        /// <summary>
        /// Its measures are passed as strings, and timeSpent is optional.
        /// </summary>
        void LogContent(string contentName, string contentType, string screenName, string duration, string percentage, string timeSpent = null);
        void SetUserPropertiesToFirebase();
        void ClearUserPropertiesForFirebase();
    }
}
