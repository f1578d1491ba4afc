// Stand-in for Mono.Android (Android.Media, Android.Provider, Android.Bluetooth): players keep state only; no radio.
using System;
using Android.Content;

namespace Android.Media
{
    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }
    public enum AudioFocus { Gain = 1, GainTransient = 2, GainTransientMayDuck = 3, GainTransientExclusive = 4, Loss = -1, LossTransient = -2, LossTransientCanDuck = -3, None = 0 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1, Delayed = 2 }

    public class AudioManager : Java.Lang.Object
    {
        public interface IOnAudioFocusChangeListener { void OnAudioFocusChange(AudioFocus focusChange); }
        /// <summary>
        /// Focus is always granted; Android can answer Failed, for example during a phone call.
        /// </summary>
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint) => AudioFocusRequest.Granted;
        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l) => AudioFocusRequest.Granted;
    }

    public enum VideoScalingMode { ScaleToFitWithCropping = 2 }
    public enum AudioContentType { Sonification = 4 }
    public enum AudioUsageKind { Notification = 5 }

    public class AudioAttributes : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder SetContentType(AudioContentType contentType) => this;
            public Builder SetUsage(AudioUsageKind usage) => this;
            public AudioAttributes Build() => new AudioAttributes();
        }
    }

    public enum Orientation { Undefined = 0, Normal = 1, Rotate180 = 3, Rotate90 = 6, Rotate270 = 8 }

    // Pictures carry no EXIF data here: every tag reads as its default.
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";
        public ExifInterface(string filename) { }
        public int GetAttributeInt(string tag, int defaultValue) => defaultValue;
    }

    public class MediaPlayer : Java.Lang.Object
    {
        public Android.Net.Uri Source { get; private set; }
        public bool IsPlaying { get; private set; }
        public int CurrentPosition { get; private set; }
        /// <summary>
        /// Duration is always 0; Android gives the media's length in milliseconds.
        /// </summary>
        public int Duration => 0;
        public static MediaPlayer Create(Context context, Android.Net.Uri uri) => new MediaPlayer { Source = uri };
        public static MediaPlayer Create(Context context, int resid) => new MediaPlayer { Source = Android.Net.Uri.Parse("android.resource://" + context.PackageName + "/" + resid) };
        public bool Looping { get; set; }
        // Nothing plays to an end here, so a started player never completes.
        public event EventHandler Completion;
        public void SetVideoScalingMode(VideoScalingMode mode) { }
        public void SeekTo(int msec) => CurrentPosition = msec;
        /// <summary>
        /// Start only sets a flag: CurrentPosition stays where SeekTo left it, whereas on Android
        /// it advances while playing.
        /// </summary>
        public void Start() => IsPlaying = true;
        public void Pause() => IsPlaying = false;
        public void Stop() => IsPlaying = false;
        public void Release() => IsPlaying = false;
        public void SetSurface(Android.Views.Surface surface) { }
    }
}

namespace Android.Provider
{
    // The app names it only in using static directives; its events go through Plugin.Calendars.
    public sealed class CalendarContract : Java.Lang.Object
    {
        CalendarContract() { }
        public sealed class Events : Java.Lang.Object { Events() { } }
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE", ExtraOutput = "output";
        public static class Images
        {
            public static class ImageColumns { public const string Title = "title"; public const string Data = "_data"; }
            public static class Media { public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/images/media"); }
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        static readonly BluetoothAdapter adapter = new BluetoothAdapter();
        public static BluetoothAdapter DefaultAdapter => adapter;
        /// <summary>
        /// Bluetooth always reads as on; Android reports whether the adapter is actually enabled.
        /// </summary>
        public bool IsEnabled => true;
    }

    public enum BluetoothDeviceType { Le = 2 }
    public enum MajorDeviceClass { Health = 2304, Uncategorized = 7936 }

    public sealed class BluetoothClass : Java.Lang.Object
    {
        internal BluetoothClass(MajorDeviceClass major) { MajorDeviceClass = major; }
        public MajorDeviceClass MajorDeviceClass { get; }
    }

    // A device only a test can put in range (Plugin.BLE's stand-in builds it): a heart rate monitor, LE, health class.
    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string name, string address) { Name = name; Address = address; }
        public string Name { get; }
        public string Address { get; }
        public BluetoothDeviceType Type => BluetoothDeviceType.Le;
        public BluetoothClass BluetoothClass { get; } = new BluetoothClass(MajorDeviceClass.Health);
    }
}
