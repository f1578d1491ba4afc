using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FenveTro.MVVM.Extensions;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using FenveTro.MVVM.Resources;
using FenveTro.MVVM.Services;

namespace FenveTro.MVVM.Helpers
{
    public static class ValidationHelper
    {
        /// <summary>Null when the password is strong enough (8 characters, 2 of: lower case, upper case, number, special), else the reason.</summary>
        public static string CheckPasswordStrength(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8)
                return Texts.PasswordTooShort;
            int kinds = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0)
                + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            return kinds < 2 ? Texts.PasswordTooWeak : null;
        }

        public static bool IsValidEmailAddress(this string text) =>
            !string.IsNullOrWhiteSpace(text) && StringExtensions.Email.IsMatch(text.Trim());

        // 7 to 15 digits, with optional +, spaces, dashes, dots and brackets.
        public static bool IsValidPhoneNumber(string text) =>
            !string.IsNullOrWhiteSpace(text) && Regex.IsMatch(text.Trim(), @"^\+?[0-9 ().-]+$") && text.Count(char.IsDigit) is >= 7 and <= 15;

        // A height (inches or cm) or weight (pounds or kg) as typed: a positive number, invariant culture, up to 300 or 1000.
        public static bool IsValidHeight(string text) => IsNumberUpTo(text, 300);

        public static bool IsValidWeight(string text) => IsNumberUpTo(text, 1000);

        static bool IsNumberUpTo(string text, double max) =>
            double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && value <= max;

        /// <summary>Users must be 13 or older; a birthday in the future or before 1900 is refused.</summary>
        public static bool IsValidAge(DateTime birthDate) =>
            birthDate.Year >= 1900 && birthDate.Date <= DateTime.Today.AddYears(-13);
    }

    /// <summary>Events of the sign-up for the app's trace (no analytics service in the core).</summary>
    public static partial class Logger
    {
        public static void Track(string eventName, Dictionary<string, string> properties = null) =>
            Trace.WriteLine("track " + eventName + (properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))));
    }

    public static class MessageHelper
    {
        /// <summary>The session is no longer valid: open screens close (CloseSessionMessage 2) and the user is logged out to the login screen.</summary>
        public static async void SendLogoutMessage()
        {
            if (Mvx.IoCProvider.TryResolve<IMvxMessenger>(out var messenger))
                messenger.Publish(new CloseSessionMessage(typeof(MessageHelper), 2));
            await new BaseViewModel().Logout();
            SecurityContext.Clear();
        }

        /// <summary>Credits the bonus of the last prize wheel spin to the user (POST api/prizes/wheel/claim). Blocks.</summary>
        public static void SendPrizeWheelPts() => PrizeWheel.Claim();
    }

    // Named by RegisterView's usings; it calls no member of it.
    public static class StringHelper { }

    public static partial class CalculationHelper
    {
        public static string CalculateWeightLoss(double? startingWeight, double? currentWeight) =>
            Difference(startingWeight, currentWeight);

        public static string CalculateWeightGained(double? startingWeight, double? currentWeight) =>
            Difference(currentWeight, startingWeight);

        /// <summary>Played of total as a whole percentage ("0" to "100"), any unit.</summary>
        public static string CalculateCompletedPercentage(double played, double total) =>
            total <= 0 ? "0" : Math.Round(Math.Clamp(played / total, 0, 1) * 100).ToString(CultureInfo.InvariantCulture);

        // from - to when positive, "0" otherwise; empty when a weight is unknown.
        static string Difference(double? from, double? to) =>
            from == null || to == null ? string.Empty : Math.Max(0, from.Value - to.Value).ToString("0.#", CultureInfo.InvariantCulture);
    }

    public static class DownloadHelper
    {
        static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB" };

        /// <summary>All the bytes of a stream (null for no stream).</summary>
        public static byte[] ReadFully(System.IO.Stream input)
        {
            if (input == null) return null;
            using var ms = new System.IO.MemoryStream();
            input.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>A byte count for people, e.g. 1536 -> "1.5 KB".</summary>
        public static string SizeSuffix(long bytes)
        {
            if (bytes <= 0) return "0 bytes";
            int unit = Math.Min((int)(Math.Log(bytes) / Math.Log(1024)), Units.Length - 1);
            return (bytes / Math.Pow(1024, unit)).ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        /// <summary>The signed-in user's picture from the server, or null when there is none or no answer.</summary>
        public static async Task<byte[]> GetProfileImage()
        {
            try
            {
                var reply = await Task.Run(() => ApiClient.Send<object>(HttpMethod.Get, "api/account/profilepicture"));
                return reply.Ok && reply.Bytes.Length > 0 ? reply.Bytes : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>Cached workouts older than this (30 days, UTC) are no longer uploaded.</summary>
        public static DateTime OldestCacheDate => DateTime.UtcNow.AddDays(-30);
    }
}
