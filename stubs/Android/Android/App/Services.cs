// Stand-in for Mono.Android (Android.App system services used by the app: DownloadManager, UiModeManager).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;

namespace Android.App
{
    /// <summary>
    /// The DownloadManager and UiModeManager here do less than Android's: downloads show no
    /// notification, queries expose only the id, status and local uri columns, and the UI mode is
    /// fixed.
    /// </summary>
    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

    public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }

    // Downloads are fetched over HTTP into their destination in the background, one at a time in the order queued; each
    // ends with ACTION_DOWNLOAD_COMPLETE (success or failure), delivered before the next starts, and a query answers the
    // id, status and local file of each, the latest changed first.
    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnId = "_id";
        public const string ColumnStatus = "status";
        public const string ColumnLocalUri = "local_uri";
        static readonly HttpClient http = new HttpClient();

        sealed class Download
        {
            public Request Request;
            public DownloadStatus Status = DownloadStatus.Pending;
            public string LocalUri;
            public long Changed;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        readonly Dictionary<long, Download> downloads = new Dictionary<long, Download>();
        readonly Queue<long> queued = new Queue<long>();
        long next = 1, changes;
        bool fetching;

        public long Enqueue(Request request)
        {
            long id;
            lock (downloads) { id = next++; downloads[id] = new Download { Request = request, Changed = ++changes }; queued.Enqueue(id); }
            FetchNext();
            return id;
        }

        void FetchNext()
        {
            long id;
            Download download;
            lock (downloads)
            {
                if (fetching) return;
                do { if (!queued.TryDequeue(out id)) return; } while (!downloads.TryGetValue(id, out download));
                fetching = true;
            }
            _ = Fetch(id, download);
        }

        async Task Fetch(long id, Download download)
        {
            var path = download.Request.Destination ?? Path.Combine(Android.StandIn.Host.Dir("sdcard/Download").Path, Guid.NewGuid().ToString("N"));
            Set(download, DownloadStatus.Running, null);
            try
            {
                using (var response = await http.GetAsync(download.Request.Uri.ToString(), download.Cancel.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var file = File.Create(path)) await response.Content.CopyToAsync(file, download.Cancel.Token).ConfigureAwait(false);
                }
                Set(download, DownloadStatus.Successful, "file://" + path);
            }
            catch (Exception)
            {
                File.Delete(path);
                Set(download, DownloadStatus.Failed, null);
            }
            if (!download.Cancel.IsCancellationRequested)
            {
                var intent = new Intent(ActionDownloadComplete);
                intent.PutExtra(ExtraDownloadId, id);
                Android.StandIn.Broadcasts.Send(null, intent);
            }
            Android.StandIn.MainLoop.Instance.Enqueue(() => { lock (downloads) fetching = false; FetchNext(); });
        }

        void Set(Download download, DownloadStatus status, string localUri)
        {
            lock (downloads) { download.Status = status; download.LocalUri = localUri; download.Changed = ++changes; }
        }

        public Android.Database.ICursor InvokeQuery(Query query)
        {
            lock (downloads)
            {
                var rows = downloads.Where(d => query.Ids == null || query.Ids.Contains(d.Key))
                    .OrderByDescending(d => d.Value.Changed).Select(d => (d.Key, (int)d.Value.Status, d.Value.LocalUri)).ToList();
                return new DownloadCursor(rows);
            }
        }

        public class Query : Java.Lang.Object
        {
            internal long[] Ids;
            public Query SetFilterById(params long[] ids) { Ids = ids; return this; }
        }

        /// <summary>
        /// Only three columns exist here, whereas Android's download cursor also has title, reason,
        /// sizes and more. GetColumnIndexOrThrow throws for any other name, and GetLong on the
        /// local-uri column gives 0.
        /// </summary>
        sealed class DownloadCursor : Java.Lang.Object, Android.Database.ICursor
        {
            readonly List<(long Id, int Status, string LocalUri)> rows;
            int at = -1;
            public DownloadCursor(List<(long Id, int Status, string LocalUri)> rows) { this.rows = rows; }
            public int Count => rows.Count;
            public string[] GetColumnNames() => new[] { ColumnId, ColumnStatus, ColumnLocalUri };
            public bool MoveToNext() => ++at < rows.Count;
            public bool MoveToFirst() { at = 0; return rows.Count > 0; }
            public string GetString(int columnIndex) => columnIndex == 2 ? rows[at].LocalUri : GetLong(columnIndex).ToString();
            public int GetInt(int columnIndex) => (int)GetLong(columnIndex);
            public short GetShort(int columnIndex) => (short)GetInt(columnIndex);
            public long GetLong(int columnIndex) => columnIndex == 0 ? rows[at].Id : columnIndex == 1 ? rows[at].Status : 0;
            public int GetColumnIndex(string columnName) => Array.IndexOf(GetColumnNames(), columnName);
            public int GetColumnIndexOrThrow(string columnName) => GetColumnIndex(columnName) is int i && i >= 0 ? i : throw new ArgumentException(columnName);
            public void Close() { }
        }

        // Stops the downloads and deletes what they fetched.
        public int Remove(params long[] ids)
        {
            int n = 0;
            lock (downloads)
            {
                foreach (var id in ids ?? new long[0])
                {
                    if (!downloads.Remove(id, out var download)) continue;
                    download.Cancel.Cancel();
                    if (download.LocalUri != null) File.Delete(download.LocalUri.Substring("file://".Length));
                    n++;
                }
            }
            return n;
        }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
            public string Title { get; private set; }
            internal string Destination { get; private set; }
            public Request SetTitle(string title) { Title = title; return this; }
            /// <summary>
            /// The description and notification visibility are ignored, and no notification is ever
            /// shown, unlike Android, which lists the download in the notification shade as the
            /// visibility allows.
            /// </summary>
            public Request SetDescription(string description) => this;
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
            {
                Destination = Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath);
                return this;
            }
        }
    }

    public class UiModeManager : Java.Lang.Object
    {
        /// <summary>
        /// This always gives the normal type, unlike Android, which reports the device's current
        /// mode, such as television or car.
        /// </summary>
        public Android.Content.Res.UiMode CurrentModeType => Android.Content.Res.UiMode.TypeNormal;
    }
}

namespace Android.App.Admin
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class AdminNamespace { }
}
