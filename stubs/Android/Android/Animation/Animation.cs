// Stand-in for Mono.Android (Android.Animation): value animators run on the main looper and reach their end value.
using System;
using Android.StandIn;

namespace Android.Animation
{
    public class Animator : Java.Lang.Object
    {
        public event EventHandler AnimationEnd;
        protected void RaiseEnd() => AnimationEnd?.Invoke(this, EventArgs.Empty);
        public virtual void Start() { }
    }

    // Steps from the first value to the last in a few frames spread over Duration; the last frame is the end value.
    public class ValueAnimator : Animator
    {
        const int Frames = 4;
        int[] values;
        int run;
        Java.Lang.Object current;
        public long Duration { get; private set; } = 300;
        public static ValueAnimator OfInt(params int[] values) => new ValueAnimator { values = values, current = values.Length > 0 ? values[0] : 0 };
        public ValueAnimator SetDuration(long duration) { Duration = duration; return this; }
        public Java.Lang.Object GetAnimatedValue(string propertyName) => current;
        public event EventHandler<AnimatorUpdateEventArgs> Update;
        public override void Start()
        {
            var my = ++run;
            for (int f = 0; f <= Frames; f++)
            {
                var frac = f / (float)Frames;
                MainLoop.Instance.Enqueue(() =>
                {
                    if (my != run) return;
                    current = ValueAt(frac);
                    Update?.Invoke(this, new AnimatorUpdateEventArgs(this));
                    if (frac >= 1f) RaiseEnd();
                }, (long)(Duration * frac));
            }
        }
        int ValueAt(float frac)
        {
            if (values.Length < 2) return values.Length == 0 ? 0 : values[0];
            var pos = frac * (values.Length - 1);
            var i = Math.Min((int)pos, values.Length - 2);
            return (int)Math.Round(values[i] + (values[i + 1] - values[i]) * (pos - i));
        }
        // A disposed animator stops where it is.
        protected override void Dispose(bool disposing) => run++;

        public class AnimatorUpdateEventArgs : EventArgs
        {
            public AnimatorUpdateEventArgs(ValueAnimator animation) { Animation = animation; }
            public ValueAnimator Animation { get; }
        }
    }
}
