// Stand-in for Amazon Fling (Whisperplay) (not the program): the remote player contract the app names; no player is ever discovered.
namespace Com.Amazon.Whisperplay.Fling.Media.Controller
{
    public interface IRemoteMediaPlayer { }
}
