/*
 * Binding converter that picks one of two cached Session bitmaps. It returns LoadingImage for true
 * or null and LoadingImageSub for false.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class LoadingImageValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                bool state = (bool)value;

                if (state)
                {
                    // Returns whatever Session holds at call time. LoadingImage is filled by
                    // Session.SetupDashboardImages.
                    return Session.LoadingImage;
                }
                
                return Session.LoadingImageSub;
            }

            return Session.LoadingImage;
        }
    }
}
