/*
 * Maps a boxed int difficulty level from 1 to 5 to the drawable resource id of the matching
 * difficulty badge, and a non-int value makes the cast throw.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Graphics.Drawables;
using FenveTro.MVVM.Models;

namespace FenveTro.Android
{
    public class DetailDifficultyValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var programDetailType = (int)value;
            // Because easy is the starting value, levels outside 1–5, including 0 and negatives,
            // show the easy badge just as level 1 does.
            var bgDrawable = Resource.Drawable.difficulty_level_easy_202X52;

            switch (programDetailType)
            {
                case 1:
                    bgDrawable = Resource.Drawable.difficulty_level_easy_202X52;
                    break;
                case 2:
                    bgDrawable = Resource.Drawable.difficulty_level_medium_202X52;
                    break;
                case 3:
                    bgDrawable = Resource.Drawable.difficulty_level_hard_202X52;
                    break;
                case 4:
                    bgDrawable = Resource.Drawable.difficulty_level_scary_202X52;
                    break;
                case 5:
                    bgDrawable = Resource.Drawable.difficulty_level_veryscary_202X52;
                    break;
            }

            return bgDrawable;
        }
    }
}
