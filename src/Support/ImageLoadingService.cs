/*
 * Loads images into Android ImageView controls through the FFImageLoading singleton. Images come
 * either from a path or URL, or from a stream read out of the library's disk cache. Both entry
 * points build one task, add optional downsampling and file-name placeholders, and bind it to the
 * view with Into, which is called last.
 */
using System;
using System.IO;
using Android.Content;
using Android.Views;
using FenveTro.MVVM;
using Square.OkHttp3;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Work;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace FenveTro.Android.Support
{
    public class ImageLoadingService : IImageLoadingService
    {
        public void LoadImage(int width, int height, string url, string placeholder, string error, ImageView imageView)
        {
            var imageSource = ImageSource.Filename;
            // Any address containing the substring "files" is loaded as a local file; everything
            // else goes through the URL loader.
            var task = (url.Contains("files"))
                ? ImageService.Instance.LoadFile(url)
                : ImageService.Instance.LoadUrl(url);

            // Downsampling applies only when both sizes are positive, so passing 0 for either
            // keeps full resolution.
            if (width > 0 && height > 0)
            {
                task.DownSample(width, height);
            }

            task.LoadingPlaceholder(placeholder, imageSource)
                .ErrorPlaceholder(error, imageSource)
                .Into(imageView);
        }

        public void LoadStream(int width, int height, string placeholder, string error, ImageView imageView, string hash)
        {
            var imageSource = ImageSource.Filename;

            var task = ImageService.Instance.LoadStream(ct => GetStreamFromImageByte(ct, hash)).LoadingPlaceholder(placeholder, imageSource)
                .ErrorPlaceholder(error, imageSource);

            if (width > 0 && height > 0)
            {
                task.DownSample(width, height);
            }

            task.Into(imageView);
        }

        private async Task<Stream> GetStreamFromImageByte(System.Threading.CancellationToken ct, string userIdHash)
        {
            var tcs = new TaskCompletionSource<Stream>();
            // The stream is looked up in the image library's disk cache under the given hash.
            tcs.TrySetResult(await ImageService.Instance.Config.DiskCache.TryGetStreamAsync(userIdHash));
            var stream = await tcs.Task;
            return stream;
        }



    }
}
