/*
 * Binding converter that parses the value's string form as HTML in legacy mode and returns the
 * resulting styled text.
 */
using System;
using System.Globalization;
using AndroidX.Core.Text;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class HtmlMessageValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws at ToString.
            return HtmlCompat.FromHtml(value.ToString(), HtmlCompat.FromHtmlModeLegacy);
        }
    }
}
