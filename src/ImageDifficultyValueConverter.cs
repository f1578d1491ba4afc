/*
 * Returns a difficulty icon drawable resource id, taking the video or nutrition icon set according
 * to the type of the binding parameter.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Models;

namespace FenveTro.Android
{
    public class ImageDifficultyValueConverter : MvxValueConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // value must be a boxed int even when parameter matches neither model, since this cast
            // runs first.
            var difficultyLevel = (int)value;
            // 0 is returned when the parameter is neither model or the level has no icon in the
            // chosen set.
            var bgDrawable = 0;

            // The is test also accepts subclasses. Videos use levels 1–5 and nutrition items 0–2,
            // so a nutrition level of 3 yields 0.
            if (parameter is VideoResult)
            {
                switch (difficultyLevel)
                {
                    case 1:
                        bgDrawable = Resource.Drawable.difficulty_video_1;
                        break;
                    case 2:
                        bgDrawable = Resource.Drawable.difficulty_video_2;
                        break;
                    case 3:
                        bgDrawable = Resource.Drawable.difficulty_video_3;
                        break;
                    case 4:
                        bgDrawable = Resource.Drawable.difficulty_video_4;
                        break;
                    case 5:
                        bgDrawable = Resource.Drawable.difficulty_video_5;
                        break;
                }
            }
            else if(parameter is NutritionModel)
            {
                switch (difficultyLevel)
                {
                    case 0:
                        bgDrawable = Resource.Drawable.difficulty_nutrition_0;
                        break;
                    case 1:
                        bgDrawable = Resource.Drawable.difficulty_nutrition_1;
                        break;
                    case 2:
                        bgDrawable = Resource.Drawable.difficulty_nutrition_2;
                        break;
                }
            }

            return bgDrawable;
        }
    }
}
