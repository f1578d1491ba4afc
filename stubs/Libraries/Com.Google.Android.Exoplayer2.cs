// Stand-in for ExoPlayer (Xamarin.Android.ExoPlayer) (not the program): the player reads the media's header from the
// media host or a local file to learn its length (an MP4's movie header, an HLS playlist's segments), its position runs
// on the device's clock while it plays, and StateEnded comes at the end; the player view's controls drive it. It decodes
// and draws nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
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
        long Duration { get; }
        int PlaybackState { get; }
        void SeekTo(long positionMs);
        void AddListener(IPlayerEventListener listener);
        void RemoveListener(IPlayerEventListener listener);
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
        internal ExoPlaybackException(Java.IO.IOException source) : base(source.Message) { SourceException = source; }
        public Java.IO.IOException SourceException { get; }
    }
    public abstract class Timeline : Java.Lang.Object { }

    public static class ExoPlayerFactory
    {
        /// <summary>
        /// The context and track selector are ignored and a bare player is returned.
        /// </summary>
        public static SimpleExoPlayer NewSimpleInstance(Context context, TrackSelector trackSelector) => new SimpleExoPlayer();
    }

    // What a media file's header says of its length: an MP4's movie header (mvhd), or the sum of an HLS playlist's
    // segments (#EXTINF). Read over HTTP, or from a local file.
    internal static class MediaLength
    {
        public static long Read(string uri)
        {
            byte[] data;
            var scheme = Uri.Parse(uri).Scheme;
            if (scheme == "http" || scheme == "https")
            {
                // The device's network switch (`network off`) cuts the player off from the media host.
                if (!global::Android.Net.ConnectivityManager.Connected) throw new Java.IO.IOException("Unable to connect to " + uri);
                try { data = Square.OkHttp3.OkHttpClient.Http.GetByteArrayAsync(uri).GetAwaiter().GetResult(); }
                catch (System.Net.Http.HttpRequestException e)
                {
                    throw new Java.IO.IOException(e.StatusCode is System.Net.HttpStatusCode code ? "Response code: " + (int)code : "Unable to connect to " + uri);
                }
            }
            else
            {
                try { data = System.IO.File.ReadAllBytes(scheme == "file" ? Uri.Parse(uri).Path : uri); }
                catch (Exception e) { throw new Java.IO.IOException(e.Message); }
            }
            // Only MP4 movie headers and HLS playlists are recognized, so any other format fails
            // here, where ExoPlayer would try its other extractors.
            return Parse(data) ?? throw new Java.IO.IOException("None of the available extractors could read the stream: " + uri);
        }

        static long? Parse(byte[] data)
        {
            var text = Encoding.UTF8.GetString(data);
            if (text.StartsWith("#EXTM3U"))
            {
                // Only the playlist's own #EXTINF lines are summed, so a master playlist that just
                // lists variant streams gives a length of 0. ExoPlayer instead loads a variant's
                // media playlist to find the length.
                return (long)(text.Split('\n').Where(l => l.StartsWith("#EXTINF:"))
                    .Sum(l => double.Parse(l.Substring(8).Split(',')[0], CultureInfo.InvariantCulture)) * 1000);
            }
            var moov = Box(data, 0, data.Length, "moov");
            var mvhd = moov == null ? null : Box(data, moov.Value.Start, moov.Value.End, "mvhd");
            if (mvhd == null) return null;
            int at = mvhd.Value.Start;
            bool v1 = data[at] == 1;
            long timescale = (long)BigEndian(data, at + (v1 ? 20 : 12), 4);
            long duration = (long)BigEndian(data, at + (v1 ? 24 : 16), v1 ? 8 : 4);
            return timescale > 0 ? duration * 1000 / timescale : null;
        }

        // The body (start, end) of the first box of that type between start and end.
        static (int Start, int End)? Box(byte[] data, int start, int end, string type)
        {
            for (int at = start; at + 8 <= end;)
            {
                int size = (int)BigEndian(data, at, 4);
                if (size < 8 || at + size > end) return null;
                if (Encoding.ASCII.GetString(data, at + 4, 4) == type) return (at + 8, at + size);
                at += size;
            }
            return null;
        }

        static ulong BigEndian(byte[] data, int at, int count)
        {
            ulong v = 0;
            for (int i = 0; i < count; i++) v = v << 8 | data[at + i];
            return v;
        }
    }

    public class SimpleExoPlayer : Java.Lang.Object, IPlayer
    {
        readonly Handler handler = new Handler(Looper.MainLooper);
        readonly List<IPlayerEventListener> listeners = new List<IPlayerEventListener>();
        readonly Action end;
        long basePosition, startedAt, duration = C.TimeUnset;
        bool playWhenReady, running;
        int loads;

        public SimpleExoPlayer() { end = () => { basePosition = duration; SetState(IPlayer.StateEnded); }; }

        static long Now => global::Android.StandIn.MainLoop.Instance?.Now ?? System.Environment.TickCount64;
        public IMediaSource MediaSource { get; private set; }
        public int PlaybackState { get; private set; } = IPlayer.StateIdle;
        public long CurrentPosition => running ? Math.Min(basePosition + Now - startedAt, duration) : basePosition;
        public long Duration => duration;
        /// <summary>
        /// Reports only 0 or 100 and never partial buffering.
        /// </summary>
        public int BufferedPercentage => PlaybackState == IPlayer.StateReady || PlaybackState == IPlayer.StateEnded ? 100 : 0;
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

        public void AddListener(IPlayerEventListener listener) { if (listener != null && !listeners.Contains(listener)) listeners.Add(listener); }
        public void RemoveListener(IPlayerEventListener listener) => listeners.Remove(listener);

        // Buffering while the media's header is read, then Ready with its length; a source that can't be read is an
        // error, and the player falls back to Idle.
        public void Prepare(IMediaSource mediaSource)
        {
            MediaSource = mediaSource;
            int load = ++loads;
            SetState(IPlayer.StateBuffering);
            duration = C.TimeUnset;
            var uri = mediaSource.Uri.ToString();
            // Only OnPlayerStateChanged and, on failure, OnPlayerError are raised.
            // OnTimelineChanged, OnTracksChanged and OnLoadingChanged never fire, unlike
            // ExoPlayer, which announces the timeline and tracks once the source is prepared.
            Task.Run(() => MediaLength.Read(uri)).ContinueWith(t => handler.Post(() =>
            {
                if (load != loads) return;
                if (t.IsFaulted)
                {
                    var error = t.Exception.InnerException;
                    var e = new ExoPlaybackException(error as Java.IO.IOException ?? new Java.IO.IOException(error.Message));
                    Raise(l => l.OnPlayerError(e));
                    SetState(IPlayer.StateIdle);
                    return;
                }
                duration = t.Result;
                basePosition = Math.Min(basePosition, duration);
                SetState(IPlayer.StateReady);
            }));
        }

        public void SeekTo(long positionMs)
        {
            basePosition = Math.Max(0, duration == C.TimeUnset ? positionMs : Math.Min(positionMs, duration));
            startedAt = Now;
            // A seek jumps straight to the new position with no Buffering state, and
            // OnSeekProcessed follows the discontinuity at once, whereas ExoPlayer may buffer at
            // the new position first.
            if (PlaybackState == IPlayer.StateEnded && basePosition < duration) SetState(IPlayer.StateReady);
            else UpdateClock();
            Raise(l => l.OnPositionDiscontinuity(1));
            Raise(l => l.OnSeekProcessed());
        }

        public int GetRendererType(int index) => index == 0 ? C.TrackTypeVideo : index == 1 ? C.TrackTypeAudio : C.TrackTypeText;

        public void Release()
        {
            loads++;
            basePosition = CurrentPosition;
            running = false;
            handler.RemoveCallbacks(end);
            PlaybackState = IPlayer.StateIdle;
            listeners.Clear();
        }

        void SetState(int state)
        {
            PlaybackState = state;
            UpdateClock();
            Raise(l => l.OnPlayerStateChanged(playWhenReady, state));
        }

        // The position runs while the player is ready and set to play; the end is due when the rest has played.
        void UpdateClock()
        {
            basePosition = CurrentPosition;
            startedAt = Now;
            running = playWhenReady && PlaybackState == IPlayer.StateReady;
            handler.RemoveCallbacks(end);
            if (running) handler.PostDelayed(end, Math.Max(0, duration - basePosition));
        }

        // Listeners hear of a change on the main looper, after the call that made it.
        void Raise(Action<IPlayerEventListener> call) => handler.Post(() => { foreach (var l in listeners.ToArray()) call(l); });
    }
}

namespace Com.Google.Android.Exoplayer2.UI
{
    public class PlayerView : FrameLayout
    {
        const int FastForwardMs = 15000, RewindMs = 5000;
        readonly Handler handler = new Handler(Looper.MainLooper);
        readonly Action tick;
        readonly ControlsListener listener;
        FrameLayout controller;
        View play, pause;
        TextView position, length;
        SeekBar progress;
        IPlayer player;
        bool scrubbing;

        public PlayerView(Context context) : this(context, null) { }
        public PlayerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            SubtitleView = new SubtitleView(context);
            listener = new ControlsListener(this);
            tick = UpdateProgress;
        }
        public bool UseController { get; set; } = true;
        public bool ControllerAutoShow { get; set; } = true;
        public bool IsControllerVisible => controller != null && controller.Visibility == ViewStates.Visible;

        // As PlayerControlView: the controller layout (controller_layout_id, else the app's exo_player_control_view /
        // exo_playback_control_view) is inflated inside the player view, hidden until shown. Its exo_play, exo_pause,
        // exo_ffwd, exo_rew and exo_progress drive the player; exo_position, exo_duration and exo_progress follow it.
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
            play = Control("exo_play");
            pause = Control("exo_pause");
            position = Control("exo_position") as TextView;
            length = Control("exo_duration") as TextView;
            progress = Control("exo_progress") as SeekBar;
            if (play != null) play.Click += (s, e) =>
            {
                if (player == null) return;
                if (player.PlaybackState == IPlayer.StateEnded) player.SeekTo(0);
                player.PlayWhenReady = true;
            };
            if (pause != null) pause.Click += (s, e) => { if (player != null) player.PlayWhenReady = false; };
            if (Control("exo_ffwd") is View ffwd) ffwd.Click += (s, e) => SeekBy(FastForwardMs);
            if (Control("exo_rew") is View rew) rew.Click += (s, e) => SeekBy(-RewindMs);
            if (progress != null)
            {
                progress.StartTrackingTouch += (s, e) => scrubbing = true;
                progress.ProgressChanged += (s, e) => { if (e.FromUser && position != null) position.Text = Time(e.Progress); };
                progress.StopTrackingTouch += (s, e) => { scrubbing = false; player?.SeekTo(progress.Progress); };
            }
            UpdateControls();
        }

        View Control(string name) => controller.FindViewById(global::Android.StandIn.ResourceTable.Id("Id", name));

        public IPlayer Player
        {
            get => player;
            set
            {
                if (player == value) return;
                player?.RemoveListener(listener);
                player = value;
                player?.AddListener(listener);
                UpdateControls();
            }
        }
        /// <summary>
        /// Only stored, so touching the view neither shows nor hides the controller here, while
        /// ExoPlayer's PlayerView toggles the controller on touch when this is true.
        /// </summary>
        public bool ControllerHideOnTouch { get; set; } = true;
        // The controller shows until the app or the user hides it: no timeout is run.
        public int ControllerShowTimeoutMs { get; set; } = 5000;
        /// <summary>
        /// Only stored, and no artwork is ever shown.
        /// </summary>
        public bool UseArtwork { get; set; } = true;
        /// <summary>
        /// The subtitle view is created but never added to the layout, so it shows nothing.
        /// </summary>
        public SubtitleView SubtitleView { get; }

        public void ShowController()
        {
            if (!UseController || controller == null) return;
            controller.Visibility = ViewStates.Visible;
            UpdateControls();
        }

        public void HideController()
        {
            if (controller != null) controller.Visibility = ViewStates.Gone;
            handler.RemoveCallbacks(tick);
        }

        bool Playing => player != null && player.PlayWhenReady && player.PlaybackState != IPlayer.StateEnded && player.PlaybackState != IPlayer.StateIdle;

        void SeekBy(long ms)
        {
            if (player == null) return;
            long to = Math.Max(0, player.CurrentPosition + ms);
            player.SeekTo(player.Duration == C.TimeUnset ? to : Math.Min(to, player.Duration));
        }

        void UpdateControls()
        {
            if (play != null) play.Visibility = Playing ? ViewStates.Gone : ViewStates.Visible;
            if (pause != null) pause.Visibility = Playing ? ViewStates.Visible : ViewStates.Gone;
            UpdateProgress();
        }

        // The position and length as mm:ss (h:mm:ss from an hour), the time bar on the same scale; each second of the
        // device's clock while the controller shows and the player plays.
        void UpdateProgress()
        {
            handler.RemoveCallbacks(tick);
            if (controller == null) return;
            long at = player?.CurrentPosition ?? 0, of = player == null || player.Duration == C.TimeUnset ? 0 : player.Duration;
            if (length != null) length.Text = Time(of);
            if (!scrubbing)
            {
                if (position != null) position.Text = Time(at);
                if (progress != null) { progress.Max = (int)of; progress.Progress = (int)at; }
            }
            if (Playing && IsControllerVisible) handler.PostDelayed(tick, 1000 - global::Android.StandIn.MainLoop.Instance.Now % 1000);
        }

        static string Time(long ms)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            return t.TotalHours >= 1 ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", t.Minutes, t.Seconds);
        }

        sealed class ControlsListener : Java.Lang.Object, IPlayerEventListener
        {
            readonly PlayerView view;
            public ControlsListener(PlayerView view) { this.view = view; }
            public void OnPlayerStateChanged(bool playWhenReady, int playbackState)
            {
                view.UpdateControls();
                if (!view.Playing && view.ControllerAutoShow) view.ShowController();
            }
            public void OnPositionDiscontinuity(int reason) => view.UpdateProgress();
            public void OnLoadingChanged(bool isLoading) { }
            public void OnPlaybackParametersChanged(PlaybackParameters parameters) { }
            public void OnPlayerError(ExoPlaybackException error) { }
            public void OnRepeatModeChanged(int repeatMode) { }
            public void OnSeekProcessed() { }
            public void OnShuffleModeEnabledChanged(bool enabled) { }
            public void OnTimelineChanged(Timeline timeline, Java.Lang.Object manifest, int reason) { }
            public void OnTracksChanged(TrackGroupArray groups, TrackSelectionArray selections) { }
        }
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

        /// <summary>
        /// The title is set, but the track selector and renderer index are ignored, and the dialog
        /// holds an empty view with no buttons. ExoPlayer's dialog lists the renderer's tracks and
        /// applies the choice on OK.
        /// </summary>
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
        /// <summary>
        /// Only stored, and no track selection ever changes.
        /// </summary>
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
        /// <summary>
        /// All arguments are ignored, so media is fetched without this user agent or these
        /// timeouts.
        /// </summary>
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
        /// <summary>
        /// Only the URI is kept; the data source, extractors, handler and listener go unused, so no
        /// source events are ever sent.
        /// </summary>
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
        /// <summary>
        /// Returns empty capabilities and never calls the listener, unlike the real receiver, which
        /// reports capability changes through it.
        /// </summary>
        public AudioCapabilities Register() => new AudioCapabilities();
        public void Unregister() { }
    }
}

namespace Com.Google.Android.Exoplayer2.Util
{
    public static class Util
    {
        /// <summary>
        /// Leaves out the app's version name and the Android release, which ExoPlayer puts into the
        /// user agent.
        /// </summary>
        public static string GetUserAgent(Context context, string applicationName) => applicationName + " (Linux;Android) ExoPlayerLib/2.9.6";
    }
}
