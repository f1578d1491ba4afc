/*
 * Binding converter that turns whether a message is bound into a flag chosen by the parameter.
 * Mode 1 yields true when no message is bound, and mode 2 yields true when one is.
 */
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class IsMessageSelectedValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var model = (MessageModel)value;

            bool isEnabled = false;

            // With no parameter, or any mode other than 1 or 2, the result stays false.
            if (parameter != null)
            {
                int state = System.Convert.ToInt32(parameter);

                if (state == 1)
                {
                    isEnabled = model == null;
                }
                else if (state == 2)
                {
                    isEnabled = model != null;
                }
            }

            return isEnabled;
        }
    }
}
