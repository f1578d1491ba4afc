// Replacement for the app's backend (not the program): host, settings and the HTTP API over the in-memory store.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace FenveTro.Server
{
    public static class ServerHost
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static void Main(string[] args) => Build(args).Run();

        // Tests: var app = ServerHost.Start("http://127.0.0.1:PORT", dataFile); ... await app.StopAsync();
        public static WebApplication Start(string url, string dataFile)
        {
            var app = Build(Array.Empty<string>(), url, dataFile);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static WebApplication Build(string[] args, string url = null, string dataFile = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            url ??= builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("FENVETRO_SERVER") ?? DefaultUrl;
            builder.WebHost.UseUrls(url.TrimEnd('/'));
            dataFile ??= Environment.GetEnvironmentVariable("FENVETRO_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(Store.Load(dataFile));
            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                o.SerializerOptions.PropertyNamingPolicy = null;
                o.SerializerOptions.Converters.Add(new MediaAddress(url));
            });
            builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null);

            var app = builder.Build();
            // The media host: the small files of the media folder (videos whose header gives their length, HLS
            // playlists, thumbnails, documents) at this server's own address.
            var mediaTypes = new FileExtensionContentTypeProvider();
            mediaTypes.Mappings[".m3u8"] = "application/vnd.apple.mpegurl";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "media")),
                RequestPath = "/media",
                ContentTypeProvider = mediaTypes
            });
            MapApi(app);
            app.MapHub<PointsHub>("/hubs/points");
            return app;
        }

        // The data file names media by their path on the media host ("/media/..."); answers give them at the server's address.
        sealed class MediaAddress : JsonConverter<string>
        {
            readonly string root;
            public MediaAddress(string serverUrl) => root = serverUrl.TrimEnd('/');
            public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.GetString();
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value.StartsWith("/media/", StringComparison.Ordinal) ? root + value : value);
        }

        static string Token(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        record LoginRequest(string Email, string Password, string AppVersion, string Platform);
        record EmailRequest(string Email);
        record ReferralRequest(int ReferralSourceId);

        static void MapApi(WebApplication app)
        {
            app.MapGet("/api/app/version", (string platform, string version, Store store) =>
            {
                var s = store.AppVersion;
                var v = Store.ParseVersion(version);
                bool supported = v != null && v >= Store.ParseVersion(s.MinimumSupported);
                bool mostRecent = v != null && v >= Store.ParseVersion(s.Latest);
                string message = s.Maintenance ? "The service is under maintenance. Please try again later."
                    : !supported ? "This version of the app is no longer supported. Please update."
                    : !mostRecent ? "A new version of the app is available." : "";
                return Results.Ok(new { IsSupported = supported, IsMostRecent = mostRecent, IsMaintenance = s.Maintenance, LatestVersion = s.Latest, Message = message });
            });

            app.MapPost("/api/account/login", (LoginRequest req, Store store) =>
            {
                var s = store.AppVersion;
                if (s.Maintenance)
                    return Results.Json(new { Reason = "The service is under maintenance. Please try again later." }, statusCode: 503);
                // Without an app version there is nothing to control; with one, it must be supported.
                var v = Store.ParseVersion(req?.AppVersion);
                bool passed = req?.AppVersion == null || (v != null && v >= Store.ParseVersion(s.MinimumSupported));
                bool mostRecent = req?.AppVersion == null || (v != null && v >= Store.ParseVersion(s.Latest));
                if (!passed)
                    return Results.Json(new { PassedVersionControl = false, IsMostRecentVer = false, Reason = "This version of the app is no longer supported. Please update." }, statusCode: 426);
                if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrEmpty(req.Password))
                    return Results.Json(new { PassedVersionControl = true, IsMostRecentVer = mostRecent, Reason = "Please enter your email and password." }, statusCode: 400);
                var user = store.FindByEmail(req.Email);
                if (user == null || user.Password != req.Password)
                    return Results.Json(new { PassedVersionControl = true, IsMostRecentVer = mostRecent, Reason = "Invalid email or password." }, statusCode: 401);
                return Results.Ok(new
                {
                    PassedVersionControl = true, IsMostRecentVer = mostRecent, Token = store.IssueToken(user),
                    User = new { user.Id, user.Email, user.Name, user.Nickname, UserRoleType = user.RoleType(DateTime.UtcNow), user.IsSignupCompleted, user.TrialEndDate, user.SubscriptionEndDate, user.Gender, Age = AccountApi.Age(user.Birthdate, DateTime.UtcNow.Date),
                        Weight = user.IsWeightMetric ? user.Weight / 0.45359237 : user.Weight }
                });
            });

            // A known address is sent a reset link (recorded in the store's outbox); an unknown one is refused.
            app.MapPost("/api/account/forgotpassword", (EmailRequest req, Store store) =>
            {
                var user = store.FindByEmail(req?.Email);
                if (user == null)
                    return Results.Json(new { Reason = "There is no account with this email address." }, statusCode: 404);
                lock (store.Outbox) store.Outbox.Add(new OutboxMail(user.Email, "Reset your password", DateTime.UtcNow));
                return Results.Ok();
            });

            app.MapGet("/api/account/referral", (HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(Token(request));
                if (user == null) return Results.Unauthorized();
                return Results.Ok(new { IsReferralSelected = user.ReferralSourceId != null, store.ReferralSources });
            });

            app.MapPost("/api/account/referral", (ReferralRequest req, HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(Token(request));
                if (user == null) return Results.Unauthorized();
                if (store.ReferralSources.All(r => r.Id != req?.ReferralSourceId)) return Results.BadRequest(new { Reason = "Unknown referral source." });
                user.ReferralSourceId = req.ReferralSourceId;
                return Results.Ok();
            });

            ContentApi.Map(app, Token);
            ProgramApi.Map(app, Token);
            MessagesApi.Map(app, Token);
            LibraryApi.Map(app, Token);
            AccountApi.Map(app, Token);
            PreferencesApi.Map(app, Token);
            SubscriptionApi.Map(app, Token);
            WorkoutSessionApi.Map(app, Token);
            TrackerApi.Map(app, Token);
            PrizesApi.Map(app, Token);

            app.MapPost("/api/account/logout", (HttpRequest request, Store store) =>
                store.RevokeToken(Token(request)) ? Results.Ok() : Results.Unauthorized());

            app.MapGet("/api/account/profilepicture", (HttpRequest request, Store store) =>
            {
                var user = store.UserByToken(Token(request));
                if (user == null) return Results.Unauthorized();
                return user.ProfilePicture == null ? Results.NotFound() : Results.Bytes(user.ProfilePicture, "image/jpeg");
            });

            // Receipts are never accepted, so no non-renewable purchase is ever recorded as consumed.
            app.MapPost("/api/subscription/nonrenewable", (HttpRequest request, Store store) =>
                store.UserByToken(Token(request)) == null ? Results.Unauthorized() : Results.Ok(new { IsConsumed = false }));
        }
    }
}
