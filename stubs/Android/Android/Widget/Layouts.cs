// Stand-in for Mono.Android (Android.Widget layouts): FrameLayout, LinearLayout, RelativeLayout, ScrollView and their LayoutParams.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public Orientation Orientation { get; set; }
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; }
        }
    }

    public enum LayoutRules
    {
        LeftOf = 0, RightOf = 1, Above = 2, Below = 3, AlignBaseline = 4, AlignLeft = 5, AlignTop = 6, AlignRight = 7, AlignBottom = 8,
        AlignParentLeft = 9, AlignParentTop = 10, AlignParentRight = 11, AlignParentBottom = 12, CenterInParent = 13,
        CenterHorizontal = 14, CenterVertical = 15, StartOf = 16, EndOf = 17, AlignStart = 18, AlignEnd = 19, AlignParentStart = 20, AlignParentEnd = 21, True = -1
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            readonly int[] rules = new int[22];
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public void AddRule(LayoutRules verb) => rules[(int)verb] = -1;
            public void AddRule(LayoutRules verb, int anchor) => rules[(int)verb] = anchor;
            public void RemoveRule(LayoutRules verb) => rules[(int)verb] = 0;
            public int[] GetRules() => rules;
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        int scrollY;
        public int ScrollY { get => scrollY; private set { if (scrollY == value) return; scrollY = value; ViewTreeObserver.DispatchScrollChanged(); } }
        /// <summary>
        /// Both scroll calls ignore x and store y as given, with no animation and no clamping,
        /// unlike Android, which clamps the offset to the child's scroll range and animates a
        /// smooth scroll.
        /// </summary>
        public void ScrollTo(int x, int y) => ScrollY = y;
        public void SmoothScrollTo(int x, int y) => ScrollY = y;
        /// <summary>
        /// Any direction other than Up stores int.MaxValue instead of the bottom of the content,
        /// and true is returned every time.
        /// </summary>
        public bool FullScroll(FocusSearchDirection direction) { ScrollY = direction == FocusSearchDirection.Up ? 0 : int.MaxValue; return true; }
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context) { }
        public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public int ScrollX { get; private set; }
        /// <summary>
        /// Setting ScrollX here sends no scroll-changed notification and is not clamped, unlike
        /// ScrollView above; on Android a horizontal scroll reaches scroll-changed listeners just
        /// as a vertical one does.
        /// </summary>
        public void ScrollTo(int x, int y) => ScrollX = x;
        public void SmoothScrollTo(int x, int y) => ScrollX = x;
    }
}

namespace Android.Views
{
    public enum FocusSearchDirection { Backward = 1, Forward = 2, Left = 17, Up = 33, Right = 66, Down = 130 }
}
