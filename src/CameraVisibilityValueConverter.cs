/*
 * Binding converter that ignores its value and parameter and always hands true to the bound
 * property, so its result never varies.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class CameraVisibilityValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool state = true;

            state = true;

            return state;
        }
    }
}
