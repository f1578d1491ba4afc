/*
 * Binding converter that ignores its inputs and returns the LockIcon bitmap cached in Session.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class LockedIconValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Session.LockIcon;
        }
    }
}
