using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;
using MvvmCross.Commands;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The workouts by tag with the user's favourites, and the search.</summary>
    public class WorkoutsViewModel : BaseViewModel
    {
        AllWorkoutsResult allWorkouts = new AllWorkoutsResult();
        ObservableCollection<VideoResult> searchWorkouts = new ObservableCollection<VideoResult>();
        string searchText;

        public AllWorkoutsResult AllWorkouts { get => allWorkouts; set => SetProperty(ref allWorkouts, value); }
        public ObservableCollection<VideoResult> SearchWorkouts { get => searchWorkouts; set => SetProperty(ref searchWorkouts, value); }

        // The workout a command opens (a list item, a deep link).
        public int SelectedVideoId { get; set; }

        public IMvxCommand ShowWorkoutDetail => new MvxCommand(() => NavigationService.Navigate(new VideosDetailViewModel { VideoId = SelectedVideoId, PreviousSection = "Workouts" }));
        public IMvxCommand ShowWeeklyGuideDetail => new MvxCommand(() => NavigationService.Navigate(new VideosDetailViewModel { VideoId = SelectedVideoId, PreviousSection = "Workouts", IsWeeklyGuide = true }));
        public IMvxCommand StartCustomWorkout => new MvxCommand(() => NavigationService.Navigate<CustomVideoDetailViewModel>());
        // EDIT: the pop-up that orders the workout categories and turns them on or off.
        public IMvxCommand EditCategoriesCommand => new MvxCommand(() => NavigationService.Navigate<PopupCategoryViewModel, UserTagOrderFor>(UserTagOrderFor.Workout));

        /// <summary>Loads the workouts (GET api/workouts). Blocks.</summary>
        public void GetVideos()
        {
            var result = Call<AllWorkoutsResult>(HttpMethod.Get, "api/workouts");
            if (result == null)
            {
                return;
            }
            foreach (var video in result.CategorizedVideos.SelectMany(c => c.Videos).Concat(result.Favorites))
            {
                video.VideosVM = this;
            }
            AllWorkouts = result;
        }

        /// <summary>The search box's text; emptied (its X), the search is cleared.</summary>
        public string SearchText { get => searchText; set { searchText = value; if (string.IsNullOrWhiteSpace(value)) Search(value); } }

        /// <summary>Workouts whose title has the text (GET api/workouts/search); empty text clears the search. Blocks.</summary>
        public void Search(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                HasException = false;
                SearchWorkouts = new ObservableCollection<VideoResult>();
                return;
            }
            var found = Call<ObservableCollection<VideoResult>>(HttpMethod.Get, "api/workouts/search?text=" + Uri.EscapeDataString(text.Trim()));
            if (found != null)
            {
                foreach (var video in found) video.VideosVM = this;
                SearchWorkouts = found;
            }
        }
    }
}
