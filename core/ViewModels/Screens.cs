using System;
using System.Net.Http;
using FenveTro.MVVM.Services;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>Shown while the server is in maintenance.</summary>
    public class MaintenanceViewModel : BaseViewModel { }

    // Screens whose views come with later jobs; for now they are navigation targets.
    // Settings: the downloads limit (the view keeps it) and the commands to the screens behind it (in BaseViewModel).
    public class SettingsViewModel : BaseViewModel { }
    public class SupportViewModel : BaseViewModel { }

}
