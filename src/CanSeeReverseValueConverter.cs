/*
 * Binding converter that reports whether the current user's role may watch an item. The parameter
 * is cast to IViewPermissions, and the watch flag matching the role read from SecurityContext is
 * returned unchanged.
 */
using System;
using System.Globalization;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using MvvmCross.Converters;

namespace FenveTro.Android
{
    public class CanSeeReverseValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            // A non-null parameter of any other type throws InvalidCastException here.
            var videoDetail = (IViewPermissions)parameter;
            // Stays true when the parameter is null or the role matches none of the three names
            // compared below.
            var state = true;
            var userRole = SecurityContext.UserRoleType;

            if (videoDetail != null)
            {
                if (userRole.Equals("Subscriber"))
                {
                    state = videoDetail.SubsCanWatch;
                }
                else if (userRole.Equals("Trial"))
                {
                    state = videoDetail.TrialCanWatch;
                }
                else if (userRole.Equals("Expired"))
                {
                    state = videoDetail.ExpCanWatch;
                }
            }

            return state;
        }
    }
}
