// Stand-in for Plugin.BLE (not the program): the device and service contracts the app names.
namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IDevice { }
    public interface IService { }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class BleExceptionsNamespace { }
}
