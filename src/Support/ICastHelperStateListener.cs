namespace FenveTro.Android.Support
{
    /// <summary>
    /// Provides callback methods home-yoga-and-fitness side so it can start, stop the Chromecast player
    /// pause the Local Media and mark a programme as complete.
    /// </summary>
    public interface ICastHelperStateListener
    {
        /// <summary>
        /// Callback for when Chromecast media begins to play.
        /// </summary>
        void OnCastStarted();
        /// <summary>
        /// Callback for when Chromecast state changes from playing to pause.
        /// </summary>
        void OnCastPaused();
        /// <summary>
        /// Callback for when Chromecast media has been stopped.
        /// </summary>
        /// <param name="isCompleted">If true then the programme that was being played is marked as complete.</param>
        void OnCastStopped(bool isCompleted);
        /// <summary>
        /// Gets the current position of the Local Media
        /// </summary>
        long GetLocalPlayerPosition();
    }
}
