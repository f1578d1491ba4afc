/*
 * Binding converter that chooses the image resource id for a dashboard program tile from the
 * DashboardProgramVideoModel parameter and the current role. A watchable item shows a partial or
 * full diamond according to IsCompleted. A locked item shows the gray locked box unless
 * IsCompleted is -1. Zero means no image.
 */
using System;
using System.Globalization;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class LockedImageDashboardValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var state = (DashboardProgramVideoModel)parameter;

            if (state == null)
            {
                return 0;
            }

            // Watchable only when the role is Subscriber, Trial or Expired and that role's flag is
            // set. Any other role counts as locked.
            if ((SecurityContext.UserRoleType.Equals("Subscriber") && state.SubsCanWatch) || (SecurityContext.UserRoleType.Equals("Trial")
                                                                                                && state.TrialCanWatch) || (SecurityContext.UserRoleType.Equals("Expired") && state.ExpCanWatch))
            {
                // Example: a watchable item with IsCompleted 2 gives diamondfull, while 0 or -1
                // give 0.
                switch (state.IsCompleted)
                {
                    case 1:
                        return Resource.Drawable.diamondPart;
                    case 2:
                        return Resource.Drawable.diamondfull;
                    default:
                        return 0;
                }
            }
            else
            {
                if (state.IsCompleted != -1)
                {
                    return Resource.Drawable.GrayBoxLockedDashboardBKD;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
