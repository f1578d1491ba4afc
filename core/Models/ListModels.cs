using System.Collections.ObjectModel;

namespace FenveTro.MVVM.Models
{
    /// <summary>DDP TV videos by tag (GET api/ddptv).</summary>
    public class DdpTvModel
    {
        public ObservableCollection<CategorizedVideoResult> CategorizedVideos { get; set; } = new ObservableCollection<CategorizedVideoResult>();
    }

    /// <summary>Nutrition items by tag and the user's favourites (GET api/nutrition).</summary>
    public class NutritionIndexViewModel
    {
        public ObservableCollection<TaggedNutritionModel> CategorizedVideos { get; set; } = new ObservableCollection<TaggedNutritionModel>();
        public ObservableCollection<NutritionModel> Favorites { get; set; } = new ObservableCollection<NutritionModel>();
    }

    public class TaggedNutritionModel
    {
        public TagResult Tag { get; set; }
        public ObservableCollection<NutritionModel> Nutritions { get; set; } = new ObservableCollection<NutritionModel>();
    }

    /// <summary>Who may open a content item, by the user's role.</summary>
    public static class ContentAccess
    {
        public static bool CanWatch(bool subs, bool trial, bool expired) => SecurityContext.UserRoleType switch
        {
            "Subscriber" => subs,
            "Trial" => trial,
            "Expired" => expired,
            _ => true
        };
    }
}
