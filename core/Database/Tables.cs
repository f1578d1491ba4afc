using System;
using FenveTro.MVVM.Enums;
using SQLite;

namespace FenveTro.MVVM.Database
{
    // Tables of the app's local database. Every table has an auto-increment Id (0: not stored yet).

    /// <summary>A row here means the intro carousel has been shown.</summary>
    public class ViewIntro
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
    }

    public class Device
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public OS OS { get; set; }
        public int CheckVersionCount { get; set; }
    }

    /// <summary>Bytes the downloads may use.</summary>
    public class DownloadLimit
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public long Limit { get; set; }
    }

    /// <summary>A finished workout not yet on the server; Data is the JSON to upload.</summary>
    public class WorkoutsCache
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int UserId { get; set; }
        public DateTime StartTime { get; set; }
        public string Data { get; set; }
    }

    public class Preferences
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public bool IsReferralSelected { get; set; }
    }

    public class ETag
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string CalendarEventTag { get; set; }
    }

    /// <summary>A user who logged in on this device; Token is set while the user is logged in.</summary>
    public class Login
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public string UserName { get; set; }
        public int UserId { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string UserRoleType { get; set; }
        public bool IsSignupCompleted { get; set; }
        public string Token { get; set; }
        public byte[] ProfilePicture { get; set; }
    }

    /// <summary>The last email that logged in (the login screen's "remember me").</summary>
    public class LatestLogin
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string Email { get; set; }
        public DateTime LoginDate { get; set; }
    }

    public class ProgressPicture
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
    }
}
