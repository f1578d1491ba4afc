/*
 * Base MvvmCross fragment that resolves the analytics service from the IoC container on creation,
 * for subclasses to use.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using FenveTro.MVVM.Services;
using MvvmCross.Platforms.Android.Views.Fragments;
using MvvmCross.ViewModels;

namespace FenveTro.Android.Views
{
    public class BaseOFragment : MvxFragment
    {
        /// <summary>
        /// Stays null until OnCreate runs.
        /// </summary>
        protected IAnalyticsService analyticsService;
        public override void OnCreate(Bundle savedInstanceState)
        {
            // Resolved before base.OnCreate, so the field is already set while the base creation
            // logic runs.
            analyticsService = MvvmCross.Mvx.IoCProvider.Resolve<IAnalyticsService>();
            base.OnCreate(savedInstanceState);
        }
    }
}
