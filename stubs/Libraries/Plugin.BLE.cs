// Stand-in for Plugin.BLE (not the program): the device and service contracts the app names.
namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IDevice { }
    public interface IService { }
}
