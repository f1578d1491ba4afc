using MvvmCross.Converters;
using System;
using System.Globalization;
using FenveTro.MVVM.Models;
using Xamarin.Essentials;

namespace FenveTro.Android
{

    public class CanSeeAtmpButtonConverter : MvxValueConverter
    {

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IViewPermissions permissions = (IViewPermissions)parameter;
            
            // add checks here if we are dealing with a phone or TV - if we are dealing with TVs, then
            // we do not want to display the at-home workout button {currently}
            try
            {
                // A parameter that is not a VideoResult throws here; the empty catch ignores it
                // and the role checks below decide.
                if ( ((VideoResult)parameter).VideosVM != null ) 
                {
                    if (DeviceInfo.Idiom == DeviceIdiom.TV)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                
            }
            
            // With no permissions, or a role other than these three, the button is shown.
            bool canSee = true;
            string user = MVVM.SecurityContext.UserRoleType;
            if (permissions != null)
            {
                if (user.Equals("Subscriber"))
                {
                    canSee = permissions.SubsCanWatch;
                }
                else if (user.Equals("Trial"))
                {
                    canSee = permissions.TrialCanWatch;
                }
                else if (user.Equals("Expired"))
                {
                    canSee = permissions.ExpCanWatch;
                }
            }
            return canSee;
        }
    }
}
