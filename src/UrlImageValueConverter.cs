/*
 * Downloads an image from the bound URL and decodes it as an Android bitmap, shrunk by a power of
 * two toward a 200 by 112 target. The binding gets a Task, and a blank URL, an empty download or
 * any download or decode error yields a null bitmap.
 */
using System;
using System.Globalization;
using System.Net;
using Android.Graphics;
using MvvmCross.Converters;
using System.Threading.Tasks;
using static Android.Graphics.BitmapFactory;

namespace FenveTro.Android
{
    public class UrlImageValueConverter : MvxValueConverter<string, Task<Bitmap>>
    {

        protected override async Task<Bitmap> Convert( string value, Type targetType, object parameter, CultureInfo culture )
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var options = new Options
            {
                InJustDecodeBounds = true
            };

            Bitmap imageBitmap = null;

            try
            {
                using ( var webClient = new WebClient() )
                {
                    // The blocking download runs on a thread-pool thread through Task.Run, and the
                    // WebClient is disposed after it.
                    var imageBytes = await Task.Run(() => webClient.DownloadData(value));
                    if ( imageBytes != null && imageBytes.Length > 0 )
                    {
                        // This first decode only reads the dimensions into options, which
                        // CalculateInSampleSize needs before the second, real decode.
                        BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length, options);
                        options.InSampleSize = CalculateInSampleSize(options, 200, 112);
                        options.InJustDecodeBounds = false;
                        imageBitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length, options);
                    }
                }
            }
            catch ( Exception e ) { }

            return imageBitmap;
        }
        int CalculateInSampleSize( Options options, int reqWidth, int reqHeight )
        {
            // Raw height and width of image
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if ( height > reqHeight || width > reqWidth )
            {
                int halfHeight = ( int ) ( height / 2 );
                int halfWidth = ( int ) ( width / 2 );

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ( halfHeight / inSampleSize > reqHeight
                        && halfWidth / inSampleSize > reqWidth )
                {
                    inSampleSize *= 2;
                }
            }

            // Example: a 1600 by 900 image halves to 800 by 450, above 200 by 112, so the size
            // goes to 2. 400 by 225 still exceeds, so it goes to 4. At 4, 200 is not above 200, so
            // it stops and decodes at 400 by 225. Images within 200 by 112 keep size 1.
            return ( int ) inSampleSize;
        }
    }
}
