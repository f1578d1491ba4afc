// Stand-in for FFImageLoading (Xamarin.FFImageLoading and .Cross) (not the program): Into() shows the source's name on the ImageView (its url, file path or placeholder); nothing is fetched, decoded or cached.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Work;

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();
        public Configuration Config { get; } = new Configuration();
        /// <summary>
        /// The cacheDuration argument is ignored and nothing is downloaded; Into only hands the url
        /// text to the ImageView, unlike FFImageLoading, which fetches the image and caches it.
        /// </summary>
        public TaskParameter LoadUrl(string url, TimeSpan? cacheDuration = null) => new TaskParameter(ImageSource.Url, url, null);
        public TaskParameter LoadFile(string filepath) => new TaskParameter(ImageSource.Filename, filepath, null);
        public TaskParameter LoadStream(Func<CancellationToken, Task<Stream>> stream) => new TaskParameter(ImageSource.Stream, null, stream);
    }
}

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public IDiskCache DiskCache { get; set; } = new EmptyDiskCache();
    }
}

namespace FFImageLoading.Cache
{
    public interface IDiskCache
    {
        Task<Stream> TryGetStreamAsync(string key);
    }

    class EmptyDiskCache : IDiskCache
    {
        /// <summary>
        /// Every key gives null here, as if nothing were ever cached.
        /// </summary>
        public Task<Stream> TryGetStreamAsync(string key) => Task.FromResult<Stream>(null);
    }
}

namespace FFImageLoading.Work
{
    public enum ImageSource { Filename, Url, Stream }

    public class TaskParameter
    {
        readonly ImageSource source;
        readonly string path;
        readonly Func<CancellationToken, Task<Stream>> stream;
        string loadingPlaceholder, errorPlaceholder;

        internal TaskParameter(ImageSource source, string path, Func<CancellationToken, Task<Stream>> stream)
        {
            this.source = source; this.path = path; this.stream = stream;
        }

        /// <summary>
        /// Width, height and allowUpscale are ignored and the image is never resized, unlike
        /// FFImageLoading, which downsamples the decoded image.
        /// </summary>
        public TaskParameter DownSample(int width = 0, int height = 0, bool? allowUpscale = null) => this;
        public TaskParameter LoadingPlaceholder(string path, ImageSource source = ImageSource.Filename) { loadingPlaceholder = path; return this; }
        public TaskParameter ErrorPlaceholder(string path, ImageSource source = ImageSource.Filename) { errorPlaceholder = path; return this; }

        public async void Into(ImageView imageView)
        {
            if (imageView == null) return;
            if (source != ImageSource.Stream)
            {
                Show(imageView, string.IsNullOrEmpty(path) ? errorPlaceholder : path);
                return;
            }
            Show(imageView, loadingPlaceholder);
            Stream s = null;
            try { s = await stream(CancellationToken.None); } catch (Exception) { }
            var bitmap = s == null ? null : BitmapFactory.DecodeStream(s);
            if (bitmap != null) imageView.SetImageBitmap(bitmap);
            else Show(imageView, errorPlaceholder);
        }

        static void Show(ImageView imageView, string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            imageView.SetImageURI(Android.Net.Uri.Parse(name));
        }
    }
}

namespace FFImageLoading.Cross
{
    public class MvxCachedImageView : ImageView
    {
        public MvxCachedImageView(Context context) : base(context) { }
        public MvxCachedImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        string imagePath;
        public string ImagePath
        {
            get => imagePath;
            // The path is handed straight to the view, with no download or cache, unlike
            // FFImageLoading.Cross, which loads it through the image service.
            set { imagePath = value; if (string.IsNullOrEmpty(value)) SetImageDrawable(null); else SetImageURI(Android.Net.Uri.Parse(value)); }
        }
    }
}

namespace FFImageLoading.Views
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class FFImageLoadingViewsNamespace { }
}
