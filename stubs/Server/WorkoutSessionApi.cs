// Replacement for the app's backend (not the program): workout details, access, custom workout types, heart rate monitor pairing and logged workouts (points, rating, program progress).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace FenveTro.Server
{
    // A workout's quick start (seconds of intro to skip) and preview clip.
    public class WorkoutExtra
    {
        public int VideoId { get; set; }
        public int QuickStartDuration { get; set; }
        public string PreviewUrl { get; set; }
    }

    public class LoggedWorkout
    {
        public int Id { get; set; }
        public int WorkoutType { get; set; }
        public int? VideoId { get; set; }
        public int? UserProgramVideoId { get; set; }
        public int? WorkoutTypeId { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletedOn { get; set; }
        public int WorkoutDuration { get; set; }
        public int? AvgHeartRate { get; set; }
        public int? CaloriesBurned { get; set; }
        public int? TimeInZone { get; set; }
        public int? BelowZone { get; set; }
        public int? AboveZone { get; set; }
        public int PointsEarned { get; set; }
        public int Rating { get; set; }
        public List<int> HeartRates { get; set; } = new List<int>();
    }

    public partial class User
    {
        public List<LoggedWorkout> Workouts { get; set; } = new List<LoggedWorkout>();
        public List<NamedItem> CustomWorkoutTypes { get; set; } = new List<NamedItem>();
        public bool PairedHrm { get; set; }
    }

    public partial class Store
    {
        public List<WorkoutExtra> WorkoutExtras { get; set; } = new List<WorkoutExtra>();
        // Points for finishing a workout: [type] = (without, with a heart rate monitor); types 0 video, 1 custom, 2 live.
        public static readonly (int Without, int With)[] WorkoutPoints = { (50, 100), (25, 50), (75, 150) };
        public const int HrmPairingPoints = 100;
    }

    public static class WorkoutSessionApi
    {
        record HrRate(int HeartRate);

        // The app's rule too: a video's award by the share played; a custom workout's by whole minutes, up to an hour.
        internal static int Points(int type, bool withHrm, int played, int videoDuration)
        {
            var (without, with) = Store.WorkoutPoints[Math.Clamp(type, 0, 2)];
            if (played <= 0) return 0;
            double share = videoDuration > 0 ? Math.Min(1.0, played / (double)videoDuration) : Math.Min(60, played / 60) / 60.0;
            return (int)Math.Round((withHrm ? with : without) * share, MidpointRounding.AwayFromZero);
        }

        static int? Int(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            User Auth(HttpRequest r, Store s) => s.UserByToken(token(r));

            app.MapGet("/api/workouts/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var v = store.FindVideo(id);
                if (v == null) return Results.NotFound(new { Reason = "No such workout." });
                var extra = store.WorkoutExtras.FirstOrDefault(x => x.VideoId == id);
                return Results.Ok(new
                {
                    v.Id, v.Title, v.Description, v.Instructor, v.Duration, v.Difficulty, v.ImageUrl, v.VideoUrl, MobileVideoUrl = v.MobileVideoUrl ?? v.VideoUrl,
                    v.LowVideoUrl, DownloadUrl = v.MobileVideoUrl ?? v.VideoUrl, MobileVideoPreviewUrl = extra?.PreviewUrl, DownloadPreviewUrl = extra?.PreviewUrl,
                    IsFavorite = user.FavoriteVideos.Contains(v.Id), HasQuickStart = extra?.QuickStartDuration > 0, QuickStartDuration = extra?.QuickStartDuration ?? 0,
                    v.SubsCanSee, v.SubsCanWatch, v.ExpCanSee, v.ExpCanWatch, v.TrialCanSee, v.TrialCanWatch
                });
            });

            app.MapGet("/api/workouts/{id:int}/access", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var v = store.FindVideo(id);
                return v == null ? Results.NotFound(new { Reason = "No such workout." }) : Results.Ok(new { CanWatch = v.CanWatch(user.RoleType(DateTime.UtcNow)) });
            });

            // Adds the workout to the user's favourites, or takes it out.
            app.MapPost("/api/workouts/{id:int}/favorite", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (store.FindVideo(id) == null) return Results.NotFound(new { Reason = "No such workout." });
                lock (user)
                {
                    if (!user.FavoriteVideos.Remove(id)) user.FavoriteVideos.Add(id);
                    return Results.Ok(new { IsFavorite = user.FavoriteVideos.Contains(id) });
                }
            });

            app.MapGet("/api/workouts/types", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user) return Results.Ok(user.CustomWorkoutTypes.ToList());
            });

            // The first pairing of a heart rate monitor earns points once.
            app.MapPost("/api/workouts/hrmpairing", async (HttpRequest request, Store store, IHubContext<PointsHub> hub) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user)
                {
                    if (user.PairedHrm) return Results.Ok(new { Points = 0 });
                    user.PairedHrm = true;
                }
                var message = "You earned " + Store.HrmPairingPoints + " points for pairing your heart rate monitor.";
                store.AddPoints(user, Store.HrmPairingPoints, "HRM pairing");
                await hub.Clients.Group("user-" + user.Id).SendAsync("PointsEarned", Store.HrmPairingPoints.ToString(), message);
                return Results.Ok(new { Points = Store.HrmPairingPoints, Message = message });
            });

            // A finished workout (also cached ones sent later): stored with its rating, points added, its program workout done.
            app.MapPost("/api/workouts/session", async (HttpRequest request, Store store, IHubContext<PointsHub> hub) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                JsonElement body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
                    if (body.ValueKind == JsonValueKind.String) body = JsonSerializer.Deserialize<JsonElement>(body.GetString());
                }
                catch (JsonException) { return Results.BadRequest(new { Reason = "Not a workout." }); }
                if (body.ValueKind != JsonValueKind.Object) return Results.BadRequest(new { Reason = "Not a workout." });
                lock (store.WorkoutSessions) store.WorkoutSessions.Add(JsonSerializer.SerializeToElement(new { UserId = user.Id, Session = body }));

                int type = Int(body, "WorkoutType") ?? 0, played = Math.Max(0, Int(body, "WorkoutDuration") ?? 0);
                int? videoId = Int(body, "VideoId"), programVideoId = Int(body, "UserProgramVideoId"), typeId = Int(body, "WorkoutTypeId");
                var video = videoId == null ? null : store.FindVideo(videoId.Value);
                if (videoId != null && video == null && type == 0) return Results.NotFound(new { Reason = "No such workout." });
                var rates = new List<int>();
                try { rates = JsonSerializer.Deserialize<List<HrRate>>(Str(body, "SerializedHeartRates") ?? "[]").Select(h => h.HeartRate).Where(h => h > 0).ToList(); }
                catch (JsonException) { }
                int videoDuration = type == 0 ? video?.Duration ?? 0 : type == 2 ? Int(body, "LiveWorkoutVideoDuration") ?? 0 : 0;
                if (type == 0 && videoDuration > 0) played = Math.Min(played, videoDuration);
                int points = Points(type, rates.Count > 0, played, videoDuration);
                var name = video?.Title ?? Str(body, "Name");
                LoggedWorkout logged;
                bool programDone = false;
                lock (user)
                {
                    if (type == 1)
                    {
                        var known = typeId == null ? null : user.CustomWorkoutTypes.FirstOrDefault(t => t.Id == typeId);
                        if (known != null) name = known.Name;
                        else if (!string.IsNullOrWhiteSpace(name))
                        {
                            name = name.Trim().ToUpperInvariant();
                            known = user.CustomWorkoutTypes.FirstOrDefault(t => t.Name == name);
                            if (known == null && name != "CUSTOM WORKOUT")
                                user.CustomWorkoutTypes.Add(known = new NamedItem { Id = user.CustomWorkoutTypes.Select(t => t.Id).DefaultIfEmpty(0).Max() + 1, Name = name });
                        }
                        typeId = known?.Id;
                    }
                    logged = new LoggedWorkout
                    {
                        Id = user.Workouts.Select(w => w.Id).DefaultIfEmpty(0).Max() + 1, WorkoutType = type, VideoId = video?.Id, UserProgramVideoId = programVideoId,
                        WorkoutTypeId = typeId, Name = string.IsNullOrWhiteSpace(name) ? "CUSTOM WORKOUT" : name,
                        StartTime = body.TryGetProperty("StartTime", out var st) && st.TryGetDateTime(out var start) ? start : DateTime.UtcNow,
                        CompletedOn = DateTime.UtcNow, WorkoutDuration = played, AvgHeartRate = rates.Count > 0 ? (int)Math.Round(rates.Average()) : null,
                        CaloriesBurned = Int(body, "CaloriesBurned"), TimeInZone = Int(body, "TimeInZone"), BelowZone = Int(body, "BelowZone"), AboveZone = Int(body, "AboveZone"),
                        PointsEarned = points, Rating = Math.Clamp(Int(body, "Rating") ?? 0, 0, 5), HeartRates = rates
                    };
                    user.Workouts.Add(logged);
                }
                // The program's workout is done (the one asked for, else the first open one of this video).
                if (type == 0 && video != null)
                {
                    var program = store.UserProgram(user);
                    lock (user)
                    {
                        var pv = program.FirstOrDefault(p => p.Id == programVideoId && p.VideoId == video.Id) ?? program.Where(p => p.VideoId == video.Id && !p.IsCompleted).OrderBy(p => p.Week * 7 + p.Day).FirstOrDefault();
                        if (pv != null && played * 2 >= video.Duration) { programDone = !pv.IsCompleted; pv.IsCompleted = true; }
                    }
                }
                // A workout played to its half (a video's) or that earned points (a custom or live one) earns a spin of the prize wheel.
                bool wheel = store.PrizeWheel.Sections.Count > 0 && points > 0 && (type != 0 || played * 2 >= videoDuration);
                if (wheel) lock (user) user.WheelSpinDue = true;
                if (points > 0)
                {
                    store.AddPoints(user, points, "Workout " + logged.Id + " " + logged.Name);
                    await hub.Clients.Group("user-" + user.Id).SendAsync("PointsEarned", points.ToString(), "You earned " + points + " points for " + logged.Name + ".");
                }
                return Results.Ok(new { PointsEarned = points, TotalPoints = store.TotalPoints(user), CanShowPrizeWheel = wheel, IsProgramVideoCompleted = programDone, WorkoutId = logged.Id });
            });

            // The user's logged workouts, newest first, with their stats.
            app.MapGet("/api/workouts/logged", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user) return Results.Ok(user.Workouts.OrderByDescending(w => w.CompletedOn).ToList());
            });
        }
    }
}
