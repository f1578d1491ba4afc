// Replacement for the app's backend (not the program): the HTTP API of dashboard, programs, workouts, DDP TV and nutrition.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace FenveTro.Server
{
    public static class ContentApi
    {
        record WatchedRequest(string Kind, int VideoId);
        record DdpTvWatched(int PlayedDuration, long TotalDuration);

        internal static object VideoResult(Video v, User user) => new
        {
            v.Id, v.Title, v.ImageUrl, v.Duration, v.Difficulty, IsFavorite = user.FavoriteVideos.Contains(v.Id), v.IsWeeklyGuide,
            v.SubsCanSee, v.SubsCanWatch, v.ExpCanSee, v.ExpCanWatch, v.TrialCanSee, v.TrialCanWatch,
            CreatedOn = v.CreatedOn.ToString("yyyy-MM-ddTHH:mm:ss"), Timestamp = v.CreatedOn.Ticks.ToString()
        };

        // A program workout; week ids are the 0-based week number + 1.
        static object ProgramVideo(Store store, User user, UserProgramVideo pv, DateTime start, string role)
        {
            var v = store.FindVideo(pv.VideoId) ?? new Video { Id = pv.VideoId, Title = "Workout" };
            return new
            {
                pv.Id, WeekId = pv.Week + 1, WeekNumber = pv.Week + 1, pv.Day, StartedOn = Store.ProgramDate(start, pv.Week, pv.Day), VideoId = v.Id, VideoName = v.Title, v.Duration,
                ThumbnailImageUrl = v.ImageUrl, VideoDifficulty = v.Difficulty, v.IsWeeklyGuide, IsCompleted = pv.IsCompleted ? 2 : 0, CanWatch = v.CanWatch(role),
                v.SubsCanSee, v.SubsCanWatch, v.ExpCanSee, v.ExpCanWatch, v.TrialCanSee, v.TrialCanWatch, ProgramCreatedOn = start
            };
        }

        static object Tile(string kind, object content, int tile) => new Dictionary<string, object> { ["Tile"] = tile, [kind] = content };

        static object Media(Video v) => v == null ? null : new
        {
            v.Id, Name = v.Title, v.Title, v.Duration, CDNObjectName = v.VideoUrl, MobileCDNObjectName = v.MobileVideoUrl ?? v.VideoUrl,
            ThumbnailUrl = v.ImageUrl, v.ImageUrl, v.VideoUrl, MobileVideoUrl = v.MobileVideoUrl ?? v.VideoUrl,
            Hyperlink = v.Description, IsImage = string.IsNullOrEmpty(v.VideoUrl), IsLinkHidden = string.IsNullOrEmpty(v.Description)
        };

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            User Auth(HttpRequest r, Store s) => s.UserByToken(token(r));

            app.MapGet("/api/dashboard", (string version, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var now = DateTime.UtcNow;
                var role = user.RoleType(now);
                var program = store.UserProgram(user);
                var start = user.ProgramStartedOn.Value;
                int weeks = store.ProgramWeeks(user);
                int week = Store.ProgramWeek(start, now);
                var completed = weeks > 0 && week >= weeks;
                var tiles = new List<object>();
                // Next up: the first workout not done, from today on.
                var next = program.Where(p => !p.IsCompleted && Store.ProgramDate(start, p.Week, p.Day) >= now.Date).OrderBy(p => p.Week).ThenBy(p => p.Day).FirstOrDefault();
                if (next != null)
                    tiles.Add(Tile("ProgramWeek", new { Id = next.Week + 1, WeekNumber = next.Week + 1, NextUpWorkout = ProgramVideo(store, user, next, start, role) }, 1));
                var live = store.LiveWorkouts.Where(l => l.EventStartTime.AddSeconds(l.Duration) > now).OrderBy(l => l.EventStartTime).FirstOrDefault();
                if (live != null)
                    tiles.Add(Tile("LiveWorkout", new { live.Id, live.Title, live.EventStartTime, IsStarted = live.EventStartTime <= now, live.ThumbnailUrl, live.Duration }, 2));
                var tv = store.DdpTv.OrderByDescending(v => v.CreatedOn).FirstOrDefault();
                if (tv != null) tiles.Add(Tile("TV", Media(tv), 3));
                var news = store.News.OrderByDescending(v => v.CreatedOn).FirstOrDefault();
                if (news != null) tiles.Add(Tile("News", Media(news), 4));
                var nut = store.Nutrition.Where(n => n.Type == "Video").OrderByDescending(v => v.CreatedOn).FirstOrDefault();
                if (nut != null) tiles.Add(Tile("Nutrition", Media(nut), 5));
                if (store.Dashboard.AlarmThumbnailUrl != null) tiles.Add(Tile("AlarmVideo", new { ThumbnailURL = store.Dashboard.AlarmThumbnailUrl }, 6));
                var getStarted = store.Dashboard.GetStartedVideoId == null || user.WatchedGetStarted ? null : store.FindVideo(store.Dashboard.GetStartedVideoId.Value);
                if (getStarted != null) tiles.Add(Tile("GetStarted", Media(getStarted), 8));
                var end = user.SubscriptionEndDate;
                // A gift's message is told once.
                string gift;
                lock (user) { gift = user.GiftSubscriptionMessage; user.GiftSubscriptionMessage = null; }
                var bonus = completed ? null : store.AwardWeekBonus(user, week);
                return Results.Ok(new
                {
                    user.ProgramId,
                    IsGracePeriod = end < now.Date && end >= now.Date.AddDays(-7),
                    store.Dashboard.TilesOrdinal,
                    Tiles = tiles,
                    ScorecardInformation = new { Rank = store.Rank(user), TotalNumberOfSubscribers = store.Users.Count, TotalPoints = store.TotalPoints(user) },
                    ProgramCompletion = new { IsProgramCompleted = completed, ProgramList = completed ? store.Programs.Select(p => new { p.Id, p.Name, p.Category, p.Weeks, p.IsTrial }) : null },
                    GiftSubscriptionMessage = gift,
                    ProgramCompletionBonus = bonus == null ? null : new { Score = bonus.Value.Points, Message = "You completed week " + (bonus.Value.Week + 1) + " of your program!" },
                    ShowRatePrompt = store.CountVisitAndAskRating(user, version, now)
                });
            });

            app.MapPost("/api/dashboard/watched", (WatchedRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req?.Kind == "getstarted") user.WatchedGetStarted = true;
                return Results.Ok();
            });

            app.MapGet("/api/program/list", (HttpRequest request, Store store) =>
                Auth(request, store) == null ? Results.Unauthorized() : Results.Ok(store.Programs.Select(p => new { p.Id, p.Name, p.Category, p.Weeks, p.IsTrial })));

            // api/program/my and api/program/week: ProgramApi.

            app.MapGet("/api/workouts", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                // The categories the user keeps on, in the user's order (PUT api/tags/order).
                var tags = store.Videos.SelectMany(v => v.Tags).Distinct().ToList();
                return Results.Ok(new
                {
                    CategorizedVideos = ProgramApi.UserTags(store, user, "workout").Where(c => c.IsActive).Select(c => c.Name).Select(t => new
                    {
                        Tag = new { Id = tags.IndexOf(t) + 1, Name = t },
                        Videos = store.Videos.Where(v => v.Tags.Contains(t)).Select(v => VideoResult(v, user)).ToList()
                    }),
                    Favorites = store.Videos.Where(v => user.FavoriteVideos.Contains(v.Id)).Select(v => VideoResult(v, user)).ToList()
                });
            });

            app.MapGet("/api/workouts/search", (string text, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                text = text?.Trim() ?? "";
                return Results.Ok(store.Videos.Where(v => text.Length > 0 && v.Title.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(v => VideoResult(v, user)).ToList());
            });

            app.MapGet("/api/ddptv/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var v = store.DdpTv.FirstOrDefault(x => x.Id == id);
                if (v == null) return Results.NotFound(new { Reason = "No such video." });
                if (!v.CanWatch(user.RoleType(DateTime.UtcNow))) return Results.Json(new { Reason = "This content is not available to your subscription." }, statusCode: 403);
                return Results.Ok(new
                {
                    v.Id, v.Title, v.Description, v.Instructor, v.Duration, v.Difficulty, v.ImageUrl, v.VideoUrl, MobileVideoUrl = v.MobileVideoUrl ?? v.VideoUrl,
                    v.LowVideoUrl, DownloadUrl = v.VideoUrl, IsFavorite = user.FavoriteVideos.Contains(v.Id),
                    v.SubsCanSee, v.SubsCanWatch, v.ExpCanSee, v.ExpCanWatch, v.TrialCanSee, v.TrialCanWatch
                });
            });

            // Half of a video watched earns its points, once per user; they are pushed to the user's points hub connections.
            app.MapPost("/api/ddptv/{id:int}/watched", async (int id, DdpTvWatched req, HttpRequest request, Store store, IHubContext<PointsHub> hub) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var v = store.DdpTv.FirstOrDefault(x => x.Id == id);
                if (v == null) return Results.NotFound(new { Reason = "No such video." });
                long total = req.TotalDuration > 0 ? req.TotalDuration : v.Duration;
                bool earned = false;
                lock (user)
                {
                    if (v.Points > 0 && total > 0 && req.PlayedDuration * 2 >= total && !user.WatchedDdpTv.Contains(id))
                    {
                        user.WatchedDdpTv.Add(id);
                        earned = true;
                    }
                }
                if (!earned) return Results.Ok(new { Points = 0 });
                var message = "You earned " + v.Points + " points for watching " + v.Title + ".";
                store.AddPoints(user, v.Points, "DDP TV " + v.Id);
                await hub.Clients.Group("user-" + user.Id).SendAsync("PointsEarned", v.Points.ToString(), message);
                return Results.Ok(new { v.Points, Message = message });
            });

            app.MapGet("/api/nutrition/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var n = store.Nutrition.FirstOrDefault(x => x.Id == id);
                if (n == null) return Results.NotFound(new { Reason = "No such item." });
                if (!n.CanWatch(user.RoleType(DateTime.UtcNow))) return Results.Json(new { Reason = "This content is not available to your subscription." }, statusCode: 403);
                return Results.Ok(LibraryApi.Nutrition(n, user, store));
            });

            app.MapPost("/api/nutrition/{id:int}/favorite", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (store.Nutrition.All(x => x.Id != id)) return Results.NotFound(new { Reason = "No such item." });
                lock (user)
                {
                    if (!user.FavoriteNutrition.Remove(id)) user.FavoriteNutrition.Add(id);
                    return Results.Ok(new { IsFavorite = user.FavoriteNutrition.Contains(id), IsLiked = store.Likes(user, id) });
                }
            });
        }
    }
}
