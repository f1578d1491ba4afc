// Replacement for the app's backend (not the program): the in-memory store, seeded from data.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FenveTro.Server
{
    public class AppVersionSettings
    {
        public string Latest { get; set; } = "1.0.0";
        public string MinimumSupported { get; set; } = "1.0.0";
        public bool Maintenance { get; set; }
    }

    public record OutboxMail(string To, string Subject, DateTime SentOn);

    public partial class User
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string Role { get; set; }
        public bool IsSignupCompleted { get; set; }
        public DateTime? TrialEndDate { get; set; }
        public DateTime? SubscriptionEndDate { get; set; }
        public byte[] ProfilePicture { get; set; }
        // Profile given at sign-up: height in inches or cm, weight in lb or kg (the flags say which); gender 0 male, 1 female.
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public DateTime? Birthdate { get; set; }
        public int? Gender { get; set; }
        public int? Height { get; set; }
        public bool IsHeightMetric { get; set; }
        public double? Weight { get; set; }
        public bool IsWeightMetric { get; set; }
        public bool HasMarketingMailRestriction { get; set; }
        public int? DayOff { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int ProgramId { get; set; }
        public DateTime? ProgramStartedOn { get; set; }
        public List<UserProgramVideo> ProgramVideos { get; set; }
        public int? ReferralSourceId { get; set; }
        public int? FitnessLevelId { get; set; }
        public bool WatchedGetStarted { get; set; }
        public string GiftSubscriptionMessage { get; set; }
        public List<PointsEntry> Points { get; set; } = new List<PointsEntry>();
        public List<int> FavoriteNutrition { get; set; } = new List<int>();
        public List<int> FavoriteVideos { get; set; } = new List<int>();
        // DDP TV videos that earned their points already.
        public List<int> WatchedDdpTv { get; set; } = new List<int>();

        // Admins keep their role; others are Subscriber, Trial or Expired from the dates.
        public string RoleType(DateTime now) =>
            Role == "Admin" ? Role
            : SubscriptionEndDate >= now.Date ? "Subscriber"
            : TrialEndDate >= now.Date ? "Trial" : "Expired";
    }

    // Sign-up settings: trial length, the program of a new user who picks none, addresses that came
    // with a partner deal (they sign up on the web) and gift subscriptions waiting for an address.
    public class SignupSettings
    {
        public int TrialDays { get; set; } = 30;
        public int DefaultProgramId { get; set; } = 1;
        public string PrivacyPolicy { get; set; } = "";
        public string TermsConditions { get; set; } = "";
        public List<string> PartnerDealEmails { get; set; } = new List<string>();
        public List<GiftSubscription> GiftSubscriptions { get; set; } = new List<GiftSubscription>();
    }

    public class GiftSubscription
    {
        public string Email { get; set; }
        public int Days { get; set; }
    }

    // A subscription product of a store (MobileType 2: Google Play, 3: Amazon).
    public class Product
    {
        public int Id { get; set; }
        public string ProductId { get; set; }
        public int MobileType { get; set; }
        public string ImageUrl { get; set; }
    }

    public partial class Store
    {
        public SignupSettings Signup { get; set; } = new SignupSettings();
        public List<Product> Products { get; set; } = new List<Product>();
        public AppVersionSettings AppVersion { get; set; } = new AppVersionSettings();
        public List<User> Users { get; set; } = new List<User>();
        public List<JsonElement> WorkoutSessions { get; } = new List<JsonElement>();
        // Mails the service sent (password resets), for tests to read.
        public List<OutboxMail> Outbox { get; } = new List<OutboxMail>();
        readonly ConcurrentDictionary<string, int> tokens = new ConcurrentDictionary<string, int>();

        public static Store Load(string file)
        {
            var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(file), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
            return store ?? new Store();
        }

        public User FindByEmail(string email) =>
            Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public string IssueToken(User user)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user.Id;
            return token;
        }

        public User UserByToken(string token) =>
            token != null && tokens.TryGetValue(token, out var id) ? Users.FirstOrDefault(u => u.Id == id) : null;

        public bool RevokeToken(string token) => token != null && tokens.TryRemove(token, out _);

        // Null when the password will do: 8 characters, 2 of lower case, upper case, number, special.
        public static string PasswordProblem(string p) =>
            string.IsNullOrEmpty(p) || p.Length < 8 ? "Password must be at least 8 characters long."
            : new[] { p.Any(char.IsLower), p.Any(char.IsUpper), p.Any(char.IsDigit), p.Any(c => !char.IsLetterOrDigit(c)) }.Count(b => b) < 2
                ? "Password must contain at least 2 of the following: lower case, upper case, number, special characters." : null;

        // Versions compare as System.Version with missing parts read as 0 ("1.0" == "1.0.0").
        public static Version ParseVersion(string text) =>
            Version.TryParse(text?.Trim(), out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
    }
}
