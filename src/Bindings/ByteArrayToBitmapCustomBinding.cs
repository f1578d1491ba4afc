/*
 * A target binding that turns bound bytes into a bitmap for an ImageView. It decodes the bytes
 * and, when both sizes set in the constructor are positive, scales the result to them.
 */
using System;
using Android.Graphics;
using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Target;

namespace FenveTro.Android.Bindings
{
    /// <summary>
    /// Shows bound image bytes in an ImageView, scaled to width x height when both are positive.
    /// </summary>
    public class ByteArrayToBitmapCustomBinding : MvxAndroidTargetBinding
    {
        private readonly int width;
        private readonly int height;

        public ByteArrayToBitmapCustomBinding(object target, int width, int height) : base(target)
        {
            this.width = width;
            this.height = height;
        }

        public override Type TargetType => typeof(byte[]);

        protected override void SetValueImpl(object target, object value)
        {
            // Null, empty or non-byte values are ignored, so the ImageView keeps its previous
            // image.
            if (target is ImageView imageView && value is byte[] bytes && bytes.Length > 0)
            {
                var bitmap = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
                if (width > 0 && height > 0)
                {
                    // Scales to exactly width by height, so the aspect ratio is not kept.
                    bitmap = Bitmap.CreateScaledBitmap(bitmap, width, height, true);
                }
                imageView.SetImageBitmap(bitmap);
            }
        }
    }
}
