/*
 * Reports whether a boxed int index marks the first item: true for 0 and any negative index, false
 * for 1 and above.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;

namespace FenveTro.Android
{
    public class IsFirstValueConverter : MvxValueConverter
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var index = ( int )value;

            bool returnV = true;

            if (index > 0)
            {
                returnV = false;
            }

            return returnV;
        }
    }
}
