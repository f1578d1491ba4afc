/*
 * Binding converter for a message-count badge. Parameter 1 returns true when the count is
 * positive, and any other parameter returns the opposite.
 */
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class MessageCountValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isBubbleVisible = false;

            // A null parameter converts to 0, so it takes the inverted branch.
            var state = System.Convert.ToInt32(parameter);

            // A null count always gives false, whatever the parameter.
            if (value != null)
            {
                var messageCount = System.Convert.ToInt32(value);

                if (messageCount > 0)
                {
                    isBubbleVisible = true;
                }

                if (state == 1)
                {
                    return isBubbleVisible;
                }

                return !isBubbleVisible;
            }

            return isBubbleVisible;
        }
    }
}
