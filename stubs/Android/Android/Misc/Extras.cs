// Stand-in for Mono.Android (more Android.* types the app's screens declare: seek bar, timers, surfaces, keys, web view, media controller, sqlite, notifications, java.nio).
using System;
using System.Linq;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class SeekBar : ProgressBar
    {
        int progress;
        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<StartTrackingTouchEventArgs> StartTrackingTouch;
        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;
        public override int Progress
        {
            get => progress;
            set { value = Math.Max(0, Math.Min(value, Max)); if (value == progress) return; progress = value; ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, value, false)); }
        }
        // The device's `item ID N`: the user drags the thumb to N.
        internal override bool PerformItem(int position)
        {
            StartTrackingTouch?.Invoke(this, new StartTrackingTouchEventArgs(this));
            position = Math.Max(0, Math.Min(position, Max));
            if (position != progress) { progress = position; ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, position, true)); }
            StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
            return true;
        }
        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
        }
        public class StartTrackingTouchEventArgs : EventArgs { public StartTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; } public SeekBar SeekBar { get; } }
        public class StopTrackingTouchEventArgs : EventArgs { public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; } public SeekBar SeekBar { get; } }
    }

    public class NumberPicker : LinearLayout
    {
        public NumberPicker(Context context) : base(context) { }
        public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
        int min, max, value;
        public int MinValue { get => min; set { min = value; if (max < min) max = min; Value = this.value; } }
        public int MaxValue { get => max; set { max = value; if (min > max) min = max; Value = this.value; } }
        public int Value { get => value; set => this.value = Math.Max(min, Math.Min(max, value)); }
        public event EventHandler<ValueChangeEventArgs> ValueChanged;
        string[] displayed;
        public void SetDisplayedValues(string[] displayedValues) => displayed = displayedValues;
        internal override string DumpText => displayed != null && Value - MinValue >= 0 && Value - MinValue < displayed.Length ? displayed[Value - MinValue] : Value.ToString();
        internal override int? DumpItems => MaxValue - MinValue + 1;
        internal override bool PerformItem(int position)
        {
            if (position < 0 || position > MaxValue - MinValue) throw new ArgumentOutOfRangeException(nameof(position));
            int old = value;
            Value = MinValue + position;
            if (old != value) ValueChanged?.Invoke(this, new ValueChangeEventArgs(this, old, value));
            return true;
        }
        public class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(NumberPicker picker, int oldVal, int newVal) { Picker = picker; OldVal = oldVal; NewVal = newVal; }
            public NumberPicker Picker { get; }
            public int OldVal { get; }
            public int NewVal { get; }
        }
    }

    // Keeps source, position and state; nothing is decoded, so the length is unknown (-1) and playback never ends on its own.
    public class VideoView : View, MediaController.IMediaPlayerControl
    {
        public VideoView(Context context) : base(context) { }
        public VideoView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Android.Net.Uri Source { get; private set; }
        public bool IsPlaying { get; private set; }
        public int CurrentPosition { get; private set; }
        public int Duration => Source == null ? 0 : -1;
        public int AudioSessionId => 0;
        public int BufferPercentage => 0;
        public event EventHandler Completion;
        public void SetVideoURI(Android.Net.Uri uri) { Source = uri; CurrentPosition = 0; IsPlaying = false; }
        public void SetVideoPath(string path) => SetVideoURI(Android.Net.Uri.Parse(path));
        public void Start() { if (Source != null) IsPlaying = true; }
        public void Pause() => IsPlaying = false;
        public void StopPlayback() { IsPlaying = false; CurrentPosition = 0; }
        public void SeekTo(int msec) => CurrentPosition = Math.Max(0, msec);
        public bool CanPause() => true;
        public bool CanSeekBackward() => true;
        public bool CanSeekForward() => true;
        internal override string DumpText => Source?.ToString();
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Context context) : base(context) { }
        public interface IMediaPlayerControl
        {
            int AudioSessionId { get; }
            int BufferPercentage { get; }
            int CurrentPosition { get; }
            int Duration { get; }
            bool IsPlaying { get; }
            bool CanPause();
            bool CanSeekBackward();
            bool CanSeekForward();
            void Pause();
            void SeekTo(int pos);
            void Start();
        }
    }
}

namespace Android.OS
{
    // Ticks on the main loop every interval until the time is up.
    public abstract class CountDownTimer : Java.Lang.Object
    {
        readonly long millisInFuture, interval;
        int generation;
        protected CountDownTimer(long millisInFuture, long countDownInterval) { this.millisInFuture = millisInFuture; interval = Math.Max(1, countDownInterval); }
        public abstract void OnFinish();
        public abstract void OnTick(long millisUntilFinished);
        public CountDownTimer Start()
        {
            int gen = ++generation;
            long end = Environment.TickCount64 + millisInFuture;
            void Tick()
            {
                if (gen != generation) return;
                long left = end - Environment.TickCount64;
                if (left <= 0) { OnFinish(); return; }
                OnTick(left);
                MainLoop.Instance.Enqueue(Tick, Math.Min(interval, left), tick: true);
            }
            MainLoop.Instance.Enqueue(Tick);
            return this;
        }
        public void Cancel() => generation++;
        static class Environment { public static long TickCount64 => System.Environment.TickCount64; }
    }
}

namespace Android.Graphics
{
    public enum Format { Unknown = 0, Translucent = -3, Transparent = -2, Opaque = -1, Rgba8888 = 1, Rgbx8888 = 2, Rgb888 = 3, Rgb565 = 4 }
}

namespace Android.Views
{
    public interface ISurfaceHolder
    {
        void AddCallback(ISurfaceHolderCallback callback);
        void RemoveCallback(ISurfaceHolderCallback callback);
        Surface Surface { get; }
    }

    public interface ISurfaceHolderCallback
    {
        void SurfaceChanged(ISurfaceHolder holder, [GeneratedEnum] Android.Graphics.Format format, int width, int height);
        void SurfaceCreated(ISurfaceHolder holder);
        void SurfaceDestroyed(ISurfaceHolder holder);
    }

    public enum Keycode { Unknown = 0, Back = 4, DpadUp = 19, DpadDown = 20, DpadLeft = 21, DpadRight = 22, DpadCenter = 23, Enter = 66, MediaPlayPause = 85, Menu = 82 }
    public enum KeyEventActions { Down = 0, Up = 1, Multiple = 2 }

    public class ViewTreeObserver : Java.Lang.Object
    {
        readonly List<IOnGlobalLayoutListener> layout = new List<IOnGlobalLayoutListener>();
        readonly List<IOnScrollChangedListener> scroll = new List<IOnScrollChangedListener>();
        /// <summary>
        /// Always true in this stub; on Android an observer can stop being alive, after which calls
        /// on it throw.
        /// </summary>
        public bool IsAlive => true;
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            layout.Add(listener);
            listening.Add(this);
            ScheduleLayoutPass();
        }
        public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener listener) { layout.Remove(listener); if (layout.Count == 0) listening.Remove(this); }

        // A layout pass follows each change of a view tree, as on Android: one a looper turn.
        static readonly HashSet<ViewTreeObserver> listening = new HashSet<ViewTreeObserver>();
        static bool layoutPassPending;
        internal static void ScheduleLayoutPass()
        {
            if (layoutPassPending || listening.Count == 0) return;
            layoutPassPending = true;
            MainLoop.Instance.Enqueue(() =>
            {
                layoutPassPending = false;
                foreach (var observer in listening.ToArray()) foreach (var l in observer.layout.ToArray()) if (observer.layout.Contains(l)) l.OnGlobalLayout();
            });
        }
        public void AddOnScrollChangedListener(IOnScrollChangedListener listener) => scroll.Add(listener);
        public void RemoveOnScrollChangedListener(IOnScrollChangedListener listener) => scroll.Remove(listener);
        public event EventHandler ScrollChanged;
        internal void DispatchScrollChanged() { foreach (var l in scroll.ToArray()) l.OnScrollChanged(); ScrollChanged?.Invoke(this, EventArgs.Empty); }
        public interface IOnGlobalLayoutListener { void OnGlobalLayout(); }
        public interface IOnScrollChangedListener { void OnScrollChanged(); }
    }
}

namespace Android.Webkit
{
    public class WebView : ViewGroup
    {
        public WebView(Context context) : base(context) { }
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public string Url { get; private set; }
        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient Client { get; private set; }
        public void SetWebViewClient(WebViewClient client) => Client = client;
        /// <summary>
        /// The client is dropped here, so no WebChromeClient callback ever runs; Android keeps it
        /// and reports progress, titles and dialogs through it.
        /// </summary>
        public void SetWebChromeClient(WebChromeClient client) { }
        readonly List<string> history = new List<string>();
        int at = -1;
        public bool CanGoBack() => at > 0;
        public bool CanGoForward() => at < history.Count - 1;
        public void GoBack() { if (CanGoBack()) { Url = history[--at]; Html = null; Loaded(); } }
        public void GoForward() { if (CanGoForward()) { Url = history[++at]; Html = null; Loaded(); } }
        public void Reload() => Loaded();
        public void StopLoading() { }
        public void LoadUrl(string url) { Url = url; Html = null; history.RemoveRange(at + 1, history.Count - at - 1); history.Add(url); at++; Loaded(); }
        void Loaded() { var c = Client; var u = Url; if (c != null) MainLoop.Instance.Enqueue(() => c.OnPageFinished(this, u)); }
        /// <summary>
        /// Neither this nor LoadDataWithBaseURL queues OnPageFinished, unlike LoadUrl here;
        /// Android's WebView reports pages loaded from data to its client as finished too.
        /// </summary>
        public void LoadData(string data, string mimeType, string encoding) { Url = "data:" + mimeType; Html = data; }
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) { Url = string.IsNullOrEmpty(baseUrl) ? "about:blank" : baseUrl; Html = data; }
        // The page as shown: the html's text (tags dropped, breaks kept), else the url.
        internal string Html { get; private set; }
        internal override string DumpText => Html == null ? Url : PageText(Html);
        static string PageText(string html)
        {
            const System.Text.RegularExpressions.RegexOptions o = System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline;
            var s = System.Text.RegularExpressions.Regex.Replace(html, @"<(style|script|head)\b[^>]*>.*?</\1>", "", o);
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"<(br|/p|/div|/h\d|/li|/tr)\b[^>]*>", "\n", o);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
            return System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(s), @" *\n[ \n]*", "\n").Trim();
        }
    }

    // The page finishes loading on the next turn of the looper (nothing is fetched).
    public class WebViewClient : Java.Lang.Object { public virtual void OnPageFinished(WebView view, string url) { } }
    public enum MixedContentHandling { AlwaysAllow = 0, NeverAllow = 1, CompatibilityMode = 2 }
    public class WebChromeClient : Java.Lang.Object { }
    public class WebSettings : Java.Lang.Object
    {
        public bool MediaPlaybackRequiresUserGesture { get; set; } = true;
        public bool JavaScriptEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool DomStorageEnabled { get; set; }
        public MixedContentHandling MixedContentMode { get; set; }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        string[] GetColumnNames();
        bool MoveToNext();
        bool MoveToFirst();
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        short GetShort(int columnIndex);
        long GetLong(int columnIndex);
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        void Close();
    }
}

namespace Android.Database.Sqlite
{
    [Flags] public enum DatabaseOpenFlags { OpenReadwrite = 0, OpenReadonly = 1, CreateIfNecessary = 268435456 }

    // Another app's database; no other app is installed on this device, so opening one fails.
    public class SQLiteDatabase : Java.Lang.Object
    {
        public static SQLiteDatabase OpenDatabase(string path, Java.Lang.Object factory, DatabaseOpenFlags flags) => throw new SQLiteException("unable to open database file: " + path);
        public Android.Database.ICursor Query(string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy) => throw new SQLiteException("database is closed");
        public void Close() { }
    }

    public class SQLiteException : Java.Lang.RuntimeException { public SQLiteException(string message) : base(message) { } }
}

namespace Android.App
{
    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Every method of this manager does nothing, so no notification is shown or cancelled and
        /// no channel is registered, unlike Android, which posts them to the status bar.
        /// </summary>
        public void Notify(int id, Notification notification) { }
        public void Cancel(int id) { }
        public void CancelAll() { }
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public class Notification : Java.Lang.Object { }
    public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }
    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The importance is dropped, and EnableLights and SetSound below ignore their arguments;
        /// Android's channel keeps all three.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public int LightColor { get; set; }
        public void EnableLights(bool lights) { }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }
    public enum NotificationVisibility { Public = 1 }
}

namespace Java.IO
{
    public class FileOutputStream : Java.Lang.Object
    {
        readonly System.IO.Stream stream;
        public FileOutputStream(File file) : this(file.Path) { }
        public FileOutputStream(string path) { stream = System.IO.File.Create(path); }
        /// <summary>
        /// Each read builds a new channel over the same stream, and closing any of them closes the
        /// file; Java returns one channel per stream.
        /// </summary>
        public Java.Nio.Channels.FileChannel Channel => new Java.Nio.Channels.FileChannel(stream);
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
        public void Close() => stream.Dispose();
    }

    public class FileInputStream : Java.Lang.Object
    {
        public FileInputStream(File file) { Channel = new Java.Nio.Channels.FileChannel(System.IO.File.OpenRead(file.Path)); }
        public Java.Nio.Channels.FileChannel Channel { get; }
    }
}

namespace Java.Nio.Channels
{
    public class FileChannel : Java.Lang.Object
    {
        readonly System.IO.Stream stream;
        internal FileChannel(System.IO.Stream stream) { this.stream = stream; }
        public long Size() => stream.Length;
        public long TransferTo(long position, long count, FileChannel target)
        {
            // Moves this channel's stream to the given position and leaves it after the copied
            // bytes, whereas Java's transferTo leaves this channel's position unchanged; the
            // target is written at its own position and flushed.
            stream.Position = position;
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while (done < count && (n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count - done))) > 0) { target.stream.Write(buffer, 0, n); done += n; }
            target.stream.Flush();
            return done;
        }
        public void Close() => stream.Dispose();
    }
}

namespace AndroidX.MediaRouter.App
{
    public class MediaRouteButton : View
    {
        public MediaRouteButton(Context context) : base(context) { }
        public MediaRouteButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Android.Icu.Text
{
    public class SimpleDateFormat : Java.Lang.Object
    {
        readonly string pattern;
        public SimpleDateFormat(string pattern) { this.pattern = pattern; }
        /// <summary>
        /// Only the letter a is turned into the .NET am/pm marker, even inside quoted text; all
        /// other Java pattern letters go to .NET unchanged and are formatted in the invariant
        /// culture, while Java formats by its own letters in the default locale.
        /// </summary>
        public string Format(Java.Util.Date date) => date.Value.ToString(pattern.Replace("a", "tt"), System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Android.Icu.Util
{
    public class Calendar : Java.Lang.Object
    {
        public static Calendar Instance => new Calendar();
        public long TimeInMillis { get; set; } = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        public Java.Util.Date Time => new Java.Util.Date(DateTimeOffset.FromUnixTimeMilliseconds(TimeInMillis).LocalDateTime);
    }
}

namespace Java.Util
{
    public class Date : Java.Lang.Object
    {
        public Date(DateTime value) { Value = value; }
        internal DateTime Value { get; }
    }
}

namespace Android.Telephony
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class TelephonyNamespace { }
}
