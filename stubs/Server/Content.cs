// Replacement for the app's backend (not the program): the content store (workouts, programs, DDP TV, nutrition, live, news) and its rules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenveTro.Server
{
    // Who may see and play a content item, by role (Subscriber, Trial, Expired).
    public class Access
    {
        public bool SubsCanSee { get; set; } = true;
        public bool SubsCanWatch { get; set; } = true;
        public bool TrialCanSee { get; set; } = true;
        public bool TrialCanWatch { get; set; } = true;
        public bool ExpCanSee { get; set; } = true;
        public bool ExpCanWatch { get; set; }

        public bool CanWatch(string role) => role switch
        {
            "Admin" => true,
            "Subscriber" => SubsCanWatch,
            "Trial" => TrialCanWatch,
            _ => ExpCanWatch
        };
    }

    public class Video : Access
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Instructor { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string LowVideoUrl { get; set; }
        public int Duration { get; set; }
        public int? Difficulty { get; set; }
        public bool IsWeeklyGuide { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public DateTime CreatedOn { get; set; }
        // DDP TV: points for watching at least half of it.
        public int Points { get; set; }
    }

    public class NutritionItem : Video
    {
        public string Type { get; set; } = "Video";
        public string InstructionsUrl { get; set; }
        public string NutritionUrl { get; set; }
        public string PdfUrl { get; set; }
    }

    public partial class LiveWorkout
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public DateTime EventStartTime { get; set; }
        public int Duration { get; set; }
        public string ThumbnailUrl { get; set; }
    }

    public class ProgramWorkout
    {
        public int Week { get; set; }
        public int Day { get; set; }
        public int VideoId { get; set; }
    }

    public class FitnessProgram
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public int Weeks { get; set; }
        public bool IsTrial { get; set; }
        // Shown when a program is chosen at sign-up (ImageUrl relative to the server).
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        // The program's preview clip (the selection screen's Preview).
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public int Difficulty { get; set; }
        public List<ProgramWorkout> Schedule { get; set; } = new List<ProgramWorkout>();
    }

    // A workout of the user's own program (Week 0-based, Day the weekday, Sunday = 0; see Store.ProgramDate).
    public class UserProgramVideo
    {
        public int Id { get; set; }
        public int Week { get; set; }
        public int Day { get; set; }
        public int VideoId { get; set; }
        public bool IsCompleted { get; set; }
    }

    public class PointsEntry
    {
        public DateTime Date { get; set; }
        public int Points { get; set; }
        public string Reason { get; set; }
    }

    public class DashboardSettings
    {
        public List<int> TilesOrdinal { get; set; } = new List<int> { 1, 2, 3, 4, 5, 6 };
        public int? GetStartedVideoId { get; set; }
        public string AlarmThumbnailUrl { get; set; }
        // Points for a program week whose workouts were all done, given once the week is over.
        public int WeekBonusPoints { get; set; } = 100;
    }

    public class NamedItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public partial class Store
    {
        public DashboardSettings Dashboard { get; set; } = new DashboardSettings();
        public List<Video> Videos { get; set; } = new List<Video>();
        public List<Video> DdpTv { get; set; } = new List<Video>();
        public List<Video> News { get; set; } = new List<Video>();
        public List<NutritionItem> Nutrition { get; set; } = new List<NutritionItem>();
        public List<LiveWorkout> LiveWorkouts { get; set; } = new List<LiveWorkout>();
        public List<FitnessProgram> Programs { get; set; } = new List<FitnessProgram>();
        public List<NamedItem> ReferralSources { get; set; } = new List<NamedItem>();
        public List<NamedItem> FitnessLevels { get; set; } = new List<NamedItem>();

        public Video FindVideo(int id) => Videos.FirstOrDefault(v => v.Id == id);

        // The user's program, made from the program's schedule the first time it is asked for.
        public List<UserProgramVideo> UserProgram(User user)
        {
            lock (user)
            {
                if (user.ProgramVideos == null)
                {
                    var program = Programs.FirstOrDefault(p => p.Id == user.ProgramId);
                    user.ProgramStartedOn ??= DateTime.UtcNow.Date;
                    user.ProgramVideos = (program?.Schedule ?? new List<ProgramWorkout>())
                        .Select((w, i) => new UserProgramVideo { Id = i + 1, Week = w.Week, Day = w.Day, VideoId = w.VideoId }).ToList();
                }
                return user.ProgramVideos;
            }
        }

        // As the app reads a program: week 0 is the calendar week (Sunday first) of the start, Day the weekday.
        public static DateTime ProgramDate(DateTime start, int week, int day) => start.Date.AddDays(7 * week + day - (int)start.DayOfWeek);

        public static int ProgramWeek(DateTime start, DateTime today) => Math.Max(0, (today.Date - ProgramDate(start, 0, 0)).Days / 7);

        public int ProgramWeeks(User user) =>
            Math.Max(Programs.FirstOrDefault(p => p.Id == user.ProgramId)?.Weeks ?? 0, UserProgram(user).Select(v => v.Week + 1).DefaultIfEmpty(0).Max());

        public int TotalPoints(User user) { lock (user) return user.Points.Sum(p => p.Points); }

        // The first finished week (0-based, before currentWeek) with every workout done and no bonus yet: its bonus is added and returned.
        public (int Week, int Points)? AwardWeekBonus(User user, int currentWeek)
        {
            if (Dashboard.WeekBonusPoints <= 0) return null;
            var program = UserProgram(user);
            lock (user)
            {
                var done = Enumerable.Range(0, currentWeek).Where(w => program.Any(p => p.Week == w) && program.Where(p => p.Week == w).All(p => p.IsCompleted));
                foreach (var w in done)
                {
                    var reason = "Week " + (w + 1) + " completed";
                    if (user.Points.Any(p => p.Reason == reason)) continue;
                    user.Points.Add(new PointsEntry { Date = DateTime.UtcNow, Points = Dashboard.WeekBonusPoints, Reason = reason });
                    return (w, Dashboard.WeekBonusPoints);
                }
            }
            return null;
        }

        // 1 + the number of users with more points.
        public int Rank(User user)
        {
            var mine = TotalPoints(user);
            return 1 + Users.Count(u => u != user && TotalPoints(u) > mine);
        }

        public void AddPoints(User user, int points, string reason)
        {
            lock (user) user.Points.Add(new PointsEntry { Date = DateTime.UtcNow, Points = points, Reason = reason });
        }
    }
}
