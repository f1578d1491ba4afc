/*
 * Shrinks progress photos to a smaller JPEG and writes decoded images into the device's shared
 * MediaStore image collection. ReduceProgressImageSize decodes twice: first only the bounds, then
 * a downsampled bitmap whose sample factor CalculateInSampleSize derives from those bounds.
 * SaveImageToGallery creates the MediaStore row first and then streams the JPEG into it, deleting
 * that row again when decoding or writing does not succeed. Both the context and the database
 * service are fetched once, in the constructor.
 */
using System;
using System.IO;

using MvvmCross;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;

using Java.IO;
using Android.Net;

using FenveTro.MVVM.Database;
using FenveTro.MVVM.Services;

namespace FenveTro.Android
{
    public class PictureService : IPictureService
    {
        private readonly IDatabaseService databaseService;
        private readonly Context context;

        public PictureService()
        {
            // The application context is used rather than an activity, so the service can live as
            // a process-wide singleton.
            context = global::Android.App.Application.Context;
            databaseService = Mvx.IoCProvider.Resolve<IDatabaseService>();
        }

        public byte[] ReduceProgressImageSize(byte[] orgImg, int maxPixelDimension, int jpegQuality)
        {
            BitmapFactory.Options options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true
            };

            // With InJustDecodeBounds set, this call only fills OutWidth and OutHeight, so the
            // sample size can be chosen before any pixels are allocated.
            BitmapFactory.DecodeByteArray(orgImg, 0, orgImg.Length, options);
            options.InJustDecodeBounds = false;
            options.InSampleSize = CalculateInSampleSize(options, maxPixelDimension, maxPixelDimension);

            Bitmap bitmap = BitmapFactory.DecodeByteArray(orgImg, 0, orgImg.Length, options);
            byte[] reducedMemoryArray;

            using (var memStream = new MemoryStream())
            {
                // jpegQuality is the standard 0–100 JPEG quality that the caller passes through.
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, jpegQuality, memStream);
                reducedMemoryArray = memStream.ToArray();
            }

            return reducedMemoryArray;
        }

        public string GetImageFromLocal(ProgressPicture cachedImg)
        {
            throw new NotSupportedException();
        }

        public void SaveImageToGallery(byte[] img)
        {
            ContentResolver cr = context.ContentResolver;

            Bitmap bm = BitmapFactory.DecodeByteArray(img, 0, img.Length);

            // Milliseconds counted from DateTime's year-one origin in local time, used only as the
            // row's title.
            long dateTaken = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            global::Android.Net.Uri imageUri = null;
            try
            {
                ContentValues values = new ContentValues();

                values.Put(MediaStore.Images.ImageColumns.Title, dateTaken.ToString());

                //now save into the media store
                imageUri = cr.Insert(global::Android.Provider.MediaStore.Images.Media.ExternalContentUri, values);

                if (bm != null)
                {
                    Stream outstream = cr.OpenOutputStream(imageUri);
                    try
                    {
                        bm.Compress(Bitmap.CompressFormat.Jpeg, 72, outstream);
                    }
                    finally
                    {
                        outstream.Close();
                    }
                }
                else
                {
                    // A null bitmap means the bytes could not be decoded, so the empty row just
                    // created is removed.
                    cr.Delete(imageUri, null, null);
                    imageUri = null;
                }
            }
            catch (Exception)
            {
                if (imageUri != null)
                {
                    // don't leave an orphan entry in the MediaStore
                    cr.Delete(imageUri, null, null);
                }
            }
        }

        public void SaveImageToDB(byte[] img, FenveTro.MVVM.Models.ProgressPicModel picInfo)
        {
        }


        /// <summary>
        /// Returns the largest power of two that keeps both decoded dimensions above the requested
        /// ones. For a 4000x3000 image with 1000x1000 requested, the halves are 2000 and 1500; the
        /// factor doubles to 2, then stops because 1500/2 = 750 is not above 1000, so the image
        /// decodes at 2000x1500.
        /// </summary>
        private int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = (int)(height / 2);
                int halfWidth = (int)(width / 2);

                while ((halfHeight / inSampleSize) > reqHeight && (halfWidth / inSampleSize) > reqWidth)
                {
                    inSampleSize *= 2;
                }
            }
            return (int)inSampleSize;
        }
    }

}
