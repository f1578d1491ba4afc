using System;
using Android.Content;
using Android.Graphics;

namespace FenveTro.Android.Support
{
    /// <summary>
    /// Pictures the user picks, made small enough to send as a profile picture.
    /// </summary>
    public static class CameraPicHelper
    {
        private const int ThumbnailSize = 512;

        /// <summary>
        /// Reads the picture behind the uri and scales it down so its longer side is at most
        /// ThumbnailSize pixels; a smaller picture is kept as it is.
        /// </summary>
        public static Bitmap GetThumbnail(Context context, global::Android.Net.Uri uri)
        {
            using (var input = context.ContentResolver.OpenInputStream(uri))
            {
                var bitmap = BitmapFactory.DecodeStream(input);
                float scale = ThumbnailSize / (float)Math.Max(bitmap.Width, bitmap.Height);
                if (scale >= 1)
                {
                    return bitmap;
                }
                return Bitmap.CreateScaledBitmap(bitmap, (int)(bitmap.Width * scale), (int)(bitmap.Height * scale), true);
            }
        }
    }
}
