using System.Text.RegularExpressions;

namespace FenveTro.MVVM.Extensions
{
    public static class StringExtensions
    {
        static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled);

        public static bool IsValidEmailAddress(this string text) =>
            !string.IsNullOrWhiteSpace(text) && Email.IsMatch(text.Trim());
    }
}
