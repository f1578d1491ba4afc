/*
 * Wraps the MvvmCross Android presenter so that each navigation request first sets a cross-fade
 * transition on the current activity, then defers to the base presenter.
 */
using MvvmCross.Platforms.Android.Presenters;
using System.Collections.Generic;
using System.Reflection;
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace FenveTro.Android
{
    public class FenveTroViewPresenter : MvxAndroidViewPresenter
    {
        public FenveTroViewPresenter(IEnumerable<Assembly> androidViewAssemblies) : base(androidViewAssemblies)
        {
        }

        public override Task<bool> Show(MvxViewModelRequest request)
        {
            // Add in some CrossFade effect between views
            if (CurrentActivity != null)
            {
                // The same fade-in resource is used for both the enter and exit animation.
                CurrentActivity.OverridePendingTransition(Resource.Animation.cross_fade_in,
                    Resource.Animation.cross_fade_in);
            }

            return base.Show(request);
        }
    }
}
