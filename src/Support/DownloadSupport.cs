/*
 * Static helpers for getting remote files onto the device and managing what is stored there. One
 * path, DownloadContent, streams a URL over the shared OkHttp client into a local file and reports
 * progress as it goes. The other path, Download, hands the URL to the system DownloadManager and
 * records the returned id in DownloadIds, which CancelAllDownloads later uses to remove queued or
 * running downloads. CreateRemoteFileSizeTask reads a remote size with a HEAD request,
 * GetDirectorySize and DeleteAllFiles look after local storage, and IsNetworkAvailable checks
 * connectivity before any of these are used.
 */
#region

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Widget;
using Square.OkHttp3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;

#endregion

namespace FenveTro.Android.Support
{
    public static class DownloadSupport
    {
        /// <summary>
        /// One client instance is shared by DownloadContent and CreateRemoteFileSizeTask, so both
        /// use the same connection pool and settings.
        /// </summary>
        static OkHttpClient client = new OkHttpClient();
        public const int BufferSize = 4096; // 4K

        /// <summary>
        /// Stays null until the first Download call creates it; Download appends to it and
        /// CancelAllDownloads reads it.
        /// </summary>
        public static List<long> DownloadIds { get; set; }

        /// <summary>
        /// Streams url into a new GUID-named file under directoryName and returns its path; when
        /// the request or copy throws or the token cancels it, the file is deleted and the
        /// exception goes to the caller.
        /// </summary>
        public static async Task<string> DownloadContent(string directoryName, IProgress<DownloadBytesProgress> progressReporter, string url,
            CancellationToken token)
        {
            
                var fileGuid = Guid.NewGuid();
                var extension = string.Empty;
                var mediaUrl = new System.Uri(url);
                var fileName = new FileInfo(mediaUrl.AbsolutePath).Extension;
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    extension = fileName;
                }

                var filename = Path.Combine(directoryName, fileGuid.ToString() + extension);

                var receivedBytes = 0;
                var totalBytes = 0L;

                // The file is opened before the request; a failed download deletes it again.
                var fileStream = File.OpenWrite(filename);

                var request = new Request.Builder().Url(url).Build();

                try
                {
                // ConfigureAwait(false) lets the rest of the method continue off the caller's
                // thread, so progress must reach the UI through the IProgress implementation.
                var response = await client.NewCall(request).ExecuteAsync().ConfigureAwait(false);
                if (!response.IsSuccessful)
                {
                    throw new IOException("Unexpected code " + response);
                }

                using (var stream = response.Body().ByteStream())
                {
                    
                    var buffer = new byte[BufferSize];
                    // OkHttp gives -1 when the server sends no length, and in that case the
                    // reported total is -1.
                    totalBytes = response.Body().ContentLength();
                    while (true)
                    {
                        // Cancellation is checked once per chunk and also passed to ReadAsync, so
                        // a stalled read can be cancelled too.
                        token.ThrowIfCancellationRequested();
                        var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (bytesRead == 0)
                        {
                            await Task.Yield();
                            break;
                        }

                        receivedBytes += bytesRead;
                        fileStream.Write(buffer, 0, bytesRead);

                        if (progressReporter != null)
                        {
                            // Reported counts are cumulative: a 10,000-byte body read in 4096-byte
                            // chunks reports 4096, then 8192, then 10000.
                            var progress = new DownloadBytesProgress(url, receivedBytes, (int)totalBytes);
                            progressReporter.Report(progress);
                        }
                    }


                }
                }
                catch (Exception  e)
                {
                    // The stream is disposed before deleting so the open handle does not block the
                    // delete; the rethrow keeps the original stack trace.
                    fileStream.Dispose();
                    File.Delete(filename);
                    throw;
                }

            // This flush and dispose happen only on the success path, because the catch block
            // already closed the stream.
            fileStream.Flush();
            fileStream.Dispose();
            return filename;
        }

        /// <summary>
        /// The bytes the files under path take, its subfolders included; 0 when it does not exist.
        /// </summary>
        public static long GetDirectorySize(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return 0;
            }
            // Subfolders are included through SearchOption.AllDirectories.
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        public static void DeleteAllFiles()
        {
           

            var downloadFolderPath = SessionContext.DownloadedContentBasePath;
            // GetFiles without a search option lists only files directly in the folder, so
            // subfolders and their contents are left alone.
            var files = Directory.GetFiles(downloadFolderPath);
            foreach (var file in files)
            {
            
                //dont delete sql file
                if (!file.EndsWith("sql"))
                {
                    File.Delete(file);
                }

                

            }
        }

        public static bool IsNetworkAvailable(Context context)
        {
            var connectivityManager = (ConnectivityManager)context.GetSystemService("connectivity");

          
            // API 23 is where ActiveNetwork and GetNetworkCapabilities became available, so older
            // releases use the deprecated ActiveNetworkInfo.
            if ((int)Build.VERSION.SdkInt < 23)
            {
                var networkInfo = connectivityManager.ActiveNetworkInfo;
                return networkInfo != null && networkInfo.IsConnected;
            }

            var capabilities = connectivityManager.GetNetworkCapabilities(connectivityManager.ActiveNetwork);
            // Only cellular, Wi-Fi and Ethernet count; a network that has only some other
            // transport returns false.
            return capabilities != null && (capabilities.HasTransport(TransportType.Cellular) ||
                                            capabilities.HasTransport(TransportType.Wifi) ||
                                            capabilities.HasTransport(TransportType.Ethernet));
        }


        public static async Task<long> CreateRemoteFileSizeTask(string urlToDownload)
        {
            var request = new Request.Builder().Url(urlToDownload).Head().Build();

            Response response = null;
            try
            {
                response = await client.NewCall(request).ExecuteAsync();
                // A missing Content-Length header makes Parse throw, and like any request failure
                // this falls through to the 0 return below.
                return long.Parse(response.NetworkResponse().Header("Content-Length"));
            }
            catch (Exception ex)
            {

            }
            finally
            {
                // Closing in finally releases the connection whether parsing succeeded or failed.
                response?.Close();
            }

            return 0L;
        }

        public static DownloadManager GetDownloadManager(Context context)
        {
            var downloadManager = (DownloadManager)context?.GetSystemService("download");
            return downloadManager;
        }

        public static long Download(Context context, string url, string notificationDescription, bool downloadSilently)
        {
            if (DownloadIds == null)
            {
                DownloadIds = new List<long>();
            }


            var downloadManager = GetDownloadManager(context);

            var guid = Guid.NewGuid();

            var uri = global::Android.Net.Uri.Parse(url);
            var fileName = new FileInfo(uri.Path).Extension;
            // The file is named by a new GUID plus the URL's extension, so repeated downloads of
            // one URL never overwrite each other.
            var download_file_name = guid + fileName;


            // The file lands in the app's external files Downloads folder, and a silent download
            // hides the system notification.
            var request = new DownloadManager.Request(global::Android.Net.Uri.Parse(url)).SetTitle(context.Resources.GetString(Resource.String.app_name)).SetDescription(notificationDescription)
                .SetNotificationVisibility(downloadSilently ? DownloadVisibility.Hidden : DownloadVisibility.Visible)
                .SetDestinationInExternalFilesDir(context, global::Android.OS.Environment.DirectoryDownloads, download_file_name);

            var downloadId = downloadManager.Enqueue(request);
            // The id is recorded here so that CancelAllDownloads can remove the download later.
            DownloadIds.Add(downloadId);
            return downloadId;
        }

        public static void CancelAllDownloads(Activity activity)
        {
            if (DownloadIds == null || DownloadIds.Count <= 0)
            {
                return;
            }

            {
                var downloadManager = GetDownloadManager(activity);
                var n = downloadManager?.Remove(DownloadIds?.ToArray());
                // n is null when no DownloadManager was found, and null > 0 is false, so no toast
                // is shown in that case.
                if (n > 0)
                {
                    // The toast is posted through RunOnUiThread so this method can be called from
                    // a background thread.
                    activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(activity, "Your download canceled.", ToastLength.Long).Show();
            });
                }
            }

        }
    }
}
