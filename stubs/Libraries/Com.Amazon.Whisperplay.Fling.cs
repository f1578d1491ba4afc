// Stand-in for Amazon Fling (Whisperplay) (not the program): discovery finds no player unless a test adds one through FlingTestReceivers; a player keeps source, position and state and reports to its status listeners. Answers reach the listeners on the main looper.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Com.Amazon.Whisperplay.Fling.Media.Service;
using Java.Util.Concurrent;

namespace Com.Amazon.Whisperplay.Fling.Media.Controller
{
    public interface IRemoteMediaPlayer
    {
        string Name { get; }
        string UniqueIdentifier { get; }
        IRemoteMediaPlayerAsyncFuture Position { get; }
        IRemoteMediaPlayerAsyncFuture Duration { get; }
        IRemoteMediaPlayerAsyncFuture AddStatusListener(ICustomMediaPlayerStatusListener listener);
        IRemoteMediaPlayerAsyncFuture SetPositionUpdateInterval(long freqMs);
        IRemoteMediaPlayerAsyncFuture SetMediaSource(string mediaLoc, string metadataJson, bool autoPlay, bool playInBg);
        IRemoteMediaPlayerAsyncFuture Play();
        IRemoteMediaPlayerAsyncFuture Pause();
        IRemoteMediaPlayerAsyncFuture Stop();
        IRemoteMediaPlayerAsyncFuture Seek(CustomMediaPlayerPlayerSeekMode mode, long positionMilliseconds);
    }

    public interface IRemoteMediaPlayerAsyncFuture : IFuture { void GetAsync(IRemoteMediaPlayerFutureListener listener); }
    public interface IRemoteMediaPlayerFutureListener { void FutureIsNow(IFuture result); }

    public class DiscoveryController : Java.Lang.Object
    {
        IDiscoveryListener listener;
        public DiscoveryController(Context context) { }
        public void Start(string player, IDiscoveryListener listener)
        {
            this.listener = listener;
            List<IRemoteMediaPlayer> found;
            lock (FlingTestReceivers.Players) found = FlingTestReceivers.Players.FindAll(p => p.Sid == null || p.Sid == player).ConvertAll(p => (IRemoteMediaPlayer)p);
            // Players are reported once, on a later main-looper turn, and only while this listener
            // is still the current one. PlayerLost and DiscoveryFailure are never called, unlike
            // real discovery, which reports players as they come and go.
            new Handler(Looper.MainLooper).Post(() => { foreach (var p in found) if (this.listener == listener) listener.PlayerDiscovered(p); });
        }
        public void Stop() => listener = null;

        public interface IDiscoveryListener
        {
            void PlayerDiscovered(IRemoteMediaPlayer player);
            void PlayerLost(IRemoteMediaPlayer player);
            void DiscoveryFailure();
        }
    }

    // Test hook (not part of Fling): the Fire TV players on the network.
    public static class FlingTestReceivers
    {
        public static readonly List<FlingTestPlayer> Players = new List<FlingTestPlayer>();
        public static void Reset() { lock (Players) Players.Clear(); }
    }

    // Test hook (not part of Fling): a remote player that keeps what it is told.
    public class FlingTestPlayer : Java.Lang.Object, IRemoteMediaPlayer
    {
        readonly List<ICustomMediaPlayerStatusListener> listeners = new List<ICustomMediaPlayerStatusListener>();
        public FlingTestPlayer(string name, string id, string sid = null) { Name = name; UniqueIdentifier = id; Sid = sid; }
        public string Name { get; }
        public string UniqueIdentifier { get; }
        public string Sid { get; }
        public string Source { get; private set; }
        public string Metadata { get; private set; }
        public long CurrentPosition { get; set; }
        public long MediaDuration { get; set; } = 60000;
        public MediaPlayerStatus.MediaState State { get; private set; } = MediaPlayerStatus.MediaState.NoSource;
        public long UpdateInterval { get; private set; }

        IRemoteMediaPlayerAsyncFuture Done(Java.Lang.Object value = null) => new Future(value);
        IRemoteMediaPlayerAsyncFuture Set(MediaPlayerStatus.MediaState state)
        {
            State = state;
            ICustomMediaPlayerStatusListener[] all;
            lock (listeners) all = listeners.ToArray();
            var status = new MediaPlayerStatus(state);
            long pos = CurrentPosition;
            new Handler(Looper.MainLooper).Post(() => { foreach (var l in all) l.OnStatusChange(status, pos); });
            return Done();
        }
        public IRemoteMediaPlayerAsyncFuture Position => Done(CurrentPosition);
        public IRemoteMediaPlayerAsyncFuture Duration => Done(MediaDuration);
        public IRemoteMediaPlayerAsyncFuture AddStatusListener(ICustomMediaPlayerStatusListener listener) { lock (listeners) listeners.Add(listener); return Done(); }
        /// <summary>
        /// The interval is only stored, so no periodic status callbacks are sent and
        /// CurrentPosition does not advance while playing. A real player reports its position at
        /// this interval.
        /// </summary>
        public IRemoteMediaPlayerAsyncFuture SetPositionUpdateInterval(long freqMs) { UpdateInterval = freqMs; return Done(); }
        public IRemoteMediaPlayerAsyncFuture SetMediaSource(string mediaLoc, string metadataJson, bool autoPlay, bool playInBg)
        {
            Source = mediaLoc; Metadata = metadataJson; CurrentPosition = 0;
            return Set(autoPlay ? MediaPlayerStatus.MediaState.Playing : MediaPlayerStatus.MediaState.ReadyToPlay);
        }
        public IRemoteMediaPlayerAsyncFuture Play() => Set(MediaPlayerStatus.MediaState.Playing);
        public IRemoteMediaPlayerAsyncFuture Pause() => Set(MediaPlayerStatus.MediaState.Paused);
        public IRemoteMediaPlayerAsyncFuture Stop() => Set(MediaPlayerStatus.MediaState.NoSource);
        public IRemoteMediaPlayerAsyncFuture Seek(CustomMediaPlayerPlayerSeekMode mode, long positionMilliseconds)
        {
            CurrentPosition = Math.Max(0, Math.Min(MediaDuration, mode == CustomMediaPlayerPlayerSeekMode.Relative ? CurrentPosition + positionMilliseconds : positionMilliseconds));
            return Done();
        }

        sealed class Future : Java.Lang.Object, IRemoteMediaPlayerAsyncFuture
        {
            readonly Java.Lang.Object value;
            public Future(Java.Lang.Object value) { this.value = value; }
            /// <summary>
            /// Get returns the stored value at once instead of waiting for the remote device to
            /// answer.
            /// </summary>
            public Java.Lang.Object Get() => value;
            public void GetAsync(IRemoteMediaPlayerFutureListener listener) => new Handler(Looper.MainLooper).Post(() => listener?.FutureIsNow(this));
        }
    }
}

namespace Com.Amazon.Whisperplay.Fling.Media.Service
{
    public enum CustomMediaPlayerPlayerSeekMode { Absolute, Relative }

    public interface ICustomMediaPlayerStatusListener { void OnStatusChange(MediaPlayerStatus status, long position); }

    public class MediaPlayerStatus : Java.Lang.Object
    {
        public enum MediaState { NoSource, PreparingMedia, ReadyToPlay, Playing, Paused, Seeking, Finished, Error }
        public MediaPlayerStatus(MediaState state) { State = state; }
        public MediaState State { get; }
    }
}
