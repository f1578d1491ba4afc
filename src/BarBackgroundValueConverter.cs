/*
 * Chooses a Session bitmap for a row background from the runtime type of the binding parameter.
 * For program list workout rows, it finds today's week number and weekday relative to the
 * program's creation date. It then uses IsDayPassed and IsCurrentDay to pick the highlight line,
 * grey or blue, each locked or plain.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Android.Graphics;

namespace FenveTro.Android
{
    public class BarBackgroundValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // parameter must be non-null, and matching is on the exact runtime type, so a subclass
            // of these models falls through to null.
            if (parameter.GetType() == typeof(ProgramListVideoModel))
            {
                var isWorkoutEnabled = (bool)value;
                var vm = parameter as ProgramListVideoModel;
                var created = vm.ProgramCreatedOn;
                var today = DateTime.Now;

                var weekPassed = (today.Date - created.Date).Days;
                // Week 1 is the Sunday-to-Saturday week holding the creation date. Example:
                // created on a Friday (5), today four days later gives weekPassed 4 and lastWeek
                // 9. That makes day 2 (Tuesday) and week 1, bumped to 2 because a Sunday was
                // crossed.
                var lastWeek = weekPassed % 7 + (int)created.DayOfWeek;
                var day = lastWeek % 7;
                var week = weekPassed / 7 + 1;
                if (lastWeek > 6)
                {
                    week++;
                }

                bool isDayPassed = IsDayPassed(vm.Day, vm.WeekNumber, week, day);

                // Today's highlight takes precedence over completion state, and only the weekday
                // and week number are compared, not the calendar date.
                if (IsCurrentDay(vm.Day, DateTime.Now) && vm.WeekNumber == week)
                {
                    return Session.OrangeLine;
                }
                else if (vm.IsCompleted == -1)
                {
                    if (isDayPassed & isWorkoutEnabled)
                    {
                        return Session.GreyLargeLocked;
                    }
                    else
                    {
                        return Session.GreyLarge;
                    }
                }
                else
                {
                    if (isDayPassed & isWorkoutEnabled)
                    {
                        return Session.BlueLargeLocked;
                    }
                    else
                    {
                        return Session.BlueLarge;
                    }
                }
            }
            else if (parameter.GetType() == typeof(DashboardProgramVideoModel))
            {
                // Here value is an int, and a status of 5 suppresses today's highlight.
                var isCompleted = (int)value;
                var vm = parameter as DashboardProgramVideoModel;

                if (IsCurrentDay(vm.Day, DateTime.Now) && isCompleted != 5)
                {
                    return Session.OrangeLine;
                }
                else
                {
                    // Even days get GreyDark and odd days GreyHeader, alternating the rows.
                    return (vm.Day % 2 == 0) ? Session.GreyDark : Session.GreyHeader;
                }
            }
            else if (parameter.GetType() == typeof(MessageModel))
            {
                return Session.MsgBg;
            }

            return null;
        }

        public bool IsDayPassed(int day, int weekNumber, int currentWeekNumber, int currentDayInWeek)
        {
            // Example: week 2 day 1 against current week 2 day 3 counts as passed, and any earlier
            // week is passed whatever its day.
            if (weekNumber < currentWeekNumber || (weekNumber == currentWeekNumber && day < currentDayInWeek))
            {
                return true;
            }
            return false;
        }

        public bool IsCurrentWeek(int weekNumber, DateTime programStartedOn, DateTime now)
        {
            // Week n is the half-open span from n-1 to n whole weeks after the start, so week 2
            // covers days 7 to 13.
            return programStartedOn.AddDays((weekNumber - 1) * 7) <= now.Date && now.Date < programStartedOn.AddDays(weekNumber * 7);
        }

        public bool IsCurrentDay(int dayOfWeek, DateTime now)
        {
            return (int)now.DayOfWeek == dayOfWeek;
        }

        public string CurrentDay(bool isCurrentWeek, bool isCurrentDay, string additional)
        {
            if (isCurrentDay && isCurrentWeek)
            {
                return "dayCurrent";
            }
            else
            {
                return additional;
            }
        }
    }
}
