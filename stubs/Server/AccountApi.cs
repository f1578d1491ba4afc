// Replacement for the app's backend (not the program): the HTTP API of the sign-up, password change and store receipts.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    public static class AccountApi
    {
        public record RegisterRequest(string FirstName, string LastName, string Nickname, string Phone, string Email, string Password,
            string PasswordConfirmation, bool HasMarketingMailRestriction, DateTime Birthdate, bool IsHeightMetric, int Height,
            bool IsWeightMetric, double Weight, int? Gender, int? ReferralId, int? ProgramId, int? DayOff);
        record PasswordRequest(string OldPassword, string NewPassword);
        record ProfileRequest(string FirstName, string LastName, string Nickname, DateTime? Birthdate, int? Gender, double? Height,
            double? Weight, int? FitnessLevelId, byte[] ProfilePic);

        // The profile in one unit system: metric when either measure was given metric (the other converted), else inches and pounds.
        static object Profile(User u, Store store)
        {
            bool metric = u.IsHeightMetric || u.IsWeightMetric;
            return new
            {
                FirstName = u.FirstName ?? u.Name?.Split(' ')[0], LastName = u.LastName ?? (u.Name?.Contains(' ') == true ? u.Name.Substring(u.Name.IndexOf(' ') + 1) : ""),
                u.Email, u.Nickname, Birthdate = u.Birthdate ?? new DateTime(1990, 1, 1), u.Gender,
                Height = metric && !u.IsHeightMetric && u.Height != null ? (int)Math.Round(u.Height.Value * 2.54) : u.Height,
                Weight = metric && !u.IsWeightMetric && u.Weight != null ? Math.Round(u.Weight.Value * 0.45359237, 1) : u.Weight,
                IsMeasurementMetric = metric, FitnessLevelId = u.FitnessLevelId ?? store.FitnessLevels.FirstOrDefault()?.Id,
                FitnessLevels = store.FitnessLevels, ProfilePic = u.ProfilePicture
            };
        }

        static IResult Refuse(int status, string reason) => Results.Json(new { Reason = reason }, statusCode: status);

        static bool Listed(System.Collections.Generic.IEnumerable<string> emails, string email) =>
            emails.Any(e => string.Equals(e, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        // Whole years from the birthday to today.
        public static int? Age(DateTime? birthdate, DateTime today)
        {
            if (birthdate == null) return null;
            int age = today.Year - birthdate.Value.Year;
            return birthdate.Value.Date > today.AddYears(-age) ? age - 1 : age;
        }

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            app.MapGet("/api/account/registerinfo", (Store store) => Results.Ok(new
            {
                store.Signup.PrivacyPolicy, store.Signup.TermsConditions,
                ReferralList = store.ReferralSources.Select(r => new { r.Id, r.Name })
            }));

            app.MapGet("/api/account/emailexists", (string email, Store store) => Results.Ok(new { Exists = store.FindByEmail(email) != null }));

            app.MapGet("/api/account/partnerdeal", (string email, Store store) => Results.Ok(new { IsPartnerDeal = Listed(store.Signup.PartnerDealEmails, email) }));

            app.MapGet("/api/account/giftsubscription", (string email, Store store) =>
                Results.Ok(new { HasGiftSubscription = store.Signup.GiftSubscriptions.Any(g => Listed(new[] { g.Email }, email)) }));

            app.MapGet("/api/program/signup", (Store store) =>
                Results.Ok(store.Programs.Select(p => new { p.Id, p.Name, p.Description, p.ImageUrl, p.Difficulty })));

            // A new user is on trial for Signup.TrialDays from today (or subscribed, when a gift waits for the address).
            app.MapPost("/api/account/register", (RegisterRequest r, Store store) =>
            {
                if (r == null || string.IsNullOrWhiteSpace(r.FirstName) || string.IsNullOrWhiteSpace(r.LastName))
                    return Refuse(400, "Please enter your first and last name.");
                var email = r.Email?.Trim().ToLowerInvariant();
                if (email == null || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$"))
                    return Refuse(400, "Please enter a valid email address.");
                var problem = Store.PasswordProblem(r.Password) ?? (r.PasswordConfirmation != null && r.PasswordConfirmation != r.Password ? "Passwords must match." : null);
                if (problem != null) return Refuse(400, problem);
                var today = DateTime.UtcNow.Date;
                if (r.Birthdate.Year < 1900 || r.Birthdate.Date > today.AddYears(-13))
                    return Refuse(400, "Users must be 13 or above to create an account.");
                if (Listed(store.Signup.PartnerDealEmails, email))
                    return Refuse(403, "Please create your account through the web application to activate your Groupon subscription.");
                lock (store.Users)
                {
                    if (store.FindByEmail(email) != null)
                        return Refuse(409, "An account has already been created with this email address.");
                    var gift = store.Signup.GiftSubscriptions.FirstOrDefault(g => Listed(new[] { g.Email }, email));
                    var user = new User
                    {
                        Id = store.Users.Select(u => u.Id).DefaultIfEmpty(0).Max() + 1,
                        Email = email, Password = r.Password, FirstName = r.FirstName.Trim(), LastName = r.LastName.Trim(),
                        Name = r.FirstName.Trim() + " " + r.LastName.Trim(), Nickname = r.Nickname?.Trim() ?? "", Phone = r.Phone,
                        Role = "Member", IsSignupCompleted = true, CreatedOn = DateTime.UtcNow,
                        TrialEndDate = today.AddDays(store.Signup.TrialDays),
                        SubscriptionEndDate = gift == null ? null : today.AddDays(gift.Days),
                        GiftSubscriptionMessage = gift == null ? null : "Someone gave you a " + gift.Days + "-day subscription: every workout is yours until " + today.AddDays(gift.Days).ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture) + ".",
                        Birthdate = r.Birthdate.Date, Gender = r.Gender is 0 or 1 ? r.Gender : null,
                        Height = r.Height > 0 ? r.Height : null, IsHeightMetric = r.IsHeightMetric,
                        Weight = r.Weight > 0 ? r.Weight : null, IsWeightMetric = r.IsWeightMetric,
                        HasMarketingMailRestriction = r.HasMarketingMailRestriction, DayOff = r.DayOff,
                        ReferralSourceId = store.ReferralSources.Any(s => s.Id == r.ReferralId) ? r.ReferralId : null,
                        ProgramId = store.Programs.Any(p => p.Id == r.ProgramId) ? r.ProgramId.Value : store.Signup.DefaultProgramId
                    };
                    store.Users.Add(user);
                    return Results.Ok(new { UserId = user.Id, UserRoleType = user.RoleType(DateTime.UtcNow), user.TrialEndDate });
                }
            });

            app.MapPost("/api/account/changepassword", (PasswordRequest r, HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(token(request));
                if (user == null) return Results.Unauthorized();
                if (r?.OldPassword != user.Password) return Refuse(403, "Current password is wrong, please try again.");
                var problem = Store.PasswordProblem(r.NewPassword);
                if (problem != null) return Refuse(400, problem);
                user.Password = r.NewPassword;
                return Results.Ok();
            });

            app.MapGet("/api/account/profile", (HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(token(request));
                return user == null ? Results.Unauthorized() : Results.Ok(Profile(user, store));
            });

            // Height and weight come in the profile's unit system (IsMeasurementMetric of GET); a picture replaces the stored one.
            app.MapPut("/api/account/profile", (ProfileRequest r, HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(token(request));
                if (user == null) return Results.Unauthorized();
                if (r == null || string.IsNullOrWhiteSpace(r.FirstName) || string.IsNullOrWhiteSpace(r.LastName))
                    return Refuse(400, "Please enter your first and last name.");
                var today = DateTime.UtcNow.Date;
                if (r.Birthdate is DateTime b && (b.Year < 1900 || b.Date > today.AddYears(-13)))
                    return Refuse(400, "Users must be 13 or above to have an account.");
                if (r.Gender is not (null or 0 or 1)) return Refuse(400, "Unknown gender.");
                if (r.Height is <= 0 or > 300 || r.Weight is <= 0 or > 1000) return Refuse(400, "Please enter a valid height and weight.");
                if (r.FitnessLevelId != null && store.FitnessLevels.All(l => l.Id != r.FitnessLevelId)) return Refuse(400, "Unknown fitness level.");
                lock (user)
                {
                    bool metric = user.IsHeightMetric || user.IsWeightMetric;
                    user.FirstName = r.FirstName.Trim();
                    user.LastName = r.LastName.Trim();
                    user.Name = user.FirstName + " " + user.LastName;
                    user.Nickname = r.Nickname?.Trim() ?? "";
                    user.Birthdate = r.Birthdate?.Date ?? user.Birthdate;
                    user.Gender = r.Gender ?? user.Gender;
                    if (r.Height != null) { user.Height = (int)Math.Round(r.Height.Value); user.IsHeightMetric = metric; }
                    if (r.Weight != null) { user.Weight = r.Weight; user.IsWeightMetric = metric; }
                    user.FitnessLevelId = r.FitnessLevelId ?? user.FitnessLevelId;
                    if (r.ProfilePic is { Length: > 0 }) user.ProfilePicture = r.ProfilePic;
                    return Results.Ok(Profile(user, store));
                }
            });

            app.MapGet("/api/subscription/products", (int? mobileType, Store store) =>
                Results.Ok(store.Products.Where(p => mobileType == null || p.MobileType == mobileType).Select(p => new { p.Id, p.ProductId, p.ImageUrl })));

            // No store can be asked here, so no receipt is ever verified.
            foreach (var store in new[] { "googleplay", "amazon" })
                app.MapPost("/api/subscription/" + store, (HttpRequest request, Store s) =>
                    s.UserByToken(token(request)) == null ? Results.Unauthorized() : Refuse(402, "The purchase could not be verified with the store. You have not been charged by this app."));
        }
    }
}
