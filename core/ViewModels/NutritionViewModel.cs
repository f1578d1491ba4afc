/*
 * Loads the nutrition items grouped by tag together with the favourites, and runs text searches.
 * Every loaded or found item gets NutritionVM pointing back to this view model, so an item can
 * reach the detail commands. Those commands come from Show, which navigates to a detail view model
 * with an item id. When a call fails, the earlier contents and search results stay as they were.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using FenveTro.MVVM.Models;
using MvvmCross.Commands;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>Nutrition: the items by tag with the favourites, the search, and the details by kind.</summary>
    public class NutritionViewModel : BaseViewModel
    {
        NutritionIndexViewModel nutritionContents = new NutritionIndexViewModel();
        ObservableCollection<NutritionModel> searchNutritions = new ObservableCollection<NutritionModel>();
        string searchText;

        public NutritionIndexViewModel NutritionContents { get => nutritionContents; set => SetProperty(ref nutritionContents, value); }
        public ObservableCollection<NutritionModel> SearchNutritions { get => searchNutritions; set => SetProperty(ref searchNutritions, value); }
        public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }

        // The item the detail commands open (a deep link); a list item passes itself instead.
        public int NutritionId { get; set; }

        public IMvxCommand<NutritionModel> ShowNutritionVideo => Show<NutritionVideoDetailsViewModel>();
        public IMvxCommand<NutritionModel> ShowNutritionRecipe => Show<NutritionDetailsViewModel>();
        public IMvxCommand<NutritionModel> ShowNutritionPdf => Show<NutritionPdfDetailsViewModel>();

        IMvxCommand<NutritionModel> Show<TViewModel>() where TViewModel : BaseViewModel, MvvmCross.ViewModels.IMvxViewModel<int> =>
            new MvxCommand<NutritionModel>(item =>
            {
                // A null item leaves NutritionId unchanged, so a deep link set beforehand is the
                // one opened. A non-null item overwrites it, so a later null call reopens the last
                // item shown.
                if (item != null) NutritionId = item.Id;
                NavigationService.Navigate<TViewModel, int>(NutritionId);
            });

        /// <summary>Searches for SearchText (GET api/nutrition/search); empty text clears it. Blocks.</summary>
        public IMvxCommand SearchNutritionCommand => new MvxCommand(() =>
        {
            // Blank or whitespace-only text clears the results and the error flag without asking
            // the server.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                HasException = false;
                SearchNutritions = new ObservableCollection<NutritionModel>();
                return;
            }
            // The text is trimmed and then escaped, so "egg & ham" is sent as egg%20%26%20ham and
            // the & does not split the query.
            var found = Call<ObservableCollection<NutritionModel>>(HttpMethod.Get, "api/nutrition/search?text=" + Uri.EscapeDataString(SearchText.Trim()));
            if (found != null)
            {
                foreach (var item in found) item.NutritionVM = this;
                SearchNutritions = found;
            }
        });

        /// <summary>Loads the items (GET api/nutrition). Blocks.</summary>
        public void GetNutritionContents()
        {
            var result = Call<NutritionIndexViewModel>(HttpMethod.Get, "api/nutrition");
            if (result == null)
            {
                return;
            }
            // The back-references are set before the assignment, so views bound to
            // NutritionContents see them when the change is raised.
            foreach (var item in result.CategorizedVideos.SelectMany(c => c.Nutritions).Concat(result.Favorites)) item.NutritionVM = this;
            NutritionContents = result;
        }
    }
}
