/*
 * Binding converter that inverts a boolean value, except on TV devices, where it always returns
 * false.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using Xamarin.Essentials;

namespace FenveTro.Android
{
    public class DefaultPictureValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                return false;
            }

            // Unboxing cast, so a null or non-bool value throws here.
            var state = (bool)value;
            return !state;
        }
    }
}
