// Stand-in for Xamarin.Firebase.Common and .Analytics (not the program): nothing is recorded or sent.
using Android.Content;
using Android.OS;

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        static FirebaseApp instance;
        public static FirebaseApp InitializeApp(Context context) => instance ??= new FirebaseApp();
    }
}

namespace Firebase.Analytics
{
    public class FirebaseAnalytics : Java.Lang.Object
    {
        static FirebaseAnalytics instance;
        public static FirebaseAnalytics GetInstance(Context context) => instance ??= new FirebaseAnalytics();
        /// <summary>
        /// This does nothing here, unlike Firebase Analytics, which records and uploads the event.
        /// </summary>
        public void LogEvent(string name, Bundle parameters) { }
        public void SetUserProperty(string name, string value) { }
    }
}
