/*
 * Binding converter that returns true only for a bound message whose MobileVideoUrl holds
 * non-whitespace text. A null message or a null or blank URL gives false.
 */
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class IsVideoMessageValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-null value of another type throws at this cast.
            MessageModel messageModel = (MessageModel)value;

            if (messageModel != null)
            {
                if (!string.IsNullOrWhiteSpace(messageModel.MobileVideoUrl))
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
