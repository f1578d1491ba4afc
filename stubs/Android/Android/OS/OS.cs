// Stand-in for Mono.Android (Android.OS): Bundle, Handler/Looper on the stand-in main loop, Build, Environment, StatFs.
using System;
using System.Collections.Generic;
using Android.StandIn;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Bundle() { }
        public Bundle(Bundle other) { if (other != null) foreach (var kv in other.Values) Values[kv.Key] = kv.Value; }
        public bool ContainsKey(string key) => Values.ContainsKey(key);
        public ICollection<string> KeySet() => Values.Keys;
        public bool IsEmpty => Values.Count == 0;
        public int Size() => Values.Count;
        public void Remove(string key) => Values.Remove(key);
        public void Clear() => Values.Clear();
        public object Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
        internal void Put(string key, object value) => Values[key] = value;
        T Read<T>(string key, T fallback) => Values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        public void PutString(string key, string value) => Values[key] = value;
        public void PutInt(string key, int value) => Values[key] = value;
        public void PutLong(string key, long value) => Values[key] = value;
        public void PutBoolean(string key, bool value) => Values[key] = value;
        public void PutDouble(string key, double value) => Values[key] = value;
        public void PutFloat(string key, float value) => Values[key] = value;
        public void PutStringArray(string key, string[] value) => Values[key] = value;
        public void PutIntArray(string key, int[] value) => Values[key] = value;
        public void PutBundle(string key, Bundle value) => Values[key] = value;
        public string GetString(string key) => Read<string>(key, null);
        public string GetString(string key, string defaultValue) => Read(key, defaultValue);
        public int GetInt(string key, int defaultValue = 0) => Read(key, defaultValue);
        /// <summary>
        /// Accepts an int as well as a long, unlike Android's Bundle, which returns the default
        /// when the stored value is not a long.
        /// </summary>
        public long GetLong(string key, long defaultValue = 0) => Values.TryGetValue(key, out var v) && (v is long || v is int) ? Convert.ToInt64(v) : defaultValue;
        public bool GetBoolean(string key, bool defaultValue = false) => Read(key, defaultValue);
        public double GetDouble(string key, double defaultValue = 0) => Read(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Read(key, defaultValue);
        public string[] GetStringArray(string key) => Read<string[]>(key, null);
        public int[] GetIntArray(string key) => Read<int[]>(key, null);
        public Bundle GetBundle(string key) => Read<Bundle>(key, null);
    }

    public class Looper : Java.Lang.Object
    {
        static readonly Looper main = new Looper();
        public static Looper MainLooper => main;
        public static Looper MyLooper() => MainLoop.IsMainThread ? main : null;
        /// <summary>
        /// Does nothing, so MyLooper stays null off the main thread; Android gives the calling
        /// thread its own looper here.
        /// </summary>
        public static void Prepare() { }
    }

    public class Handler : Java.Lang.Object
    {
        public Handler() { }
        /// <summary>
        /// The looper is ignored: every handler posts to the single main loop.
        /// </summary>
        public Handler(Looper looper) { }
        readonly Action<Message> callback;
        public Handler(Action<Message> handleMessage) { callback = handleMessage; }
        public virtual void HandleMessage(Message msg) => callback?.Invoke(msg);
        public void DispatchMessage(Message msg) => HandleMessage(msg);
        public bool SendMessage(Message msg) { MainLoop.Instance.Enqueue(() => DispatchMessage(msg), 0, new Token(this, msg)); return true; }
        public Looper Looper => Looper.MainLooper;
        public bool Post(Action action) { Post(action, 0); return true; }
        public bool Post(Java.Lang.IRunnable runnable) { Post(runnable.Run, 0, runnable); return true; }
        public bool PostDelayed(Action action, long delayMillis) { Post(action, delayMillis); return true; }
        public bool PostDelayed(Java.Lang.IRunnable runnable, long delayMillis) { Post(runnable.Run, delayMillis, runnable); return true; }
        void Post(Action action, long delay, object key = null) => MainLoop.Instance.Enqueue(action, delay, new Token(this, key ?? action));
        public void RemoveCallbacks(Action action) => MainLoop.Instance?.RemoveWhere(t => t is Token k && k.Handler == this && Equals(k.Key, action));
        public void RemoveCallbacks(Java.Lang.IRunnable runnable) => MainLoop.Instance?.RemoveWhere(t => t is Token k && k.Handler == this && ReferenceEquals(k.Key, runnable));
        /// <summary>
        /// The token is ignored, so every pending callback and message of this handler is removed;
        /// Android removes only those whose token matches, or all of them when the token is null.
        /// </summary>
        public void RemoveCallbacksAndMessages(Java.Lang.Object token) => MainLoop.Instance?.RemoveWhere(t => t is Token k && k.Handler == this);
        sealed class Token { public Handler Handler; public object Key; public Token(Handler h, object k) { Handler = h; Key = k; } }
    }

    public class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public int Arg1 { get; set; }
        public Java.Lang.Object Obj { get; set; }
        public Bundle Data { get; set; } = new Bundle();
        public static Message Obtain() => new Message();
        /// <summary>
        /// The handler is not stored, unlike Android, which sets it as the message's target.
        /// </summary>
        public static Message Obtain(Handler h, int what, Java.Lang.Object obj) => new Message { What = what, Obj = obj };
    }

    public sealed class Messenger : Java.Lang.Object
    {
        readonly Handler target;
        public Messenger(Handler target) { this.target = target; }
        public void Send(Message message) => target.SendMessage(message);
    }

    public interface IBinder { }
    internal sealed class WindowToken : Java.Lang.Object, IBinder { }

    public enum BuildVersionCodes { Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33 }

    public static class Build
    {
        public static string Manufacturer => "Google";
        public static string Model => "Pixel 5";
        public static string Brand => "google";
        public static string Device => "redfin";
        public static string Product => "redfin";
        public static string Serial => "unknown";
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
            public static string Release => "10";
            public static int Sdk => 29;
        }
    }

    public static class Environment
    {
        public static string DirectoryDownloads => "Download";
        public static string DirectoryPictures => "Pictures";
        public static string DirectoryDcim => "DCIM";
        public static string MediaMounted => "mounted";
        public static string ExternalStorageState => MediaMounted;
        public static Java.IO.File RootDirectory => new Java.IO.File(System.IO.Path.GetPathRoot(Host.DataDir) ?? "/");
        public static Java.IO.File DataDirectory => new Java.IO.File(Host.DataDir);
        public static Java.IO.File ExternalStorageDirectory => Host.Dir("sdcard");
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Host.Dir("sdcard/" + type);
    }

    public class StatFs : Java.Lang.Object
    {
        readonly System.IO.DriveInfo drive;
        public StatFs(string path)
        {
            try { drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path)) ?? "/"); } catch (Exception) { }
        }
        /// <summary>
        /// A fixed 4096 bytes, not the filesystem's block size as on Android, so the block counts
        /// are the drive's byte totals divided by 4096.
        /// </summary>
        public long BlockSizeLong => 4096;
        public long AvailableBlocksLong { get { try { return (drive?.AvailableFreeSpace ?? 0) / BlockSizeLong; } catch (Exception) { return 0; } } }
        public long BlockCountLong { get { try { return (drive?.TotalSize ?? 0) / BlockSizeLong; } catch (Exception) { return 0; } } }
        public long FreeBlocksLong => AvailableBlocksLong;
    }

    // Nothing checks policies here.
    public sealed class StrictMode : Java.Lang.Object
    {
        StrictMode() { }
        public static void SetVmPolicy(VmPolicy policy) { }
        public sealed class VmPolicy : Java.Lang.Object
        {
            VmPolicy() { }
            public sealed class Builder : Java.Lang.Object { public VmPolicy Build() => new VmPolicy(); }
        }
    }

    public static class BatteryManager
    {
        public const string ExtraLevel = "level";
        public const string ExtraStatus = "status";
        public const string ExtraScale = "scale";
    }

    public enum BatteryStatus { Unknown = 1, Charging = 2, Discharging = 3, NotCharging = 4, Full = 5 }
}
