using System;
using System.Net.Http;
using FenveTro.MVVM.Services;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>Shown while the server is in maintenance.</summary>
    public class MaintenanceViewModel : BaseViewModel { }

    // Settings: the downloads limit (the view keeps it) and the commands to the screens behind it (in BaseViewModel).
    // Support: its view opens its own links; the commands to the other screens are in BaseViewModel.
    public class SettingsViewModel : BaseViewModel { }
    public class SupportViewModel : BaseViewModel { }

}
