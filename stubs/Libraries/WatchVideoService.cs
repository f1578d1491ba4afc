// Stand-in for the WatchVideoService namespace (not the program): the app only names it in a using; an internal type is needed for the namespace to exist in a referenced assembly.
namespace WatchVideoService
{
    internal static class WatchVideoServiceNamespace { }
}
