/*
 * Returns the current-week background drawable id for every binding, whatever the value, parameter
 * or target type.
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
    public class WeekBackgroundValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Resource.Drawable.week_current_bg;
        }
    }
}
