/*
 * Binding converter that returns true while a program item's scheduled day has not yet passed. It
 * uses the same week and weekday arithmetic as IsProgPicVisibleValueConverter, counting week 1
 * from the item's creation date.
 */
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class IsTrashEnabledValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var state = (int)value;

            var h = (ProgramListVideoModel)parameter;

            // A state of -1 always disables. A null value throws at the unboxing cast above, and a
            // null parameter throws when ProgramCreatedOn is read.
            if (state == -1)
            {
                return false;
            }

            var progDate = h.ProgramCreatedOn;
            var today = DateTime.Now;

            var days = (today.Date - progDate.Date).Days;
            var dow = days % 7 + (int)progDate.DayOfWeek;
            var dowWeek = dow % 7;
            // Week 1 is the creation week. Running past Saturday (dow above 6) moves the count
            // into the next week.
            var week = days / 7 + 1;
            if (dow > 6)
            {
                week = week + 1;
            }
            var isPassed = IsDayPassed(h.Day, h.WeekNumber, week, dowWeek);

            return !isPassed;
        }

        /// <summary>
        /// An earlier week, or the same week with an earlier weekday, counts as passed. The current
        /// day does not.
        /// </summary>
        public bool IsDayPassed(int day, int weekNumber, int currentWeekNumber, int currentDayInWeek)
        {
            if (weekNumber < currentWeekNumber)
            {
                return true;
            }
            else if (weekNumber == currentWeekNumber)
            {
                if (day < currentDayInWeek)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
