using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Services;

namespace FenveTro.MVVM.Helpers
{
    public static class ValidationHelper
    {
        /// <summary>Null when the password is strong enough, else the reason.</summary>
        public static string CheckPasswordStrength(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8)
                return "Password must be at least 8 characters long.";
            if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
                return "Password must contain at least one letter and one number.";
            return null;
        }
    }

    public static class CalculationHelper
    {
        public static string CalculateWeightLoss(double? startingWeight, double? currentWeight) =>
            Difference(startingWeight, currentWeight);

        public static string CalculateWeightGained(double? startingWeight, double? currentWeight) =>
            Difference(currentWeight, startingWeight);

        // from - to when positive, "0" otherwise; empty when a weight is unknown.
        static string Difference(double? from, double? to) =>
            from == null || to == null ? string.Empty : Math.Max(0, from.Value - to.Value).ToString("0.#", CultureInfo.InvariantCulture);
    }

    public static class DownloadHelper
    {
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
