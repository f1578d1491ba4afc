// Replacement for the app's backend (not the program): the user's preferences (rating, heart-rate zone, units, bandwidth, mail, reminders).
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    public partial class User
    {
        public bool PgRating { get; set; } = true;
        public int? TargetHrZoneLB { get; set; }
        public int? TargetHrZoneUB { get; set; }
        public bool LowBandwidthMobile { get; set; }
        public bool LowBandwidthWeb { get; set; }
        public bool HasSystemMailRestriction { get; set; }
        public bool IsReminderOn { get; set; }
    }

    // The preview of each content rating and the bpm values each bound of the target zone may take.
    public class PreferenceSettings
    {
        public Video PgRatedPreview { get; set; }
        public Video NonPgRatedPreview { get; set; }
        public int MinZoneFrom { get; set; } = 60;
        public int MinZoneTo { get; set; } = 160;
        public int MaxZoneFrom { get; set; } = 100;
        public int MaxZoneTo { get; set; } = 200;
    }

    public partial class Store
    {
        public PreferenceSettings Preferences { get; set; } = new PreferenceSettings();
    }

    public static class PreferencesApi
    {
        public record PreferencesRequest(bool PgRating, int TargetHrZoneLB, int TargetHrZoneUB, bool IsMetric, bool LowBandwithMobile,
            bool LowBandwithWeb, bool HasMarketingMailRestriction, bool HasSystemMailRestriction, bool IsReminderOnAndroid);

        static object Preview(Video v) => v == null ? null : new { v.Id, v.Title, MobileVideoUrl = v.MobileVideoUrl ?? v.VideoUrl };

        static object Zones(int from, int to) => Enumerable.Range(from, Math.Max(0, to - from + 1)).Select(v => new { Name = v + " bpm", Value = v });

        // Without a zone of the user's own: 50% to 85% of the maximum heart rate (220 less the age, 35 when unknown).
        static (int lb, int ub) Zone(User u, PreferenceSettings s)
        {
            int max = 220 - (AccountApi.Age(u.Birthdate, DateTime.UtcNow.Date) ?? 35);
            int lb = u.TargetHrZoneLB ?? Math.Clamp((int)Math.Round(max * 0.5), s.MinZoneFrom, s.MinZoneTo);
            int ub = u.TargetHrZoneUB ?? Math.Clamp((int)Math.Round(max * 0.85), s.MaxZoneFrom, s.MaxZoneTo);
            return (lb, ub);
        }

        static object Preferences(User u, Store store)
        {
            var s = store.Preferences;
            var (lb, ub) = Zone(u, s);
            return new
            {
                u.PgRating, PgRatedVideo = Preview(s.PgRatedPreview), NonPgRatedVideo = Preview(s.NonPgRatedPreview),
                TargetHrZoneLB = lb, TargetHrZoneUB = ub, IsMetric = u.IsHeightMetric || u.IsWeightMetric,
                LowBandwithMobile = u.LowBandwidthMobile, LowBandwithWeb = u.LowBandwidthWeb,
                u.HasMarketingMailRestriction, u.HasSystemMailRestriction, IsReminderOnAndroid = u.IsReminderOn,
                MinTargetHRZones = Zones(s.MinZoneFrom, s.MinZoneTo), MaxTargetHRZones = Zones(s.MaxZoneFrom, s.MaxZoneTo)
            };
        }

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            app.MapGet("/api/account/preferences", (HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(token(request));
                return user == null ? Results.Unauthorized() : Results.Ok(Preferences(user, store));
            });

            // Switching units converts the stored height (in/cm) and weight (lb/kg) to the new system.
            app.MapPut("/api/account/preferences", (PreferencesRequest r, HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(token(request));
                if (user == null) return Results.Unauthorized();
                var s = store.Preferences;
                if (r == null || r.TargetHrZoneLB < s.MinZoneFrom || r.TargetHrZoneLB > s.MinZoneTo || r.TargetHrZoneUB < s.MaxZoneFrom || r.TargetHrZoneUB > s.MaxZoneTo)
                    return Results.Json(new { Reason = "Please pick a target heart rate zone from the lists." }, statusCode: 400);
                if (r.TargetHrZoneLB >= r.TargetHrZoneUB)
                    return Results.Json(new { Reason = "The lower heart rate must be below the upper one." }, statusCode: 400);
                lock (user)
                {
                    if (user.Height != null && user.IsHeightMetric != r.IsMetric)
                        user.Height = (int)Math.Round(r.IsMetric ? user.Height.Value * 2.54 : user.Height.Value / 2.54);
                    if (user.Weight != null && user.IsWeightMetric != r.IsMetric)
                        user.Weight = Math.Round(r.IsMetric ? user.Weight.Value * 0.45359237 : user.Weight.Value / 0.45359237, 1);
                    user.IsHeightMetric = user.IsWeightMetric = r.IsMetric;
                    user.PgRating = r.PgRating;
                    user.TargetHrZoneLB = r.TargetHrZoneLB;
                    user.TargetHrZoneUB = r.TargetHrZoneUB;
                    user.LowBandwidthMobile = r.LowBandwithMobile;
                    user.LowBandwidthWeb = r.LowBandwithWeb;
                    user.HasMarketingMailRestriction = r.HasMarketingMailRestriction;
                    user.HasSystemMailRestriction = r.HasSystemMailRestriction;
                    user.IsReminderOn = r.IsReminderOnAndroid;
                    return Results.Ok(Preferences(user, store));
                }
            });
        }
    }
}
