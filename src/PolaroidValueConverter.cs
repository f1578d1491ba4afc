/*
 * Binding converter that ignores its inputs and returns Session.Polaroid, which
 * SetupProgressImages decodes.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class PolaroidValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Session.Polaroid;
        }
    }
}
