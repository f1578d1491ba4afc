// Stand-in for Mono.Android (Android.App: Activity, Application, manifest attributes); the stand-in's activity stack drives the lifecycle.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public bool Exported { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public bool ExcludeFromRecents { get; set; }
        public string TaskAffinity { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool AllowBackup { get; set; }
        public bool LargeHeap { get; set; }
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
        public string Label { get; set; }
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
        public string Label { get; set; }
        public string Permission { get; set; }
    }

    public class Application : ContextWrapper
    {
        internal static Application Current;
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { }
        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public static Context Context => Current;
        public override Context ApplicationContext => this;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public virtual void OnLowMemory() { }
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Add(callback); }
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Remove(callback); }
        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] list;
            lock (callbacks) list = callbacks.ToArray();
            foreach (var c in list) call(c);
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }

    internal enum ActivityState { New, Created, Started, Resumed, Paused, Stopped, Destroyed }

    public class Activity : ContextThemeWrapper
    {
        internal ActivityState State;
        internal Activity ResultTo;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        Window window;
        bool finishing;

        public Activity() { }
        protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal void Attach(Application app, Intent intent)
        {
            AttachBaseContext(app);
            Intent = intent;
            window = new Window(this);
            var attr = (ActivityAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute));
            Title = attr?.Label;
        }

        public Intent Intent { get; set; }
        public Window Window => window;
        public IWindowManager WindowManager => windowManager ??= new DisplayWindowManager(new Display(Resources));
        IWindowManager windowManager;
        sealed class DisplayWindowManager : Java.Lang.Object, IWindowManager { public DisplayWindowManager(Display d) { DefaultDisplay = d; } public Display DefaultDisplay { get; } }
        public Application Application => Application.Current;
        public override Context ApplicationContext => Application.Current;
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public View CurrentFocus => window?.Focused;
        public bool IsFinishing => finishing;
        public bool IsDestroyed => State == ActivityState.Destroyed;
        public string Title { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState) => Application.Current?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Application.Current?.Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnRestart() { }
        protected virtual void OnResume() => Application.Current?.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPostResume() { }
        protected virtual void OnPause() => Application.Current?.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Application.Current?.Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Application.Current?.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnSaveInstanceState(Bundle outState) => Application.Current?.Dispatch(c => c.OnActivitySaveInstanceState(this, outState));
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual bool OnTouchEvent(MotionEvent e) => false;
        public virtual bool DispatchTouchEvent(MotionEvent ev) => (window?.Decor.DispatchTouch(ev) ?? false) || OnTouchEvent(ev);
        /// <summary>
        /// Back runs OnBackPressed on key down in this stub; Android only starts tracking the key
        /// there and calls OnBackPressed on key up.
        /// </summary>
        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e) { if (keyCode == Keycode.Back) { OnBackPressed(); return true; } return false; }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        internal void PerformCreate(Bundle b) { State = ActivityState.Created; OnCreate(b); }
        internal void PerformStart() { State = ActivityState.Started; OnStart(); DispatchFragments(ActivityState.Started); }
        internal void PerformRestart() => OnRestart();
        /// <summary>
        /// Focus is reported right after OnPostResume in this stub, while Android calls
        /// OnWindowFocusChanged later, when the window actually gains focus.
        /// </summary>
        internal void PerformResume() { State = ActivityState.Resumed; OnResume(); DispatchFragments(ActivityState.Resumed); OnPostResume(); OnWindowFocusChanged(true); }
        internal void PerformPause() { State = ActivityState.Paused; DispatchFragments(ActivityState.Paused); OnPause(); }
        /// <summary>
        /// This stub calls OnSaveInstanceState on every stop, finishing or not, with a new bundle
        /// that it then drops; Android skips the call for an activity that is finishing.
        /// </summary>
        internal void PerformStop() { State = ActivityState.Stopped; DispatchFragments(ActivityState.Stopped); OnSaveInstanceState(new Bundle()); OnStop(); }
        internal void PerformDestroy() { State = ActivityState.Destroyed; DispatchFragments(ActivityState.Destroyed); OnDestroy(); }
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
        internal virtual void DispatchFragments(ActivityState state) { }
        internal virtual void DumpFragments(System.Collections.Generic.List<string> lines, Func<View, bool> isShown) { }

        public virtual void Finish() { finishing = true; ActivityStack.Finish(this); }
        public void FinishAffinity() { finishing = true; ActivityStack.FinishAffinity(this); }
        public virtual void FinishActivity(int requestCode) => ActivityStack.FinishStartedBy(this, requestCode);
        internal void MarkFinishing() => finishing = true;

        public virtual void SetContentView(int layoutResID)
        {
            window.Content.RemoveAllViews();
            Inflater.Inflate(this, layoutResID, window.Content, true, null);
        }
        public virtual void SetContentView(View view) => window.SetContent(view, null);
        public virtual void SetContentView(View view, ViewGroup.LayoutParams @params) => window.SetContent(view, @params);
        public View FindViewById(int id) => window?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void RunOnUiThread(Action action)
        {
            if (MainLoop.IsMainThread) action();
            else MainLoop.Instance.Enqueue(action);
        }

        public override void StartActivity(Intent intent) => ActivityStack.Start(intent, this, -1);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => ActivityStack.Start(intent, this, requestCode);
        public void StartActivityForResult(Type activityType, int requestCode) => StartActivityForResult(new Intent(this, activityType), requestCode);
        public void SetResult(Result resultCode) { ResultCode = resultCode; ResultData = null; }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
        /// <summary>
        /// No transition is applied in this stub, unlike Android, which replaces the pending window
        /// animations.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }
        /// <summary>
        /// The feature is not applied in this stub, and true is returned for any feature.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures featureId) => true;
        public void SetFinishOnTouchOutside(bool finish) { }
        /// <summary>
        /// No prompt is shown in this stub: the result callback is queued on the main loop with
        /// each grant result left at the enum's default, while Android asks the user first.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var results = new Permission[permissions.Length];
            MainLoop.Instance.Enqueue(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }
        /// <summary>
        /// Always false in this stub; Android returns true after the user has denied the permission
        /// without choosing not to be asked again.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => false;
        public ScreenOrientation RequestedOrientation { get; set; }
    }
}

namespace Android.Views
{
    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper() { }
        /// <summary>
        /// The theme id here and in SetTheme is ignored in this stub, unlike Android, which applies
        /// it to the context.
        /// </summary>
        public ContextThemeWrapper(Context context, int themeResId) : base(context) { }
        protected ContextThemeWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public virtual void SetTheme(int resid) { }
    }
}
