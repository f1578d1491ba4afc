using System;

namespace FenveTro.MVVM.Models
{
    /// <summary>Where a deep link (fenvetronow host) or a push message points.</summary>
    public class DeepLinkingContent
    {
        public string Section { get; set; }
        public string Subsection { get; set; }
        public string ContentDetail { get; set; }
        public string ContentType { get; set; }
        public int ContentId { get; set; }
    }

    /// <summary>Points the server awarded, pushed by the points hub.</summary>
    public class PointsEarnedMessage
    {
        public string PointsValue { get; set; }
        public string PopupMessage { get; set; }
    }

    /// <summary>A Google Play purchase as sent to the server.</summary>
    public class GooglePlayRequestModel
    {
        public int DeveloperPayload { get; set; }
        public string OrderId { get; set; }
        public string PackageName { get; set; }
        public string ProductId { get; set; }
        public DateTime PurchaseTime { get; set; }
        public string PurchaseToken { get; set; }
        public bool IsRenewal { get; set; }
    }

    public class DownloadBytesProgress
    {
        public DownloadBytesProgress(string fileName, int bytesReceived, int totalBytes)
        {
            FileName = fileName;
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public string FileName { get; }
        public int BytesReceived { get; }
        public int TotalBytes { get; }
        // Received of total, 0 to 1.
        public double PercentComplete => TotalBytes <= 0 ? 0 : (double)BytesReceived / TotalBytes;
    }

    /// <summary>Answer of GET api/app/version.</summary>
    public class VersionCheckModel
    {
        public bool IsSupported { get; set; }
        public bool IsMostRecent { get; set; }
        public bool IsMaintenance { get; set; }
        public string LatestVersion { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Answer of POST api/account/login (also for a refused login, then with Reason).</summary>
    public class LoginResultModel
    {
        public bool PassedVersionControl { get; set; }
        public bool IsMostRecentVer { get; set; }
        public string Reason { get; set; }
        public string Token { get; set; }
        public UserModel User { get; set; }
    }

    public class UserModel
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string UserRoleType { get; set; }
        public bool IsSignupCompleted { get; set; }
        public int? Gender { get; set; }
        public int? Age { get; set; }
        // The user's current weight in pounds.
        public double? Weight { get; set; }
    }

    /// <summary>A calendar reminder as the calendar code lists it.</summary>
    public class CalendarEventModel
    {
        public string EventId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class ReferralSourceModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
