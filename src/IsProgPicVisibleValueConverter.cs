/*
 * Binding converter that decides whether a program item's progress picture shows, using an integer
 * state value and the ProgramListVideoModel passed as parameter. It places today within the
 * program's week and weekday, counted from its creation date, then asks IsDayPassed whether the
 * item's day is already behind. Past days always show, and the current day shows only when state
 * is nonzero.
 */
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class IsProgPicVisibleValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }

            // Unboxing cast, so a non-int value throws. A state of -1 always hides the picture.
            var state = (int)value;

            var h = (ProgramListVideoModel)parameter;

            if (h == null || h.IsWeeklyGuide)
            {
                return false;
            }

            if (state == -1)
            {
                return false;
            }

            var progDate = h.ProgramCreatedOn;
            var today = DateTime.Now;

            var days = (today.Date - progDate.Date).Days;
            // Worked example: created on a Wednesday (3) and today 12 days later gives days=12,
            // dow=5+3=8, dowWeek=1 (Monday), week=12/7+1=2, then 3 because dow exceeds 6.
            var dow = days % 7 + (int)progDate.DayOfWeek;
            var dowWeek = dow % 7;
            var week = days / 7 + 1;
            if (dow > 6)
            {
                week = week + 1;
            }
            var isPassed = IsDayPassed(h.Day, h.WeekNumber, week, dowWeek);

            // In the creation week, days before the creation weekday are never shown.
            if ((week == 1) && ((int)progDate.DayOfWeek > h.Day))
            {
                return false;
            }

            if (!isPassed)
            {
                if (h.Day == dowWeek && state != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when the item's week is earlier than the current one, or it is the same week with
        /// an earlier weekday. The current day itself counts as not passed.
        /// </summary>
        private bool IsDayPassed(int day, int weekNumber, int currentWeekNumber, int currentDayInWeek)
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
