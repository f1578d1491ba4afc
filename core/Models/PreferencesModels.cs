using System.Collections.Generic;

namespace FenveTro.MVVM.Models
{
    /// <summary>
    /// The user's preferences (GET and PUT api/account/preferences): content rating with its preview
    /// videos, target heart-rate zone in bpm, units, low-bandwidth renditions, mail and calendar reminders.
    /// </summary>
    public class PreferencesModel
    {
        public bool PgRating { get; set; }
        public PreviewVideoModel PgRatedVideo { get; set; }
        public PreviewVideoModel NonPgRatedVideo { get; set; }
        public int TargetHrZoneLB { get; set; }
        public int TargetHrZoneUB { get; set; }
        public bool IsMetric { get; set; }
        public bool LowBandwithMobile { get; set; }
        public bool LowBandwithWeb { get; set; }
        public bool HasMarketingMailRestriction { get; set; }
        public bool HasSystemMailRestriction { get; set; }
        public bool IsReminderOnAndroid { get; set; }
        // The values the lower and upper bound may take (consecutive, ascending).
        public List<TargetHRZoneModel> MinTargetHRZones { get; set; } = new List<TargetHRZoneModel>();
        public List<TargetHRZoneModel> MaxTargetHRZones { get; set; } = new List<TargetHRZoneModel>();
    }

    public class PreviewVideoModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string MobileVideoUrl { get; set; }
    }

    /// <summary>A heart-rate value the picker offers, e.g. Name "120 bpm", Value 120.</summary>
    public class TargetHRZoneModel
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
