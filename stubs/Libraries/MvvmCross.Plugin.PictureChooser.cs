// Stands in for the Android part of MvvmCross.Plugin.PictureChooser (not the program): the camera app is asked for a
// picture (android.media.action.IMAGE_CAPTURE) from a screen of the plugin's own, and its answer is scaled and handed on as a JPEG.
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using MvvmCross.Plugin.PictureChooser;
using Plugin.CurrentActivity;

namespace MvvmCross.Plugin.PictureChooser.Platforms.Android
{
    [MvxPlugin]
    public class Plugin : IMvxPlugin
    {
        public void Load() => Mvx.IoCProvider.RegisterSingleton<IMvxPictureChooserTask>(new MvxPictureChooserTask());
    }

    public class MvxPictureChooserTask : IMvxPictureChooserTask
    {
        public void TakePicture(int maxPixelDimension, int percentQuality, Action<Stream> pictureAvailable, Action assumeCancelled)
        {
            var activity = CrossCurrentActivity.Current.Activity;
            if (activity == null) { assumeCancelled?.Invoke(); return; }
            MvxPictureChooserActivity.Request = (maxPixelDimension, percentQuality, pictureAvailable, assumeCancelled);
            activity.StartActivity(new Intent(activity, typeof(MvxPictureChooserActivity)));
        }
    }

    [Activity(NoHistory = true)]
    public class MvxPictureChooserActivity : Activity
    {
        internal static (int Max, int Quality, Action<Stream> Available, Action Cancelled) Request;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StartActivityForResult(new Intent("android.media.action.IMAGE_CAPTURE"), 1);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            var request = Request;
            Request = default;
            Finish();
            if (resultCode != Result.Ok || data?.Data == null) { request.Cancelled?.Invoke(); return; }
            Bitmap bitmap;
            using (var input = ContentResolver.OpenInputStream(data.Data)) bitmap = BitmapFactory.DecodeStream(input);
            float scale = request.Max / (float)Math.Max(bitmap.Width, bitmap.Height);
            if (scale < 1) bitmap = Bitmap.CreateScaledBitmap(bitmap, (int)(bitmap.Width * scale), (int)(bitmap.Height * scale), true);
            var jpeg = new MemoryStream();
            bitmap.Compress(Bitmap.CompressFormat.Jpeg, request.Quality, jpeg);
            jpeg.Position = 0;
            request.Available?.Invoke(jpeg);
        }
    }
}
