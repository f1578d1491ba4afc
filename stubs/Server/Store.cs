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

    public class User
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

        // Admins keep their role; others are Subscriber, Trial or Expired from the dates.
        public string RoleType(DateTime now) =>
            Role == "Admin" ? Role
            : SubscriptionEndDate >= now.Date ? "Subscriber"
            : TrialEndDate >= now.Date ? "Trial" : "Expired";
    }

    public class Store
    {
        public AppVersionSettings AppVersion { get; set; } = new AppVersionSettings();
        public List<User> Users { get; set; } = new List<User>();
        public List<JsonElement> WorkoutSessions { get; } = new List<JsonElement>();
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

        // Versions compare as System.Version with missing parts read as 0 ("1.0" == "1.0.0").
        public static Version ParseVersion(string text) =>
            Version.TryParse(text?.Trim(), out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
    }
}
