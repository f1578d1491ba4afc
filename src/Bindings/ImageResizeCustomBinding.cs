/*
 * A target binding that hands the bound url, the size and a placeholder to IImageLoadingService,
 * which loads the image into the ImageView.
 */
using System;
using Android.Widget;
using FenveTro.Android.Support;
using MvvmCross;
using MvvmCross.Platforms.Android.Binding.Target;

namespace FenveTro.Android.Bindings
{
    /// <summary>
    /// Loads the bound image url into an ImageView, down-sampled to width x height when both are
    /// positive.
    /// </summary>
    public class ImageResizeCustomBinding : MvxAndroidTargetBinding
    {
        private readonly int width;
        private readonly int height;

        public ImageResizeCustomBinding(object target, int width, int height) : base(target)
        {
            this.width = width;
            this.height = height;
        }

        public override Type TargetType => typeof(string);

        /// <summary>
        /// Used both as the image shown while loading and as the image shown on error. Subclasses
        /// can override it.
        /// </summary>
        protected virtual string Placeholder => "loading";

        protected override void SetValueImpl(object target, object value)
        {
            var url = value as string;
            // A null or empty url is ignored, and the view keeps whatever image it had.
            if (target is ImageView imageView && !string.IsNullOrEmpty(url))
            {
                // The service is resolved from the container on every value change.
                Mvx.IoCProvider.Resolve<IImageLoadingService>().LoadImage(width, height, url, Placeholder, Placeholder, imageView);
            }
        }
    }
}
