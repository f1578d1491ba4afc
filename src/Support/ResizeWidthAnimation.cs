/*
 * Animates a view's width from the width it had at construction to a target width, rewriting its
 * layout width on every frame.
 */
using Android.Views;
using Android.Views.Animations;

namespace FenveTro.Android.Support
{
    public class ResizeWidthAnimation : Animation
    {
        readonly int startWidth;
        private readonly View view;
        private readonly int width;

        public ResizeWidthAnimation(View view, int width)
        {
            this.view = view;
            this.width = width;
            // The start width is read once here, so a view that has not yet been laid out starts
            // from 0.
            startWidth = view.Width;
        }

        protected override void ApplyTransformation(float interpolatedTime, Transformation t)
        {
            // With a start width of 100, a target of 300 and interpolatedTime 0.5, this gives 100
            // + 100 = 200.
            var newWidth = startWidth + (int) ((width - startWidth) * interpolatedTime);
            view.LayoutParameters.Width = newWidth;
            view.RequestLayout();
        }

        public override void Initialize(int width, int height, int parentWidth, int parentHeight)
        {
            base.Initialize(width, height, parentWidth, parentHeight);
        }

        public override bool WillChangeBounds()
        {
            return true;
        }
    }
}
