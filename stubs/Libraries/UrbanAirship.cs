// Stand-in for UrbanAirship (Airship SDK for Xamarin.Android) (not the program): settings are kept, nothing registers or is sent.
using System.Collections.Generic;
using Android.Content;

namespace UrbanAirship
{
    public abstract class Autopilot : Java.Lang.Object
    {
        public virtual void OnAirshipReady(UAirship airship) { }
        public virtual AirshipConfigOptions CreateAirshipConfigOptions(Context context) => null;
    }

    public class UAirship : Java.Lang.Object
    {
        static readonly UAirship shared = new UAirship();
        public static UAirship Shared() => shared;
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
