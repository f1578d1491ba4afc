using Android.Content;
using Android.Runtime;
using Android.Util;
using System;
using System.Collections.Generic;
using UrbanAirship;
using FenveTro.MVVM;
#region

#endregion

namespace FenveTro.Android.Support
{
    [Register("Support.UrbanAirshipAutoPilot")]
    public class UrbanAirshipAutoPilot : Autopilot
    {
        public override void OnAirshipReady(UAirship p0)
        {
            UAirship.Shared().NamedUser.Id = null;
            UAirship.Shared().NamedUser.Id = string.IsNullOrWhiteSpace(FenveTro.MVVM.SecurityContext.Nickname) ? SecurityContext.Email : SecurityContext.Nickname;

            if (string.IsNullOrWhiteSpace(SecurityContext.Nickname))
            {
                SecurityContext.Nickname = SecurityContext.Name;
            }

            var tags = new List<string>
            {
                SecurityContext.Gender == 0 ? "Male" : "Female", SecurityContext.HasHRM ? "HasHRM" : "NoHRM",
                SecurityContext.UserId.ToString(), SecurityContext.Nickname, TimeZoneInfo.Local.DisplayName,
                SecurityContext.UserRoleType
            };

            UAirship.Shared().Channel.Tags = tags;

            UAirship.Shared().Channel.UpdateRegistration();
           
            UAirship.Shared().PushManager.PushEnabled = true;

            UAirship.Shared().PushManager.UserNotificationsEnabled = true;

            UAirship.Shared().Channel.ChannelTagRegistrationEnabled = true;

            UAirship.Shared().PushManager.PushTokenRegistrationEnabled = true;

            UAirship.Shared().Channel.EnableChannelCreation();


        }

        public override AirshipConfigOptions CreateAirshipConfigOptions(Context p0)
        {

            var inProductionMode = false;
#if RELEASE
            inProductionMode = true;
#endif

            var options = new AirshipConfigOptions.Builder()
                .SetProductionAppKey("YOUR_PRODUCTION_APP_KEY")
                .SetDevelopmentAppKey("YOUR_DEVELOPMENT_APP_KEY")
                .SetProductionAppSecret("YOUR_PRODUCTION_APP_SECRET")
                .SetDevelopmentAppSecret("YOUR_DEVELOPMENT_APP_SECRET")
                .SetProductionLogLevel((int)LogPriority.Verbose)
                .SetDevelopmentLogLevel((int)LogPriority.Verbose)
                .SetProductionFcmSenderId("YOUR_PRODUCTION_FCM_SENDER_ID")
                .SetDevelopmentFcmSenderId("YOUR_DEVELOPMENT_FCM_SENDER_ID")
                .SetInProduction(inProductionMode)
                .SetNotificationIcon(Resource.Drawable.urban)
                .Build();

            return options;
        }
    }
}
