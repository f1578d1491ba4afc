/*
 * Animates a view's layout width and height, moving them from the size the view had when the
 * animation was built to a target size. The layout parameters are rewritten on each frame.
 */
using Android.Views;
using Android.Views.Animations;

namespace FenveTro.Android.Support
{
    public class ResizePictureAnimation : Animation
    {
        private readonly View view;
        private readonly int width;
        private readonly int height;
        private readonly int startWidth;
        private readonly int startHeight;

        /// <summary>
        /// The start size is read from the view here, so the view should already be laid out; an
        /// unmeasured view starts from 0 by 0.
        /// </summary>
        public ResizePictureAnimation(View view, int width, int height)
        {
            this.view = view;
            this.width = width;
            this.height = height;
            startHeight = view.Height;
            startWidth = view.Width;
        }

        protected override void ApplyTransformation(float interpolatedTime, Transformation t)
        {
            // Linear interpolation truncated to int. Example: start 100, target 300 and time 0.5
            // give 100 + (int)(200 * 0.5) = 200.
            int tWidth = startWidth + (int)((width - startWidth) * interpolatedTime);
            int tHeight = startHeight + (int)((height - startHeight) * interpolatedTime);

            view.LayoutParameters.Height = tHeight;
            view.LayoutParameters.Width = tWidth;
            // Changing LayoutParameters alone does not resize the view; RequestLayout makes the
            // new size take effect.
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
