namespace FenveTro.MVVM.ViewModels.BluetoothDevices
{
    // ChangePasswordView names this namespace in its usings and uses nothing from it.
    internal static class NamespaceMarker { }
}
