/*
 * Full-screen landscape activity that plays one video from a URI passed in the intent with an
 * ExoPlayer instance, and can hand playback over to a cast session through CastHelper. OnCreate
 * reads the extras, picks an HLS or extractor source by whether the URI contains "m3u8", and
 * builds the player. OnPause saves the position and releases the player, and OnResume rebuilds it
 * paused at that position. A one-second timer counts seconds of real playback into
 * _playedDuration, from the local player or the remote one while casting. On back, on playback end
 * and on destroy, positions and played seconds are posted to the static MessageHandler.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Adapters;
using Com.Google.Android.Exoplayer2.UI;
using Java.Net;
using MvvmCross.Platforms.Android.Views;
using Xamarin.Essentials;

namespace FenveTro.Android.Support
{
    /// <summary>
    /// Because orientation, screen size and keyboard changes are declared as handled, rotating
    /// between the two landscape sides does not recreate the activity, so the player is not torn
    /// down.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.SensorLandscape, Label = "DORVEFEN YOGA", Theme = "@style/CastTheme", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class VideoPlayer : MvxActivity, Com.Google.Android.Exoplayer2.IPlayerEventListener, ICastHelperStateListener
    {
        /// <summary>
        /// The two keys name the result extras set in OnBackPressed: the current position and the
        /// total duration in milliseconds, as ExoPlayer reports them.
        /// </summary>
        public const string PlayedDuration = "played_duration";
        public const string TotalDuration = "total_duration";
        /// <summary>
        /// Only Hls and Other are ever assigned in this class; Dash and Ss would reach the default
        /// branch of GetMediaSource, which builds an HLS source.
        /// </summary>
        public enum MediaContentType
        {
            Dash,
            Ss,
            Hls,
            Other
        }
        public const string ContentIdExtra = "content_id";
        public const string ContentTypeExtra = "content_type";

        private ProgressBar _vidProgress;
        private Com.Google.Android.Exoplayer2.SimpleExoPlayer _simpleExoPlayer;
        private RelativeLayout _rlRoot;
        private RelativeLayout _rlMediaController;
        private AndroidX.MediaRouter.App.MediaRouteButton _mediaRouteButtonAndroidX;
        private ImageView _ivClose;
        private MediaContentType _contentType;
        private global::Android.Net.Uri _contentUri;

        private ExoMediaController _ctrl;
        private CastHelper _castHelper;
        private RemoteMediaController _remoteMediaController;

        private SimpleExoPlayerView _simpleExoPlayerView;
        private System.Threading.Timer _timer;
        
        private string _title, _strCastUrl, _imageUrl;
        /// <summary>
        /// The position in milliseconds seen on the previous timer tick, so a tick counts only when
        /// the position moved.
        /// </summary>
        private int _oldDuration;
        /// <summary>
        /// Number of one-second ticks during which playback advanced, so it is time watched rather
        /// than a position; pausing or sitting still adds nothing.
        /// </summary>
        private int _playedDuration;


        /// <summary>
        /// Set when a new player instance is created, so that the media source is prepared exactly
        /// once per instance.
        /// </summary>
        private bool playerNeedsPrepare;
        /// <summary>
        /// Position in milliseconds carried across release and rebuild; PreparePlayer always seeks
        /// here.
        /// </summary>
        private long playerPosition;

        private Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector trackSelector;
        /// <summary>
        /// Reset in PreparePlayer so the first OnTracksChanged after a rebuild always runs the
        /// track check.
        /// </summary>
        private Com.Google.Android.Exoplayer2.Source.TrackGroupArray lastSeenTrackGroupArray;

        /// <summary>
        /// Assigned from outside; every send goes through a null check, so nothing is posted while
        /// it is unset.
        /// </summary>
        public static Handler MessageHandler { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            // The theme is set before SetContentView so the layout inflates with the player theme
            // rather than the one in the manifest.
            SetTheme(Resource.Style.VideoPlayerAppCompatTheme);
            SetContentView(Resource.Layout.VideoPlayer);

            // Without extras, extra stays empty and the start position is 0.
            var extra = "";
            var seek_pos = 0;
            var extras = Intent.Extras;
            if (extras != null)
            {
                extra = extras.GetString("fileRes");
                // The start position is read as an int and later passed to SeekTo, so it is taken
                // as milliseconds.
                seek_pos = extras.GetInt("pos");

                _imageUrl = extras.GetString("img");
                _strCastUrl = extras.GetString("cast");
                _title = extras.GetString("title");
            }
            
            _mediaRouteButtonAndroidX = FindViewById<AndroidX.MediaRouter.App.MediaRouteButton>(Resource.Id.media_route_button);
                
            _rlRoot = FindViewById<RelativeLayout>(Resource.Id.rlRootLayout);
            _vidProgress = FindViewById<ProgressBar>(Resource.Id.pb_progress);

            _simpleExoPlayerView = FindViewById<SimpleExoPlayerView>(Resource.Id.exo_player_view);
            _ivClose = FindViewById<ImageView>(Resource.Id.iv_close);
            // The view's built-in controls are turned off; the ExoMediaController created in
            // PreparePlayer is the one shown on D-pad center.
            _simpleExoPlayerView.UseController = false;
            _rlMediaController = FindViewById<RelativeLayout>(Resource.Id.rlMediaController);

            playerPosition = seek_pos;

            _contentUri = global::Android.Net.Uri.Parse(extra);

            // The type is chosen by the substring "m3u8" anywhere in the string:
            // ".../index.m3u8?x=1" gives Hls, ".../clip.mp4" gives Other. GetMediaSource repeats
            // the same test.
            if (!extra.Contains("m3u8"))
            {
                _contentType = MediaContentType.Other;                
            }
            else
            {
                _contentType = MediaContentType.Hls;                
            }
            _ivClose.Click += (sender, args) =>
            {
                OnBackPressed();
            };

            if (_simpleExoPlayer == null)
            {
                // On first creation playback starts at once, unlike the rebuild in OnResume.
                PreparePlayer(true);
                
            }
            // Casting is offered only when a cast URL was passed; otherwise the route button is
            // removed from the layout.
            if (!string.IsNullOrWhiteSpace(_strCastUrl))
            {
                _castHelper = CastHelper.GetInstance(this, _mediaRouteButtonAndroidX, _simpleExoPlayerView, _rlMediaController, _rlRoot, _strCastUrl, _title, _title, _imageUrl);
            }
            else
            {
                _mediaRouteButtonAndroidX.Visibility = ViewStates.Gone;
            }

            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                // On TV devices the close button gets focus so the D-pad has a starting target.
                _ivClose.RequestFocus();
            }
        }
        /// <summary>
        /// The position is saved before release, and the timer is disposed so no ticks are counted
        /// while the activity is not in front.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            if (_simpleExoPlayer != null)
            {
                playerPosition = _simpleExoPlayer.CurrentPosition;
                ReleasePlayer();
            }

            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
        protected override void OnResume()
        {
            base.OnResume();

            // OnPause released the player; it is rebuilt whenever it is missing, and it stays
            // paused.
            if (_simpleExoPlayer == null)
            {
                PreparePlayer(false);
            }
            if (_timer == null)
            {
                // The first tick fires immediately, then every second; the callback runs on a pool
                // thread, which is why OnTick posts its work to the UI thread.
                _timer = new System.Threading.Timer(this.OnTick, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
            }

            if ((_simpleExoPlayer != null && _simpleExoPlayer.PlayWhenReady) || (_simpleExoPlayer != null))
            {
                // The spinner is hidden whenever a player exists; OnPlayerStateChanged shows it
                // again on buffering.
                _vidProgress.Visibility = ViewStates.Gone;
            }
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            _vidProgress.Visibility = ViewStates.Visible;

            // The position sent is playerPosition, the value saved by the last release or used as
            // the last seek target, boxed as the message object, with the played seconds in the
            // bundle.
            Message msg = Message.Obtain(null, 2, this.playerPosition);
            Bundle data = new Bundle();
            data.PutInt("playedDuration", _playedDuration);
            msg.Data = data;
            MessageHandler?.SendMessage(msg);

            // ReleasePlayer does nothing if OnPause already released the player.
            ReleasePlayer();

            _castHelper?.Release();
        }
        public override void OnBackPressed()
        {
            // Back does not call the base handler: it reports progress, releases local and cast
            // resources and calls Finish itself, all on the UI thread.
            RunOnUiThread(() =>
            {
                if (_simpleExoPlayer != null)
                {
                    Intent i = new Intent();
                    // The result extras are set only while a local player exists, so after casting
                    // has released it the caller gets no result data.
                    i.PutExtra(VideoPlayer.PlayedDuration, _simpleExoPlayer.CurrentPosition);
                    i.PutExtra(VideoPlayer.TotalDuration, _simpleExoPlayer.Duration);
                    SetResult(Result.Ok, i);
                }

                if (MessageHandler != null)
                {
                    try
                    {
                        Bundle data = new Bundle();
                        

                        Message msg;
                        // The local position is used whenever playback is not on remote media.
                        if (_castHelper == null || (!_castHelper.OnRemoteMedia))
                        {
                            msg = Message.Obtain(null, 3, _simpleExoPlayer != null ? _simpleExoPlayer.CurrentPosition : 0);
                            data.PutInt("playedDuration", _playedDuration);
                            msg.Data = data;
                            MessageHandler.SendMessage(msg);
                        }
                        else
                        {
                            msg = Message.Obtain(null, 3, _castHelper != null ? _castHelper.GetRemotePlayerCurrentPosition() : 0);
                            data.PutInt("playedDuration", _playedDuration);
                            msg.Data = data;
                            MessageHandler.SendMessage(msg);
                        }

                        // The same bundle is reused, already holding playedDuration; totalDuration
                        // is the local duration cast to int, or 0 when no local player exists, for
                        // example while casting.
                        Message progressMsg = Message.Obtain(null, 4, _playedDuration);
                        data.PutInt("playedDuration", _playedDuration);
                        data.PutInt("totalDuration", _simpleExoPlayer != null ? (int)_simpleExoPlayer.Duration : 0);
                        progressMsg.Data = data;
                        MessageHandler.SendMessage(progressMsg);
                    }
                    catch (Exception e)
                    {

                    }

                }

                ReleasePlayer();

                _castHelper?.Release();

                this.Finish();
            });
        }
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.DpadCenter)
            {
                // D-pad center shows the custom controller, and the key is still passed on to the
                // base handler.
                _ctrl?.ShowController();
            }

            return base.OnKeyDown(keyCode, e);
        }
        /// <summary>
        /// Counts a tick only when playback is active (remote state Playing, or local state ready
        /// with PlayWhenReady set), the position differs from the last tick and it is above 1000
        /// ms. Example with positions 0, 800, 1800, 2800: the ticks at 1800 and 2800 count and 800
        /// fails the 1000 test, so _playedDuration grows by 2. A seek also changes the position, so
        /// it counts one tick.
        /// </summary>
        void OnTick(object state)
        {
            RunOnUiThread(() =>
            {
                var remotePosition = _castHelper != null && _castHelper.OnRemoteMedia ? 
                (int)_castHelper.GetRemotePlayerCurrentPosition() :
                (_simpleExoPlayer != null ? (int)_simpleExoPlayer.CurrentPosition : 0);

                if (_castHelper != null && _castHelper.OnRemoteMedia)
                {
                    if (_castHelper.CastPlayerState == CastPlayerState.Playing)
                    {
                        if ((_oldDuration != remotePosition) && remotePosition > 1000)
                        {
                            _playedDuration += 1;
                        }
                    }
                    // _oldDuration is updated on every tick, even when paused, so resuming does
                    // not count the jump since the last active tick.
                    _oldDuration = remotePosition;
                }
                else
                {
                    if ((_simpleExoPlayer != null) && (_simpleExoPlayer.PlaybackState == Com.Google.Android.Exoplayer2.IPlayer.StateReady) && (_simpleExoPlayer.PlayWhenReady))
                    {
                        if ((_oldDuration != remotePosition) && remotePosition > 1000)
                        {
                            _playedDuration += 1;
                        }
                    }
                    _oldDuration = remotePosition;
                }
                
            });
        }

        /// <summary>
        /// Builds a fresh track selector on each call, creates a player and controller only when
        /// they are missing, prepares the source once per player, then seeks to playerPosition and
        /// attaches the player to the view. ReleasePlayer clears both the player and the
        /// controller, so a call after it rebuilds both.
        /// </summary>
        void PreparePlayer(bool playWhenReady)
        {
            Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter bandwidthMeter = new Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter();
            Com.Google.Android.Exoplayer2.Trackselection.ITrackSelectionFactory trackSelectionFactory = new Com.Google.Android.Exoplayer2.Trackselection.AdaptiveTrackSelection.Factory(bandwidthMeter);
            trackSelector = new Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector(trackSelectionFactory);
            Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector.Parameters trackSelectionParameters = new Com.Google.Android.Exoplayer2.Trackselection.DefaultTrackSelector.ParametersBuilder()
            .Build();
            trackSelector.SetParameters(trackSelectionParameters);
            lastSeenTrackGroupArray = null;

            if (_simpleExoPlayer == null)
            {
                _simpleExoPlayer = Com.Google.Android.Exoplayer2.ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
                _simpleExoPlayer.AddListener(this);
                playerNeedsPrepare = true;
            }
            if (_ctrl == null){
                // The controller is bound to the current player instance, so it must be rebuilt
                // whenever the player is, which ReleasePlayer ensures by clearing it.
                _ctrl = new ExoMediaController(this, _rlRoot, _simpleExoPlayer, _simpleExoPlayerView, "", "", "", "", true);
            }
            // The controller always gets the selector built in this call, since a new one replaces
            // the old on each call.
            _ctrl.TrackSelector = trackSelector;

            if (playerNeedsPrepare)
            {
                _simpleExoPlayer.Prepare(GetMediaSource());
                playerNeedsPrepare = false;
            }
            // The seek comes before PlayWhenReady, so playback starts from the saved position
            // rather than from 0.
            _simpleExoPlayer.SeekTo(playerPosition);
            _simpleExoPlayer.PlayWhenReady = playWhenReady;
            _simpleExoPlayerView.Player = _simpleExoPlayer;
        }

        /// <summary>
        /// Recomputes the content type from the URI, then picks the source: HLS over HTTP, or an
        /// extractor source reading from local storage or HTTP.
        /// </summary>
        Com.Google.Android.Exoplayer2.Source.IMediaSource GetMediaSource()
        {            
            if (!_contentUri.ToString().Contains("m3u8"))
            {
                _contentType = MediaContentType.Other;
            }
            else
            {
                _contentType = MediaContentType.Hls;
            }

            Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter bandwidthMeter = new Com.Google.Android.Exoplayer2.Upstream.DefaultBandwidthMeter();
            // The arguments after the bandwidth meter are the connect and read timeouts in
            // milliseconds and whether redirects between HTTP and HTTPS are followed.
            Com.Google.Android.Exoplayer2.Upstream.DefaultHttpDataSourceFactory dataSourceFactory = new
                Com.Google.Android.Exoplayer2.Upstream.DefaultHttpDataSourceFactory(
                    Com.Google.Android.Exoplayer2.Util.Util.GetUserAgent(this, "Workout"),
                    bandwidthMeter, 0, 0, true);


            Com.Google.Android.Exoplayer2.Upstream.DefaultDataSourceFactory localDataSourceFactory =
                new Com.Google.Android.Exoplayer2.Upstream.DefaultDataSourceFactory(this,
                    Com.Google.Android.Exoplayer2.Util.Util.GetUserAgent(this, "Workout"));

            switch (_contentType)
            {
                case MediaContentType.Hls:
                    return new Com.Google.Android.Exoplayer2.Source.Hls.HlsMediaSource(_contentUri, dataSourceFactory, null, null);
                case MediaContentType.Other:
                    var ext = new Com.Google.Android.Exoplayer2.Extractor.DefaultExtractorsFactory();
                    // A URI whose text contains the app's files directory path is treated as a
                    // downloaded file and read through the local data source factory.
                    if (_contentUri.ToString().Contains(this.FilesDir.AbsolutePath))
                    {
                        return new Com.Google.Android.Exoplayer2.Source.ExtractorMediaSource(_contentUri,
                            localDataSourceFactory,
                            ext, null, null);
                    }
                    return new Com.Google.Android.Exoplayer2.Source.ExtractorMediaSource(_contentUri,
                        dataSourceFactory,
                        ext, null, null);
                default:
                    return new Com.Google.Android.Exoplayer2.Source.Hls.HlsMediaSource(_contentUri, dataSourceFactory, null, null);

            }
        }

        /// <summary>
        /// Does nothing without a player. The position is read before Release because a released
        /// player can no longer be queried, so the next PreparePlayer resumes there.
        /// </summary>
        void ReleasePlayer()
        {
            if (_simpleExoPlayer == null)
                return;

            playerPosition = _simpleExoPlayer.CurrentPosition;
            _simpleExoPlayer.Release();
            _simpleExoPlayer = null;
            // Audio is abandoned through the controller before it is dropped, and the controller
            // is cleared so PreparePlayer creates a new one for the next player.
            _ctrl.AbandonAudio();
            _ctrl = null;
        }
        /// <summary>
        /// Runs when casting starts: the local player is released, its view hidden and the remote
        /// control layout shown in its place. Exceptions from these steps are caught and ignored.
        /// </summary>
        public void SetVideoUri()
        {
            try
            {
                _remoteMediaController = new RemoteMediaController(this, _rlRoot, _castHelper);
                ReleasePlayer();
                _simpleExoPlayerView.Visibility = ViewStates.Invisible;
                _rlMediaController.Visibility = ViewStates.Visible;

                if (_vidProgress != null)
                {
                    _vidProgress.Visibility = ViewStates.Gone;
                }
            }
            catch (Exception e)
            {
            }
        }

        #region Player' events

        public virtual void OnLoadingChanged(bool p0)
        {
        }

        public virtual void OnPlaybackParametersChanged(Com.Google.Android.Exoplayer2.PlaybackParameters p0)
        {
        }

        public virtual void OnPlayerError(Com.Google.Android.Exoplayer2.ExoPlaybackException p0)
        {
        }

        /// <summary>
        /// p1 is the playback state: buffering shows the spinner, ready hides it, and ended reports
        /// progress and closes the activity. The work is posted to the UI thread because it touches
        /// views.
        /// </summary>
        public void OnPlayerStateChanged(bool p0, int p1)
        {
            RunOnUiThread(() =>
            {
                switch (p1)
                {
                    case Com.Google.Android.Exoplayer2.IPlayer.StateBuffering:
                        _vidProgress.Visibility = ViewStates.Visible;

                        break;
                    case Com.Google.Android.Exoplayer2.IPlayer.StateEnded:
                        _vidProgress.Visibility = ViewStates.Gone;


                        if (MessageHandler != null)
                        {
                            Bundle data = new Bundle();
                            Message msg;
                            if (_castHelper == null || !_castHelper.OnRemoteMedia)
                            {
                                // What 2 carries the position as its object, with played seconds
                                // and total duration in the bundle, followed by a What 4 message.
                                msg = Message.Obtain(null, 2, _simpleExoPlayer != null ? _simpleExoPlayer.CurrentPosition : 0);
                                data.PutInt("playedDuration", _playedDuration);
                                data.PutInt("totalDuration", (int)_simpleExoPlayer.Duration);
                                msg.Data = data;
                                MessageHandler.SendMessage(msg);
                            }
                            else
                            {
                                msg = Message.Obtain(null, 2, _castHelper != null ? _castHelper.GetRemotePlayerCurrentPosition() : 0);
                                data.PutInt("playedDuration", _playedDuration);
                                data.PutInt("totalDuration", (int)_simpleExoPlayer.Duration);
                                msg.Data = data;
                                MessageHandler.SendMessage(msg);
                            }
                            Message progressMsg = Message.Obtain(null, 4, _playedDuration);
                            data.PutInt("playedDuration", _playedDuration);
                            data.PutInt("totalDuration", (int)_simpleExoPlayer.Duration);
                            progressMsg.Data = data;
                            MessageHandler.SendMessage(progressMsg);
                        }

                        Finish();

                        break;
                    case Com.Google.Android.Exoplayer2.IPlayer.StateReady:
                        _vidProgress.Visibility = ViewStates.Gone;
                        break;
                }
            });
        }

        public virtual void OnPositionDiscontinuity()
        {
        }

        public virtual void OnPositionDiscontinuity(int p0)
        {
        }

        public virtual void OnRepeatModeChanged(int p0)
        {
        }

        public virtual void OnSeekProcessed()
        {
        }

        public virtual void OnShuffleModeEnabledChanged(bool p0)
        {
        }

        public virtual void OnTimelineChanged(Com.Google.Android.Exoplayer2.Timeline p0, Java.Lang.Object p1)
        {
        }

        public virtual void OnTimelineChanged(Com.Google.Android.Exoplayer2.Timeline p0, Java.Lang.Object p1, int p2)
        {
        }

        public void OnTracksChanged(Com.Google.Android.Exoplayer2.Source.TrackGroupArray p0, Com.Google.Android.Exoplayer2.Trackselection.TrackSelectionArray p1)
        {
            // This is a reference comparison, so the track check runs once for each new track
            // group array the player reports.
            if (p0 != lastSeenTrackGroupArray)
            {
                Com.Google.Android.Exoplayer2.Trackselection.MappingTrackSelector.MappedTrackInfo mappedTrackInfo = trackSelector.CurrentMappedTrackInfo;
                if (mappedTrackInfo != null)
                {
                    int rendererType = mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.C.TrackTypeVideo);
                    int audioRendererType = mappedTrackInfo.GetTypeSupport(Com.Google.Android.Exoplayer2.C.TrackTypeAudio);

                    // The controller is asked to recheck track info only when the selector has
                    // mapped track info.
                    _ctrl.CheckTrackInfo();
                }
                lastSeenTrackGroupArray = p0;
            }
        }
        #endregion

        #region Implementation of iCastHelperStateListener
        /// <summary>
        /// When casting starts, the local player is released and the remote controls are shown
        /// through SetVideoUri.
        /// </summary>
        public void OnCastStarted()
        {
            SetVideoUri();

        }
        public virtual void OnCastPaused()
        {

        }

        /// <summary>
        /// If the remote playback finished, the activity closes. Otherwise local playback is
        /// restored paused at the remote position. The remote position is assigned after
        /// ReleasePlayer, because release overwrites playerPosition with the local one, and before
        /// PreparePlayer, which seeks to it.
        /// </summary>
        public void OnCastStopped(bool isCompleted)
        {
            RunOnUiThread(() =>
            {
                if (isCompleted)
                {
                    _vidProgress.Visibility = ViewStates.Gone;
                    Finish();
                }
                else
                {
                    _simpleExoPlayerView.Visibility = ViewStates.Visible;
                    _remoteMediaController?.DisposeController();

                    ReleasePlayer();

                    playerPosition = _castHelper.GetRemotePlayerCurrentPosition();
                    _castHelper?.Stop();
                    _rlMediaController.Visibility = ViewStates.Invisible;
                    PreparePlayer(false);

                }
            });
        }

        public long GetLocalPlayerPosition()
        {
            // Returns 0 while no local player exists, for example after casting has released it.
            return _simpleExoPlayer == null ? 0 : _simpleExoPlayer.CurrentPosition;
        }

        #endregion
    }
}
