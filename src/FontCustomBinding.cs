/*
 * Custom MvvmCross target binding that gives a TextView the typeface held in Session.FontDcc and a
 * text colour chosen from an integer classification value.
 */
using System;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Target;
using Android.Graphics;

namespace FenveTro.Android
{
    public class FontCustomBinding : MvxAndroidTargetBinding
    {
        readonly Color blue = Color.ParseColor("#2ba9e0");
        readonly Color orange = Color.ParseColor("#f1511a");

        public FontCustomBinding(object target) : base(target)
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
            // Convert.ToInt32 turns a null value into 0, so an unbound or null value gets the
            // default colour.
            var programClassificationId = Convert.ToInt32(value);

            if (target == null)
            {
                return;
            }

            textView.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            // Id 1 and id 2 pick the two instance colours; every other id, including 0, sets white
            // text.
            switch (programClassificationId)
            {
                case 1:
                    textView.SetTextColor(blue);
                    break;
                case 2:
                    textView.SetTextColor(orange);
                    break;
                default:
                    textView.SetTextColor(Color.White);
                    break;
            }
        }
    }
}
