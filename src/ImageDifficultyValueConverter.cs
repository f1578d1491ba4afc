using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Models;

namespace FenveTro.Android
{
    /// <summary>
    /// Maps a difficulty level to a drawable id, with different tables for videos (1-5) and
    /// nutrition items (0-2).
    /// </summary>
    public class ImageDifficultyValueConverter : MvxValueConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            var difficultyLevel = (int)value;
            var bgDrawable = 0;

            // Unknown parameter types or levels outside a table give 0.
            if (parameter is VideoResult)
            {
                switch (difficultyLevel)
                {
                    case 1:
                        bgDrawable = 2131231178;
                        break;
                    case 2:
                        bgDrawable = 2131230827;
                        break;
                    case 3:
                        bgDrawable = 2131231931;
                        break;
                    case 4:
                        bgDrawable = 2131231729;
                        break;
                    case 5:
                        bgDrawable = 2131231051;
                        break;
                }
            }
            else if(parameter is NutritionModel)
            {
                switch (difficultyLevel)
                {
                    case 0:
                        bgDrawable = 2131231465;
                        break;
                    case 1:
                        bgDrawable = 2131231921;
                        break;
                    case 2:
                        bgDrawable = 2131231109;
                        break;
                }
            }

            return bgDrawable;
        }
    }
}
