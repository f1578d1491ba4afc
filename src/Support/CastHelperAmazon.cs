/*
 * Casts video to Amazon Fling (Whisperplay) devices. DiscoveryController reports devices to
 * PlayerDiscovered and PlayerLost, which keep a de-duplicated list and pass it to the callback
 * given to StartDiscovery. The route button is replaced by an ImageView: clicking it shows a
 * device picker, and choosing a device runs SetupRemotePlaybackDevice, Play and SeekTo in that
 * order. OnStatusChange refreshes the cached position and duration, turns remote states into
 * CastPlayerState changes, and notifies the listener on the UI thread. Async results from the
 * remote player go through RemoteMediaPlayerFutureListener, which can forward failures to
 * onExceptionThrown.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Com.Amazon.Whisperplay.Fling.Media.Controller;
using Com.Amazon.Whisperplay.Fling.Media.Service;
using Java.Lang;
using Java.Util.Concurrent;
using System;
using System.Collections.Generic;
using static Android.Views.View;

namespace FenveTro.Android.Support
{
    /// <summary>
    /// Implements both listener interfaces so the same instance can be passed to
    /// DiscoveryController.Start and to AddStatusListener.
    /// </summary>
    public class CastHelperAmazon : CastHelper,
        DiscoveryController.IDiscoveryListener,
        ICustomMediaPlayerStatusListener
    {
        DiscoveryController discoveryController;
        /// <summary>
        /// Recreated by every StartDiscovery call. PlayerDiscovered ignores devices while it is
        /// still null.
        /// </summary>
        List<IRemoteMediaPlayer> remoteMediaPlayerList;
        /// <summary>
        /// Set by SetupRemotePlaybackDevice. Playback commands use null-conditional calls, so they
        /// do nothing until a device has been chosen.
        /// </summary>
        IRemoteMediaPlayer remoteMediaPlayerCurrent;

        /// <summary>
        /// Passed to SetPositionUpdateInterval, so the device sends status updates at this interval
        /// while casting.
        /// </summary>
        const long MONITOR_INTERVAL = 1000;

        Action<List<IRemoteMediaPlayer>> onDeviceDiscoveredCallback;

        /// <summary>
        /// Cached values updated asynchronously from OnStatusChange. The getters return these
        /// instead of querying the device.
        /// </summary>
        long currentPosition;
        /// <summary>
        /// Stays -1 until the first Duration result arrives, so Stop's completion check cannot
        /// match a real position before then.
        /// </summary>
        long totalVideoDuration = -1;

        public CastHelperAmazon(Activity activity)
        {
            this.activity = activity;
            discoveryController = new DiscoveryController(activity);
        }

        public override void StartDiscovery(string receiverAppSid, Action<List<IRemoteMediaPlayer>> onDeviceDiscovered)
        {
            base.StartDiscovery(receiverAppSid, onDeviceDiscovered);
            // The route-button click handler passes null here, so that path always uses this
            // default receiver id.
            if (string.IsNullOrWhiteSpace(receiverAppSid))
            {
                receiverAppSid = "amzn.thin.pl";
            }

            onDeviceDiscoveredCallback = onDeviceDiscovered;
            // Each discovery run starts with an empty list, so devices from earlier runs are
            // reported again only if they are found again.
            remoteMediaPlayerList = new List<IRemoteMediaPlayer>();

            try
            {
                // A failure to start is only logged, and the caller's callback is then never
                // invoked.
                discoveryController?.Start(receiverAppSid, this);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        public override void StopDiscovery()
        {
            base.StopDiscovery();
            try
            {
                discoveryController?.Stop();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        public override void SetupRemotePlaybackDevice(IRemoteMediaPlayer remoteMediaPlayerTarget, long playerPosition)
        {
            // Attaches the status listener, sets the update interval, then loads the content URI
            // and title. The no-argument future listeners hold no helper reference, so their
            // failures are not forwarded.
            base.SetupRemotePlaybackDevice(remoteMediaPlayerTarget, playerPosition);
            remoteMediaPlayerCurrent = remoteMediaPlayerTarget;

            // Add player listener for messages from remote device
            remoteMediaPlayerTarget.AddStatusListener(this)
                .GetAsync(new RemoteMediaPlayerFutureListener());

            // Set to receive updates
            remoteMediaPlayerTarget.SetPositionUpdateInterval(MONITOR_INTERVAL)
                .GetAsync(new RemoteMediaPlayerFutureListener());

            remoteMediaPlayerTarget.SetMediaSource(_contentUri, title, true, false)
                .GetAsync(new RemoteMediaPlayerFutureListener());
        }

        public override void Play()
        {
            base.Play();
            try
            {
                remoteMediaPlayerCurrent?.Play()
                   .GetAsync(new RemoteMediaPlayerFutureListener());

                // The state is set and the listener notified without waiting for the device. When
                // the device later reports Playing, OnStatusChange returns early and does not
                // notify twice.
                CastPlayerState = CastPlayerState.Playing;
                activity.RunOnUiThread(() =>
                {
                    castHelperStateListener.OnCastStarted();
                });
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        public override void SeekTo(long position)
        {
            base.SeekTo(position);
            try
            {
                remoteMediaPlayerCurrent?.Seek(CustomMediaPlayerPlayerSeekMode.Absolute, position)
                    .GetAsync(new RemoteMediaPlayerFutureListener());
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        public override void Pause()
        {
            base.Pause();

            try
            {
                remoteMediaPlayerCurrent?.Pause()
                    .GetAsync(new RemoteMediaPlayerFutureListener());
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        public override void Stop()
        {
            base.Stop();
            try
            {
                // Stops the remote player, then stops discovery to tear down the remote session.
                remoteMediaPlayerCurrent?.Stop();
                // Stop discovery, to destroy remote player and session
                discoveryController?.Stop();

                activity.RunOnUiThread(() =>
                {
                    // Passes true only when the cached position equals the cached duration, for
                    // example 120000 and 120000. While the duration is still -1 this is false.
                    castHelperStateListener.OnCastStopped(GetRemotePlayerCurrentPosition() == GetRemotePlayerTotalLength());
                });
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        public override void SetupMediaRouteButton()
        {
            base.SetupMediaRouteButton();

            // Without an AndroidX route button there is nothing to replace, so no click handler is
            // attached.
            if (mediaRouteButtonAndroidX == null)
            {
                return;
            }

            // Hides the MediaRouter button and puts a plain ImageView in the same parent, using
            // the same layout parameters.
            var fakeButton = ReplaceMediarouteButtonForAmazon(activity, mediaRouteButtonAndroidX);

            fakeButton.Click += (sender, e) =>
            {
                // When not casting, the click shows a device picker. When casting, it asks whether
                // to stop.
                if (!OnRemoteMedia)
                {
                    // Shows a placeholder entry with no selection callback until a device is
                    // discovered.
                    PopupHelper.ShowListDialog(activity, "Cast to", new string[] { "Searching..." }, null);
                    // This callback runs on every accepted discovery, so the picker is shown again
                    // each time with the whole list found so far.
                    StartDiscovery(null, (List<IRemoteMediaPlayer> devices) =>
                    {
                        if (devices.Count > 0)
                        {
                            // The array is copied before the dialog opens, so the chosen index
                            // still refers to the device whose name was shown, even if PlayerLost
                            // or PlayerDiscovered changes the list later.
                            var deviceSnapshot = devices.ToArray();
                            var deviceNames = new string[devices.Count];
                            for (int i = 0; i < devices.Count; i++)
                            {
                                deviceNames[i] = devices[i].Name;
                            }
                            PopupHelper.ShowListDialog(activity, "Cast to", deviceNames, (int index) =>
                            {
                                activity.RunOnUiThread(() =>
                                {
                                    // Reads the local position, starts remote playback, then
                                    // seeks, so the remote player resumes where local playback
                                    // was.
                                    long position = 0;
                                    position = castHelperStateListener.GetLocalPlayerPosition();

                                    SetupRemotePlaybackDevice(deviceSnapshot[index], position);
                                    Play();
                                    SeekTo(position);
                                });
                            });
                        }
                    });
                }
                else
                {
                    // Choosing "Ok" calls Stop, which notifies OnCastStopped. Cancel does nothing.
                    PopupHelper.ShowAlertDialog(activity, "Stop Casting?", "", "Ok", (sender1, e1) =>
                    {
                        Stop();
                    }, "Cancel");
                }
            };
        }

        /// <summary>
        /// Returns the cached value, which can be up to one status update old.
        /// </summary>
        public override long GetRemotePlayerCurrentPosition()
        {
            return currentPosition;
        }

        public override long GetRemotePlayerTotalLength()
        {
            return totalVideoDuration;
        }

        /// <summary>
        /// Stops the player and discovery. Errors are logged and not rethrown.
        /// </summary>
        public override void Release()
        {
            base.Release();
            try
            {
                remoteMediaPlayerCurrent?.Stop();
                discoveryController?.Stop();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Each status callback requests position and duration asynchronously. The results arrive
        /// later, so reads made during this call still see the previous values.
        /// </summary>
        public void OnStatusChange(MediaPlayerStatus status, long p1)
        {
            MediaPlayerStatus.MediaState playerState = status.State;

            remoteMediaPlayerCurrent?.Position?.GetAsync(new RemoteMediaPlayerFutureListener(this, (obj) =>
            {
                try
                {
                    // The future's Java object is cast to long. If that conversion fails, the
                    // exception goes to onExceptionThrown.
                    currentPosition = (long)obj;
                }
                catch (System.Exception exception)
                {
                    onExceptionThrown?.Invoke(exception);
                }
            }));

            remoteMediaPlayerCurrent?.Duration?.GetAsync(new RemoteMediaPlayerFutureListener(this, (obj) =>
            {
                try
                {
                    totalVideoDuration = (long)obj;
                }
                catch (System.Exception exception)
                {
                    onExceptionThrown?.Invoke(exception);
                }
            }));


            // Each branch returns early if CastPlayerState already matches, so the listener hears
            // about each change only once.
            if (playerState == MediaPlayerStatus.MediaState.Playing)
            {
                if (CastPlayerState == CastPlayerState.Playing)
                {
                    return;
                }

                CastPlayerState = CastPlayerState.Playing;
                activity.RunOnUiThread(() =>
                {
                    castHelperStateListener.OnCastStarted();
                });
            }
            else if (playerState == MediaPlayerStatus.MediaState.Paused)
            {
                if (CastPlayerState == CastPlayerState.Paused)
                {
                    return;
                }

                CastPlayerState = CastPlayerState.Paused;
                activity.RunOnUiThread(() =>
                {
                    castHelperStateListener.OnCastPaused();
                });
            }
            else if (playerState == MediaPlayerStatus.MediaState.Finished)
            {
                // On Finished the state becomes Idle before Stop runs. A repeated Finished status
                // then returns early instead of stopping twice.
                if (CastPlayerState == CastPlayerState.Idle)
                {
                    return;
                }

                CastPlayerState = CastPlayerState.Idle;
                Stop();
            }
        }

        public void PlayerDiscovered(IRemoteMediaPlayer p0)
        {
            // Discoveries are ignored while casting or before StartDiscovery has created the list.
            if (OnRemoteMedia || remoteMediaPlayerList == null)
            {
                return;
            }

            // Matches on UniqueIdentifier and replaces the entry in place, so a device reported
            // twice stays as one entry holding its newest object. An entry with a null identifier
            // never matches, so a new report of it is appended.
            bool exists = false;
            for (int i = 0; i < remoteMediaPlayerList.Count; i++)
            {
                var remotePlayer = remoteMediaPlayerList[i];
                if (remotePlayer.UniqueIdentifier != null && remotePlayer.UniqueIdentifier.Equals(p0.UniqueIdentifier))
                {
                    remoteMediaPlayerList[i] = p0;
                    exists = true;
                    break;
                }
            }

            if (!exists)
            {
                remoteMediaPlayerList.Add(p0);
            }

            // Always true after the add or replace above, so every accepted discovery passes the
            // whole live list to the callback.
            if (remoteMediaPlayerList.Count > 0)
            {
                onDeviceDiscoveredCallback?.Invoke(remoteMediaPlayerList);
            }
        }

        public void DiscoveryFailure()
        {
        }

        /// <summary>
        /// Removes at most one entry, the first that is reference-equal or has the same identifier.
        /// </summary>
        public void PlayerLost(IRemoteMediaPlayer p0)
        {
            for (int i = 0; i < remoteMediaPlayerList.Count; i++)
            {
                var remotePlayer = remoteMediaPlayerList[i];
                if (remotePlayer.Equals(p0) || (remotePlayer.UniqueIdentifier != null && remotePlayer.UniqueIdentifier.Equals(p0.UniqueIdentifier)))
                {
                    remoteMediaPlayerList.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Adapts Amazon's future callback. FutureIsNow calls Get, which returns the result or
        /// throws, and passes the result to the optional action.
        /// </summary>
        private class RemoteMediaPlayerFutureListener : Java.Lang.Object, IRemoteMediaPlayerFutureListener
        {
            CastHelper castHelper;
            Action<Java.Lang.Object> callbackAction;

            public RemoteMediaPlayerFutureListener()
            {
            }

            public RemoteMediaPlayerFutureListener(CastHelper castHelper, Action<Java.Lang.Object> callbackAction)
            {
                this.callbackAction = callbackAction;
                this.castHelper = castHelper;
            }

            public void FutureIsNow(IFuture p0)
            {
                try
                {
                    if (callbackAction != null)
                    {
                        callbackAction(p0.Get());
                    }
                    else
                    {
                        p0.Get();
                    }
                }
                catch (System.Exception exception)
                {
                    // Instances built with the default constructor have no helper, so their errors
                    // are dropped here.
                    castHelper?.onExceptionThrown?.Invoke(exception);
                }
            }
        }

        /// <summary>
        /// The new view is appended at the end of the original button's parent, not at the
        /// original's index, and it starts with the idle cast icon.
        /// </summary>
        private static ImageView ReplaceMediarouteButtonForAmazon(Context context,
            AndroidX.MediaRouter.App.MediaRouteButton mediaRouteButtonAndroidX)
        {
            var layoutParams = mediaRouteButtonAndroidX.LayoutParameters;
            var fakeButton = new ImageView(context)
            {
                LayoutParameters = layoutParams
            };
            fakeButton.SetAdjustViewBounds(true);
            fakeButton.SetImageResource(FenveTro.Android.Resource.Mipmap.cast_00_idle_20);

            mediaRouteButtonAndroidX.Visibility = ViewStates.Gone;
            (mediaRouteButtonAndroidX.Parent as ViewGroup).AddView(fakeButton);
            return fakeButton;
        }
    }
}
