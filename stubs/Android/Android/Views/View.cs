// Stand-in for Mono.Android (Android.Views.View, ViewGroup): views keep their state and raise events; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public interface IViewParent { }

    // Nothing moves here; the app only starts one and never sets anything on it.
    public sealed class ViewPropertyAnimator : Java.Lang.Object { internal ViewPropertyAnimator() { } }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context) { }
        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Context Context { get; private set; }
        internal void SetContext(Context c) { if (Context == null) Context = c; }
        public virtual int Id { get; set; } = -1;
        public IDictionary<string, string> LayoutAttributes { get; } = new Dictionary<string, string>();
        internal ViewGroup ParentGroup;
        public IViewParent Parent => ParentGroup;
        public View RootView { get { View v = this; while (v.ParentGroup != null) v = v.ParentGroup; return v; } }
        internal Window AttachedWindow;
        internal Window WindowOf { get { View v = this; while (v.ParentGroup != null) v = v.ParentGroup; return v.AttachedWindow; } }
        public IBinder WindowToken => WindowOf?.Token;
        public bool IsAttachedToWindow => WindowOf != null;

        ViewStates visibility;
        public virtual ViewStates Visibility { get => visibility; set => visibility = value; }
        public virtual bool Enabled { get; set; } = true;
        public virtual bool Selected { get; set; }
        public bool Activated { get; set; }
        public bool Clickable { get; set; }
        public bool LongClickable { get; set; }
        public bool Focusable { get; set; } = true;
        public bool FocusableInTouchMode { get; set; } = true;
        public bool IsShown { get { for (View v = this; v != null; v = v.ParentGroup) if (v.Visibility != ViewStates.Visible) return false; return IsAttachedToWindow; } }

        ViewGroup.LayoutParams layoutParams;
        public virtual ViewGroup.LayoutParams LayoutParameters { get => layoutParams; set => layoutParams = value; }
        /// <summary>
        /// Width comes from a positive layout-params width, then the parent's width, then the
        /// display's width, so a MatchParent view reports a size without any layout; Android's
        /// getWidth is Right minus Left from the last layout pass and is 0 before one.
        /// </summary>
        public int Width => LayoutParameters != null && LayoutParameters.Width > 0 ? LayoutParameters.Width : (ParentGroup?.Width ?? Resources.DisplayMetrics.WidthPixels);
        /// <summary>
        /// Height is 0 unless the params give a positive height, with no fallback to the parent or
        /// the content, unlike Android, where it is the laid-out height.
        /// </summary>
        public int Height => LayoutParameters != null && LayoutParameters.Height > 0 ? LayoutParameters.Height : 0;
        /// <summary>
        /// Measure does nothing and the measured sizes just mirror Width and Height, whereas
        /// Android's measure calls onMeasure and stores what it sets.
        /// </summary>
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }
        /// <summary>
        /// Draw only calls OnDraw; Android's draw also paints the background, the children and the
        /// scroll bars.
        /// </summary>
        public void Draw(Android.Graphics.Canvas canvas) => OnDraw(canvas);
        public int MeasuredWidth => Width;
        public int MeasuredHeight => Height;
        public float Alpha { get; set; } = 1f;
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public float TranslationX { get; set; }
        public float TranslationY { get; set; }
        public float Rotation { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }
        public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.Content.Res.Resources.App;

        public Java.Lang.Object Tag { get; set; }
        readonly Dictionary<int, Java.Lang.Object> tags = new Dictionary<int, Java.Lang.Object>();
        /// <summary>
        /// Any key is accepted here; Android throws IllegalArgumentException for a key that is not
        /// an application resource id.
        /// </summary>
        public void SetTag(int key, Java.Lang.Object tag) => tags[key] = tag;
        public Java.Lang.Object GetTag(int key) => tags.TryGetValue(key, out var t) ? t : null;

        public virtual Drawable Background { get; set; }
        public void SetBackgroundResource(int resid) => Background = resid == 0 ? null : Drawable.FromResource(resid);
        public virtual void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void SetBackgroundDrawable(Drawable d) => Background = d;

        public event EventHandler Click;
        public bool HasOnClickListeners => Click != null;
        int? left, top, right, bottom;
        public int Left => left ?? 0;
        public int Top => top ?? 0;
        public int Right => right ?? Left + Width;
        public int Bottom => bottom ?? Top + Height;
        public void Layout(int l, int t, int r, int b) { left = l; top = t; right = r; bottom = b; }
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        public event EventHandler<KeyEventArgs> KeyPress;
        internal bool DispatchKey(KeyEvent e)
        {
            if (KeyPress == null) return false;
            var a = new KeyEventArgs(true, e.KeyCode, e);
            KeyPress(this, a);
            return a.Handled;
        }
        public ViewTreeObserver ViewTreeObserver => treeObserver ?? (treeObserver = new ViewTreeObserver());
        ViewTreeObserver treeObserver;
        protected virtual void OnDraw(Android.Graphics.Canvas canvas) { }

        public virtual bool PerformClick()
        {
            // A disabled view gives false here without calling the listener; Android's
            // performClick calls the click listener whether or not the view is enabled.
            if (!Enabled) return false;
            var handler = Click;
            if (handler == null) return false;
            handler(this, EventArgs.Empty);
            return true;
        }

        public virtual bool PerformLongClick()
        {
            if (!Enabled || LongClick == null) return false;
            var e = new LongClickEventArgs(true);
            LongClick(this, e);
            return e.Handled;
        }

        public interface IOnTouchListener : IJavaObject, IDisposable { bool OnTouch(View v, MotionEvent e); }
        IOnTouchListener touchListener;
        public void SetOnTouchListener(IOnTouchListener listener) => touchListener = listener;
        // The views under the finger of the gesture the device makes (none: it lands on the window itself).
        internal static HashSet<View> TouchPath = new HashSet<View>();
        internal virtual bool DispatchTouch(MotionEvent e)
        {
            if (touchListener != null && Enabled && touchListener.OnTouch(this, e)) return true;
            if (Touch != null && Enabled) { var a = new TouchEventArgs(true, e); Touch(this, a); if (a.Handled) return true; }
            return OnTouchEvent(e);
        }

        // As Android's: a view that takes clicks takes the whole touch, and lifting the finger on it is a click.
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable && !HasOnClickListeners && !LongClickable) return false;
            if (e.ActionMasked == MotionEventActions.Up && Enabled) PerformClick();
            return true;
        }

        public bool IsFocused => WindowOf?.Focused == this;
        public virtual bool HasFocus => IsFocused;
        public bool RequestFocus()
        {
            if (!Focusable || Visibility != ViewStates.Visible) return false;
            var w = WindowOf;
            if (w == null) return false;
            var old = w.Focused;
            if (old == this) return true;
            w.Focused = this;
            old?.FocusChange?.Invoke(old, new FocusChangeEventArgs(true, false));
            old?.OnFocusChanged(false);
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true, true));
            OnFocusChanged(true);
            return true;
        }
        public void ClearFocus()
        {
            var w = WindowOf;
            if (w?.Focused != this) return;
            w.Focused = null;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true, false));
            OnFocusChanged(false);
        }
        internal virtual void OnFocusChanged(bool gained) { }

        public View FindViewById(int id) => id == -1 ? null : Find(v => v.Id == id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public View FindViewWithTag(Java.Lang.Object tag) => Find(v => v.Tag != null && Equals(v.Tag, tag));
        internal virtual View Find(Func<View, bool> match) => match(this) ? this : null;

        public void Invalidate() { }
        public void SetScrollContainer(bool isScrollContainer) { }
        public void PostInvalidate() { }
        public virtual void RequestLayout() { }
        public void ForceLayout() { }
        public void BringToFront() { ParentGroup?.MoveToFront(this); }
        /// <summary>
        /// The action is queued on the main loop at once even when the view is not attached, while
        /// Android holds it until the view attaches to a window.
        /// </summary>
        public bool Post(Action action) { MainLoop.Instance.Enqueue(action); return true; }
        public bool PostDelayed(Action action, long delayMillis) { MainLoop.Instance.Enqueue(action, delayMillis); return true; }

        Android.Views.Animations.Animation animation;
        public Android.Views.Animations.Animation Animation { get => animation; set { animation = value; if (value != null) value.Target = this; } }
        public void StartAnimation(Android.Views.Animations.Animation animation) { Animation = animation; animation?.Run(this); }
        /// <summary>
        /// Each call gives a new animator, whereas Android returns the same animator every time for
        /// a view.
        /// </summary>
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator();
        public void ClearAnimation() { Animation?.Cancel(); Animation = null; }

        protected virtual void OnFinishInflate() { }
        internal void FinishInflate() => OnFinishInflate();
        internal virtual void ApplyAttributes(IDictionary<string, string> attrs) { }
        internal virtual IEnumerable<View> ShownChildren() => Enumerable.Empty<View>();
        internal virtual string DumpText => null;
        internal virtual bool DumpChecked => false;
        internal virtual int? DumpItems => null;
        internal virtual string DumpImage => null;
        internal virtual bool PerformItem(int position) => false;
        internal virtual bool SetTypedText(string text) => false;
        internal virtual void OnAttachedChanged() { }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool handled, bool hasFocus) { Handled = handled; HasFocus = hasFocus; }
            public bool Handled { get; set; }
            public bool HasFocus { get; }
        }

        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e) { Handled = handled; KeyCode = keyCode; Event = e; }
            public bool Handled { get; set; }
            public Keycode KeyCode { get; }
            public KeyEvent Event { get; }
        }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public int IndexOfChild(View child) => children.IndexOf(child);
        internal IReadOnlyList<View> Children => children;
        public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;

        public virtual void AddView(View child) => AddView(child, -1);
        public virtual void AddView(View child, int index) => AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());
        public virtual void AddView(View child, LayoutParams lp) => AddView(child, -1, lp);
        public virtual void AddView(View child, int width, int height) => AddView(child, -1, GenerateLayoutParams(width, height));
        public virtual void AddView(View child, int index, LayoutParams lp)
        {
            if (child.ParentGroup != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            // As Android does, params of another layout's kind are turned into this layout's own.
            var own = GenerateLayoutParams(lp.Width, lp.Height);
            if (!own.GetType().IsInstanceOfType(lp))
            {
                if (lp is MarginLayoutParams m && own is MarginLayoutParams o) o.SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
                lp = own;
            }
            child.LayoutParameters = lp;
            child.ParentGroup = this;
            // An index past the end appends the child here; Android throws
            // IndexOutOfBoundsException for an index greater than the child count.
            if (index < 0 || index > children.Count) children.Add(child); else children.Insert(index, child);
            if (IsAttachedToWindow) child.NotifyAttached();
            ViewTreeObserver.ScheduleLayoutPass();
        }
        public virtual void RemoveView(View child)
        {
            if (!children.Remove(child)) return;
            var w = child.WindowOf;
            child.ParentGroup = null;
            if (w != null) { if (w.Focused != null && (w.Focused == child || child.Find(v => v == w.Focused) != null)) w.Focused = null; child.NotifyAttached(); }
            ViewTreeObserver.ScheduleLayoutPass();
        }
        public void RemoveViewAt(int index) { if (index >= 0 && index < children.Count) RemoveView(children[index]); }
        public virtual void RemoveAllViews() { foreach (var c in children.ToList()) RemoveView(c); }
        internal void MoveToFront(View child) { if (children.Remove(child)) children.Add(child); }

        protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        internal virtual LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        internal override View Find(Func<View, bool> match)
        {
            if (match(this)) return this;
            foreach (var c in children.ToList()) { var f = c.Find(match); if (f != null) return f; }
            return null;
        }
        internal override IEnumerable<View> ShownChildren() => children.ToList();

        // Down goes to the child under the finger; the child that takes it gets the rest of the gesture, else this group does.
        View touchTarget;
        internal bool TookTouch => touchTarget != null;
        internal override bool DispatchTouch(MotionEvent e)
        {
            if (e.ActionMasked == MotionEventActions.Down)
            {
                touchTarget = null;
                var child = children.LastOrDefault(c => c.Visibility == ViewStates.Visible && TouchPath.Contains(c));
                if (child != null && child.DispatchTouch(e.Offset(-child.Left, -child.Top))) touchTarget = child;
            }
            else if (touchTarget != null)
            {
                var target = touchTarget;
                if (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.Cancel) touchTarget = null;
                return target.DispatchTouch(e.Offset(-target.Left, -target.Top));
            }
            return touchTarget != null || base.DispatchTouch(e);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(LayoutParams source) { Width = source.Width; Height = source.Height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    internal static class ViewAttach
    {
        internal static void NotifyAttached(this View v)
        {
            v.OnAttachedChanged();
            foreach (var c in (v as ViewGroup)?.Children.ToList() ?? new List<View>()) c.NotifyAttached();
        }
    }
}
