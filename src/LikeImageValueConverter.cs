/*
 * Binding converter that maps a boolean to a drawable resource id: the like icon for true and the
 * dislike icon for false.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class LikeImageValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var state = (bool)value;
            return state ? Resource.Drawable.ic_like_black_resized : Resource.Drawable.ic_dislike_black_resized;
        }
    }
}
