using System;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Target;

namespace FenveTro.Android.Bindings
{
    /// <summary>
    /// Shows the view when the bound value is true and removes it from the layout otherwise.
    /// </summary>
    public class ViewScalingCustomBinding : MvxAndroidTargetBinding
    {
        public ViewScalingCustomBinding(object target) : base(target)
        {
        }

        public override Type TargetType => typeof(bool);

        protected override void SetValueImpl(object target, object value)
        {
            if (target is View view)
            {
                view.Visibility = value is bool show && show ? ViewStates.Visible : ViewStates.Gone;
            }
        }
    }
}
