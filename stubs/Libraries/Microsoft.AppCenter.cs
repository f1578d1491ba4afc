// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes (not the program): nothing is recorded or sent.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services) { }
        public static void SetUserId(string userId) { }
        public static void SetCustomProperties(CustomProperties customProperties) { }
    }

    public class CustomProperties
    {
        public CustomProperties Set(string key, string value) => this;
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics { }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes { }
}
