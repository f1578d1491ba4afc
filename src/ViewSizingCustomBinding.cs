/*
 * Custom MvvmCross target binding that sizes a RelativeLayout or an MvxListView to fit a list of
 * program videos, taking a height from the item count and the screen's display metrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Target;
using FenveTro.MVVM.Models;
using MvvmCross.Platforms.Android.Binding.Views;

namespace FenveTro.Android
{
    public class ViewSizingCustomBinding : MvxAndroidTargetBinding
    {
        public ViewSizingCustomBinding(object target) : base(target)
        {
        }

        public override Type TargetType
        {
            get
            {
                return typeof(ViewGroup.LayoutParams);
            }
        }

        protected override void SetValueImpl(object target, object value)
        {
            var targetView = target as RelativeLayout;
            var targetListView = target as MvxListView;
            if (target == null)
            {
                return;
            }
            var height = 0;
            // The value must be a List<ProgramListVideoModel> or null; null counts as zero items,
            // giving height 0.
            var programVideos = (List<ProgramListVideoModel>)value ?? new List<ProgramListVideoModel>();
            var displayMetrics = global::Android.Content.Res.Resources.System.DisplayMetrics;
            // Screens wider than 1000 pixels get 100 density-scaled units per item, others 50:
            // width 1080, density 3 and 4 videos give 1200 px; width 720, density 2 give 400 px.
            if (displayMetrics.WidthPixels > 1000)
                height = (int)(100 * displayMetrics.Density * programVideos.Count);
            else
                height = (int)(50 * displayMetrics.Density * programVideos.Count);

            if (targetView != null)
            {
                // The layout gets 100 extra raw pixels beyond the list height, not scaled by
                // density.
                targetView.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, height + 100);
            }
            if (targetListView != null)
            {
                targetListView.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, height);
            }
        }
    }
}
