using System.Collections.ObjectModel;
using FenveTro.MVVM.Models;

namespace FenveTro.MVVM.Services.Interfaces
{
    /// <summary>A video list that searches its server (DDP TV).</summary>
    public interface IVideoSearch
    {
        ObservableCollection<VideoResult> SearchWorkouts { get; }
        void Search(string text);
    }
}
