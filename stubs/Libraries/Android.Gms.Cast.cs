// Stand-in for Google Cast (Xamarin.GooglePlayServices.Cast and .Cast.Framework) (not the program): the receivers in
// range are a device setting (env FENVETRO_CAST_DEVICES="Name,..."; none by default). The route button offers them;
// picking one starts a session, whose receiver reads the media's length from the media host, plays it on the device's
// clock, pauses, seeks, stops and ends, and tells the status callbacks of each change. While casting, the route button
// offers to stop casting, which ends the session. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Gms.Cast.Framework.Media;
using Android.Gms.Common.Apis;
using Android.Gms.Common.Images;
using AndroidX.MediaRouter.App;

namespace Android.Gms.Cast
{
    public class MediaTrack : Java.Lang.Object
    {
        public const int TypeText = 1;
        public long Id { get; }
        public string Name { get; }
        public int Type { get; }
        /// <summary>
        /// No builder exists here, so no track can be created; Android's MediaTrack is made with
        /// MediaTrack.Builder.
        /// </summary>
        MediaTrack() { }
    }

    public class MediaStatus : Java.Lang.Object
    {
        public const int PlayerStateIdle = 1;
        public const int PlayerStatePlaying = 2;
        public const int PlayerStatePaused = 3;
        public const int PlayerStateBuffering = 4;
        public const int IdleReasonFinished = 1;
        public const int IdleReasonCanceled = 2;
        public const int IdleReasonError = 4;
        public int PlayerState { get; internal set; } = PlayerStateIdle;
        public int IdleReason { get; internal set; }
    }

    public class MediaMetadata : Java.Lang.Object
    {
        public const int MediaTypeMovie = 1;
        public const string KeyTitle = "com.google.android.gms.cast.metadata.TITLE";
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly List<WebImage> images = new List<WebImage>();
        public MediaMetadata(int mediaType) { MediaType = mediaType; }
        public int MediaType { get; }
        public void PutString(string key, string value) => values[key] = value;
        public void AddImage(WebImage image) => images.Add(image);
    }

    public class MediaInfo : Java.Lang.Object
    {
        public const int StreamTypeBuffered = 1;
        public string ContentId { get; private set; }
        public string ContentType { get; private set; }
        public int StreamType { get; private set; }
        public MediaMetadata Metadata { get; private set; }
        public IList<MediaTrack> MediaTracks { get; } = new List<MediaTrack>();

        public class Builder : Java.Lang.Object
        {
            readonly MediaInfo info = new MediaInfo();
            public Builder(string contentId) { info.ContentId = contentId; }
            public Builder SetContentType(string contentType) { info.ContentType = contentType; return this; }
            public Builder SetMetadata(MediaMetadata metadata) { info.Metadata = metadata; return this; }
            public Builder SetStreamType(int streamType) { info.StreamType = streamType; return this; }
            public MediaInfo Build() => info;
        }
    }

    public class MediaLoadOptions : Java.Lang.Object
    {
        public bool Autoplay { get; private set; }
        public long PlayPosition { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly MediaLoadOptions o = new MediaLoadOptions();
            public Builder SetAutoplay(bool autoplay) { o.Autoplay = autoplay; return this; }
            public Builder SetPlayPosition(long position) { o.PlayPosition = position; return this; }
            public MediaLoadOptions Build() => o;
        }
    }
}

namespace Android.Gms.Cast.Framework
{
    public static class CastStates
    {
        public const int NoDevicesAvailable = 1;
        public const int NotConnected = 2;
        public const int Connecting = 3;
        public const int Connected = 4;
    }

    public static class CastState
    {
        public static string ToString(int state) => state switch
        {
            CastStates.NoDevicesAvailable => "NO_DEVICES_AVAILABLE",
            CastStates.NotConnected => "NOT_CONNECTED",
            CastStates.Connecting => "CONNECTING",
            CastStates.Connected => "CONNECTED",
            _ => "UNKNOWN"
        };
    }

    public interface IOptionsProvider
    {
        CastOptions GetCastOptions(Context appContext);
        IList<SessionProvider> GetAdditionalSessionProviders(Context appContext);
    }

    public abstract class SessionProvider : Java.Lang.Object { }

    public class CastOptions : Java.Lang.Object
    {
        public string ReceiverApplicationId { get; private set; }
        public class Builder : Java.Lang.Object
        {
            readonly CastOptions o = new CastOptions();
            public Builder SetReceiverApplicationId(string receiverApplicationId) { o.ReceiverApplicationId = receiverApplicationId; return this; }
            public CastOptions Build() => o;
        }
    }

    public interface ICastStateListener { void OnCastStateChanged(int newState); }

    public interface ISessionManagerListener
    {
        void OnSessionEnded(Java.Lang.Object session, int error);
        void OnSessionEnding(Java.Lang.Object session);
        void OnSessionResumeFailed(Java.Lang.Object session, int error);
        void OnSessionResumed(Java.Lang.Object session, bool wasSuspended);
        void OnSessionResuming(Java.Lang.Object session, string sessionId);
        void OnSessionStartFailed(Java.Lang.Object session, int error);
        void OnSessionStarted(Java.Lang.Object session, string sessionId);
        void OnSessionStarting(Java.Lang.Object session);
        void OnSessionSuspended(Java.Lang.Object session, int reason);
    }

    public class CastContext : Java.Lang.Object
    {
        static readonly CastContext shared = new CastContext();
        internal static readonly string[] Receivers = (System.Environment.GetEnvironmentVariable("FENVETRO_CAST_DEVICES") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        readonly List<ICastStateListener> castStateListeners = new List<ICastStateListener>();
        CastContext() { SessionManager = new SessionManager(this); }
        /// <summary>
        /// The context is ignored here, while the real CastContext reads the app's options provider
        /// from the manifest on first use.
        /// </summary>
        public static CastContext GetSharedInstance(Context context) => shared;
        internal static CastContext Shared => shared;
        public SessionManager SessionManager { get; }
        public int CastState => SessionManager.CurrentCastSession is CastSession s ? (s.IsConnected ? CastStates.Connected : CastStates.Connecting)
            : Receivers.Length == 0 ? CastStates.NoDevicesAvailable : CastStates.NotConnected;
        public void AddCastStateListener(ICastStateListener listener) => castStateListeners.Add(listener);
        public void RemoveCastStateListener(ICastStateListener listener) => castStateListeners.Remove(listener);
        internal void CastStateChanged() { foreach (var l in castStateListeners.ToArray()) l.OnCastStateChanged(CastState); }
    }

    public class SessionManager : Java.Lang.Object
    {
        readonly CastContext context;
        readonly List<ISessionManagerListener> listeners = new List<ISessionManagerListener>();
        internal SessionManager(CastContext context) { this.context = context; }
        public CastSession CurrentCastSession { get; private set; }
        public void AddSessionManagerListener(ISessionManagerListener listener) => listeners.Add(listener);
        public void RemoveSessionManagerListener(ISessionManagerListener listener) => listeners.Remove(listener);

        // The user picked a receiver in the route button's list.
        internal void StartSession(string receiver)
        {
            var session = CurrentCastSession = new CastSession(receiver);
            foreach (var l in listeners.ToArray()) l.OnSessionStarting(session);
            context.CastStateChanged();
            session.IsConnected = true;
            var id = Guid.NewGuid().ToString("N");
            foreach (var l in listeners.ToArray()) l.OnSessionStarted(session, id);
            context.CastStateChanged();
        }

        // A session that is already ending is not ended again (a listener may ask while it is told of the end).
        public void EndCurrentSession(bool stopCasting)
        {
            var session = CurrentCastSession;
            if (session == null || session.Ending) return;
            session.Ending = true;
            foreach (var l in listeners.ToArray()) l.OnSessionEnding(session);
            if (stopCasting) session.RemoteMediaClient.Stop();
            session.RemoteMediaClient.Disconnect();
            session.IsConnected = false;
            CurrentCastSession = null;
            foreach (var l in listeners.ToArray()) l.OnSessionEnded(session, 0);
            context.CastStateChanged();
        }
    }

    public class CastSession : Java.Lang.Object
    {
        internal CastSession(string receiver) { ReceiverName = receiver; }
        internal string ReceiverName { get; }
        public bool IsConnected { get; internal set; }
        internal bool Ending { get; set; }
        public RemoteMediaClient RemoteMediaClient { get; } = new RemoteMediaClient();
    }

    public static class CastButtonFactory
    {
        public static void SetUpMediaRouteButton(Context context, MediaRouteButton mediaRouteButton)
        {
            // Here the button only opens an AlertDialog of the names from FENVETRO_CAST_DEVICES;
            // the real factory gives the button a route selector so MediaRouter's own chooser
            // lists the receivers it discovers.
            mediaRouteButton.Click -= OnRouteButton;
            mediaRouteButton.Click += OnRouteButton;
        }

        // The receivers to cast to; while casting, the receiver with STOP CASTING.
        static void OnRouteButton(object sender, EventArgs e)
        {
            var manager = CastContext.Shared.SessionManager;
            var builder = new AlertDialog.Builder(((View)sender).Context);
            if (manager.CurrentCastSession is CastSession session)
            {
                builder.SetTitle(session.ReceiverName).SetPositiveButton("STOP CASTING", (o, a) => manager.EndCurrentSession(true));
            }
            else if (CastContext.Receivers.Length == 0)
            {
                builder.SetTitle("Cast to").SetMessage("No devices found");
            }
            else
            {
                builder.SetTitle("Cast to").SetItems(CastContext.Receivers, (o, a) =>
                {
                    var receiver = CastContext.Receivers[a.Which];
                    new Handler(Looper.MainLooper).Post(() => manager.StartSession(receiver));
                });
            }
            builder.Create().Show();
        }
    }
}

namespace Android.Gms.Cast.Framework.Media
{
    // The receiver's player: it reads the media's length, then its position runs on the device's clock while it
    // plays; it goes idle (finished) at the end. Each change reaches the registered callbacks on the main looper.
    public class RemoteMediaClient : Java.Lang.Object
    {
        readonly Handler handler = new Handler(Looper.MainLooper);
        readonly List<Callback> callbacks = new List<Callback>();
        readonly Action end;
        long basePosition, startedAt, duration = -1;
        int loads;

        internal RemoteMediaClient() { end = () => Change(MediaStatus.PlayerStateIdle, MediaStatus.IdleReasonFinished); }
        static long Now => global::Android.StandIn.MainLoop.Instance?.Now ?? System.Environment.TickCount64;
        public MediaInfo MediaInfo { get; private set; }
        public MediaStatus MediaStatus { get; private set; }
        public long ApproximateStreamPosition => IsPlaying ? Math.Min(basePosition + Now - startedAt, duration) : basePosition;
        public long StreamDuration => duration;
        public bool HasMediaSession => MediaStatus != null && MediaStatus.PlayerState != MediaStatus.PlayerStateIdle;
        public bool IsPlaying => MediaStatus?.PlayerState == MediaStatus.PlayerStatePlaying;
        public int PlayerState => MediaStatus?.PlayerState ?? MediaStatus.PlayerStateIdle;

        // Completes once the receiver has read the media (or failed to); it buffers, then plays or waits paused.
        public PendingResult Load(MediaInfo mediaInfo, MediaLoadOptions options)
        {
            MediaInfo = mediaInfo;
            int load = ++loads;
            var loaded = new TaskCompletionSource<Java.Lang.Object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var contentId = mediaInfo.ContentId;
            Task.Run(() => Com.Google.Android.Exoplayer2.MediaLength.Read(contentId)).ContinueWith(t => handler.Post(() =>
            {
                if (load != loads) { loaded.SetResult(null); return; }
                MediaStatus = new MediaStatus();
                duration = t.IsFaulted ? -1 : t.Result;
                basePosition = Math.Clamp(options?.PlayPosition ?? 0, 0, Math.Max(0, duration));
                Change(t.IsFaulted ? MediaStatus.PlayerStateIdle : MediaStatus.PlayerStateBuffering, t.IsFaulted ? MediaStatus.IdleReasonError : 0);
                loaded.SetResult(null);
                if (!t.IsFaulted) handler.Post(() => { if (load == loads) Change(options != null && options.Autoplay ? MediaStatus.PlayerStatePlaying : MediaStatus.PlayerStatePaused, 0); });
            }));
            return new PendingResult(loaded.Task);
        }

        public void Play() { if (HasMediaSession) Change(MediaStatus.PlayerStatePlaying, 0); }
        public void Pause() { if (HasMediaSession) Change(MediaStatus.PlayerStatePaused, 0); }
        /// <summary>
        /// Play, Pause and Stop return nothing here and are skipped without a media session, where
        /// the real calls return a PendingResult.
        /// </summary>
        public void Stop() { if (HasMediaSession) Change(MediaStatus.PlayerStateIdle, MediaStatus.IdleReasonCanceled); }

        public void Seek(long position)
        {
            if (!HasMediaSession) return;
            basePosition = Math.Clamp(position, 0, duration);
            startedAt = Now;
            Change(MediaStatus.PlayerState, 0);
        }

        /// <summary>
        /// Does nothing here; the real client asks the receiver to switch tracks and returns a
        /// PendingResult.
        /// </summary>
        public void SetActiveMediaTracks(long[] trackIds) { }
        public void RegisterCallback(Callback callback) => callbacks.Add(callback);
        public void UnregisterCallback(Callback callback) => callbacks.Remove(callback);

        // The session ended: the receiver sends nothing more.
        internal void Disconnect()
        {
            loads++;
            basePosition = ApproximateStreamPosition;
            handler.RemoveCallbacks(end);
            if (MediaStatus != null) MediaStatus.PlayerState = MediaStatus.PlayerStateIdle;
        }

        void Change(int state, int idleReason)
        {
            basePosition = ApproximateStreamPosition;
            startedAt = Now;
            MediaStatus.PlayerState = state;
            MediaStatus.IdleReason = idleReason;
            if (idleReason == MediaStatus.IdleReasonFinished) basePosition = duration;
            handler.RemoveCallbacks(end);
            if (state == MediaStatus.PlayerStatePlaying) handler.PostDelayed(end, Math.Max(0, duration - basePosition));
            handler.Post(() => { foreach (var c in callbacks.ToArray()) c.OnStatusUpdated(); });
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnStatusUpdated() { }
        }
    }
}
