// Stand-in for Google Cast (Xamarin.GooglePlayServices.Cast and .Cast.Framework) (not the program): no receiver is ever found, so no session starts; the media objects keep what they are given.
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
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
        MediaTrack() { }
    }

    public class MediaStatus : Java.Lang.Object
    {
        public const int PlayerStateIdle = 1;
        public const int PlayerStatePlaying = 2;
        public const int PlayerStatePaused = 3;
        public const int IdleReasonFinished = 1;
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
        readonly List<ICastStateListener> castStateListeners = new List<ICastStateListener>();
        public static CastContext GetSharedInstance(Context context) => shared;
        public SessionManager SessionManager { get; } = new SessionManager();
        public int CastState => CastStates.NoDevicesAvailable;
        public void AddCastStateListener(ICastStateListener listener) => castStateListeners.Add(listener);
        public void RemoveCastStateListener(ICastStateListener listener) => castStateListeners.Remove(listener);
    }

    public class SessionManager : Java.Lang.Object
    {
        readonly List<ISessionManagerListener> listeners = new List<ISessionManagerListener>();
        public CastSession CurrentCastSession => null;
        public void AddSessionManagerListener(ISessionManagerListener listener) => listeners.Add(listener);
        public void RemoveSessionManagerListener(ISessionManagerListener listener) => listeners.Remove(listener);
        public void EndCurrentSession(bool stopCasting) { }
    }

    public class CastSession : Java.Lang.Object
    {
        CastSession() { }
        public bool IsConnected => false;
        public RemoteMediaClient RemoteMediaClient => null;
    }

    public static class CastButtonFactory
    {
        public static void SetUpMediaRouteButton(Context context, MediaRouteButton mediaRouteButton) { }
    }
}

namespace Android.Gms.Cast.Framework.Media
{
    public class RemoteMediaClient : Java.Lang.Object
    {
        readonly List<Callback> callbacks = new List<Callback>();
        RemoteMediaClient() { }
        public MediaInfo MediaInfo { get; private set; }
        public MediaStatus MediaStatus { get; } = new MediaStatus();
        public long ApproximateStreamPosition { get; private set; }
        public long StreamDuration => -1;
        public bool HasMediaSession => MediaInfo != null;
        public bool IsPlaying => MediaStatus.PlayerState == MediaStatus.PlayerStatePlaying;
        public int PlayerState => MediaStatus.PlayerState;

        public PendingResult Load(MediaInfo mediaInfo, MediaLoadOptions options)
        {
            MediaInfo = mediaInfo;
            ApproximateStreamPosition = options?.PlayPosition ?? 0;
            MediaStatus.PlayerState = options != null && options.Autoplay ? MediaStatus.PlayerStatePlaying : MediaStatus.PlayerStatePaused;
            return new PendingResult();
        }
        public void Play() => MediaStatus.PlayerState = MediaStatus.PlayerStatePlaying;
        public void Pause() => MediaStatus.PlayerState = MediaStatus.PlayerStatePaused;
        public void Stop() { MediaStatus.PlayerState = MediaStatus.PlayerStateIdle; MediaInfo = null; }
        public void Seek(long position) => ApproximateStreamPosition = position;
        public void SetActiveMediaTracks(long[] trackIds) { }
        public void RegisterCallback(Callback callback) => callbacks.Add(callback);
        public void UnregisterCallback(Callback callback) => callbacks.Remove(callback);

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnStatusUpdated() { }
        }
    }
}
