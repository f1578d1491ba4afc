/*
 * Binding converter that decodes the byte array parameter into a bitmap when the value is true.
 * False gives the Session loading image, and null gives null.
 */
using System;
using System.Globalization;
using Android.Graphics;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class ProgressPictureValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            var state = (bool)value;

            if (state)
            {
                // The image is decoded at full size on every conversion, with nothing cached.
                byte[] imageBytes = (byte[])parameter;
                Bitmap bitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                return bitmap;
            }

            return Session.LoadingImage;
        }
    }
}
