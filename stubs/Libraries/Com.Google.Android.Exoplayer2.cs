// Stand-in for ExoPlayer (Xamarin.Android.ExoPlayer) (not the program): the player keeps source, position and state and raises the listener callbacks; it decodes and draws nothing.
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Trackselection;
using Uri = Android.Net.Uri;

namespace Com.Google.Android.Exoplayer2
{
    public abstract class CDefaultBase : Java.Lang.Object
    {
        public const long TimeUnset = long.MinValue + 1;
        public const int TrackTypeAudio = 1;
        public const int TrackTypeVideo = 2;
        public const int TrackTypeText = 3;
    }

    public sealed class C : CDefaultBase { C() { } }

    public interface IPlayer
    {
        public const int StateIdle = 1;
        public const int StateBuffering = 2;
        public const int StateReady = 3;
        public const int StateEnded = 4;
        bool PlayWhenReady { get; set; }
        long CurrentPosition { get; }
    }

    // Java interface constants, as the binding exposes them.
    public static class Player
    {
        public const int StateIdle = IPlayer.StateIdle;
        public const int StateBuffering = IPlayer.StateBuffering;
        public const int StateReady = IPlayer.StateReady;
        public const int StateEnded = IPlayer.StateEnded;
    }

    public interface IPlayerEventListener
    {
        void OnLoadingChanged(bool p0);
        void OnPlaybackParametersChanged(PlaybackParameters p0);
        void OnPlayerError(ExoPlaybackException p0);
        void OnPlayerStateChanged(bool p0, int p1);
        void OnPositionDiscontinuity(int p0);
        void OnRepeatModeChanged(int p0);
        void OnSeekProcessed();
        void OnShuffleModeEnabledChanged(bool p0);
        void OnTimelineChanged(Timeline p0, Java.Lang.Object p1, int p2);
        void OnTracksChanged(TrackGroupArray p0, TrackSelectionArray p1);
    }

    public class PlaybackParameters : Java.Lang.Object { }
    public class ExoPlaybackException : Java.Lang.Exception
    {
        public Java.IO.IOException SourceException { get; internal set; }
    }
    public abstract class Timeline : Java.Lang.Object { }

    public static class ExoPlayerFactory
    {
        public static SimpleExoPlayer NewSimpleInstance(Context context, TrackSelector trackSelector) => new SimpleExoPlayer();
    }

    public class SimpleExoPlayer : Java.Lang.Object, IPlayer
    {
        readonly SynchronizationContext looper = SynchronizationContext.Current;
        readonly List<IPlayerEventListener> listeners = new List<IPlayerEventListener>();
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        long basePosition;
        bool playWhenReady;

        public IMediaSource MediaSource { get; private set; }
        public int PlaybackState { get; private set; } = IPlayer.StateIdle;
        public long CurrentPosition => basePosition + clock.ElapsedMilliseconds;
        public long Duration => C.TimeUnset;
        public int BufferedPercentage => MediaSource == null ? 0 : 100;
        public int AudioSessionId => 0;
        public Surface VideoSurface { get; private set; }
        public void SetVideoSurface(Surface surface) => VideoSurface = surface;
        public void ClearVideoSurface() => VideoSurface = null;
        public void ClearVideoSurfaceHolder(ISurfaceHolder holder) => VideoSurface = null;

        public bool PlayWhenReady
        {
            get => playWhenReady;
            set
            {
                if (playWhenReady == value) return;
                playWhenReady = value;
                UpdateClock();
                Raise(l => l.OnPlayerStateChanged(value, PlaybackState));
            }
        }

        public void AddListener(IPlayerEventListener listener) { if (listener != null) listeners.Add(listener); }

        public void Prepare(IMediaSource mediaSource)
        {
            MediaSource = mediaSource;
            PlaybackState = IPlayer.StateBuffering;
            Raise(l => l.OnPlayerStateChanged(playWhenReady, IPlayer.StateBuffering));
            PlaybackState = IPlayer.StateReady;
            UpdateClock();
            Raise(l => l.OnPlayerStateChanged(playWhenReady, IPlayer.StateReady));
        }

        public void SeekTo(long positionMs)
        {
            basePosition = positionMs < 0 ? 0 : positionMs;
            clock.Reset();
            UpdateClock();
            Raise(l => l.OnPositionDiscontinuity(1));
            Raise(l => l.OnSeekProcessed());
        }

        public int GetRendererType(int index) => index == 0 ? C.TrackTypeVideo : index == 1 ? C.TrackTypeAudio : C.TrackTypeText;

        public void Release()
        {
            basePosition = CurrentPosition;
            clock.Reset();
            PlaybackState = IPlayer.StateIdle;
            listeners.Clear();
        }

        void UpdateClock()
        {
            if (playWhenReady && PlaybackState == IPlayer.StateReady) clock.Start();
            else clock.Stop();
        }

        void Raise(System.Action<IPlayerEventListener> call)
        {
            var targets = listeners.ToArray();
            if (targets.Length == 0) return;
            void Run(object _) { foreach (var l in targets) call(l); }
            if (looper != null) looper.Post(Run, null); else Run(null);
        }
    }
}

namespace Com.Google.Android.Exoplayer2.UI
{
    public class PlayerView : FrameLayout
    {
        public PlayerView(Context context) : this(context, null) { }
        public PlayerView(Context context, IAttributeSet attrs) : base(context, attrs) { SubtitleView = new SubtitleView(context); }
        public bool UseController { get; set; } = true;
        public bool ControllerAutoShow { get; set; } = true;
        public bool IsControllerVisible => controller != null && controller.Visibility == ViewStates.Visible;
        FrameLayout controller;

        // As PlayerControlView: the controller layout (controller_layout_id, else the app's exo_player_control_view /
        // exo_playback_control_view) is inflated inside the player view, hidden until shown.
        protected override void OnFinishInflate()
        {
            base.OnFinishInflate();
            var layout = LayoutAttributes.TryGetValue("controller_layout_id", out var id) ? global::Android.StandIn.ResourceTable.Resolve(id) : 0;
            if (layout == 0) layout = global::Android.StandIn.ResourceTable.Resolve("@layout/exo_player_control_view");
            if (layout == 0) layout = global::Android.StandIn.ResourceTable.Resolve("@layout/exo_playback_control_view");
            if (layout == 0) return;
            controller = new FrameLayout(Context) { Visibility = ViewStates.Gone };
            global::Android.StandIn.Inflater.Inflate(Context, layout, controller, true, null);
            AddView(controller);
        }
        public IPlayer Player { get; set; }
        public bool ControllerHideOnTouch { get; set; } = true;
        public int ControllerShowTimeoutMs { get; set; } = 5000;
        public bool UseArtwork { get; set; } = true;
        public SubtitleView SubtitleView { get; }
        public void ShowController() { if (UseController && controller != null) controller.Visibility = ViewStates.Visible; }
        public void HideController() { if (controller != null) controller.Visibility = ViewStates.Gone; }
    }

    public class SubtitleView : View
    {
        public SubtitleView(Context context) : base(context) { }
    }

    public class SimpleExoPlayerView : PlayerView
    {
        public SimpleExoPlayerView(Context context) : base(context) { }
        public SimpleExoPlayerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class TrackSelectionView : LinearLayout
    {
        public TrackSelectionView(Context context) : base(context) { }
        public bool ShowDisableOption { get; private set; }
        public bool AllowAdaptiveSelections { get; private set; }
        public void SetShowDisableOption(bool show) => ShowDisableOption = show;
        public void SetAllowAdaptiveSelections(bool allow) => AllowAdaptiveSelections = allow;

        public static Pair GetDialog(Activity activity, string title, DefaultTrackSelector trackSelector, int rendererIndex)
        {
            var view = new TrackSelectionView(activity);
            var dialog = new AlertDialog.Builder(activity).SetTitle(title).SetView(view).Create();
            return new Pair(dialog, view);
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Trackselection
{
    public abstract class TrackSelector : Java.Lang.Object { }
    public interface ITrackSelectionFactory { }
    public class TrackSelectionArray : Java.Lang.Object { }

    public abstract class MappingTrackSelector : TrackSelector
    {
        // No media is decoded, so no tracks are ever mapped.
        public MappedTrackInfo CurrentMappedTrackInfo => null;

        public sealed class MappedTrackInfo : Java.Lang.Object
        {
            public const int RendererSupportNoTracks = 0;
            MappedTrackInfo() { }
            public int RendererCount => 0;
            public TrackGroupArray GetTrackGroups(int rendererIndex) => new TrackGroupArray();
            public int GetRendererType(int rendererIndex) => 0;
            public int GetTypeSupport(int rendererType) => RendererSupportNoTracks;
        }
    }

    public class DefaultTrackSelector : MappingTrackSelector
    {
        public DefaultTrackSelector(ITrackSelectionFactory adaptiveTrackSelectionFactory) { }
        public Parameters CurrentParameters { get; private set; } = new Parameters();
        public void SetParameters(Parameters parameters) => CurrentParameters = parameters;

        public class Parameters : Java.Lang.Object { }

        public class ParametersBuilder : Java.Lang.Object
        {
            public Parameters Build() => new Parameters();
        }
    }

    public class AdaptiveTrackSelection : Java.Lang.Object
    {
        public class Factory : Java.Lang.Object, ITrackSelectionFactory
        {
            public Factory(Upstream.IBandwidthMeter bandwidthMeter) { }
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Upstream
{
    public interface IBandwidthMeter { }
    public interface ITransferListener { }
    public interface IDataSourceFactory { }

    public class DefaultBandwidthMeter : Java.Lang.Object, IBandwidthMeter, ITransferListener { }

    public class DefaultHttpDataSourceFactory : Java.Lang.Object, IDataSourceFactory
    {
        public DefaultHttpDataSourceFactory(string userAgent, ITransferListener listener, int connectTimeoutMillis, int readTimeoutMillis, bool allowCrossProtocolRedirects) { }
    }

    public class DefaultDataSourceFactory : Java.Lang.Object, IDataSourceFactory
    {
        public DefaultDataSourceFactory(Context context, string userAgent) { }
    }
}

namespace Com.Google.Android.Exoplayer2.Source
{
    public interface IMediaSource { Uri Uri { get; } }
    public interface IMediaSourceEventListener { }

    public class TrackGroupArray : Java.Lang.Object
    {
        public int Length => 0;
    }

    public class ExtractorMediaSource : Java.Lang.Object, IMediaSource
    {
        public interface IEventListener { }
        public ExtractorMediaSource(Uri uri, Upstream.IDataSourceFactory dataSourceFactory, Extractor.IExtractorsFactory extractorsFactory, Handler eventHandler, IEventListener eventListener) { Uri = uri; }
        public Uri Uri { get; }
    }
}

namespace Com.Google.Android.Exoplayer2.Source.Hls
{
    public class HlsMediaSource : Java.Lang.Object, IMediaSource
    {
        public HlsMediaSource(Uri manifestUri, Upstream.IDataSourceFactory dataSourceFactory, Handler eventHandler, IMediaSourceEventListener eventListener) { Uri = manifestUri; }
        public Uri Uri { get; }
    }
}

namespace Com.Google.Android.Exoplayer2.Source.Hls.Playlist
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class HlsPlaylistNamespace { }
}

namespace Com.Google.Android.Exoplayer2.Drm
{
    // No DRM content is ever played here, so this is never thrown.
    public class UnsupportedDrmException : Java.Lang.Exception { UnsupportedDrmException() { } }
}

namespace Com.Google.Android.Exoplayer2.Extractor
{
    public interface IExtractorsFactory { }
    public class DefaultExtractorsFactory : Java.Lang.Object, IExtractorsFactory { }
}

namespace Com.Google.Android.Exoplayer2.Audio
{
    public sealed class AudioCapabilities : Java.Lang.Object { }

    public sealed class AudioCapabilitiesReceiver : Java.Lang.Object
    {
        public interface IListener { void OnAudioCapabilitiesChanged(AudioCapabilities audioCapabilities); }
        public AudioCapabilitiesReceiver(Context context, IListener listener) { }
        public AudioCapabilities Register() => new AudioCapabilities();
        public void Unregister() { }
    }
}

namespace Com.Google.Android.Exoplayer2.Util
{
    public static class Util
    {
        public static string GetUserAgent(Context context, string applicationName) => applicationName + " (Linux;Android) ExoPlayerLib/2.9.6";
    }
}
