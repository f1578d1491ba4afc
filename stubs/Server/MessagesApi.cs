// Replacement for the app's backend (not the program): the user's messages and the rate-the-app prompt.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    // A message to one user: text, HTML (IsHtml) or a video (MobileVideoUrl).
    public class Message
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public DateTime CreatedOn { get; set; }
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public bool IsRead { get; set; }
        public bool IsDeleted { get; set; }
    }

    // When the app asks for a rating: after VisitsBeforeAsking dashboard visits, AskAgainDays after "not right now" to feedback.
    public class RateSettings
    {
        public int VisitsBeforeAsking { get; set; } = 5;
        public int AskAgainDays { get; set; } = 14;
    }

    // A user's answer to the rate prompt (Selection as the app's AppRateTypes: 1 rated, 2 feedback, 3 ask again, 4 not after this version).
    public class RateState
    {
        public int Selection { get; set; }
        public string AppVersion { get; set; }
        public DateTime? AnsweredOn { get; set; }
        public int Visits { get; set; }
    }

    public partial class Store
    {
        public List<Message> Messages { get; set; } = new List<Message>();
        public RateSettings Rate { get; set; } = new RateSettings();
        public ConcurrentDictionary<int, RateState> RateStates { get; } = new ConcurrentDictionary<int, RateState>();

        // Counts a dashboard visit of this app version and tells whether to ask for a rating now.
        public bool CountVisitAndAskRating(User user, string appVersion, DateTime now)
        {
            var r = RateStates.GetOrAdd(user.Id, _ => new RateState());
            lock (r)
            {
                r.Visits++;
                return r.Selection switch
                {
                    1 or 2 => false,
                    3 => r.AnsweredOn == null || now - r.AnsweredOn.Value >= TimeSpan.FromDays(Rate.AskAgainDays),
                    4 => appVersion != null && appVersion != r.AppVersion,
                    _ => r.Visits >= Rate.VisitsBeforeAsking
                };
            }
        }
    }

    public static class MessagesApi
    {
        record RateRequest(int Selection, string AppVersion);

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            User Auth(HttpRequest r, Store s) => s.UserByToken(token(r));
            Message Find(Store s, User u, int id) { lock (s.Messages) return s.Messages.FirstOrDefault(m => m.Id == id && m.UserId == u.Id && !m.IsDeleted); }

            app.MapGet("/api/messages", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (store.Messages)
                    return Results.Ok(store.Messages.Where(m => m.UserId == user.Id && !m.IsDeleted).OrderByDescending(m => m.CreatedOn)
                        .Select(m => new { m.Id, m.Subject, m.Body, m.IsHtml, m.CreatedOn, m.VideoUrl, m.MobileVideoUrl, m.ThumbnailUrl, m.IsRead }).ToList());
            });

            app.MapPost("/api/messages/{id:int}/read", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var m = Find(store, user, id);
                if (m == null) return Results.NotFound(new { Reason = "No such message." });
                m.IsRead = true;
                return Results.Ok();
            });

            app.MapDelete("/api/messages/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var m = Find(store, user, id);
                if (m == null) return Results.NotFound(new { Reason = "No such message." });
                m.IsDeleted = true;
                return Results.Ok();
            });

            app.MapPost("/api/app/rate", (RateRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req == null || req.Selection < 1 || req.Selection > 4) return Results.BadRequest(new { Reason = "Unknown answer." });
                var r = store.RateStates.GetOrAdd(user.Id, _ => new RateState());
                lock (r)
                {
                    r.Selection = req.Selection;
                    r.AppVersion = req.AppVersion;
                    r.AnsweredOn = DateTime.UtcNow;
                    r.Visits = 0;
                }
                return Results.Ok();
            });
        }
    }
}
