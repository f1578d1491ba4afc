/*
 * Connection state of a cast session: connected or disconnected.
 */
namespace FenveTro.Android.Support
{
    public enum CastState
    {
        Connected,
        Disconnected,
    }
}
