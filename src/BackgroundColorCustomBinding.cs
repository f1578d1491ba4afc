/*
 * Custom MvvmCross target binding that paints an Android view's background by an integer program
 * classification id. The five colours are parsed once into static fields shared by every binding
 * instance, and SetValueImpl picks one for each bound value.
 */
using System;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Target;
using Android.Graphics;

namespace FenveTro.Android
{
    public class BackgroundColorCustomBinding : MvxAndroidTargetBinding
    {
        private static Color limitedMobility = Color.ParseColor("#26a820");
        private static Color beginner = Color.ParseColor("#1b8cfa");
        private static Color inter = Color.ParseColor("#d4b62b");
        private static Color unused = Color.ParseColor("#ff500a");
        private static Color advanced = Color.ParseColor("#c41a2e");

        public BackgroundColorCustomBinding(object target) : base(target)
        {
        }

        public override Type TargetType
        {
            get
            {
                return typeof(int);
            }
        }

        protected override void SetValueImpl(object target, object value)
        {
            View targetView = target as View;
            // A null bound value leaves the id at 0, which falls to the default case.
            int programClassificationId = 0;
            if (value != null)
            {
                // Convert.ToInt32 accepts boxed numbers and numeric strings; a value it cannot
                // convert throws before the view is touched.
                programClassificationId = Convert.ToInt32(value);
            }

            if (target == null)
            {
                return;
            }

            // Ids 1 to 5 each select their own colour field; 0, negatives and anything above 5
            // reuse the id 1 colour, so every id yields some background.
            switch (programClassificationId)
            {
                case 1:
                    targetView.SetBackgroundColor(limitedMobility);
                    break;
                case 2:
                    targetView.SetBackgroundColor(beginner);
                    break;
                case 3:
                    targetView.SetBackgroundColor(inter);
                    break;
                case 4:
                    targetView.SetBackgroundColor(unused);
                    break;
                case 5:
                    targetView.SetBackgroundColor(advanced);
                    break;
                default:
                    targetView.SetBackgroundColor(limitedMobility);
                    break;
            }
        }
    }
}
