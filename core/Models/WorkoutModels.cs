using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Messages;
using MvvmCross.Plugin.Messenger;

namespace FenveTro.MVVM.Models
{
    /// <summary>Who may play an item, by role (the lock converters read it).</summary>
    public interface IViewPermissions
    {
        bool SubsCanWatch { get; }
        bool TrialCanWatch { get; }
        bool ExpCanWatch { get; }
    }

    /// <summary>Input of the calorie formulas: Duration in seconds, Weight in pounds.</summary>
    public class CaloriesBurnedParams
    {
        public int AvgHeartRate { get; set; }
        public int Age { get; set; }
        public double Weight { get; set; }
        public int Duration { get; set; }
    }

    /// <summary>An averaged heart rate reading of a session.</summary>
    public class HeartRateModel
    {
        public int HeartRate { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>A logged workout in the stats list.</summary>
    public class WorkoutEntryModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime? CompletedOn { get; set; }
        public string FormattedCompletedOn => CompletedOn?.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>What the summary screen shows. PreviousSection: 0 dashboard, 1 my program, 2 workouts.</summary>
    public class WorkoutSummaryModel
    {
        public int? WorkoutTypeId { get; set; }
        public string Name { get; set; }
        public int? AvgHeartRate { get; set; }
        public int? CaloriesBurned { get; set; }
        public int? TimeInZone { get; set; }
        public int? BelowZone { get; set; }
        public int? AboveZone { get; set; }
        public int PointsEarned { get; set; }
        // The user's 1-5 rating (0 before rating).
        public int Rating { get; set; }
        public int TotalTime { get; set; }
        public string FormattedTotalTime { get; set; }
        public bool IsLiveWorkout { get; set; }
        public int LiveWorkoutVideoDuration { get; set; }
        public int PreviousSection { get; set; }
    }

    /// <summary>A finished workout as it is sent to the server (POST api/workouts/session) or kept in WorkoutsCache.</summary>
    public class CachedWorkoutModel
    {
        public int UserId { get; set; }
        public WorkoutTypes WorkoutType { get; set; }
        public int? VideoId { get; set; }
        public int? UserProgramVideoId { get; set; }
        public int? WorkoutTypeId { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string SiteRootUrl { get; set; }
        public DateTime StartTime { get; set; }
        // Seconds played, and the video's length (seconds) for video workouts.
        public int WorkoutDuration { get; set; }
        public int VideoDuration { get; set; }
        public int LiveWorkoutVideoDuration { get; set; }
        public bool IsLiveWorkout { get; set; }
        public int? AvgHeartRate { get; set; }
        public int? CaloriesBurned { get; set; }
        public int? TimeInZone { get; set; }
        public int? BelowZone { get; set; }
        public int? AboveZone { get; set; }
        public int PointsEarned { get; set; }
        public int Rating { get; set; }
        public string SerializedHeartRates { get; set; }
        public double TimeZoneOffset { get; set; }
        public bool IsDaylightSavingTime { get; set; }
        public string SignalRConnectionId { get; set; }
    }

    /// <summary>The server's answer to a logged workout.</summary>
    public class WorkoutLogResult
    {
        public int PointsEarned { get; set; }
        public int TotalPoints { get; set; }
        public bool CanShowPrizeWheel { get; set; }
        public bool IsProgramVideoCompleted { get; set; }
    }

    public class WorkoutAccessModel
    {
        public bool CanWatch { get; set; }
    }

    public class WorkoutTypeModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Sums up a session: heart rate average, time in/below/above the target zone (percent), time, points.</summary>
    public static class WorkoutStats
    {
        public static WorkoutSummaryModel Summarize(IList<HeartRateModel> heartRates, int playedSeconds, double calories, int pointsWithoutHrm, int pointsWithHrm, int videoDuration)
        {
            int lb = SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB, ub = SecurityContext.TargetHRZoneUB ?? Defaults.TargetZoneUB;
            var rates = (heartRates ?? new List<HeartRateModel>()).Where(h => h.HeartRate > 0).ToList();
            var summary = new WorkoutSummaryModel
            {
                TotalTime = playedSeconds,
                FormattedTotalTime = TimeSpan.FromSeconds(Math.Max(0, playedSeconds)).ToString(playedSeconds >= 3600 ? "h\\:mm\\:ss" : "mm\\:ss", CultureInfo.InvariantCulture),
                CaloriesBurned = (int)Math.Round(calories),
                PointsEarned = Points(rates.Count > 0, playedSeconds, videoDuration, pointsWithoutHrm, pointsWithHrm)
            };
            if (rates.Count > 0)
            {
                summary.AvgHeartRate = (int)Math.Round(rates.Average(h => h.HeartRate));
                int below = rates.Count(h => h.HeartRate < lb), above = rates.Count(h => h.HeartRate > ub);
                summary.BelowZone = Percent(below, rates.Count);
                summary.AboveZone = Percent(above, rates.Count);
                summary.TimeInZone = 100 - summary.BelowZone - summary.AboveZone;
            }
            return summary;
        }

        /// <summary>The workout's points (the server applies the same rule): the full award for a video played to its end, a share of it otherwise; a custom workout counts whole minutes, up to an hour.</summary>
        public static int Points(bool withHrm, int playedSeconds, int videoDuration, int pointsWithoutHrm, int pointsWithHrm)
        {
            int award = withHrm ? pointsWithHrm : pointsWithoutHrm;
            if (playedSeconds <= 0) return 0;
            double share = videoDuration > 0 ? Math.Min(1.0, playedSeconds / (double)videoDuration) : Math.Min(60, playedSeconds / 60) / 60.0;
            return (int)Math.Round(award * share, MidpointRounding.AwayFromZero);
        }

        static int Percent(int part, int all) => (int)Math.Round(part * 100.0 / all);
    }
}

namespace FenveTro.MVVM.Constants
{
    public enum Gender { Male = 0, Female = 1 }
    public enum UserGender { Male = 0, Female = 1 }

    public static partial class Defaults
    {
        public const int TargetZoneLB = 120;
        public const int TargetZoneUB = 160;
        public const int DefaultAge = 35;
        public const double DefaultWeightInLbs = 165;
        // Points for finishing a workout, without and with a heart rate monitor.
        public const int CompleteWRWithoutHRM = 50;
        public const int CompleteWRWithHRM = 100;
        public const int CompleteCustomWRWithoutHRM = 25;
        public const int CompleteCustomWRWithHRM = 50;
        public const int PairHRMPoints = 100;
    }
}

namespace FenveTro.MVVM.Messages
{
    /// <summary>The background service's averaged heart rate.</summary>
    public class UpdateHrMessage : MvxMessage
    {
        public UpdateHrMessage(object sender, int heartRate) : base(sender) => HeartRate = heartRate;
        public int HeartRate { get; }
    }

    /// <summary>The background service's totals when it stops.</summary>
    public class UpdateDurationMessage : MvxMessage
    {
        public UpdateDurationMessage(object sender, int duration, double caloriesBurned) : base(sender) { Duration = duration; CaloriesBurned = caloriesBurned; }
        public int Duration { get; }
        public double CaloriesBurned { get; }
    }
}

namespace FenveTro.MVVM.Helpers
{
    using FenveTro.MVVM.Models;

    public static partial class CalculationHelper
    {
        // Heart-rate formulas (kcal per minute, weight in pounds, age in years); Duration in seconds.
        public static double CaloriesBurnedForMale(CaloriesBurnedParams p) =>
            PerSecond((-55.0969 + 0.6309 * p.AvgHeartRate + 0.09036 * p.Weight + 0.2017 * p.Age) / 4.184, p.Duration);

        public static double CaloriesBurnedForFemale(CaloriesBurnedParams p) =>
            PerSecond((-20.4022 + 0.4472 * p.AvgHeartRate - 0.05741 * p.Weight + 0.074 * p.Age) / 4.184, p.Duration);

        // Without a heart rate: a moderate workout (MET 6 men, 5.5 women), kcal/min = MET * 3.5 * kg / 200.
        public static double EstimatedCaloriesBurnedForMale(CaloriesBurnedParams p) => PerSecond(6.0 * 3.5 * p.Weight * 0.45359237 / 200, p.Duration);

        public static double EstimatedCaloriesBurnedForFemale(CaloriesBurnedParams p) => PerSecond(5.5 * 3.5 * p.Weight * 0.45359237 / 200, p.Duration);

        static double PerSecond(double perMinute, int seconds) => Math.Max(0, perMinute) * seconds / 60.0;
    }

    public static partial class Logger
    {
        public static void Report(Exception exception) => System.Diagnostics.Trace.WriteLine("error " + exception);
    }
}
