/*
 * Picks the favorite or not-favorite Session bitmap from a boxed bool value, and a non-bool value
 * makes the cast throw.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Graphics.Drawables;

namespace FenveTro.Android
{
	public class IsFavoriteVideoValueConverter : MvxValueConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var isFavorited = (bool)value;

			if (!isFavorited)
            {
                return Session.NotFavorite;
            }

            return Session.Favorite;
		}
	}
}
