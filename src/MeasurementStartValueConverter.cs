/*
 * Shows the starting body measurement for the integer type id in the parameter, followed by " ''"
 * when not metric or " cm" otherwise.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Enums;

namespace FenveTro.Android
{
    public class MeasurementStartValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var body = value as BodyMeasurementsModel;
            string s = "";

            // A non-body value gives " cm" alone, and an unparsable parameter keeps the number
            // empty but still adds the unit. parameter must be non-null.
            if (body == null)
                return s + " cm";

            int a;
            if (int.TryParse(parameter.ToString(), out a))
            {
                s = body.GetStartingValueOfType((MeasurementType)a);
            }

            if (!body.IsMetric)
            {
                return s + " ''";
            }

            return s + " cm";
        }
    }
}
