using System;
using System.Net.Http;
using FenveTro.MVVM.Services;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>Shown while the server is in maintenance.</summary>
    public class MaintenanceViewModel : BaseViewModel { }

    // Screens whose views come with later jobs; for now they are navigation targets.
    public class MyProgramViewModel : BaseViewModel { }
    public class ScoreCardViewModel : BaseViewModel { }
    public class GuideViewModel : BaseViewModel { }
    // Settings: the downloads limit (the view keeps it) and the commands to the screens behind it (in BaseViewModel).
    public class SettingsViewModel : BaseViewModel { }
    public class SupportViewModel : BaseViewModel { }
    public class CustomVideoDetailViewModel : BaseViewModel { }
    public class WorkoutsWeekPopupViewModel : BaseViewModel { }

    /// <summary>A workout's details; the screen loads them with VideoId.</summary>
    public class VideosDetailViewModel : BaseViewModel
    {
        public int VideoId { get; set; }
        public int UserProgramVideoId { get; set; }
        public string PreviousSection { get; set; }
        public bool IsWeeklyGuide { get; set; }
    }

    public class LiveWorkoutDetailsViewModel : BaseViewModel
    {
        public int VideoId { get; set; }
    }

    public class ProgramSelectionViewModel : BaseViewModel
    {
        public bool IsFromDashboard { get; set; }
        public System.Collections.Generic.List<Models.ProgramModel> Programs { get; set; }
    }

    /// <summary>Shown when the program is finished; the parameter says it was opened from the dashboard.</summary>
    public class ChangeProgramViewModel : BaseViewModel, IMvxViewModel<bool>
    {
        public bool IsFromDashboard { get; set; }
        public void Prepare(bool parameter) => IsFromDashboard = parameter;
    }
}
