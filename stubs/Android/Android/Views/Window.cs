// Stand-in for Mono.Android (Android.Views: Window, LayoutInflater, MotionEvent, flags, TextureView, Surface).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        AllowLockWhileScreenOn = 1, DimBehind = 2, NotFocusable = 8, NotTouchable = 16, KeepScreenOn = 128,
        LayoutInScreen = 256, LayoutNoLimits = 512, Fullscreen = 1024, ForceNotFullscreen = 2048, Secure = 8192,
        ShowWhenLocked = 524288, DismissKeyguard = 4194304, TurnScreenOn = 2097152, TranslucentStatus = 67108864,
        TranslucentNavigation = 134217728, DrawsSystemBarBackgrounds = -2147483648
    }

    [Flags]
    public enum SoftInput
    {
        StateUnspecified = 0, StateUnchanged = 1, StateHidden = 2, StateAlwaysHidden = 3, StateVisible = 4, StateAlwaysVisible = 5,
        AdjustUnspecified = 0, AdjustResize = 16, AdjustPan = 32, AdjustNothing = 48
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, Left = 3, Top = 48, Right = 5, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1, Center = 17,
        FillVertical = 112, FillHorizontal = 7, Fill = 119, Start = 8388611, End = 8388613, ClipHorizontal = 8, ClipVertical = 128
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, Mask = 255 }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action, float x = 0, float y = 0) { Action = action; RawX = X = x; RawY = Y = y; }
        MotionEvent(MotionEventActions action, float x, float y, float rawX, float rawY) { Action = action; X = x; Y = y; RawX = rawX; RawY = rawY; }
        // The same event in a child's coordinates, as a view group hands it down.
        internal MotionEvent Offset(float dx, float dy) => new MotionEvent(Action, X + dx, Y + dy, RawX, RawY);
        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public float X { get; }
        public float Y { get; }
        public float RawX { get; }
        public float RawY { get; }
        public float GetX() => X;
        public float GetY() => Y;
    }

    // Turns down / move / up into the listener's calls; a fling's speed comes from the wall clock between down and up.
    public class GestureDetector : Java.Lang.Object
    {
        readonly IOnGestureListener listener;
        MotionEvent down, last;
        long downAt;
        public GestureDetector(Context context, IOnGestureListener listener) { this.listener = listener; }
        /// <summary>
        /// Every Move after a Down reaches OnScroll and a lift under 8 pixels from the Down is a
        /// tap, while OnLongPress and OnShowPress are never called; Android's detector waits for
        /// the touch slop before scrolling, calls those two on timers and flings only above a
        /// minimum velocity.
        /// </summary>
        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    down = last = e; downAt = System.Environment.TickCount64;
                    return listener.OnDown(e);
                case MotionEventActions.Move:
                    if (down == null) return false;
                    var prev = last; last = e;
                    return listener.OnScroll(down, e, prev.X - e.X, prev.Y - e.Y);
                case MotionEventActions.Up:
                    if (down == null) return false;
                    var start = down; down = null;
                    float dx = e.X - start.X, dy = e.Y - start.Y;
                    if (dx * dx + dy * dy < 64) return listener.OnSingleTapUp(e);
                    float secs = System.Math.Max(10, System.Environment.TickCount64 - downAt) / 1000f;
                    return listener.OnFling(start, e, dx / secs, dy / secs);
                default:
                    down = null;
                    return false;
            }
        }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }
    }

    public interface IWindowManager { Display DefaultDisplay { get; } }

    public class Display : Java.Lang.Object
    {
        readonly Android.Content.Res.Resources resources;
        internal Display(Android.Content.Res.Resources resources) { this.resources = resources; }
        /// <summary>
        /// Only width, height and density are copied; Android fills every field, including
        /// DensityDpi, ScaledDensity, Xdpi and Ydpi.
        /// </summary>
        public void GetMetrics(DisplayMetrics outMetrics) { outMetrics.WidthPixels = resources.DisplayMetrics.WidthPixels; outMetrics.HeightPixels = resources.DisplayMetrics.HeightPixels; outMetrics.Density = resources.DisplayMetrics.Density; }
        public void GetSize(Android.Graphics.Point outSize) { outSize.X = resources.DisplayMetrics.WidthPixels; outSize.Y = resources.DisplayMetrics.HeightPixels; }
    }

    public class Window : Java.Lang.Object
    {
        internal readonly IBinder Token = new WindowToken();
        internal readonly FrameLayout Decor;
        internal readonly FrameLayout Content;
        internal View Focused;
        internal Window(Context context)
        {
            Decor = new FrameLayout(context) { AttachedWindow = this };
            Content = new FrameLayout(context) { Id = Android.Resource.Id.Content };
            Decor.AddView(Content, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }
        public View DecorView => Decor;
        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
        public View CurrentFocus => Focused;
        /// <summary>
        /// These flags are kept apart from Attributes.Flags, whereas on Android the window's flags
        /// are the flags field of its attributes.
        /// </summary>
        public WindowManagerFlags Flags { get; private set; }
        public SoftInput SoftInputMode { get; private set; }
        public Drawable BackgroundDrawable { get; private set; }
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
        public void SetBackgroundDrawable(Drawable drawable) => BackgroundDrawable = drawable;
        public void SetBackgroundDrawableResource(int resId) => BackgroundDrawable = Drawable.FromResource(resId);
        /// <summary>
        /// SetLayout and SetGravity change nothing here; on Android they set the width, height and
        /// gravity in the window's attributes.
        /// </summary>
        public void SetLayout(int width, int height) { }
        /// <summary>
        /// Every feature is accepted; Android returns whether the feature is supported and throws
        /// once content has been added.
        /// </summary>
        public bool RequestFeature(WindowFeatures featureId) => true;
        public void SetGravity(GravityFlags gravity) { }
        public View FindViewById(int id) => Decor.FindViewById(id);
        internal void SetContent(View view, ViewGroup.LayoutParams lp)
        {
            Content.RemoveAllViews();
            if (view != null) Content.AddView(view, lp ?? view.LayoutParameters ?? new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }
    }

    public enum WindowFeatures { OptionsPanel = 0, NoTitle = 1, Progress = 2, ActionBar = 8, ActionBarOverlay = 9 }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
        public int X { get; set; }
        public int Y { get; set; }
        public GravityFlags Gravity { get; set; }
        public float DimAmount { get; set; }
        public WindowManagerFlags Flags { get; set; }
    }

    public enum DescendantFocusability { BeforeDescendants = 131072, AfterDescendants = 262144, BlockDescendants = 393216 }

    public class LayoutInflater : Java.Lang.Object
    {
        public LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot) => Inflater.Inflate(Context, resource, root, attachToRoot, null);
    }

    public class Surface : Java.Lang.Object
    {
        public Surface(Android.Graphics.SurfaceTexture surfaceTexture) { }
        public void Release() { }
    }

    public class TextureView : View
    {
        public TextureView(Context context) : base(context) { }
        public TextureView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ISurfaceTextureListener SurfaceTextureListener { get; set; }
        /// <summary>
        /// The surface never becomes available and the listener is never called, unlike Android,
        /// where a TextureView in a hardware-accelerated window gets a SurfaceTexture and reports
        /// it to the listener.
        /// </summary>
        public bool IsAvailable => false;
        public Android.Graphics.SurfaceTexture SurfaceTexture => null;
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(Android.Graphics.SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(Android.Graphics.SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(Android.Graphics.SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(Android.Graphics.SurfaceTexture surface);
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags] public enum ShowFlags { Implicit = 1, Forced = 2 }
    [Flags] public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }
    [Flags]
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7, ImeMaskAction = 255 }
    [Flags]
    public enum ImeFlags { None = 0, NoPersonalizedLearning = 16777216, NoFullscreen = 33554432, NavigatePrevious = 67108864, NavigateNext = 134217728, NoExtractUi = 268435456, NoAccessoryAction = 536870912, NoEnterAction = 1073741824 }

    public class EditorInfo : Java.Lang.Object
    {
        public ImeFlags ImeOptions { get; set; }
        public Android.Text.InputTypes InputType { get; set; }
    }

    public interface IInputConnection { }
    internal sealed class InputConnection : Java.Lang.Object, IInputConnection { }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool IsAcceptingText => KeyboardShown;
        internal static bool KeyboardShown;
        /// <summary>
        /// Token and flags are ignored here; Android hides the keyboard only when the token matches
        /// the window it is serving.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { var was = KeyboardShown; KeyboardShown = false; return was; }
        public bool HideSoftInputFromWindow(IBinder windowToken, int flags) => HideSoftInputFromWindow(windowToken, (HideSoftInputFlags)flags);
        public bool ShowSoftInput(View view, ShowFlags flags) { KeyboardShown = true; return true; }
        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) => KeyboardShown = !KeyboardShown;
    }
}

namespace Android.Views.Animations
{
    public class Transformation : Java.Lang.Object { public float Alpha { get; set; } = 1f; }

    public interface IInterpolator { float GetInterpolation(float input); }

    // Runs in two steps on the main loop: start at once, end after Duration; nothing moves in between.
    public class Animation : Java.Lang.Object
    {
        public long Duration { get; set; }
        public long StartOffset { get; set; }
        public bool FillAfter { get; set; }
        public bool FillBefore { get; set; }
        public bool FillEnabled { get; set; }
        public void SetInterpolator(Context context, int resId) { }
        public int RepeatCount { get; set; }
        public IInterpolator Interpolator { get; set; }
        public event EventHandler<AnimationStartEventArgs> AnimationStart;
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;
        public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;
        bool cancelled;
        public virtual void Initialize(int width, int height, int parentWidth, int parentHeight) { }
        protected virtual void ApplyTransformation(float interpolatedTime, Transformation t) { }
        public virtual bool WillChangeBounds() => false;
        public void SetDuration(long duration) => Duration = duration;
        public void Cancel() => cancelled = true;
        internal View Target;
        public void Start() { if (Target != null) Run(Target); }
        // As on Android, the animation starts with the next frame, so listeners added just after StartAnimation hear its start.
        internal void Run(View view)
        {
            cancelled = false;
            MainLoop.Instance.Enqueue(() =>
            {
                if (cancelled) return;
                Initialize(view.Width, view.Height, view.ParentGroup?.Width ?? 0, view.ParentGroup?.Height ?? 0);
                AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
                ApplyTransformation(0f, new Transformation());
                MainLoop.Instance.Enqueue(() =>
                {
                    if (cancelled) return;
                    ApplyTransformation(1f, new Transformation());
                    AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
                }, StartOffset + Duration);
            });
        }
        public class AnimationStartEventArgs : EventArgs { public AnimationStartEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
        public class AnimationEndEventArgs : EventArgs { public AnimationEndEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
        public class AnimationRepeatEventArgs : EventArgs { public AnimationRepeatEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
    }

    public enum Dimension { RelativeToSelf = 1 }

    public class RotateAnimation : Animation
    {
        /// <summary>
        /// Arguments are dropped and nothing rotates, unlike Android's RotateAnimation.
        /// </summary>
        public RotateAnimation(float fromDegrees, float toDegrees, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
    }

    public class DecelerateInterpolator : Java.Lang.Object, IInterpolator
    {
        public float GetInterpolation(float input) => 1f - (1f - input) * (1f - input);
    }

    public static class AnimationUtils
    {
        /// <summary>
        /// The id is ignored and each call gives a plain 300 ms animation; Android loads the
        /// animation the resource describes and throws Resources.NotFoundException for an unknown
        /// id.
        /// </summary>
        public static Animation LoadAnimation(Context context, int id) => new Animation { Duration = 300 };
    }
}
