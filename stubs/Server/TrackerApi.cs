// Replacement for the app's backend (not the program): tracker measurements (weight, body, pain with notes, blood pressure, blood sugar, A1C), scorecard, workout stats and progress pictures.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    // One saved value of a measurement type (ids as the app's MeasurementType: 1 A1C, 2-3 blood pressure, 4-5 blood sugar, 6-21 and 32-33 pain, 22-30 body, 31 weight).
    public class MeasurementEntry
    {
        public int MeasurementTypeId { get; set; }
        public double Value { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class MeasurementNote
    {
        public int Id { get; set; }
        public int MeasurementTypeId { get; set; }
        public string Note { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class ProgressPicture
    {
        public int Id { get; set; }
        public int PositionId { get; set; }
        public DateTime CreatedOn { get; set; }
        public byte[] Content { get; set; }
        public byte[] Thumbnail { get; set; }
    }

    public partial class User
    {
        public List<MeasurementEntry> Measurements { get; set; } = new List<MeasurementEntry>();
        public List<MeasurementNote> MeasurementNotes { get; set; } = new List<MeasurementNote>();
        public double? GoalWeight { get; set; }
        // Diabetes: -1 unsure, 0 no, 1 type 1, 2 type 2.
        public int DiabetesType { get; set; }
        public List<ProgressPicture> ProgressPictures { get; set; } = new List<ProgressPicture>();
        // The points the scorecard showed last (a prize level passed since then is announced once).
        public int ScorecardSeenPoints { get; set; }
    }

    public class PicturePosition
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public partial class Store
    {
        public List<PicturePosition> PicturePositions { get; set; } = new List<PicturePosition>
        {
            new PicturePosition { Id = 1, Name = "SIDE" }, new PicturePosition { Id = 2, Name = "FRONT" }, new PicturePosition { Id = 3, Name = "REAR" },
            new PicturePosition { Id = 4, Name = "ARTICULATED" }, new PicturePosition { Id = 5, Name = "PARALLEL" }, new PicturePosition { Id = 6, Name = "OBLIQUES" }
        };
        int nextPictureId = 1000;
        internal int NextPictureId() => System.Threading.Interlocked.Increment(ref nextPictureId);
    }

    public static class TrackerApi
    {
        public record EntryRequest(int MeasurementTypeId, double Value);
        public record ValueRequest(double Value);
        public record NoteRequest(int MeasurementTypeId, string Note);
        public record PictureRequest(int PositionId, byte[] Content, byte[] Thumbnail);

        const int Weight = 31, A1C = 1;
        static readonly int[] BloodPressure = { 2, 3 }, BloodSugar = { 4, 5 };
        static readonly int[] Body = Enumerable.Range(22, 9).ToArray();
        static readonly int[] Pain = Enumerable.Range(6, 16).Concat(new[] { 32, 33 }).ToArray();

        static bool IsMetric(User u) => u.IsWeightMetric;

        // A type's first and latest value; null when never saved.
        static object Measurement(User u, int type)
        {
            var list = u.Measurements.Where(m => m.MeasurementTypeId == type).OrderBy(m => m.CreatedOn).ToList();
            if (list.Count == 0) return null;
            return new { Id = type, MeasurementTypeId = type, StartingValue = list[0].Value, CurrentValue = list[^1].Value, list[0].CreatedOn, UpdatedOn = list[^1].CreatedOn };
        }

        static object Notes(User u, int type) =>
            u.MeasurementNotes.Where(n => n.MeasurementTypeId == type).OrderBy(n => n.CreatedOn).Select(n => new { n.Id, n.MeasurementTypeId, n.Note, n.CreatedOn }).ToList();

        // The saved types of a group, each with its notes; pain types with notes only come too (value 0);
        // every type of the group with all (the app reads each blood pressure and blood sugar type).
        static object Group(User u, int[] types, bool all = false)
        {
            var items = types.Select(t => new { t, m = Measurement(u, t) })
                .Where(x => all || x.m != null || u.MeasurementNotes.Any(n => n.MeasurementTypeId == x.t))
                .Select(x => new { Measurement = x.m ?? new { Id = 0, MeasurementTypeId = x.t, StartingValue = 0.0, CurrentValue = 0.0, CreatedOn = DateTime.UtcNow, UpdatedOn = (DateTime?)null }, NoteList = Notes(u, x.t) })
                .ToList();
            return new { IsMetric = IsMetric(u), Measurements = items, u.DiabetesType };
        }

        static object WeightModel(User u)
        {
            var list = u.Measurements.Where(m => m.MeasurementTypeId == Weight).OrderBy(m => m.CreatedOn).ToList();
            double start = list.Count > 0 ? list[0].Value : u.Weight ?? 0;
            double current = list.Count > 0 ? list[^1].Value : start;
            return new
            {
                IsMetric = IsMetric(u),
                StartingWeight = start,
                GoalWeight = u.GoalWeight ?? 0,
                Height = (double?)u.Height,
                CreatedOn = list.Count > 0 ? list[0].CreatedOn : u.CreatedOn ?? DateTime.UtcNow,
                Measurement = new { Id = Weight, MeasurementTypeId = Weight, StartingValue = start, CurrentValue = current, CreatedOn = list.Count > 0 ? list[0].CreatedOn : DateTime.UtcNow }
            };
        }

        static object A1CModel(User u) =>
            new { u.DiabetesType, Measurement = Measurement(u, A1C) ?? new { Id = 0, MeasurementTypeId = A1C, StartingValue = 0.0, CurrentValue = 0.0, CreatedOn = DateTime.UtcNow } };

        static object Read(User u, string group) => group switch
        {
            "weight" => WeightModel(u),
            "body" => Group(u, Body),
            "pain" => Group(u, Pain),
            "bloodpressure" => Group(u, BloodPressure, true),
            "bloodsugar" => Group(u, BloodSugar, true),
            "a1c" => A1CModel(u),
            _ => null
        };

        static int[] TypesOf(string group) => group switch
        {
            "weight" => new[] { Weight }, "body" => Body, "pain" => Pain, "bloodpressure" => BloodPressure, "bloodsugar" => BloodSugar, "a1c" => new[] { A1C }, _ => null
        };

        // Refuses values no one could have: pain is 0-10, A1C a percentage, the rest above 0 and below 1000.
        static string Problem(int type, double value) =>
            Pain.Contains(type) ? (value < 0 || value > 10 ? "Pain is rated from 0 to 10." : null)
            : type == A1C ? (value <= 0 || value > 100 ? "A1C is a percentage." : null)
            : value <= 0 || value >= 1000 ? "Please enter a valid value." : null;

        // The part of a workout's points that the heart rate monitor added.
        static int Bonus(LoggedWorkout w) =>
            w.AvgHeartRate > 0 && w.WorkoutType >= 0 && w.WorkoutType < Store.WorkoutPoints.Length
                ? Math.Max(0, Math.Min(w.PointsEarned, Store.WorkoutPoints[w.WorkoutType].With - Store.WorkoutPoints[w.WorkoutType].Without)) : 0;

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            User Auth(HttpRequest r, Store s) => s.UserByToken(token(r));

            app.MapGet("/api/measurements/chart/{type:int}", (int type, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user)
                    return Results.Ok(user.Measurements.Where(m => m.MeasurementTypeId == type).OrderBy(m => m.CreatedOn)
                        .Select(m => new { m.MeasurementTypeId, m.Value, m.CreatedOn }).ToList());
            });

            app.MapGet("/api/measurements/{group}", (string group, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user)
                {
                    var model = Read(user, group);
                    return model == null ? Results.NotFound() : Results.Ok(model);
                }
            });

            // A new value of a type of the group; the answer is the group as stored now.
            app.MapPost("/api/measurements/{group}", (string group, EntryRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var types = TypesOf(group);
                if (types == null) return Results.NotFound();
                if (req == null || !types.Contains(req.MeasurementTypeId)) return Results.BadRequest(new { Reason = "Unknown measurement." });
                var problem = Problem(req.MeasurementTypeId, req.Value);
                if (problem != null) return Results.BadRequest(new { Reason = problem });
                lock (user)
                {
                    user.Measurements.Add(new MeasurementEntry { MeasurementTypeId = req.MeasurementTypeId, Value = req.Value, CreatedOn = DateTime.UtcNow });
                    if (req.MeasurementTypeId == Weight) user.Weight = req.Value;
                    return Results.Ok(Read(user, group));
                }
            });

            // The starting weight is the first weight entry: it is set (or added before all others).
            app.MapPost("/api/measurements/weight/start", (ValueRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req == null || Problem(Weight, req.Value) != null) return Results.BadRequest(new { Reason = "Please enter a valid weight." });
                lock (user)
                {
                    var first = user.Measurements.Where(m => m.MeasurementTypeId == Weight).OrderBy(m => m.CreatedOn).FirstOrDefault();
                    if (first != null) first.Value = req.Value;
                    else user.Measurements.Add(new MeasurementEntry { MeasurementTypeId = Weight, Value = req.Value, CreatedOn = DateTime.UtcNow });
                    return Results.Ok(WeightModel(user));
                }
            });

            app.MapPost("/api/measurements/weight/goal", (ValueRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req == null || Problem(Weight, req.Value) != null) return Results.BadRequest(new { Reason = "Please enter a valid weight." });
                lock (user)
                {
                    user.GoalWeight = req.Value;
                    return Results.Ok(WeightModel(user));
                }
            });

            app.MapPost("/api/measurements/pain/note", (NoteRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req == null || !Pain.Contains(req.MeasurementTypeId) || string.IsNullOrWhiteSpace(req.Note)) return Results.BadRequest(new { Reason = "Please write a note." });
                lock (user)
                {
                    user.MeasurementNotes.Add(new MeasurementNote { Id = user.MeasurementNotes.Count + 1, MeasurementTypeId = req.MeasurementTypeId, Note = req.Note.Trim(), CreatedOn = DateTime.UtcNow });
                    return Results.Ok(Group(user, Pain));
                }
            });

            app.MapPost("/api/measurements/diabetestype", (ValueRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                int value = (int)(req?.Value ?? -2);
                if (value < -1 || value > 2) return Results.BadRequest(new { Reason = "Unknown diabetes type." });
                lock (user) user.DiabetesType = value;
                return Results.Ok(new { DiabetesType = value });
            });

            // Points, rank among all users, calories of the logged workouts, and the share of the program's workouts due so far that were done.
            app.MapGet("/api/tracker/scorecard", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                int total = store.TotalPoints(user), rank = store.Rank(user), count = store.Users.Count;
                var costs = store.Prizes.Select(p => p.Cost).Where(c => c > 0).Distinct().OrderBy(c => c).ToList();
                int next = costs.FirstOrDefault(c => c > total);
                if (next == 0) next = costs.Count > 0 ? costs[^1] : Math.Max(total, 1);
                int calories, consistency, earned;
                var today = DateTime.UtcNow.Date;
                var program = store.UserProgram(user);
                lock (user)
                {
                    calories = user.Workouts.Sum(w => w.CaloriesBurned ?? 0);
                    var start = user.ProgramStartedOn ?? today;
                    var due = program.Where(p => Store.ProgramDate(start, p.Week, p.Day) <= today).ToList();
                    consistency = due.Count == 0 ? 0 : (int)Math.Round(100.0 * due.Count(p => p.IsCompleted) / due.Count);
                    earned = costs.Where(c => c > user.ScorecardSeenPoints && c <= total).DefaultIfEmpty(0).Max();
                    user.ScorecardSeenPoints = total;
                }
                int percentage = count <= 1 ? 100 : (int)Math.Round(100.0 * (count - rank) / (count - 1));
                return Results.Ok(new
                {
                    TotalPoints = total, NextRewardPoint = next, NewEarnedRewardPoint = earned,
                    UserRank = rank, RankListCount = count, RankPercentage = percentage, CaloriesBurned = calories, Consistency = consistency
                });
            });

            // The workout log, newest first; filter 1 all, 2 the program's videos and live workouts, 3 custom workouts. Weekly charts count weeks from joining.
            app.MapGet("/api/tracker/stats", (int? filter, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var joined = (user.CreatedOn ?? DateTime.UtcNow).Date;
                List<LoggedWorkout> list;
                lock (user)
                    list = user.Workouts.Where(w => filter switch { 2 => w.WorkoutType != 1, 3 => w.WorkoutType == 1, _ => true }).ToList();
                List<object> Weekly(Func<IEnumerable<LoggedWorkout>, double> value) =>
                    list.GroupBy(w => Math.Max(0, (w.CompletedOn.Date - joined).Days / 7)).OrderBy(g => g.Key)
                        .Select(g => (object)new { Week = g.Key.ToString(), Data = Math.Round(value(g), 1) }).ToList();
                return Results.Ok(new
                {
                    MemberSince = joined,
                    TotalWorkouts = list.Count,
                    TotalHours = Math.Round(list.Sum(w => w.WorkoutDuration) / 3600.0, 1),
                    TotalPoints = list.Sum(w => w.PointsEarned - Bonus(w)),
                    TotalBonusPoints = list.Sum(Bonus),
                    WorkoutEntries = list.Count == 0 ? null : list.OrderByDescending(w => w.CompletedOn).Select(w => new { w.Id, w.Name, CompletedOn = (DateTime?)w.CompletedOn }).ToList(),
                    WorkoutAllStats = new
                    {
                        WeeklyCaloriesBurned = Weekly(g => g.Sum(w => w.CaloriesBurned ?? 0)),
                        WeeklyAvgHeartRate = Weekly(g => g.Where(w => w.AvgHeartRate > 0).Select(w => (double)w.AvgHeartRate).DefaultIfEmpty(0).Average()),
                        WeeklyRatings = Weekly(g => g.Where(w => w.Rating > 0).Select(w => (double)w.Rating).DefaultIfEmpty(0).Average())
                    }
                });
            });

            app.MapGet("/api/tracker/workouts/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                LoggedWorkout w;
                lock (user) w = user.Workouts.FirstOrDefault(x => x.Id == id);
                if (w == null) return Results.NotFound(new { Reason = "No such workout." });
                var video = w.VideoId == null ? null : store.FindVideo(w.VideoId.Value);
                int? completed = video != null && video.Duration > 0 ? Math.Min(100, (int)Math.Round(100.0 * w.WorkoutDuration / video.Duration)) : null;
                // Readings are spread evenly over the workout.
                double step = w.HeartRates.Count > 0 ? Math.Max(1, w.WorkoutDuration) / (double)w.HeartRates.Count : 0;
                int bonus = Bonus(w);
                return Results.Ok(new
                {
                    w.Id, w.Name, CompletedOn = (DateTime?)w.CompletedOn, Points = w.PointsEarned - bonus, BonusPoints = bonus,
                    CaloriesBurned = w.CaloriesBurned ?? 0, Duration = w.WorkoutDuration, w.AvgHeartRate,
                    PercentInZone = w.TimeInZone, w.AboveZone, w.BelowZone, PercentCompleted = completed, w.StartTime,
                    WorkoutDetails = w.HeartRates.Select((h, i) => new { HeartRate = h, Time = w.StartTime.AddSeconds(i * step) }).ToList()
                });
            });

            app.MapDelete("/api/tracker/workouts/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user)
                    return user.Workouts.RemoveAll(x => x.Id == id) > 0 ? Results.Ok() : Results.NotFound(new { Reason = "No such workout." });
            });

            app.MapGet("/api/progresspics", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user)
                    return Results.Ok(new
                    {
                        AllPositionPictures = store.PicturePositions.Select(p => new
                        {
                            Position = p,
                            Pictures = user.ProgressPictures.Where(x => x.PositionId == p.Id).OrderByDescending(x => x.CreatedOn)
                                .Select(x => new { x.Id, x.PositionId, UserId = user.Id, x.CreatedOn }).ToList()
                        }).ToList()
                    });
            });

            app.MapGet("/api/progresspics/{id:int}/content", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                ProgressPicture pic;
                lock (user) pic = user.ProgressPictures.FirstOrDefault(x => x.Id == id);
                return pic == null ? Results.NotFound() : Results.Bytes(pic.Content, "image/png");
            });

            app.MapPost("/api/progresspics", (PictureRequest req, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (req?.Content == null || req.Content.Length == 0) return Results.BadRequest(new { Reason = "No picture." });
                if (req.Content.Length > 15 * 1024 * 1024) return Results.BadRequest(new { Reason = "Image size cannot be larger than 15 MB." });
                if (store.PicturePositions.All(p => p.Id != req.PositionId)) return Results.BadRequest(new { Reason = "Unknown position." });
                var pic = new ProgressPicture { Id = store.NextPictureId(), PositionId = req.PositionId, CreatedOn = DateTime.UtcNow, Content = req.Content, Thumbnail = req.Thumbnail };
                lock (user) user.ProgressPictures.Add(pic);
                return Results.Ok(new { pic.Id, pic.PositionId, UserId = user.Id, pic.CreatedOn });
            });

            app.MapDelete("/api/progresspics/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                lock (user)
                    return user.ProgressPictures.RemoveAll(x => x.Id == id) > 0 ? Results.Ok() : Results.NotFound();
            });
        }
    }
}
