/*
 * Casts through Google Cast's shared CastContext. The constructor registers for session events and
 * ends any session that is already connected or connecting. OnSessionStarted loads the content,
 * registers a RemoteMediaClientCallback that maps MediaStatus player states to CastPlayerState and
 * listener calls, and adds a cast state listener. OnSessionEnding and Release remove the callback
 * and listeners again. Playback commands go to RemoteMediaClient and do nothing until a session
 * has started.
 */
using Android.OS;
using Android.Gms.Cast.Framework.Media;
using Android.Gms.Cast;
using Android.Gms.Common.Apis;
using Android.Gms.Common.Images;
using Android.Gms.Cast.Framework;
using Android.Content;
using Uri = Android.Net.Uri;

namespace FenveTro.Android.Support
{
    public class CastHelperAndroid : CastHelper, ICastStateListener, ISessionManagerListener
    {
        /// <summary>
        /// Null when GetSharedInstance or listener registration throws during construction.
        /// </summary>
        readonly CastContext castContext;

        /// <summary>
        /// Taken from the session in OnSessionStarted and kept after the session ends. While it is
        /// null, position reads 0 and length reads -1.
        /// </summary>
        public RemoteMediaClient RemoteMediaClient { get; private set; }
        RemoteMediaClientCallback remoteMediaClientCallback;

        public CastHelperAndroid(global::Android.App.Activity activity)
        {
            this.activity = activity;

            try
            {
                castContext = CastContext.GetSharedInstance(activity);
                castContext.SessionManager.AddSessionManagerListener(this);
            }
            catch
            {
                castContext = null;
            }

            if (castContext != null)
            {
                // A helper therefore starts disconnected. Passing true asks the receiver to stop
                // casting as well.
                if (castContext.CastState == CastStates.Connected || castContext.CastState == CastStates.Connecting)
                {
                    if (castContext.SessionManager.CurrentCastSession != null)
                    {
                        castContext.SessionManager.EndCurrentSession(true);
                    }
                }
            }
        }

        public override void Play()
        {
            base.Play();
            RemoteMediaClient?.Play();
        }

        public override void SeekTo(long position)
        {
            base.SeekTo(position);
            RemoteMediaClient?.Seek(position);
        }

        public override void Pause()
        {
            base.Pause();
            RemoteMediaClient?.Pause();
        }

        public override void Stop()
        {
            base.Stop();
            RemoteMediaClient?.Stop();
        }

        public override void SetupMediaRouteButton()
        {
            base.SetupMediaRouteButton();

            if (mediaRouteButtonAndroidX == null)
            {
                return;
            }

            // CastButtonFactory links the button to the CastContext, so a session chosen with it
            // reaches OnSessionStarted through the registered session listener.
            CastButtonFactory.SetUpMediaRouteButton(activity, mediaRouteButtonAndroidX);
        }

        public override CastState GetCurrentCastState()
        {
            // Only Connected counts as connected. Connecting and every other state are reported as
            // Disconnected.
            if (castContext != null && castContext.CastState == CastStates.Connected)
            {
                return CastState.Connected;
            }

            return CastState.Disconnected;
        }

        public override long GetRemotePlayerCurrentPosition()
        {
            if (RemoteMediaClient == null)
            {
                return 0;
            }
            // The SDK's position estimate between status updates.
            return RemoteMediaClient.ApproximateStreamPosition;
        }

        public override long GetRemotePlayerTotalLength()
        {
            if (RemoteMediaClient == null)
            {
                // -1 means unknown length, the same value the Amazon helper uses before its first
                // duration result.
                return -1;
            }
            return RemoteMediaClient.StreamDuration;
        }

        public override void Release()
        {
            base.Release();
            if (RemoteMediaClient != null)
            {
                // Stops the receiver only when connected with a loaded media session, then
                // unregisters the status callback.
                if (castContext.CastState == CastStates.Connected
                    && RemoteMediaClient.HasMediaSession)
                {
                    Stop();
                }
                RemoteMediaClient.UnregisterCallback(remoteMediaClientCallback);
            }

            if (castContext != null)
            {
                if (castContext.SessionManager != null)
                {
                    castContext.SessionManager.RemoveSessionManagerListener(this);
                }

                castContext.RemoveCastStateListener(this);

                // Ends a still-connected session and stops casting on the receiver.
                if (castContext.CastState == CastStates.Connected)
                {
                    castContext.SessionManager.EndCurrentSession(true);
                }
            }
        }

        private class RemoteMediaClientCallback : RemoteMediaClient.Callback
        {
            readonly global::Android.App.Activity activity;
            readonly CastHelperAndroid castHelper;

            public RemoteMediaClientCallback(global::Android.App.Activity activity, CastHelperAndroid castHelper)
            {
                this.activity = activity;
                this.castHelper = castHelper;
            }

            /// <summary>
            /// Handles only playing, paused and idle. Other player states leave CastPlayerState
            /// unchanged and notify nothing.
            /// </summary>
            public override void OnStatusUpdated()
            {
                base.OnStatusUpdated();

                if (castHelper.RemoteMediaClient == null || castHelper.RemoteMediaClient.MediaStatus == null)
                {
                    return;
                }

                var mediaStatus = castHelper.RemoteMediaClient.MediaStatus;
                switch (mediaStatus.PlayerState)
                {
                    case MediaStatus.PlayerStatePlaying:
                        castHelper.CastPlayerState = CastPlayerState.Playing;
                        activity.RunOnUiThread(() =>
                        {
                            castHelper.castHelperStateListener.OnCastStarted();
                        });
                        break;
                    case MediaStatus.PlayerStatePaused:
                        castHelper.CastPlayerState = CastPlayerState.Paused;
                        activity.RunOnUiThread(() =>
                        {
                            castHelper.castHelperStateListener.OnCastPaused();
                        });
                        break;
                    case MediaStatus.PlayerStateIdle:
                        castHelper.CastPlayerState = CastPlayerState.Idle;
                        // A finished idle reports completion. Any other idle reason ends the
                        // session without stopping the receiver and reports that playback did not
                        // complete.
                        if (mediaStatus.IdleReason == MediaStatus.IdleReasonFinished)
                        {
                            activity.RunOnUiThread(() =>
                            {
                                castHelper.castHelperStateListener.OnCastStopped(true);
                            });
                        }
                        else
                        {
                            if (castHelper.castContext != null)
                            {
                                if(castHelper.castContext.SessionManager != null)
                                {
                                    castHelper.castContext.SessionManager.EndCurrentSession(false);
                                }
                            }
                            activity.RunOnUiThread(() =>
                            {
                                castHelper.castHelperStateListener.OnCastStopped(false);
                            });
                        }
                        break;
                }
            }
        }

        public void OnCastStateChanged(int newState)
        {
            // Runs on the UI thread and compares the state's name. When disconnected with an idle,
            // non-playing client, it stops playback that had started, clears OnRemoteMedia,
            // unregisters the callback and reports a stop. Exceptions here are swallowed.
            activity.RunOnUiThread(() =>
            {
                var state = global::Android.Gms.Cast.Framework.CastState.ToString(newState);
                if (RemoteMediaClient != null && state == "NOT_CONNECTED")
                {
                    try
                    {
                        if (!RemoteMediaClient.IsPlaying && RemoteMediaClient.PlayerState == MediaStatus.PlayerStateIdle)
                        {
                            if (GetRemotePlayerCurrentPosition() > 0)
                            {
                                RemoteMediaClient.Stop();
                            }

                            OnRemoteMedia = false;

                            RemoteMediaClient.UnregisterCallback(remoteMediaClientCallback);
                            castHelperStateListener.OnCastStopped(false);
                        }
                    }
                    catch (System.Exception)
                    {

                    }
                }
            });
        }

        /// <summary>
        /// async void, so the session manager does not wait for the load. The listener calls that
        /// follow the await run only after Load completes.
        /// </summary>
        public async void OnSessionStarted(Java.Lang.Object session, string sessionId)
        {
            var castSession = (CastSession)session;
            // The cast state listener is added only once a session exists and is removed again in
            // OnSessionEnding or Release.
            castContext.AddCastStateListener(this);
            // Builds movie metadata from formattedTitle and metadataImageUrl. The content is
            // always sent as buffered MP4 with autoplay on.
            var movieMetadata = new MediaMetadata(MediaMetadata.MediaTypeMovie);
            movieMetadata.PutString(MediaMetadata.KeyTitle, formattedTitle);
            var webImage = new WebImage(Uri.Parse(metadataImageUrl));
            movieMetadata.AddImage(webImage);

            var mimeType = "video/mp4";

            var mediaInfo = new MediaInfo.Builder(_contentUri)
                .SetContentType(mimeType)
                .SetMetadata(movieMetadata)
                .SetStreamType(MediaInfo.StreamTypeBuffered)
                .Build();

            RemoteMediaClient = castSession.RemoteMediaClient;
            remoteMediaClientCallback = new RemoteMediaClientCallback(activity, this);

            MediaLoadOptions.Builder mediaLoadOptions = null;

            mediaLoadOptions = new MediaLoadOptions.Builder();
            mediaLoadOptions.SetAutoplay(true);

            activity.RunOnUiThread(() =>
            {
                // The start position is read from the local player inside a lambda posted to the
                // UI thread, which writes it into the builder whenever that lambda runs.
                mediaLoadOptions.SetPlayPosition(castHelperStateListener.GetLocalPlayerPosition());
            });
            await RemoteMediaClient.Load(mediaInfo, mediaLoadOptions.Build());

            activity.RunOnUiThread(() =>
            {
                castHelperStateListener.OnCastStarted();
            });
            // The status callback is registered and OnRemoteMedia set only after the load, and
            // after OnCastStarted has been posted.
            RemoteMediaClient.RegisterCallback(remoteMediaClientCallback);
            OnRemoteMedia = true;
        }

        public void OnSessionResumed(Java.Lang.Object session, bool wasSuspended)
        {
            OnRemoteMedia = true;
        }

        public void OnSessionSuspended(Java.Lang.Object session, int reason)
        {
            // A suspended session only clears the flag. Playback and the callback are left as they
            // are.
            OnRemoteMedia = false;
        }

        public void OnSessionEnding(Java.Lang.Object session)
        {
            // Runs on the UI thread. It stops playback only if some position was reached, then
            // unregisters the callback, removes the cast state listener and reports a stop that
            // did not complete.
            activity.RunOnUiThread(() =>
            {
                OnRemoteMedia = false;
                if (RemoteMediaClient == null)
                {
                    return;
                }

                if (GetRemotePlayerCurrentPosition() > 0)
                {
                    Stop();
                }

                RemoteMediaClient.UnregisterCallback(remoteMediaClientCallback);
                castContext.RemoveCastStateListener(this);

                castHelperStateListener.OnCastStopped(false);
            });
        }

        public virtual void OnSessionResuming(Java.Lang.Object session, string sessionId)
        {
        }

        public virtual void OnSessionStarting(Java.Lang.Object session)
        {
        }

        public virtual void OnSessionEnded(Java.Lang.Object session, int error)
        {
        }

        public virtual void OnSessionResumeFailed(Java.Lang.Object session, int error)
        {
        }

        public virtual void OnSessionStartFailed(Java.Lang.Object session, int error)
        {
        }
    }
}
