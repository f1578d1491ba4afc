using System.Collections.Generic;
using System.Net.Http;
using FenveTro.MVVM.Models;
using MvvmCross.Commands;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The preferences screen: loaded from and saved to the server (api/account/preferences).</summary>
    public class PreferencesViewModel : BaseViewModel
    {
        PreferencesModel prefResult;

        public PreferencesModel PrefResult { get => prefResult; set => SetProperty(ref prefResult, value); }

        public List<TargetHRZoneModel> MinTargetHRZones => PrefResult?.MinTargetHRZones ?? new List<TargetHRZoneModel>();
        public List<TargetHRZoneModel> MaxTargetHRZones => PrefResult?.MaxTargetHRZones ?? new List<TargetHRZoneModel>();

        /// <summary>Loads the preferences (GET api/account/preferences). Blocks; HasException tells a failure.</summary>
        public void GetPreferences()
        {
            var prefs = Call<PreferencesModel>(HttpMethod.Get, "api/account/preferences");
            if (prefs == null)
                return;
            Apply(prefs);
            PrefResult = prefs;
        }

        /// <summary>Saves PrefResult (PUT api/account/preferences). Blocks; HasException tells a failure.</summary>
        public IMvxCommand SavePreferencesCommand => new MvxCommand(() =>
        {
            var p = PrefResult;
            if (p == null)
            {
                HasException = true;
                return;
            }
            var saved = Call<PreferencesModel>(HttpMethod.Put, "api/account/preferences", new
            {
                p.PgRating, p.TargetHrZoneLB, p.TargetHrZoneUB, p.IsMetric, p.LowBandwithMobile, p.LowBandwithWeb,
                p.HasMarketingMailRestriction, p.HasSystemMailRestriction, p.IsReminderOnAndroid
            });
            if (saved != null)
                Apply(saved);
        });

        // The session follows what the server holds: heart-rate zone, units, bandwidth and reminders.
        static void Apply(PreferencesModel p)
        {
            SecurityContext.TargetHRZoneLB = p.TargetHrZoneLB;
            SecurityContext.TargetHRZoneUB = p.TargetHrZoneUB;
            SecurityContext.IsMeasurementMetric = p.IsMetric;
            SecurityContext.LowBandwidthMobile = p.LowBandwithMobile;
            SessionContext.IsCalendarReminderOn = p.IsReminderOnAndroid;
        }
    }
}
