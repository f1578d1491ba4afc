using System;
using System.Globalization;
using Android.Graphics;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    /// <summary>
    /// Decodes image bytes at a reduced size for roughly 100x100 display, which keeps memory low.
    /// Null bytes give a null bitmap.
    /// </summary>
    public class ReduceImageValueConverter : MvxValueConverter<byte[], Bitmap>
    {
        protected override Bitmap Convert(byte[] value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            BitmapFactory.Options options = new BitmapFactory.Options { InJustDecodeBounds = true };

            // Calculate inSampleSize
            BitmapFactory.DecodeByteArray(value, 0, value.Length, options);

            options.InSampleSize = CalculateInSampleSize(options, 100, 100);

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;

            var smallerImage = BitmapFactory.DecodeByteArray(value, 0, value.Length, options);

            return smallerImage;
        }

        /// <summary>
        /// Returns the largest power of two that keeps both halved dimensions above the request.
        /// Example: 1000x800 → halves 500x400 → 2 → 4. At 4, 400/4 = 100 is not &gt; 100, so the
        /// loop stops and the image decodes as 250x200.
        /// </summary>
        private int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = (int)(height / 2);
                int halfWidth = (int)(width / 2);

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ((halfHeight / inSampleSize) > reqHeight && (halfWidth / inSampleSize) > reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return (int)inSampleSize;
        }
    }
}
