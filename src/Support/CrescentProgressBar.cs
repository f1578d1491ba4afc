using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace FenveTro.Android.Support
{
    /// <summary>
    /// The scorecard's round gauge: an arc filled to Progress of Max, with a pointer at its end.
    /// Touch can be turned off (the scorecard only shows values).
    /// </summary>
    public class CrescentProgressBar : View
    {
        public CrescentProgressBar(Context context) : base(context) { }

        public CrescentProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int Max { get; private set; } = 100;
        public int Progress { get; private set; }
        public bool IsTouchEnabled { get; private set; } = true;
        public Color CircleProgressColor { get; private set; }
        public Color PointerColor { get; private set; }
        public int PointerAlpha { get; private set; } = 255;

        public void SetMax(int max)
        {
            Max = max > 0 ? max : 1;
            if (Progress > Max) Progress = Max;
            Invalidate();
        }

        public void SetProgress(int progress)
        {
            Progress = progress < 0 ? 0 : progress > Max ? Max : progress;
            Invalidate();
        }

        public void SetIsTouchEnabled(bool enabled) => IsTouchEnabled = enabled;

        public void SetCircleProgressColor(Color color) { CircleProgressColor = color; Invalidate(); }

        public void SetPointerColor(Color color) { PointerColor = color; Invalidate(); }

        public void SetPointerAlpha(int alpha) { PointerAlpha = alpha; Invalidate(); }
    }
}
