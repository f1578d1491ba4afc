// Stand-in for UrbanAirship (Airship SDK for Xamarin.Android) (not the program): as the app starts, Airship's provider takes
// off with the autopilot the manifest names (meta-data com.urbanairship.autopilot); settings are kept, nothing registers.
// A push that the device delivers (AirshipTestPush) is opened as its notification is tapped: its deep link reaches the app.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;

namespace UrbanAirship
{
    public abstract class Autopilot : Java.Lang.Object
    {
        public virtual void OnAirshipReady(UAirship airship) { }
        public virtual AirshipConfigOptions CreateAirshipConfigOptions(Context context) => null;

        // The autopilot class is found by its Java name ([Register]) in the app's assembly.
        public static void AutomaticTakeOff(Context context)
        {
            var name = context.PackageManager.GetApplicationInfo(context.PackageName, PackageInfoFlags.MetaData).MetaData.GetString("com.urbanairship.autopilot");
            var type = name == null ? null : context.ApplicationContext.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => typeof(Autopilot).IsAssignableFrom(t) && ((Android.Runtime.RegisterAttribute)Attribute.GetCustomAttribute(t, typeof(Android.Runtime.RegisterAttribute)))?.Name == name);
            if (type == null) return;
            var pilot = (Autopilot)Activator.CreateInstance(type);
            UAirship.Shared().TakeOff(context, pilot.CreateAirshipConfigOptions(context));
            pilot.OnAirshipReady(UAirship.Shared());
        }
    }

    [ContentProvider(new[] { "com.urbanairship.provider" })]
    public class UrbanAirshipProvider : ContentProvider
    {
        public override bool OnCreate() { Autopilot.AutomaticTakeOff(Context); return true; }
    }

    // The device's push: a notification with a deep link that the user opens (Airship's deep-link action). The app has no
    // filter of its own for its links, so the view intent goes to its launch activity, as the device's `link` does.
    public static class AirshipTestPush
    {
        public static bool Open(string deepLink)
        {
            var airship = UAirship.Shared();
            if (airship.Context == null || !airship.PushManager.PushEnabled || !airship.PushManager.UserNotificationsEnabled) return false;
            var intent = airship.Context.PackageManager.GetLaunchIntentForPackage(airship.Context.PackageName);
            intent.SetAction(Intent.ActionView).SetData(Android.Net.Uri.Parse(deepLink)).AddFlags(ActivityFlags.NewTask);
            airship.Context.StartActivity(intent);
            return true;
        }
    }

    public class UAirship : Java.Lang.Object
    {
        static readonly UAirship shared = new UAirship();
        public static UAirship Shared() => shared;
        internal Context Context;
        public AirshipConfigOptions AirshipConfigOptions { get; private set; }
        internal void TakeOff(Context context, AirshipConfigOptions options) { Context = context; AirshipConfigOptions = options; }
        public NamedUser NamedUser { get; } = new NamedUser();
        public AirshipChannel Channel { get; } = new AirshipChannel();
        public PushManager PushManager { get; } = new PushManager();
    }

    public class NamedUser : Java.Lang.Object
    {
        public string Id { get; set; }
    }

    public class AirshipChannel : Java.Lang.Object
    {
        public ICollection<string> Tags { get; set; } = new List<string>();
        public bool ChannelTagRegistrationEnabled { get; set; }
        public void UpdateRegistration() { }
        public void EnableChannelCreation() { }
    }

    public class PushManager : Java.Lang.Object
    {
        public bool PushEnabled { get; set; }
        public bool UserNotificationsEnabled { get; set; }
        public bool PushTokenRegistrationEnabled { get; set; }
    }

    public class AirshipConfigOptions : Java.Lang.Object
    {
        public string ProductionAppKey, DevelopmentAppKey, ProductionAppSecret, DevelopmentAppSecret, ProductionFcmSenderId, DevelopmentFcmSenderId;
        public int ProductionLogLevel, DevelopmentLogLevel, NotificationIcon;
        public bool InProduction;

        public class Builder : Java.Lang.Object
        {
            readonly AirshipConfigOptions o = new AirshipConfigOptions();
            public Builder SetProductionAppKey(string v) { o.ProductionAppKey = v; return this; }
            public Builder SetDevelopmentAppKey(string v) { o.DevelopmentAppKey = v; return this; }
            public Builder SetProductionAppSecret(string v) { o.ProductionAppSecret = v; return this; }
            public Builder SetDevelopmentAppSecret(string v) { o.DevelopmentAppSecret = v; return this; }
            public Builder SetProductionLogLevel(int v) { o.ProductionLogLevel = v; return this; }
            public Builder SetDevelopmentLogLevel(int v) { o.DevelopmentLogLevel = v; return this; }
            public Builder SetProductionFcmSenderId(string v) { o.ProductionFcmSenderId = v; return this; }
            public Builder SetDevelopmentFcmSenderId(string v) { o.DevelopmentFcmSenderId = v; return this; }
            public Builder SetInProduction(bool v) { o.InProduction = v; return this; }
            public Builder SetNotificationIcon(int v) { o.NotificationIcon = v; return this; }
            public AirshipConfigOptions Build() => o;
        }
    }
}
