/*
 * Base cast controller whose virtual methods only write to the console and track OnRemoteMedia;
 * subclasses can override them. GetInstance is the entry point and always builds a
 * CastHelperAndroid. On TV devices it hides the route button and returns early. Otherwise it fills
 * in the content details, makes the activity the state listener and sets an error callback, then
 * sets up the route button. In this base class OnRemoteMedia becomes true on Play or
 * SetupRemotePlaybackDevice and false on Stop or Release.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using Com.Amazon.Whisperplay.Fling.Media.Controller;
using AndroidX.MediaRouter.App;
using Com.Google.Android.Exoplayer2.UI;
using Xamarin.Essentials;
using JSObject = Java.Lang.Object;

namespace FenveTro.Android.Support
{
    public class CastHelper : JSObject
    {
        protected Activity activity;
        public bool OnRemoteMedia { get; protected set; }
        public CastState CastState { get; protected set; }
        public CastPlayerState CastPlayerState { get; protected set; }

        protected ICastHelperStateListener castHelperStateListener;
        protected MediaRouteButton mediaRouteButtonAndroidX;
        protected string _contentUri;
        protected string title;
        protected string formattedTitle;
        protected string metadataImageUrl;

        /// <summary>
        /// Callback that takes an exception. GetInstance sets it to show a toast, release the
        /// helper and tell the listener that casting stopped, passing false.
        /// </summary>
        public Action<Exception> onExceptionThrown;

        // Static method for init
        public static CastHelper GetInstance(
            Activity activity,
            MediaRouteButton mediaRouteButtonAndroidX,
            SimpleExoPlayerView simpleExoPlayerView,
            ViewGroup mediaControllerLayout,
            ViewGroup videoLayout,
            string uri,
            string title,
            string formattedTitle,
            string metadataImageUrl)
        {
            CastHelper castHelper = null;
            castHelper = new CastHelperAndroid(activity);
            // Returning early for TV
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                mediaRouteButtonAndroidX.Visibility = ViewStates.Gone;
                return castHelper;
            }
            // The activity must implement ICastHelperStateListener, or this cast throws
            // InvalidCastException.
            castHelper.castHelperStateListener = (ICastHelperStateListener)activity;
            castHelper.mediaRouteButtonAndroidX = mediaRouteButtonAndroidX;
            castHelper._contentUri = uri;
            castHelper.title = title;
            castHelper.formattedTitle = formattedTitle;
            castHelper.metadataImageUrl = metadataImageUrl;
            castHelper.CastPlayerState = CastPlayerState.Idle;
            castHelper.onExceptionThrown = exception =>
            {
                PopupHelper.ShowToast(activity, "There is a network error. Please try casting again.", ToastLength.Long);
                // Release runs before OnCastStopped, so in the base implementation the listener is
                // notified after OnRemoteMedia has been reset.
                castHelper.Release();
                castHelper.castHelperStateListener?.OnCastStopped(false);
            };

            // Setting up RouteButton
            castHelper.SetupMediaRouteButton();
            return castHelper;
        }

        public virtual void StartDiscovery(string receiverAppSid, Action<List<IRemoteMediaPlayer>> onDeviceDiscovered)
        {
            Console.WriteLine("CastHelper: StartDiscovery(" + receiverAppSid + ")");
        }

        public virtual void StopDiscovery()
        {
            Console.WriteLine("CastHelper: StopDiscovery()");
        }

        public virtual void SetupRemotePlaybackDevice(IRemoteMediaPlayer remoteMediaPlayerTarget, long playerPosition)
        {
            this.OnRemoteMedia = true;
            Console.WriteLine("CastHelper: SetupRemotePlaybackDevice(" + remoteMediaPlayerTarget + ", " + this._contentUri + ", " + this.title + ")");
        }

        public virtual void Play()
        {
            this.OnRemoteMedia = true;
            Console.WriteLine("CastHelper: Play()");
        }

        public virtual void SeekTo(long position)
        {
            Console.WriteLine("CastHelper: SeekTo(" + position + ")");
        }

        public virtual void Pause()
        {
            Console.WriteLine("CastHelper: Pause()");
        }

        public virtual void Stop()
        {
            this.OnRemoteMedia = false;
            Console.WriteLine("CastHelper: Stop()");
        }

        /// <summary>
        /// The base always reports Disconnected, and the position and length getters below return
        /// -1, regardless of earlier calls.
        /// </summary>
        public virtual CastState GetCurrentCastState()
        {
            return CastState.Disconnected;
        }

        public virtual long GetRemotePlayerCurrentPosition()
        {
            return -1;
        }

        public virtual long GetRemotePlayerTotalLength()
        {
            return -1;
        }

        public virtual void SetupMediaRouteButton()
        {
            Console.WriteLine("CastHelper: SetupMediaRouteButton()");
        }

        public virtual void Release()
        {
            this.OnRemoteMedia = false;
            Console.WriteLine("CastHelper: Release()");
        }
    }
}
