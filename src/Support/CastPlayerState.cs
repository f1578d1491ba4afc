namespace FenveTro.Android.Support
{
    /// <summary>
    /// Idle covers the state where the video is neither playing nor paused.
    /// </summary>
    public enum CastPlayerState
    {
        Idle,
        /// <summary>
        /// The chromecast video being streamed is paused
        /// </summary>
        Paused,
        /// <summary>
        /// The chromecast video being streamed is playing
        /// </summary>
        Playing,
    }
}
