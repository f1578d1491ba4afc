/*
 * Delegates conversion to a TrashCanValueConverter whose diffAlternative is the TrashCanNew
 * drawable, and returns that converter's result unchanged.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace FenveTro.Android
{
    public class TrashCanNewValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Building a new converter on each call keeps this drawable setting off every other
            // TrashCanValueConverter instance.
            var trashCanValueConverter = new TrashCanValueConverter
            {
                diffAlternative = Resource.Drawable.TrashCanNew
            };
            return trashCanValueConverter.Convert(value, targetType, parameter, culture);
        }
    }
}
