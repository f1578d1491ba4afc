using System.Net.Http.Headers;

namespace FenveTro.MVVM.Security
{
    /// <summary>The signed-in user's bearer token as sent to the server.</summary>
    public static class TokenHeader
    {
        public static bool HasToken => !string.IsNullOrEmpty(SecurityContext.Token);

        public static AuthenticationHeaderValue Create() => HasToken ? new AuthenticationHeaderValue("Bearer", SecurityContext.Token) : null;
    }
}
