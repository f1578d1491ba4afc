/*
 * Loads an image at a given size into an ImageView from a URL or a hash, with placeholder and
 * error values.
 */
using Android.Widget;

namespace FenveTro.Android.Support
{
    public interface IImageLoadingService
    {
        void LoadImage(int width, int height, string url, string placeholder, string error, ImageView imageView);
        void LoadStream(int width, int height, string placeholder, string error, ImageView imageView, string hash);
    }
}
