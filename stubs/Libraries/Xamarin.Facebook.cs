// Stand-in for Xamarin.Facebook (Facebook SDK for Android) (not the program): the app-events logger and the share dialog; nothing is sent anywhere.
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Facebook
{
    public static class FacebookSdk
    {
        public static string ApplicationId { get; set; }
    }
}

namespace Xamarin.Facebook.AppEvents
{
    public class AppEventsLogger : Java.Lang.Object
    {
        AppEventsLogger() { }
        public static void ActivateApp(Application application, string applicationId) { }
        public static AppEventsLogger NewLogger(Context context, string applicationId) => new AppEventsLogger();
        public void LogEvent(string eventName, Bundle parameters) { }
    }
}

namespace Xamarin.Facebook.Share.Widget
{
    // The app only builds the dialog (its sharing goes through an Android chooser intent); nothing is shown or sent.
    public class ShareDialog : Java.Lang.Object
    {
        public ShareDialog(Activity activity) { Activity = activity; }
        public Activity Activity { get; }
    }
}
