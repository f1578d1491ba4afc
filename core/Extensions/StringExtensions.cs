using System.Text.RegularExpressions;

namespace FenveTro.MVVM.Extensions
{
    // LoginView and WorkoutsWeekPopupView import this namespace; the email check itself is
    // ValidationHelper.IsValidEmailAddress (an extension in FenveTro.MVVM.Helpers, as ForgotPasswordView calls it).
    internal static class StringExtensions
    {
        internal static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled);
    }
}
