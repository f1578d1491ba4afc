using System;
using MvvmCross.Converters;
using System.Globalization;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Graphics.Drawables;
using FenveTro.MVVM.Models;

namespace FenveTro.Android
{
    /// <summary>
    /// Maps difficulty 1 to 5 to a drawable resource id; other values keep the level 1 id.
    /// </summary>
    public class DetailDifficultyValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var programDetailType = (int)value;
            var bgDrawable = 2131231090;

            switch (programDetailType)
            {
                case 1:
                    bgDrawable = 2131231090;
                    break;
                case 2:
                    bgDrawable = 2131231091;
                    break;
                case 3:
                    bgDrawable = 2131231092;
                    break;
                case 4:
                    bgDrawable = 2131231093;
                    break;
                case 5:
                    bgDrawable = 2131231094;
                    break;
            }

            return bgDrawable;
        }
    }
}
