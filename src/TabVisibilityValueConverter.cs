/*
 * Two MvvmCross value converters for view bindings. The first negates a boolean. The second
 * reports whether a video or nutrition value has anything to show.
 */
using System;

using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class ProgramVideoVisibilityValueConverter: MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing requires value to be a non-null bool; anything else throws here instead of
            // returning a default.
            var arg = (bool)value;

            return (!arg);
        }
    }

    public class WorkoutExistsValueConverter: MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only six shapes are recognised: ObservableCollection or List of VideoResult or
            // NutritionModel, which give true when non-empty, and a single VideoResult or
            // NutritionModel, which is always true. An empty List of VideoResult gives false, and
            // any other type, such as a List of object, also falls through to false.
            if (value == null) return false;

            if (value is System.Collections.ObjectModel.ObservableCollection<FenveTro.MVVM.Models.VideoResult>)
                return ((System.Collections.ObjectModel.ObservableCollection<FenveTro.MVVM.Models.VideoResult>)(value)).Count > 0;
            else if (value is System.Collections.Generic.List<FenveTro.MVVM.Models.VideoResult>)
                return ((System.Collections.Generic.List<FenveTro.MVVM.Models.VideoResult>)(value)).Count > 0;
            else if (value is FenveTro.MVVM.Models.VideoResult)
                return true;
            else if (value is System.Collections.ObjectModel.ObservableCollection<FenveTro.MVVM.Models.NutritionModel>)
                return ((System.Collections.ObjectModel.ObservableCollection<FenveTro.MVVM.Models.NutritionModel>)(value)).Count > 0;
            else if (value is System.Collections.Generic.List<FenveTro.MVVM.Models.NutritionModel>)
                return ((System.Collections.Generic.List<FenveTro.MVVM.Models.NutritionModel>)(value)).Count > 0;
            else if (value is FenveTro.MVVM.Models.NutritionModel)
                return true;
            
            return false;

        }
    }

}
