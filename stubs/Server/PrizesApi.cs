// Replacement for the app's backend (not the program): prizes, claims with shipping info, the prize wheel and the leaderboard.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    public class Prize
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int Cost { get; set; }
        public bool IsCustom { get; set; }
        // Pieces in stock by size ("" for one size).
        public Dictionary<string, int> Stock { get; set; } = new Dictionary<string, int>();
    }

    public class PrizeClaim
    {
        public int PrizeId { get; set; }
        public string PrizeSize { get; set; }
        public int Cost { get; set; }
        public DateTime Date { get; set; }
        public ShippingInfo ShippingInfo { get; set; }
    }

    public class ShippingInfo
    {
        public string Fullname { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Zip { get; set; }
        public string StateName { get; set; }
        public int CountryId { get; set; }
    }

    public class Country
    {
        public int Key { get; set; }
        public string Name { get; set; }
        public bool RequireZip { get; set; }
    }

    public class CountryState
    {
        public int Key { get; set; }
        public string Name { get; set; }
        public int CountryId { get; set; }
    }

    // The wheel's sections (points, clockwise from the arrow).
    public class PrizeWheelSettings
    {
        public List<int> Sections { get; set; } = new List<int> { 10, 25, 50, 100 };
    }

    public partial class User
    {
        public List<PrizeClaim> PrizeClaims { get; set; } = new List<PrizeClaim>();
        public ShippingInfo Shipping { get; set; }
        // "prizeId:size" the user wants to hear about when back in stock.
        public List<string> StockNotifications { get; set; } = new List<string>();
        // A drawn spin waiting to be credited.
        public int? PendingWheelBonus { get; set; }
        // A completed workout earned one spin of the wheel.
        public bool WheelSpinDue { get; set; }
    }

    public partial class Store
    {
        public List<Prize> Prizes { get; set; } = new List<Prize>();
        public List<Country> Countries { get; set; } = new List<Country>();
        public List<CountryState> States { get; set; } = new List<CountryState>();
        public PrizeWheelSettings PrizeWheel { get; set; } = new PrizeWheelSettings();

        // Points earned less points spent on prizes.
        public int RedeemablePoints(User user) { lock (user) return user.Points.Sum(p => p.Points) - user.PrizeClaims.Sum(c => c.Cost); }
    }

    public static class PrizesApi
    {
        record NotifyRequest(string PrizeSize);
        record ClaimRequest(int PrizeId, string PrizeSize, ShippingInfo ShippingInfo);
        record SpinRequest(bool WithHrm);

        static IResult Refuse(int status, string reason, bool outOfStock = false) =>
            Results.Json(new { Reason = reason, IsOutOfStock = outOfStock }, statusCode: status);

        static string Size(string size) => size?.Trim() ?? "";

        static object PrizeOf(Prize p, User u, DateTime now) => new
        {
            p.Id, p.ProductName, p.Description, p.ImageUrl, p.Cost, isCustom = p.IsCustom,
            CanRedeem = u.RoleType(now) == "Subscriber" && !u.IsVip,
            Sizes = p.Stock.Keys.ToList(),
            PrizeStockList = p.Stock.Select(s => new { PrizeSize = s.Key, StockQuantity = s.Value > 0 }).ToList(),
            NotifyList = p.Stock.Keys.Select(k => new { PrizeSize = k, IsNotify = u.StockNotifications.Contains(p.Id + ":" + k) }).ToList()
        };

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            app.MapGet("/api/prizes", (HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var now = DateTime.UtcNow;
                return Results.Ok(new { RedeemablePts = store.RedeemablePoints(u), Prizes = store.Prizes.Select(p => PrizeOf(p, u, now)).ToList() });
            });

            app.MapGet("/api/prizes/{id:int}", (int id, HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var p = store.Prizes.FirstOrDefault(x => x.Id == id);
                if (p == null) return Refuse(404, "There is no such prize.");
                return Results.Ok(new { Prize = PrizeOf(p, u, DateTime.UtcNow), AvailablePoints = store.RedeemablePoints(u) });
            });

            app.MapPost("/api/prizes/{id:int}/notify", (int id, NotifyRequest req, HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var p = store.Prizes.FirstOrDefault(x => x.Id == id);
                var size = Size(req?.PrizeSize);
                if (p == null || !p.Stock.ContainsKey(size)) return Refuse(404, "There is no such prize.");
                lock (u) if (!u.StockNotifications.Contains(id + ":" + size)) u.StockNotifications.Add(id + ":" + size);
                return Results.Ok();
            });

            app.MapGet("/api/prizes/countries", (HttpRequest request, Store store) =>
                store.UserByToken(token(request)) == null ? Results.Unauthorized() : Results.Ok(store.Countries));

            app.MapGet("/api/prizes/states", (HttpRequest request, Store store) =>
                store.UserByToken(token(request)) == null ? Results.Unauthorized()
                : Results.Ok(store.States.Select(s => new { s.Key, Value = new { s.Name, s.CountryId } })));

            app.MapGet("/api/prizes/shipping", (HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                return Results.Ok(u.Shipping ?? new ShippingInfo());
            });

            // Spends the prize's cost (never more than the user has), takes one from stock and keeps the address.
            app.MapPost("/api/prizes/claim", (ClaimRequest req, HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var p = store.Prizes.FirstOrDefault(x => x.Id == req?.PrizeId);
                if (p == null) return Refuse(404, "There is no such prize.");
                if (u.RoleType(DateTime.UtcNow) != "Subscriber" || u.IsVip) return Refuse(403, "You must be a subscriber to redeem prize.");
                var size = p.Stock.Count == 1 && string.IsNullOrEmpty(Size(req.PrizeSize)) ? p.Stock.Keys.First() : Size(req.PrizeSize);
                var key = p.Stock.Keys.FirstOrDefault(k => string.Equals(k, size, StringComparison.OrdinalIgnoreCase));
                if (key == null) return Refuse(400, "Please choose a size.");
                var s = req.ShippingInfo;
                if (!p.IsCustom)
                {
                    var country = store.Countries.FirstOrDefault(c => c.Key == s?.CountryId);
                    if (s == null || string.IsNullOrWhiteSpace(s.Fullname) || string.IsNullOrWhiteSpace(s.Address1) || string.IsNullOrWhiteSpace(s.City) || country == null
                        || (country.RequireZip && string.IsNullOrWhiteSpace(s.Zip)))
                        return Refuse(400, "Please complete your shipping information.");
                }
                lock (store.Prizes)
                {
                    if (p.Stock[key] <= 0) return Refuse(409, "The prize is out-of-stock.", true);
                    lock (u)
                    {
                        var available = u.Points.Sum(x => x.Points) - u.PrizeClaims.Sum(c => c.Cost);
                        if (p.Cost > available) return Refuse(400, "You do not have enough points for this prize.");
                        p.Stock[key]--;
                        u.PrizeClaims.Add(new PrizeClaim { PrizeId = p.Id, PrizeSize = key, Cost = p.Cost, Date = DateTime.UtcNow, ShippingInfo = s });
                        if (s != null) u.Shipping = s;
                    }
                }
                return Results.Ok(new { RedeemablePoints = store.RedeemablePoints(u) });
            });

            // The spin a completed workout earned: the server draws the section; the angle is its middle, the bonus doubled with a heart-rate monitor.
            app.MapPost("/api/prizes/wheel/spin", (SpinRequest req, HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var sections = store.PrizeWheel.Sections;
                bool due;
                lock (u) { due = u.WheelSpinDue; u.WheelSpinDue = false; }
                if (sections.Count == 0 || !due)
                    return Results.Ok(new { CanShowPopup = false, PointAngle = 0.0, BonusPoints = 0, RedeemablePoints = store.RedeemablePoints(u) });
                var i = Random.Shared.Next(sections.Count);
                var bonus = sections[i] * (req?.WithHrm == true ? 2 : 1);
                lock (u) u.PendingWheelBonus = bonus;
                return Results.Ok(new { CanShowPopup = true, PointAngle = (i + 0.5) * 360.0 / sections.Count, BonusPoints = bonus, RedeemablePoints = store.RedeemablePoints(u) });
            });

            app.MapPost("/api/prizes/wheel/claim", (HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                int? bonus;
                lock (u) { bonus = u.PendingWheelBonus; u.PendingWheelBonus = null; }
                if (bonus == null) return Refuse(404, "There is no spin to claim.");
                store.AddPoints(u, bonus.Value, "Prize wheel");
                return Results.Ok(new { RedeemablePoints = store.RedeemablePoints(u) });
            });

            // Ranked by points earned; monthly points are this calendar month's.
            app.MapGet("/api/leaderboard", (HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var now = DateTime.UtcNow;
                var ranked = store.Users.Select(x => new { User = x, Points = store.TotalPoints(x) }).OrderByDescending(x => x.Points).ThenBy(x => x.User.Id).ToList();
                object Entries(IEnumerable<User> among) => ranked.Where(r => among.Contains(r.User))
                    .Select(r => new { Rank = 1 + ranked.Count(o => among.Contains(o.User) && o.Points > r.Points), Name = string.IsNullOrEmpty(r.User.Nickname) ? r.User.Name : r.User.Nickname, r.Points, IsCurrentUser = r.User == u }).ToList();
                var org = string.IsNullOrEmpty(u.OrganizationName) ? new List<User>() : store.Users.Where(x => x.OrganizationName == u.OrganizationName).ToList();
                var mine = store.TotalPoints(u);
                int monthly;
                lock (u) monthly = u.Points.Where(p => p.Date.Year == now.Year && p.Date.Month == now.Month).Sum(p => p.Points);
                return Results.Ok(new
                {
                    Leaderboard = Entries(store.Users), OrganizationLeaderboard = Entries(org), u.OrganizationName,
                    Rank = store.Rank(u), OrganizationRank = org.Count == 0 ? 0 : 1 + org.Count(o => store.TotalPoints(o) > mine),
                    UserMonthlyPoints = monthly, UserRedeemablePoints = store.RedeemablePoints(u)
                });
            });
        }
    }
}
