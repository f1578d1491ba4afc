using FenveTro.MVVM.Database;

namespace FenveTro.MVVM
{
    /// <summary>
    /// The signed-in user. Filled at login (or from the stored login) and emptied by Clear.
    /// </summary>
    public static class SecurityContext
    {
        public static int UserId { get; set; }
        // When the user joined (the stats' weekly charts count weeks from it; set with the stats).
        public static System.DateTime CreatedOn { get; set; } = System.DateTime.Today;
        public static string UserName { get; set; }
        public static string Email { get; set; }
        public static string Name { get; set; }
        public static string Nickname { get; set; }
        public static string UserRoleType { get; set; } = string.Empty;
        public static bool IsSignupCompleted { get; set; }
        public static bool IsProgramFinished { get; set; }
        public static byte[] ProfilePicture { get; set; }
        // The picture as picked or loaded on the profile screen.
        public static byte[] ProfilePictureBig { get; set; }
        public static int? Gender { get; set; }
        public static int? Age { get; set; }
        // In pounds, as the calorie formulas take it.
        public static double? CurrentWeight { get; set; }
        public static double? StartingWeight { get; set; }
        public static int? TargetHRZoneLB { get; set; }
        public static int? TargetHRZoneUB { get; set; }
        // Points for pairing a heart rate monitor were given.
        public static bool PairedHRM { get; set; }
        public static bool HasHRM { get; set; }
        public static string OrganizationName { get; set; }
        public static bool IsMeasurementMetric { get; set; }
        public static int ProgramId { get; set; }
        public static bool IsGracePeriod { get; set; }
        // Plays the low-bandwidth renditions on mobile data.
        public static bool LowBandwidthMobile { get; set; }
        // Bearer token for the server calls.
        internal static string Token { get; set; }

        internal static void SignIn(Login login)
        {
            UserId = login.UserId;
            UserName = login.UserName;
            Email = login.Email;
            Name = login.Name;
            Nickname = login.Nickname;
            UserRoleType = login.UserRoleType ?? string.Empty;
            IsSignupCompleted = login.IsSignupCompleted;
            ProfilePicture = login.ProfilePicture;
            Gender = login.Gender;
            Age = login.Age;
            CurrentWeight = login.Weight;
            Token = login.Token;
        }

        /// <summary>A weight in pounds (from kilograms when metric).</summary>
        internal static double? Pounds(double? weight, bool metric) => metric ? weight / 0.45359237 : weight;

        public static void Clear()
        {
            UserId = 0;
            UserName = Email = Name = Nickname = OrganizationName = Token = null;
            UserRoleType = string.Empty;
            IsSignupCompleted = IsProgramFinished = HasHRM = IsMeasurementMetric = IsGracePeriod = LowBandwidthMobile = PairedHRM = false;
            ProgramId = 0;
            ProfilePicture = ProfilePictureBig = null;
            Gender = Age = TargetHRZoneLB = TargetHRZoneUB = null;
            CurrentWeight = StartingWeight = null;
        }
    }
}
