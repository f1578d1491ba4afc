/*
 * Picks a completion status bitmap from Session for a workout row, returning null for a null
 * status or a weekly guide row.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Graphics.Drawables;

namespace FenveTro.Android
{
    public class ProgressPicValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            if (value == null)
            {
                return null;
            }

            var programdetail = parameter as ProgramListVideoModel;
            if (programdetail.IsWeeklyGuide) 
            {
                return null;
            }

            var index = (int)value;

			// 1 shows partially completed and 2 completed, while every other status, including 0
			// and negatives, shows missed. parameter must be a ProgramListVideoModel.
			if (index == 1)
            {
                return Session.PartiallyCompleted;
            }
            else if (index == 2)
            {
                return Session.Completed;
            }
			else {
				return Session.Missed;
			}
        }
    }
}
