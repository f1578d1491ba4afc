// Replacement for the app's backend (not the program): the HTTP API of the user's program (weeks, week edits, change, completion), category order and live workouts.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    public partial class User
    {
        public bool ProgramInfoSeen { get; set; }
        // Category order per list ("workout", "nutrition", "ddptv"): tag names in order, and those turned off.
        public Dictionary<string, List<string>> TagOrder { get; set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, HashSet<string>> TagsOff { get; set; } = new Dictionary<string, HashSet<string>>();
        public List<LiveSession> LiveSessions { get; set; } = new List<LiveSession>();
    }

    public class LiveSession
    {
        public int Id { get; set; }
        public int LiveWorkoutId { get; set; }
        public int PlayedDuration { get; set; }
        public int CaloriesBurned { get; set; }
        public int AverageHeartRate { get; set; }
        public bool Completed { get; set; }
    }

    public partial class LiveWorkout
    {
        public string Description { get; set; }
        public string Instructor { get; set; }
        public string MobileVideoUrl { get; set; }
        public string PreviewUrl { get; set; }
        public Access Access { get; set; } = new Access();
    }

    public static class ProgramApi
    {
        record WeekVideo(int Id, int VideoId, int Day, int Ordinal);
        record WeekRequest(int Id, List<WeekVideo> ProgramVideos);
        record ChangeRequest(int ProgramId, bool Restart);
        record TagOrderItem(int Id, int Ordinal, bool IsActive);
        record LiveSessionRequest(int SessionId, int PlayedDuration, int CaloriesBurned, int AverageHeartRate, int MaxHeartRate, bool Completed, int Points);

        // A program workout; week ids are the 0-based week number + 1; Ordinal is its place on its day.
        static object Item(Store store, UserProgramVideo pv, int ordinal, DateTime start, string role)
        {
            var v = store.FindVideo(pv.VideoId) ?? new Video { Id = pv.VideoId, Title = "Workout" };
            return new
            {
                pv.Id, WeekId = pv.Week + 1, WeekNumber = pv.Week + 1, pv.Day, Ordinal = ordinal, StartedOn = Store.ProgramDate(start, pv.Week, pv.Day), VideoId = v.Id, VideoName = v.Title, v.Duration,
                ThumbnailImageUrl = v.ImageUrl, VideoDifficulty = v.Difficulty, v.IsWeeklyGuide, IsCompleted = pv.IsCompleted ? 2 : 0, CanWatch = v.CanWatch(role),
                v.SubsCanSee, v.SubsCanWatch, v.ExpCanSee, v.ExpCanWatch, v.TrialCanSee, v.TrialCanWatch, ProgramCreatedOn = start
            };
        }

        // The week's workouts in their order (by day, then the order kept in the list).
        static List<object> Week(Store store, List<UserProgramVideo> program, int week, DateTime start, string role) =>
            program.Where(v => v.Week == week).GroupBy(v => v.Day).OrderBy(g => g.Key)
                .SelectMany(g => g.Select((v, i) => Item(store, v, i, start, role))).ToList();

        static int CurrentWeek(User user) => Store.ProgramWeek(user.ProgramStartedOn.Value, DateTime.UtcNow);

        static string ListName(string name) => (name ?? "workout").ToLowerInvariant() switch { "nutrition" => "nutrition", "ddptv" => "ddptv", _ => "workout" };

        static List<string> Tags(Store store, string list) => list switch
        {
            "nutrition" => store.Nutrition.SelectMany(v => v.Tags).Distinct().ToList(),
            "ddptv" => store.DdpTv.SelectMany(v => v.Tags).Distinct().ToList(),
            _ => store.Videos.SelectMany(v => v.Tags).Distinct().ToList()
        };

        // The list's tags in the user's order (new tags at the end), with whether each is on.
        internal static List<(string Name, bool IsActive)> UserTags(Store store, User user, string list)
        {
            var tags = Tags(store, list);
            lock (user)
            {
                var order = user.TagOrder.TryGetValue(list, out var o) ? o : new List<string>();
                var off = user.TagsOff.TryGetValue(list, out var f) ? f : new HashSet<string>();
                return tags.OrderBy(t => order.IndexOf(t) < 0 ? int.MaxValue : order.IndexOf(t)).ThenBy(t => tags.IndexOf(t)).Select(t => (t, !off.Contains(t))).ToList();
            }
        }

        // Ids are 1-based places in the plain list.
        static List<object> TagList(Store store, User user, string list)
        {
            var tags = Tags(store, list);
            return UserTags(store, user, list).Select((t, i) => (object)new { Id = tags.IndexOf(t.Name) + 1, t.Name, Ordinal = i, t.IsActive }).ToList();
        }

        static object Live(LiveWorkout l, string role, DateTime now) => new
        {
            l.Id, l.Title, l.Description, l.Instructor, l.EventStartTime, l.Duration, l.ThumbnailUrl,
            EventStarted = l.EventStartTime <= now, EventEnded = l.EventStartTime.AddSeconds(l.Duration) <= now,
            CanWatch = l.Access.CanWatch(role),
            MobileCDNObjectName = l.EventStartTime <= now && l.Access.CanWatch(role) ? l.MobileVideoUrl : null,
            MobileCDNPreviewObjectName = l.PreviewUrl
        };

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            User Auth(HttpRequest r, Store s) => s.UserByToken(token(r));

            app.MapGet("/api/program/my", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var role = user.RoleType(DateTime.UtcNow);
                var program = store.UserProgram(user);
                var start = user.ProgramStartedOn.Value;
                var p = store.Programs.FirstOrDefault(x => x.Id == user.ProgramId);
                int weeks = store.ProgramWeeks(user);
                List<object> list;
                lock (user)
                    list = Enumerable.Range(0, weeks).Select(w => (object)new { Id = w + 1, WeekNumber = w + 1, ProgramVideos = Week(store, program, w, start, role) }).ToList();
                return Results.Ok(new
                {
                    Id = user.Id, user.ProgramId, ProgramName = p?.Name, CreatedOn = start,
                    IsProgramCompleted = weeks > 0 && CurrentWeek(user) >= weeks,
                    IsSubscriberUsingTrialProgram = p != null && p.IsTrial && role == "Subscriber",
                    UserProgramWeeks = list
                });
            });

            // Replaces a week's workouts with the ones sent, in their days and order (moves included); answers what was added and removed.
            app.MapPost("/api/program/week", (WeekRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req?.ProgramVideos == null || req.Id < 1 || req.Id > store.ProgramWeeks(user)) return Results.BadRequest(new { Reason = "No week." });
                int week = req.Id - 1;
                if (week < CurrentWeek(user)) return Results.BadRequest(new { Reason = "This week is over." });
                var role = user.RoleType(DateTime.UtcNow);
                var program = store.UserProgram(user);
                lock (user)
                {
                    var old = program.Where(v => v.Week == week).ToList();
                    var keep = req.ProgramVideos.Where(v => v.Id > 0).Select(v => v.Id).ToHashSet();
                    var deleted = old.Where(v => !keep.Contains(v.Id)).ToList();
                    program.RemoveAll(v => v.Week == week);
                    var added = new List<UserProgramVideo>();
                    foreach (var v in req.ProgramVideos.OrderBy(v => v.Day).ThenBy(v => v.Ordinal))
                    {
                        var pv = old.FirstOrDefault(o => o.Id == v.Id && v.Id > 0);
                        if (pv == null)
                        {
                            if (store.FindVideo(v.VideoId) == null) continue;
                            pv = new UserProgramVideo { Id = program.Concat(old).Concat(added).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1, Week = week, VideoId = v.VideoId };
                            added.Add(pv);
                        }
                        pv.Day = Math.Clamp(v.Day, 0, 6);
                        program.Add(pv);
                    }
                    var start = user.ProgramStartedOn.Value;
                    var all = Week(store, program, week, start, role);
                    var addedIds = added.Select(a => a.Id).ToHashSet();
                    return Results.Ok(new
                    {
                        Id = req.Id,
                        AddedVideoList = all.Where(o => addedIds.Contains((int)o.GetType().GetProperty("Id").GetValue(o))).ToList(),
                        DeletedVideoList = deleted.Select(v => new { v.Id, v.VideoId, v.Day }).ToList(),
                        VideoList = all
                    });
                }
            });

            app.MapGet("/api/program/infoseen", (HttpRequest request, Store store) =>
                Auth(request, store) is User u ? Results.Ok(new { IsSeen = u.ProgramInfoSeen }) : Results.Unauthorized());
            app.MapPost("/api/program/infoseen", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                user.ProgramInfoSeen = true;
                return Results.Ok(new { IsSeen = true });
            });

            app.MapGet("/api/program/selection", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                store.UserProgram(user);
                var level = store.FitnessLevels.FirstOrDefault(l => l.Id == user.FitnessLevelId);
                return Results.Ok(new
                {
                    user.ProgramId, CurrentWeekNumber = CurrentWeek(user) + 1, FitnessLevel = level?.Name, FitnessLevelDifficulty = level?.Id ?? 1,
                    Categories = store.Programs.GroupBy(p => p.Category).Select(g => new
                    {
                        Name = g.Key,
                        Programs = g.Select(p => new { p.Id, p.Name, p.Description, p.Weeks, p.ImageUrl, p.VideoUrl, p.MobileVideoUrl, FitnessLevelDifficulty = p.Difficulty })
                    })
                });
            });

            // Moves the user to another program: from week 1 (today) when Restart, else at the week reached.
            app.MapPost("/api/program/change", (ChangeRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var p = store.Programs.FirstOrDefault(x => x.Id == req?.ProgramId);
                if (p == null) return Results.BadRequest(new { Reason = "No such program." });
                store.UserProgram(user);
                lock (user)
                {
                    var today = DateTime.UtcNow.Date;
                    var week = req.Restart ? 0 : Math.Min(CurrentWeek(user), Math.Max(0, p.Weeks - 1));
                    user.ProgramId = p.Id;
                    user.ProgramStartedOn = today.AddDays(-7 * week);
                    user.ProgramVideos = null;
                }
                store.UserProgram(user);
                return Results.Ok(new { user.ProgramId, CreatedOn = user.ProgramStartedOn });
            });

            app.MapGet("/api/program/completion", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var program = store.UserProgram(user);
                int weeks = store.ProgramWeeks(user);
                var p = store.Programs.FirstOrDefault(x => x.Id == user.ProgramId);
                int done, total;
                lock (user) { done = program.Count(v => v.IsCompleted); total = program.Count; }
                var next = store.Programs.Where(x => x.Id != user.ProgramId && !x.IsTrial).OrderBy(x => x.Difficulty).FirstOrDefault() ?? p;
                return Results.Ok(new
                {
                    IsProgramCompleted = weeks > 0 && CurrentWeek(user) >= weeks,
                    ShowCongrats = total > 0 && done * 2 >= total,
                    ProgramName = p?.Name, TotalPoints = store.TotalPoints(user), CaloriesBurned = user.LiveSessions.Sum(s => s.CaloriesBurned),
                    CompletedWorkouts = done, TotalWorkouts = total, SelectedProgramId = next?.Id ?? 0,
                    CurrentWeekId = Math.Min(CurrentWeek(user), Math.Max(0, weeks - 1)) + 1, CurrentProgramId = user.ProgramId,
                    ProgramList = store.Programs.Where(x => !x.IsTrial).Select(x => new { x.Id, x.Name })
                });
            });

            app.MapGet("/api/tags/order", (string @for, HttpRequest request, Store store) =>
                Auth(request, store) is User u ? Results.Ok(TagList(store, u, ListName(@for))) : Results.Unauthorized());

            app.MapPut("/api/tags/order", (string @for, List<TagOrderItem> items, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var list = ListName(@for);
                var tags = Tags(store, list);
                var known = (items ?? new List<TagOrderItem>()).Where(i => i.Id >= 1 && i.Id <= tags.Count).ToList();
                lock (user)
                {
                    user.TagOrder[list] = known.OrderBy(i => i.Ordinal).Select(i => tags[i.Id - 1]).ToList();
                    user.TagsOff[list] = known.Where(i => !i.IsActive).Select(i => tags[i.Id - 1]).ToHashSet();
                }
                return Results.Ok(TagList(store, user, list));
            });

            app.MapGet("/api/live/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var l = store.LiveWorkouts.FirstOrDefault(x => x.Id == id);
                return l == null ? Results.NotFound(new { Reason = "No such live workout." }) : Results.Ok(Live(l, user.RoleType(DateTime.UtcNow), DateTime.UtcNow));
            });

            // Joins (SessionId 0) or updates the user's session of a live workout; points once, when completed.
            app.MapPost("/api/live/{id:int}/session", (int id, LiveSessionRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var l = store.LiveWorkouts.FirstOrDefault(x => x.Id == id);
                var now = DateTime.UtcNow;
                if (l == null || l.EventStartTime > now || !l.Access.CanWatch(user.RoleType(now))) return Results.BadRequest(new { Reason = "This live workout can't be joined." });
                lock (user)
                {
                    var s = user.LiveSessions.FirstOrDefault(x => x.Id == req.SessionId && req.SessionId > 0);
                    if (s == null) user.LiveSessions.Add(s = new LiveSession { Id = user.LiveSessions.Count + 1, LiveWorkoutId = id });
                    s.PlayedDuration = Math.Clamp(req.PlayedDuration, 0, l.Duration);
                    s.CaloriesBurned = Math.Max(0, req.CaloriesBurned);
                    s.AverageHeartRate = req.AverageHeartRate;
                    int points = 0;
                    if (req.Completed && !s.Completed)
                    {
                        s.Completed = true;
                        points = req.AverageHeartRate > 0 ? 100 : 50;
                        user.Points.Add(new PointsEntry { Date = now, Points = points, Reason = "Live workout" });
                    }
                    return Results.Ok(new { SessionId = s.Id, Points = points });
                }
            });
        }
    }
}
