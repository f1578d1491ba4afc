// Stand-in for Mono.Android (Android.Content): Context, Intent, shared preferences, dialogs' click args.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;
using Newtonsoft.Json;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string InputMethodService = "input_method";
        public const string ConnectivityService = "connectivity";
        public const string DownloadService = "download";
        public const string UiModeService = "uimode";
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string WindowService = "window";

        protected Context() { }
        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual Resources Resources => Resources.App;
        public virtual AssetManager Assets => AssetManager.Instance;
        public virtual string PackageName => Host.PackageName;
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual Java.IO.File FilesDir => Host.Dir("files");
        public virtual Java.IO.File CacheDir => Host.Dir("cache");
        public virtual Java.IO.File GetExternalFilesDir(string type) => Host.Dir("sdcard/Android/data/" + PackageName + "/files" + (type == null ? "" : "/" + type));
        public string GetString(int resId) => Resources.GetString(resId);
        /// <summary>
        /// Any other package name throws NameNotFoundException, whereas Android can create contexts
        /// for other installed packages.
        /// </summary>
        public virtual Context CreatePackageContext(string packageName, PackageContextFlags flags)
            => packageName == PackageName ? this : throw new PackageManager.NameNotFoundException(packageName);
        /// <summary>
        /// This always answers Granted, unlike Android, which answers Denied for any runtime
        /// permission not yet granted.
        /// </summary>
        public virtual Permission CheckSelfPermission(string permission) => Permission.Granted;

        public virtual Java.Lang.Object GetSystemService(string name) => Services.Get(this, name);

        /// <summary>
        /// The mode is ignored here, whereas Android applies it to the preferences file.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

        public virtual void StartActivity(Intent intent) => ActivityStack.Start(intent, this as Android.App.Activity, -1);
        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public virtual ComponentName StartService(Intent service) => Android.App.Service.Start(service);
        public virtual bool StopService(Intent name) => Android.App.Service.Stop(name);

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Broadcasts.Register(this, receiver, filter);
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Broadcasts.Unregister(receiver);
        public virtual void SendBroadcast(Intent intent) => Broadcasts.Send(this, intent);
    }

    /// <summary>
    /// This only stores the base context. Android's ContextWrapper forwards calls to it, but here
    /// the members inherited from Context answer the same whatever base is attached.
    /// </summary>
    public class ContextWrapper : Context
    {
        Context baseContext;
        public ContextWrapper(Context context) { baseContext = context; }
        protected ContextWrapper() { }
        protected ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
        public Context BaseContext => baseContext;
        protected virtual void AttachBaseContext(Context context) { baseContext = context; }
    }

    public enum FileCreationMode { Private = 0, WorldReadable = 1, WorldWriteable = 2, Append = 32768, MultiProcess = 4 }

    [Flags]
    public enum ActivityFlags
    {
        NoHistory = 0x40000000, SingleTop = 0x20000000, NewTask = 0x10000000, MultipleTask = 0x08000000,
        ClearTop = 0x04000000, ForwardResult = 0x02000000, ExcludeFromRecents = 0x00800000, BroughtToFront = 0x00400000,
        ReorderToFront = 0x00020000, NoAnimation = 0x00010000, ClearTask = 0x00008000, GrantReadUriPermission = 1
    }

    public class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// ClassName stays null when built from a type, whereas Android's ComponentName reports the
        /// class name.
        /// </summary>
        public ComponentName(Context context, Type type) { Type = type; PackageName = Host.PackageName; }
        public ComponentName(string packageName, string className) { PackageName = packageName; ClassName = className; }
        public Type Type { get; }
        public string PackageName { get; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ExtraStream = "android.intent.extra.STREAM";

        readonly List<string> categories = new List<string>();
        Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { ComponentType = type; }
        public Intent(Intent other)
        {
            Action = other.Action; Data = other.Data; ComponentType = other.ComponentType; Flags = other.Flags;
            categories.AddRange(other.categories);
            if (other.extras != null) extras = new Bundle(other.extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public ActivityFlags Flags { get; set; }
        public Type ComponentType { get; set; }
        public ComponentName Component => ComponentType == null ? null : new ComponentName(null, ComponentType);
        public ICollection<string> Categories => categories;
        public Bundle Extras => extras;
        Bundle Ex => extras ?? (extras = new Bundle());

        public Intent SetAction(string action) { Action = action; return this; }
        public string Type { get; set; }
        /// <summary>
        /// Type and Data are independent here, while on Android setting either one clears the
        /// other.
        /// </summary>
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetClass(Context context, Type type) { ComponentType = type; return this; }
        public Intent SetComponent(ComponentName component) { ComponentType = component?.Type; ExternalComponent = component?.Type == null ? component : null; return this; }
        internal ComponentName ExternalComponent;
        public Intent AddCategory(string category) { categories.Add(category); return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent PutExtra(string name, string value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, int value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, long value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, bool value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, double value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, float value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, Bundle value) { Ex.Put(name, value); return this; }
        public Intent PutExtra(string name, Android.Net.Uri value) { Ex.Put(name, value); return this; }
        public Intent PutExtras(Bundle bundle) { if (bundle != null) foreach (var kv in bundle.Values) Ex.Put(kv.Key, kv.Value); return this; }
        public bool HasExtra(string name) => extras != null && extras.ContainsKey(name);
        public string GetStringExtra(string name) => extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => extras == null ? defaultValue : extras.GetLong(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
        public double GetDoubleExtra(string name, double defaultValue) => extras == null ? defaultValue : extras.GetDouble(name, defaultValue);
        public float GetFloatExtra(string name, float defaultValue) => extras == null ? defaultValue : extras.GetFloat(name, defaultValue);
        public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);
        public Bundle GetBundleExtra(string name) => extras?.GetBundle(name);
        internal object GetExtraObject(string name) => extras?.Get(name);
        internal void PutExtraObject(string name, object value) => Ex.Put(name, value);
        /// <summary>
        /// This returns the target itself, where Android wraps it in a new ACTION_CHOOSER intent
        /// that carries the title.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => target;
        public override string ToString() => "Intent { " + (Action ?? "") + " " + (Data?.ToString() ?? "") + " " + (ComponentType?.Name ?? "") + " }";
    }

    /// <summary>
    /// This filter holds actions only, while Android's IntentFilter also has categories and data.
    /// </summary>
    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter() { }
        public IntentFilter(string action) { Actions.Add(action); }
        public List<string> Actions { get; } = new List<string>();
        public void AddAction(string action) => Actions.Add(action);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPath { get; set; }
        public string DataPathPrefix { get; set; }
        public string[] DataSchemes { get; set; }
        public string[] DataHosts { get; set; }
        public string Label { get; set; }
        public int Priority { get; set; }
        public bool AutoVerify { get; set; }
    }

    // Providers start as the app's process does, before Application.OnCreate (the stand-in starts each one marked so).
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] authorities) { Authorities = authorities; }
        public string[] Authorities { get; }
    }

    public abstract class ContentProvider : Java.Lang.Object
    {
        public Context Context { get; internal set; }
        public abstract bool OnCreate();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException() { }
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public interface IDialogInterface
    {
        void Dismiss();
        void Cancel();
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        IDictionary<string, object> All { get; }
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        float GetFloat(string key, float defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    // One JSON file per name under <data>/shared_prefs, as Android keeps one XML file per name.
    internal sealed class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly string path;
        readonly Dictionary<string, object> values;

        SharedPreferences(string path)
        {
            this.path = path;
            values = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }

        internal static void Reset() { lock (open) open.Clear(); }

        public static SharedPreferences Get(string name)
        {
            lock (open)
            {
                if (!open.TryGetValue(name, out var p)) open[name] = p = new SharedPreferences(Path.Combine(Host.Dir("shared_prefs").Path, name + ".json"));
                return p;
            }
        }

        object Value(string key) { lock (values) return values.TryGetValue(key, out var v) ? v : null; }
        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
        public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }
        /// <summary>
        /// Android's getters throw ClassCastException on a value of another type. Here GetString
        /// gives defValue for a non-string, and the number getters convert any stored non-string
        /// number.
        /// </summary>
        public string GetString(string key, string defValue) => Value(key) is string s ? s : defValue;
        public int GetInt(string key, int defValue) => Value(key) is IConvertible c && !(c is string) ? Convert.ToInt32(c) : defValue;
        public long GetLong(string key, long defValue) => Value(key) is IConvertible c && !(c is string) ? Convert.ToInt64(c) : defValue;
        public float GetFloat(string key, float defValue) => Value(key) is IConvertible c && !(c is string) ? Convert.ToSingle(c) : defValue;
        public bool GetBoolean(string key, bool defValue) => Value(key) is bool b ? b : defValue;
        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly List<Action<Dictionary<string, object>>> changes = new List<Action<Dictionary<string, object>>>();
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            ISharedPreferencesEditor Put(string key, object value) { changes.Add(d => d[key] = value); return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => value == null ? Remove(key) : Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, (long)value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, (double)value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) { changes.Add(d => d.Remove(key)); return this; }
            public ISharedPreferencesEditor Clear() { changes.Insert(0, d => d.Clear()); return this; }
            /// <summary>
            /// Commit always returns true, and a failed write throws instead of returning false as
            /// on Android.
            /// </summary>
            public bool Commit()
            {
                lock (prefs.values)
                {
                    foreach (var c in changes) c(prefs.values);
                    changes.Clear();
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs.path));
                    File.WriteAllText(prefs.path, JsonConvert.SerializeObject(prefs.values, Formatting.Indented));
                }
                return true;
            }
            /// <summary>
            /// Apply writes the file before returning, whereas Android's Apply writes to disk in
            /// the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }

    public class ContentValues : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void Put(string key, string value) => Values[key] = value;
        public void Put(string key, int value) => Values[key] = value;
        public void Put(string key, long value) => Values[key] = value;
        public void Put(string key, bool value) => Values[key] = value;
        public void Put(string key, double value) => Values[key] = value;
    }

    // Media store of the stand-in: inserted rows become files under <data>/media.
    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
        public Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
            => Android.Net.Uri.FromFile(new Java.IO.File(Path.Combine(Host.Dir("media").Path, Guid.NewGuid().ToString("N"))));
        public Stream OpenOutputStream(Android.Net.Uri uri) => File.Create(uri.Path);
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
        // Only files are content here: one row whose "_data" column is the file's path.
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
            => uri != null && File.Exists(uri.Path) ? new FileCursor(uri.Path) : null;
        sealed class FileCursor : Java.Lang.Object, Android.Database.ICursor
        {
            readonly string path; int pos = -1;
            public FileCursor(string path) { this.path = path; }
            public int Count => 1;
            public string[] GetColumnNames() => new[] { "_data" };
            public bool MoveToNext() => ++pos == 0;
            public bool MoveToFirst() { pos = 0; return true; }
            public string GetString(int columnIndex) => pos == 0 && columnIndex == 0 ? path : null;
            public int GetInt(int columnIndex) => 0;
            public short GetShort(int columnIndex) => 0;
            public long GetLong(int columnIndex) => 0;
            public int GetColumnIndex(string columnName) => columnName == "_data" ? 0 : -1;
            public int GetColumnIndexOrThrow(string columnName) => GetColumnIndex(columnName) is int i && i >= 0 ? i : throw new ArgumentException("column '" + columnName + "' does not exist");
            public void Close() { }
        }
        /// <summary>
        /// The where clause and its arguments are ignored, unlike Android, where they select the
        /// rows to delete.
        /// </summary>
        public int Delete(Android.Net.Uri uri, string where, string[] selectionArgs)
        {
            if (uri != null && File.Exists(uri.Path)) { File.Delete(uri.Path); return 1; }
            return 0;
        }
    }
}
