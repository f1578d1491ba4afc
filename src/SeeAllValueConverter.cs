/*
 * Binding converter that maps a boolean to one of two Session bitmaps decoded by
 * SetupProgressImages. It returns SeeAll for true, CollapsedSeeAll for false and null for null.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class SeeAllValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                var state = (bool)value;

                if (state)
                {
                    return Session.SeeAll;
                }

                return Session.CollapsedSeeAll;
            }

            return null;
        }
    }
}
