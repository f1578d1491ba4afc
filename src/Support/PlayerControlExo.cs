/*
 * Adapts an ExoPlayer instance to Android's MediaController.IMediaPlayerControl interface, so the
 * stock MediaController widget can show progress and drive play, pause and seek. Each member
 * forwards to the wrapped Player, which is read on every call and can be replaced through its
 * public setter.
 */
using Android.Widget;
using Com.Google.Android.Exoplayer2;

namespace FenveTro.Android.Support
{
    public class PlayerControlExo : Java.Lang.Object, MediaController.IMediaPlayerControl
    {
        public SimpleExoPlayer Player { get; set; }

        public PlayerControlExo(SimpleExoPlayer player)
        {
            this.Player = player;
        }

        public int AudioSessionId
        {
            get { return Player.AudioSessionId; }
        }

        public int BufferPercentage
        {
            get { return Player.BufferedPercentage; }
        }

        /// <summary>
        /// ExoPlayer reports times in milliseconds as long values; they are narrowed to int for the
        /// interface.
        /// </summary>
        public int CurrentPosition
        {
            get { return (int)Player.CurrentPosition; }
        }

        public int Duration
        {
            get { return (int)Player.Duration; }
        }

        /// <summary>
        /// Reflects the play-when-ready flag, so it stays true while the player buffers with
        /// playback requested.
        /// </summary>
        public bool IsPlaying
        {
            get { return Player.PlayWhenReady; }
        }

        /// <summary>
        /// Pausing and seeking in both directions are reported as available regardless of the
        /// player's state.
        /// </summary>
        public bool CanPause()
        {
            return true;
        }

        public bool CanSeekBackward()
        {
            return true;
        }

        public bool CanSeekForward()
        {
            return true;
        }

        /// <summary>
        /// Pausing and starting only flip the play-when-ready flag, leaving the position where it
        /// is.
        /// </summary>
        public void Pause()
        {
            Player.PlayWhenReady = false;
        }

        public void SeekTo(int pos)
        {
            Player.SeekTo(pos);
        }

        public void Start()
        {
            Player.PlayWhenReady = true;
        }
    }
}
