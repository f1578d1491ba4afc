/*
 * Keeps the user-facing wording for connection failures, server failures and password checks as
 * compile-time constants. Their values are copied into each place that uses them, so a changed
 * text needs those callers rebuilt.
 */
namespace FenveTro.MVVM.Resources
{
    /// <summary>Messages the core shows to the user.</summary>
    public static class Texts
    {
        public const string ConnectionError = "There is a problem connecting to the server. Please ensure your internet connection is active. If the problem persists try again later.";
        public const string ServerError = "We are experiencing a problem. Please try again later.";
        public const string PasswordTooShort = "Password must be at least 8 characters long.";
        public const string PasswordTooWeak = "Password must contain at least 2 of the following: lower case, upper case, number, special characters.";
        public const string PasswordsDiffer = "Confirmation password should be the same as your new password.";
    }
}
