/*
 * Binding converter that returns the negation of the current role's watch flag from the
 * IViewPermissions parameter, so it yields true when the item may not be watched.
 */
using System;
using System.Globalization;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class CanSeeValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            var videoDetail = (IViewPermissions)parameter;
            // Stays true for a null parameter or an unmatched role, so this converter and
            // CanSeeReverseValueConverter both yield true in those cases.
            var state = true;
            var userRole = SecurityContext.UserRoleType;

            if (videoDetail != null)
            {
                if (userRole.Equals("Subscriber"))
                {
                    state = !videoDetail.SubsCanWatch;
                }
                else if (userRole.Equals("Trial"))
                {
                    state = !videoDetail.TrialCanWatch;
                }
                else if (userRole.Equals("Expired"))
                {
                    state = !videoDetail.ExpCanWatch;
                }
            }

            return state;
        }
    }
}
