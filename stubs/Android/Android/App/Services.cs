// Stand-in for Mono.Android (Android.App system services used by the app: DownloadManager, UiModeManager).
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

    // Downloads are recorded, not fetched.
    public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }

    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnStatus = "status";
        public const string ColumnLocalUri = "local_uri";
        public Android.Database.ICursor InvokeQuery(Query query) => new EmptyCursor();
        public class Query : Java.Lang.Object { public Query SetFilterById(params long[] ids) => this; }
        sealed class EmptyCursor : Java.Lang.Object, Android.Database.ICursor
        {
            public int Count => 0;
            public string[] GetColumnNames() => new[] { ColumnStatus, ColumnLocalUri };
            public bool MoveToNext() => false;
            public bool MoveToFirst() => false;
            public string GetString(int columnIndex) => null;
            public int GetInt(int columnIndex) => 0;
            public short GetShort(int columnIndex) => 0;
            public long GetLong(int columnIndex) => 0;
            public int GetColumnIndex(string columnName) => Array.IndexOf(GetColumnNames(), columnName);
            public int GetColumnIndexOrThrow(string columnName) => GetColumnIndex(columnName);
            public void Close() { }
        }
        readonly Dictionary<long, Request> queued = new Dictionary<long, Request>();
        long next = 1;
        public long Enqueue(Request request) { lock (queued) { queued[next] = request; return next++; } }
        public int Remove(params long[] ids) { int n = 0; lock (queued) foreach (var id in ids ?? new long[0]) if (queued.Remove(id)) n++; return n; }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
            public string Title { get; private set; }
            public Request SetTitle(string title) { Title = title; return this; }
            public Request SetDescription(string description) => this;
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath) => this;
        }
    }

    public class UiModeManager : Java.Lang.Object
    {
        public Android.Content.Res.UiMode CurrentModeType => Android.Content.Res.UiMode.TypeNormal;
    }
}

namespace Android.App.Admin
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class AdminNamespace { }
}
