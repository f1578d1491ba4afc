/*
 * An ImageView that draws its picture as a circle. OnDraw takes the drawable's bitmap, makes a
 * mutable copy and passes it to GetCroppedBitmap, which scales it and masks it to a circle in a
 * square whose side is the view's width. The result is drawn at the top-left corner. If any step
 * throws, the message is written to the console and nothing is drawn for that frame.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace FenveTro.Android.Support
{
    public class RoundedImageView : ImageView
    {
        public RoundedImageView(Context context) : base(context)
        {
        }

        protected RoundedImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public RoundedImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public RoundedImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected override void OnDraw(Canvas canvas)
        {
            try
            {
                var drawable = Drawable;

                if (drawable == null)
                {
                    return;
                }

                if (Width == 0 || Height == 0)
                {
                    return;
                }

                // A drawable that is not a BitmapDrawable makes this cast throw, and the catch
                // below then skips drawing.
                var b = ((BitmapDrawable) drawable).Bitmap;

                if (b != null)
                {
                    // A new ARGB_8888 copy is made on every draw.
                    var bitmap = b.Copy(Bitmap.Config.Argb8888, true);
                    // Width is used as the square's side, so any height beyond the width is left
                    // empty.
                    var roundBitmap = GetCroppedBitmap(bitmap, Width);
                    canvas.DrawBitmap(roundBitmap, 0, 0, null);
                }
            }
            catch (Exception exception)
            {
                System.Console.WriteLine(exception.Message);
            }
        }

        public static Bitmap GetCroppedBitmap(Bitmap bmp, int radius)
        {
            try
            {
                Bitmap sBmp;

                if (bmp.Width != radius || bmp.Height != radius)
                {
                    var smallest = Math.Min(bmp.Width, bmp.Height);
                    // Scaling by the smaller side makes that side equal radius: a 400×200 bitmap
                    // with radius 100 gives factor 2 and a 200×100 result.
                    var factor = smallest / (float) radius;
                    sBmp = Bitmap.CreateScaledBitmap(bmp,
                        (int) (bmp.Width / factor),
                        (int) (bmp.Height / factor), false);
                }
                else
                {
                    sBmp = bmp;
                }

                var output = Bitmap.CreateBitmap(radius, radius, Bitmap.Config.Argb8888);
                var canvas = new Canvas(output);
                var paint = new Paint();
                var rect = new Rect(0, 0, radius, radius);

                paint.AntiAlias = true;
                paint.FilterBitmap = true;
                paint.Dither = true;
                canvas.DrawARGB(0, 0, 0, 0);
                paint.Color = Color.ParseColor("#BAB399");

                // Integer division halves radius first, so radius 101 gives a center of 50.7 and a
                // circle radius of 50.1.
                canvas.DrawCircle(radius / 2 + 0.7f,
                    radius / 2 + 0.7f, radius / 2 + 0.1f, paint);
                // With SrcIn, bitmap pixels are kept only where the circle was painted; the paint
                // colour only gives the mask opaque alpha.
                paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.SrcIn));

                // This copies the top-left radius×radius area of the scaled bitmap, so a wide
                // image keeps its left part rather than its center.
                canvas.DrawBitmap(sBmp, rect, rect, paint);
                return output;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }
    }
}
