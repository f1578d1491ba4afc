// Stand-in for Mono.Android (Android.App system services used by the app: DownloadManager, UiModeManager).
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

    // Downloads are recorded, not fetched.
    public class DownloadManager : Java.Lang.Object
    {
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
