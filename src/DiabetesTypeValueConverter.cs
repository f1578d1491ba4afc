/*
 * Binding converter that returns true when the bound measurement's DiabetesType equals the integer
 * given as the converter parameter.
 */
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class DiabetesTypeValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For example, a parameter of "2" becomes 2 and matches models whose DiabetesType is
            // 2.
            var state = System.Convert.ToInt32(parameter);

            bool IsSelected = false;

            // Exact type check. Any other type is cast to A1CMeasurementModel, which throws for
            // unrelated types, and a null value throws at GetType.
            if (value.GetType() == typeof(BloodSugarMeasurementModel))
            {
                if (((BloodSugarMeasurementModel)value).DiabetesType == state)
                {
                    IsSelected = true;
                }
            }
            else if (((A1CMeasurementModel)value).DiabetesType == state)
            {
                IsSelected = true;
            }

            return IsSelected;
        }
    }
}
