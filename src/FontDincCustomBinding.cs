/*
 * Custom MvvmCross target binding that ignores the bound value and applies the typeface in
 * Session.FontDinc to a TextView whenever the binding updates.
 */
using System;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Target;
using Android.Graphics;

namespace FenveTro.Android
{
    public class FontDincCustomBinding : MvxAndroidTargetBinding
    {
        public FontDincCustomBinding(object target) : base(target)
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
            var textView = target as global::Android.Widget.TextView;

            if (target == null)
            {
                return;
            }
            // The value plays no part, so any update, even null, re-applies the same typeface.
            textView.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
        }
    }
}
