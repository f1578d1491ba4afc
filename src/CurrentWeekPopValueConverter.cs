/*
 * Holds small converters for program list and week popup views. Each one recomputes the user's
 * current week, and where needed today's weekday, from the program creation date and DateTime.Now,
 * then compares it with the week or day of the model passed as the binding parameter. Week 1 is
 * the Sunday-to-Saturday week holding the creation date, so the count rises whenever the creation
 * weekday plus the leftover days runs past Saturday. Some converters also read a bool flag from
 * value.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Views;

namespace FenveTro.Android
{
    public class CurrentWeekPopValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int backgroundDrawable = 0;

            // Gets the current week the user is on
            var vm = parameter as WorkoutsWeekPopupViewModel;

            // parameter must be a WorkoutsWeekPopupViewModel with a ProgramModel, because the
            // as-cast yields null for anything else and this line then throws.
            var created = vm.ProgramModel.ProgramCreatedOn;
            var today = DateTime.Now;

            var weekPassed = (today.Date - created.Date).Days;
            var lastWeek = weekPassed % 7 + (int)created.DayOfWeek;
            var week = weekPassed / 7 + 1;
            if (lastWeek > 6)
            {
                week++;
            }

            // Returns the int 2 for the current week and 0 for any other week.
            if (vm.ProgramModel.Number == week)
            {
                backgroundDrawable = 2;
            }

            return backgroundDrawable;
        }
    }

    public class CurrentWeekValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool backgroundDrawable = false;

            // Gets the current week the user is on
            var vm = parameter as ProgramListWeekModel;

            var created = vm.ProgramCreatedOn;
            var today = DateTime.Now;

            var weekPassed = (today.Date - created.Date).Days;
            var lastWeek = weekPassed % 7 + (int)created.DayOfWeek;
            var week = weekPassed / 7 + 1;
            if (lastWeek > 6)
            {
                week++;
            }

            // Uses the same week arithmetic as above, but the result is a bool that is true only
            // for the current week.
            if (vm.Number == week)
            {
                backgroundDrawable = true;
            }

            return backgroundDrawable;
        }
    }

    public class IsFirstPlusValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be a boxed bool, and a false value returns before parameter is read.
            var isfirst = (bool)value;
            var vm = parameter as ProgramListVideoModel;

            bool isDayPassed = true;

            if (!isfirst)
            {
                return false;
            }
            // For a first item, the result is true only when Ordinal is zero or below.
            if (vm.Ordinal > 0)
            {
                isDayPassed = false;
            }

            return isDayPassed;
        }
    }
    public class IsEditableValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var vm = parameter as ProgramListWeekModel;
            var created = vm.ProgramCreatedOn;
            var today = DateTime.Now;

            var weekPassed = (today.Date - created.Date).Days;
            var lastWeek = weekPassed % 7 + (int)created.DayOfWeek;
            var week = weekPassed / 7 + 1;
            if (lastWeek > 6)
            {
                week++;
            }

            var numberDate = vm.Number;
            bool isDayPassed = false;
            // True for the current week and any later week, false for weeks already over. Example:
            // with current week 3, Number 3 or 4 gives true and Number 2 gives false.
            if (numberDate >= week)
            {
               isDayPassed = true;
            }

            return isDayPassed;
        }
    }
    public class IsPlusEnabledValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var vm = parameter as ProgramListVideoModel;
            var created = vm.ProgramCreatedOn;
            var today = DateTime.Now;

            var weekPassed = (today.Date - created.Date).Days;
            var lastWeek = weekPassed % 7 + (int)created.DayOfWeek;
            var day = lastWeek % 7;
            var week = weekPassed / 7 + 1;
            if (lastWeek > 6)
            {
                week++;
            }

            bool isDayPassed = IsDayPassed(vm.Day, vm.WeekNumber, week, day);


            // True when the row's day is today or later in the current week, or falls in a later
            // week.
            return !isDayPassed;
        }

        public bool IsDayPassed(int day, int weekNumber, int currentWeekNumber, int currentDayInWeek)
        {
            if (weekNumber < currentWeekNumber || (weekNumber == currentWeekNumber && day < currentDayInWeek))
            {
                return true;
            }
            return false;
        }
    }
    public class TrashCanValueConverter : MvxValueConverter
    {
        /// <summary>
        /// Drawable resource id returned in place of the trashcan, where the default 0 keeps
        /// Resource.Drawable.trashcan.
        /// </summary>
        public int diffAlternative;
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isWorkoutEnabled = (bool)value;
            var vm = parameter as ProgramListVideoModel;
            var created = vm.ProgramCreatedOn;
            var today = DateTime.Now;

            var weekPassed = (today.Date - created.Date).Days;
            var lastWeek = weekPassed % 7 + (int)created.DayOfWeek;
            var day = lastWeek % 7;
            var week = weekPassed / 7 + 1;
            if (lastWeek > 6)
            {
                week++;
            }

            int backgroundDrawable = 0;

            bool isDayPassed = IsDayPassed(vm.Day, vm.WeekNumber, week, day);
            // Both branches need a day not yet passed, a true value flag and IsCompleted other
            // than -1. Rows without a WorkoutId also exclude IsCompleted 2. Otherwise 0 is
            // returned, meaning no drawable.
            if (vm.WorkoutId.HasValue)
            {
                if (!isDayPassed & isWorkoutEnabled && vm.IsCompleted != -1)
                {
                    backgroundDrawable = diffAlternative == 0 ? Resource.Drawable.trashcan : diffAlternative;
                }
            }
            else
            {
                if (!isDayPassed & isWorkoutEnabled && vm.IsCompleted != -1 && vm.IsCompleted != 2)
                {
                    backgroundDrawable = diffAlternative == 0 ? Resource.Drawable.trashcan : diffAlternative;
                }
            }

            return backgroundDrawable;
        }

        public bool IsDayPassed(int day, int weekNumber, int currentWeekNumber, int currentDayInWeek)
        {
            if (weekNumber < currentWeekNumber || (weekNumber == currentWeekNumber && day < currentDayInWeek))
            {
                return true;
            }
            return false;
        }
    }
}
