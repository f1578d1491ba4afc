using System;

using MvvmCross.Converters;

using Android.Graphics;
using Android.OS;
using FenveTro.MVVM.Models;

namespace FenveTro.Android
{
    /// <summary>
    /// Returns a list height as item count times a per-item height chosen by layoutSize.
    /// </summary>
    public static class ListViewHeightValueConverter
    {
        //This would be a dictionary, but I'm not sure there's enough of a difference between
        //the screens to make that a worthwhile effort.
        static readonly int[] listRowHeights = { 270, 220 };
        static readonly int[] pictureRowHeights = { 300, 150 };

        public static int Convert(object value, int layoutSize)
        {
            // layoutSize must be 1 or 2 because it indexes the tables as layoutSize - 1. A null
            // value or any other size gives 0.
            if (value == null || (layoutSize > 2) || (layoutSize <= 0))
            {
                return 0;
            }

            int height = 0;

            if (value is System.Collections.ObjectModel.ObservableCollection<CategorizedVideoResult>)
            {
                // For example, 3 categorized videos at layoutSize 2 give 3 * 220 = 660. Unlisted
                // collection types give 0.
                height = ((System.Collections.ObjectModel.ObservableCollection<CategorizedVideoResult>)value).Count * listRowHeights[layoutSize - 1];
            }
            else
                if (value is System.Collections.ObjectModel.ObservableCollection<TaggedNutritionModel>)
            {
                height = ((System.Collections.ObjectModel.ObservableCollection<TaggedNutritionModel>)value).Count * listRowHeights[layoutSize - 1];
            }
            else
                if (value is System.Collections.ObjectModel.ObservableCollection<PositionPictureModel>)
            {
                // Pictures use the pictureRowHeights table: 4 pictures at layoutSize 1 give
                // 4 * 300 = 1200.
                height = ((System.Collections.ObjectModel.ObservableCollection<PositionPictureModel>)value).Count * pictureRowHeights[layoutSize - 1];
            }


            return height;
        }
    }
}
