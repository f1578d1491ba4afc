/*
 * Turns a boxed int weekday, 0 for Sunday through 6 for Saturday, into a one-letter label, and a
 * non-int value makes the cast throw.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;

namespace FenveTro.Android
{
	public class DayOfWeekValueConverter : MvxValueConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            var programDetailDay = (int)value;
            var returnV = "";

            // Sunday and Saturday both give "S" and Tuesday and Thursday both give "T", while any
            // number outside 0–6 leaves the empty string.
            switch (programDetailDay)
            {
				case 0:
                    returnV = "S";
                    break;
				case 1:
                    returnV = "M";
                    break;
				case 2:
                    returnV = "T";
                    break;
				case 3:
                    returnV = "W";
                    break;
				case 4:
                    returnV = "T";
                    break;
				case 5:
                    returnV = "F";
                    break;
				case 6:
                    returnV = "S";
                    break;
            }

            return returnV;
		}
	}
}
