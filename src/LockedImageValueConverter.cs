/*
 * Binding converter that ignores its inputs and returns Session.LockedImage, which
 * SetupVideoDetailsImages or SetupVideosImages decodes.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class LockedImageValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Session.LockedImage;
        }
    }
}
