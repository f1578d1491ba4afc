// Stand-in for Xamarin.Auth (not the program): the app only names the namespace in a using; a type is needed for it to exist.
namespace Xamarin.Auth
{
    internal static class XamarinAuthNamespace { }
}
