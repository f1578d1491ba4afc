namespace FenveTro.MVVM.Services
{
    public static class ServicesConfiguration
    {
        /// <summary>The server's base address (setting FENVETRO_SERVER), ending in "/".</summary>
        public static string RootUrl => ApiClient.ServerAddress;

        /// <summary>The web app, served by the same host (no trailing "/").</summary>
        public static string SignupBaseUrl => RootUrl.TrimEnd('/');
    }
}
