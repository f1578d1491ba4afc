// Stand-in for Amazon In-App Purchasing (not the program): the app only names Com.Amazon.Device.Iap.Model in a using; an internal type is needed for the namespace to exist in a referenced assembly.
namespace Com.Amazon.Device.Iap.Model
{
    internal static class IapModelNamespace { }
}
