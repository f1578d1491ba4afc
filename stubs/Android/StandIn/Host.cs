// Stand-in runtime host for Mono.Android (not Android API): boots the app on the main loop and acts as the device's screen and fingers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
    public static class Host
    {
        public static int QuietMs = 300, BusyGraceMs = 3000, TimeoutMs = 30000;
        internal static int MaxListItems = 200;
        public static string DataDir { get; private set; } = Path.Combine(Path.GetTempPath(), "fenvetro-standin");
        public static string PackageName { get; set; }
        public static bool Verbose { get; set; } = System.Environment.GetEnvironmentVariable("STANDIN_VERBOSE") == "1";
        public static Assembly AppAssembly { get; private set; }
        internal static string[] RequestedPermissions = new string[0];

        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<string> toasts = new List<string>();
        static readonly List<string> crashes = new List<string>();
        static readonly List<string> opened = new List<string>();
        static int toastsShown, crashesShown, openedShown;
        static MainLoop loop;

        internal static Java.IO.File Dir(string sub)
        {
            var p = Path.Combine(DataDir, sub);
            Directory.CreateDirectory(p);
            return new Java.IO.File(p);
        }

        public static void Boot(Assembly app, string dataDir)
        {
            if (loop != null) throw new InvalidOperationException("Host.Boot runs once per process");
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            System.Environment.SetEnvironmentVariable("HOME", DataDir);
            AppAssembly = app;
            PackageName = PackageName ?? "com." + app.GetName().Name.ToLowerInvariant();
            ResourceTable.Load(app);
            loop = MainLoop.Start();
            loop.Enqueue(() =>
            {
                var types = app.GetTypes();
                var appType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null)
                    ?? types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract) ?? typeof(Application);
                var application = (Application)Activator.CreateInstance(appType);
                Application.Current = application;
                // The providers of the app and its libraries (their manifests merge into the app's) start first.
                var android = typeof(ContentProvider).Assembly.GetName().Name;
                foreach (var type in app.GetReferencedAssemblies().Select(Assembly.Load).Where(a => a.GetReferencedAssemblies().Any(r => r.Name == android))
                    .Append(app).SelectMany(a => a.GetTypes())
                    .Where(t => typeof(ContentProvider).IsAssignableFrom(t) && t.GetCustomAttribute<ContentProviderAttribute>() != null))
                {
                    var provider = (ContentProvider)Activator.CreateInstance(type);
                    provider.Context = application;
                    provider.OnCreate();
                }
                application.OnCreate();
                ActivityStack.Start(LaunchIntent(null), null, -1);
            });
            RunUntilIdle();
        }

        // An intent for the app's MainLauncher activity, as the home screen's icon (action null) or a link (ActionView) sends it.
        internal static Intent LaunchIntent(string action)
        {
            var launcher = AppAssembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("no [Activity(MainLauncher = true)] in " + AppAssembly.GetName().Name);
            return LauncherIntent(launcher, action);
        }

        // name and value of each <meta-data> of the <application> in the app's manifest (Properties/AndroidManifest.xml, embedded).
        internal static IEnumerable<(string, string)> ManifestMetaData()
        {
            using var s = AppAssembly.GetManifestResourceStream("AndroidManifest.xml");
            if (s == null) yield break;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (var m in XDocument.Load(s).Root.Elements("application").Elements("meta-data"))
                yield return ((string)m.Attribute(android + "name"), (string)m.Attribute(android + "value"));
        }

        static Intent LauncherIntent(Type launcher, string action)
        {
            var intent = new Intent(action ?? Intent.ActionMain) { ComponentType = launcher };
            if (action == null) intent.AddCategory(Intent.CategoryLauncher);
            intent.AddFlags(ActivityFlags.NewTask);
            return intent;
        }

        public static bool RunUntilIdle() => loop != null && loop.WaitIdle(QuietMs, BusyGraceMs, TimeoutMs);

        static T OnMain<T>(Func<T> f)
        {
            if (loop == null) throw new InvalidOperationException("Host.Boot first");
            return loop.Invoke(f);
        }

        public static void Act(Action a)
        {
            OnMain(() => { a(); return 0; });
            RunUntilIdle();
        }

        public static Activity Foreground => loop == null ? null : OnMain(() => ActivityStack.Top);
        public static IReadOnlyList<Dialog> Dialogs { get { lock (dialogs) return dialogs.ToList(); } }
        public static IReadOnlyList<string> Toasts { get { lock (toasts) return toasts.ToList(); } }
        public static IReadOnlyList<string> Crashes { get { lock (crashes) return crashes.ToList(); } }
        internal static IReadOnlyList<Dialog> OpenDialogs => Dialogs;
        // A dialog's window belongs to its activity: only the foreground activity's dialogs (and any without one) are on screen.
        static IReadOnlyList<Dialog> ShownDialogs => Dialogs.Where(d => Owner(d) is not Activity a || a == ActivityStack.Top).ToList();
        internal static Activity Owner(Dialog d)
        {
            var c = d.Context;
            while (c is not Activity && c is ContextWrapper w) c = w.BaseContext;
            return c as Activity;
        }

        internal static void DialogShown(Dialog d) { lock (dialogs) { dialogs.Remove(d); dialogs.Add(d); } }
        internal static void DialogGone(Dialog d) { lock (dialogs) dialogs.Remove(d); }

        internal static void RecordToast(Toast t)
        {
            var text = t.Text;
            if (string.IsNullOrEmpty(text) && t.View != null) text = string.Join(" ", Shown(t.View).OfType<TextView>().Select(v => v.Text).Where(s => !string.IsNullOrEmpty(s)));
            lock (toasts) toasts.Add(text ?? "");
        }

        internal static void RecordExternal(Intent intent) { lock (opened) opened.Add((intent.Action ?? "") + " " + (intent.DataString ?? "")); }

        internal static void ReportCrash(Exception e)
        {
            lock (crashes) crashes.Add(e.GetType().FullName + ": " + e.Message);
            Console.Error.WriteLine("crash on main thread: " + e);
        }

        static IEnumerable<View> Shown(View v)
        {
            if (v.Visibility != ViewStates.Visible) yield break;
            yield return v;
            foreach (var c in v.ShownChildren()) foreach (var d in Shown(c)) yield return d;
        }

        // The window the user can touch: the top dialog, else the foreground activity.
        static View TouchRoot()
        {
            var d = ShownDialogs.LastOrDefault();
            if (d != null) return d.Window.Decor;
            return ActivityStack.Top?.Window?.Decor ?? throw new InvalidOperationException("no activity on screen");
        }

        // The n-th (from 0) shown view with that id: rows of a list repeat their ids.
        static View FindShown(string idName, int n = 0)
        {
            int id = ResourceTable.Id("Id", idName);
            if (id == 0) id = ResourceTable.GetIdentifier(idName, "id", "android");
            if (id == 0) throw new ArgumentException("unknown id " + idName);
            return Shown(TouchRoot()).Where(v => v.Id == id).Skip(n).FirstOrDefault() ?? throw new InvalidOperationException("no shown view #" + idName + (n > 0 ? " " + n : ""));
        }

        // A finger on the window the user can touch, through the activity's DispatchTouchEvent. It goes down on `on` (null: on
        // the window itself); views have no places here but list rows, so it goes down at on's middle, in window pixels.
        // Says whether a view in the window took it.
        static bool Touch(View on, MotionEventActions action, float x, float y)
        {
            if (action == MotionEventActions.Down)
            {
                View.TouchPath = new HashSet<View>();
                for (var v = on; v != null; v = v.ParentGroup) View.TouchPath.Add(v);
            }
            var e = new MotionEvent(action, x, y);
            var dialog = ShownDialogs.LastOrDefault();
            if (dialog != null) return dialog.Window.Decor.DispatchTouch(e);
            var top = ActivityStack.Top ?? throw new InvalidOperationException("no activity on screen");
            top.DispatchTouchEvent(e);
            return top.Window.Decor.TookTouch;
        }

        static (float X, float Y) Middle(View v)
        {
            float x = v.Width / 2f, y = v.Height / 2f;
            for (; v != null; v = v.ParentGroup) { x += v.Left; y += v.Top; }
            return (x, y);
        }

        public static void Tap(string idName, int n = 0) => Act(() =>
        {
            var v = FindShown(idName, n);
            if (!v.Enabled) throw new InvalidOperationException("#" + idName + " is disabled");
            // Down and up on the view: its touch handlers see them, and the view that takes clicks (it or the nearest above it)
            // clicks; where no view takes the touch, the view's own PerformClick runs (stand-in widgets that click untouched).
            var (x, y) = Middle(v);
            bool taken = Touch(v, MotionEventActions.Down, x, y);
            Touch(v, MotionEventActions.Up, x, y);
            if (!taken) v.PerformClick();
        });

        const int LongPressMs = 500;

        // Presses the view, holds it past a long press, moves the finger by dx, dy in small steps and lifts it.
        public static void Drag(string idName, int n, float dx, float dy)
        {
            var (x, y) = OnMain(() => { var v = FindShown(idName, n); var p = Middle(v); Touch(v, MotionEventActions.Down, p.X, p.Y); return p; });
            Thread.Sleep(LongPressMs + 100);
            Stroke(x, y, dx, dy, 10);
        }

        // A quick stroke over the window (not on a view) from x1, y1 to x2, y2 taking ms: a fling.
        public static void Swipe(float x1, float y1, float x2, float y2, int ms)
        {
            OnMain(() => Touch(null, MotionEventActions.Down, x1, y1));
            Stroke(x1, y1, x2 - x1, y2 - y1, ms);
        }

        // The moves of a finger that is down, 20 pixels at most each, and its lift.
        static void Stroke(float x, float y, float dx, float dy, int ms)
        {
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)) / 20));
            for (int i = 1; i <= steps; i++)
            {
                Thread.Sleep(ms / steps);
                float f = i / (float)steps;
                OnMain(() => Touch(null, MotionEventActions.Move, x + dx * f, y + dy * f));
            }
            OnMain(() => Touch(null, MotionEventActions.Up, x + dx, y + dy));
            RunUntilIdle();
        }

        public static void Type(string idName, string text) => Act(() =>
        {
            var shown = FindShown(idName);
            if (!shown.Enabled) throw new InvalidOperationException("#" + idName + " is disabled");
            if (shown.SetTypedText(text)) return;
            var v = shown as TextView ?? throw new InvalidOperationException("#" + idName + " is not a text view");
            // A text ending in \n (backslash, n) then presses the keyboard's action key: the editor action, else Enter down and up.
            bool enter = text.EndsWith("\\n");
            v.RequestFocus();
            v.Text = enter ? text.Substring(0, text.Length - 2) : text;
            if (enter && !v.OnEditorAction(v.ImeOptions)) { v.DispatchKey(new KeyEvent(KeyEventActions.Down, Keycode.Enter)); v.DispatchKey(new KeyEvent(KeyEventActions.Up, Keycode.Enter)); }
        });

        public static void Item(string idName, int n) => Act(() =>
        {
            var v = FindShown(idName);
            if (!v.PerformItem(n)) throw new InvalidOperationException("#" + idName + " has no item " + n + " to act on");
        });

        public static void Dialog(string button) => Act(() =>
        {
            var d = ShownDialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog open");
            if (!d.Click(button)) throw new InvalidOperationException("the dialog has no " + button + " button");
        });

        public static void Back() => Act(() =>
        {
            var d = ShownDialogs.LastOrDefault();
            if (d != null) { if (d.Cancelable) d.Cancel(); return; }
            ActivityStack.Top?.OnBackPressed();
        });

        public static void Link(string uri) => Act(() =>
        {
            var intent = LaunchIntent(Intent.ActionView);
            intent.Data = Android.Net.Uri.Parse(uri);
            ActivityStack.Start(intent, null, -1);
        });

        // Sensors and the camera report nothing unless a test says so.
        static string pickedPicture, cameraPicture;
        public static void PickPicture(string path) => pickedPicture = path;
        internal static string TakePickedPicture() { var p = pickedPicture; pickedPicture = null; return p; }
        public static void CameraPicture(string path) => cameraPicture = path == null ? null : Path.GetFullPath(path);
        internal static string TakeCameraPicture() { var p = cameraPicture; cameraPicture = null; return p; }

        // The home key, MS milliseconds in the background, then the app's icon.
        public static void Home(int ms)
        {
            Act(ActivityStack.Home);
            if (ms > 0) Wait(ms);
            Act(ActivityStack.Return);
        }

        public static void Network(bool on) => Act(() => Android.Net.ConnectivityManager.Connected = on);
        public static void RaiseSensor(Android.Hardware.SensorType type, params float[] values) => Act(() => Android.Hardware.SensorManager.Instance.Raise(type, values));

        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
            RunUntilIdle();
        }

        public static string Screen() => OnMain(() =>
        {
            var lines = new List<string>();
            var top = ActivityStack.Top;
            lines.Add("activity: " + (top?.GetType().Name ?? "(none)"));
            if (top != null) { var shown = new HashSet<View>(Shown(top.Window.Decor)); top.DumpFragments(lines, v => shown.Contains(v)); }
            if (top != null) foreach (var v in top.Window.Content.ShownChildren()) Dump(v, 0, lines);
            foreach (var d in ShownDialogs)
            {
                d.DumpHeader(lines);
                if (d.DumpRoot is View root) foreach (var v in root.ShownChildren()) Dump(v, 1, lines);
            }
            lock (toasts) { foreach (var t in toasts.Skip(toastsShown)) lines.Add("toast: " + t.Replace("\n", "\\n")); toastsShown = toasts.Count; }
            lock (opened) { foreach (var o in opened.Skip(openedShown)) lines.Add("opened: " + o); openedShown = opened.Count; }
            lock (crashes) { foreach (var c in crashes.Skip(crashesShown)) lines.Add("crash: " + c.Replace("\n", " ")); crashesShown = crashes.Count; }
            return string.Join("\n", lines);
        });

        static void Dump(View v, int depth, List<string> lines)
        {
            if (v.Visibility != ViewStates.Visible) return;
            var sb = new System.Text.StringBuilder(new string(' ', depth * 2)).Append(v.GetType().Name);
            if (v.Id != -1 && ResourceTable.Kind(v.Id) == "Id") sb.Append(" #").Append(ResourceTable.Name(v.Id));
            if (v.DumpText is string text) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            if (!v.Enabled) sb.Append(" [disabled]");
            if (v.DumpChecked) sb.Append(" [checked]");
            if (v.Selected) sb.Append(" [selected]");
            if (v.DumpItems is int n) sb.Append(" [items=").Append(n).Append(']');
            if (v.DumpImage is string img) sb.Append(" [image=").Append(img).Append(']');
            lines.Add(sb.ToString());
            foreach (var c in v.ShownChildren()) Dump(c, depth + 1, lines);
        }
    }
}
