/*
 * String constants for analytics event names and the parameter keys sent with them. The string
 * values are what gets logged, so changing a value changes the recorded name.
 */
namespace FenveTro.MVVM.Constants
{
    public static class AnalyticsEvents
    {
        public const string ScreenDisplayed = "screen_displayed";
        public const string ContentDisplayed = "content_displayed";
        public const string TimeSpent = "time_spent";
        public const string ItemClicked = "item_clicked";
    }

    public static class AnalyticsParameters
    {
        public const string ScreenName = "screen_name";
        public const string VisitedDate = "visited_date";
        public const string ContentName = "content_name";
        public const string ContentType = "content_type";
        public const string Duration = "duration";
        public const string Percentage = "percentage";
        /// <summary>
        /// Same text as AnalyticsEvents.TimeSpent, so a time_spent event can also carry a
        /// time_spent parameter.
        /// </summary>
        public const string TimeSpent = "time_spent";
        public const string ItemName = "item_name";
        public const string ItemValue = "item_value";
    }
}
