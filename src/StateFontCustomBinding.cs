/*
 * Custom MvvmCross target binding that, on every value update, sets a TextView's typeface to
 * Session.FontAvenirItalic, whatever the value is.
 */
using System;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Target;
using Android.Graphics;

namespace FenveTro.Android
{
    public class StateFontCustomBinding : MvxAndroidTargetBinding
    {
        public StateFontCustomBinding(object target) : base(target)
        {
        }

        public override Type TargetType
        {
            get
            {
                return typeof(Typeface);
            }
        }

        protected override void SetValueImpl(object target, object value)
        {
            // The null check comes before the cast, so a null target returns before any view is
            // touched.
            if (target == null)
            {
                return;
            }

            var textView = target as global::Android.Widget.TextView;
            textView.SetTypeface(Session.FontAvenirItalic, TypefaceStyle.Normal);
        }
    }
}
