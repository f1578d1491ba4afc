using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>A DDP TV video: details, played time (for points) and its download.</summary>
    public class DdptvDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        readonly Stopwatch watch = new Stopwatch();

        public int Id { get; set; }
        public VideoDetailsModel TvDetails { get; private set; }
        // Seconds watched (the timer's and those reported by the full-screen player).
        public int PlayedDuration { get; set; }
        // The video's length in seconds.
        public long TotalDuration { get; set; }

        public void Prepare(int parameter) => Id = parameter;

        /// <summary>Loads the video (GET api/ddptv/{id}); a downloaded copy plays from its files. Blocks.</summary>
        public void GetVideoDetails(int id)
        {
            var details = Call<VideoDetailsModel>(HttpMethod.Get, "api/ddptv/" + id);
            if (details == null)
            {
                return;
            }
            int user = SecurityContext.UserId;
            var local = DBService.GetItem<DownloadedContent>(x => x.RemoteId == id && x.UserId == user && !x.IsWorkoutVideo);
            if (local != null)
            {
                details.UseLocal(local);
            }
            TvDetails = details;
        }

        public void StartTimer() => watch.Start();

        public void StopTimer()
        {
            watch.Stop();
            PlayedDuration += (int)watch.Elapsed.TotalSeconds;
            watch.Reset();
        }

        /// <summary>Reports the time watched (POST api/ddptv/{id}/watched); the server awards points through the points hub.</summary>
        public async Task CheckPointGain()
        {
            StopTimer();
            if (TvDetails == null || PlayedDuration <= 0)
            {
                return;
            }
            var body = new { PlayedDuration, TotalDuration };
            await Task.Run(() => Call<object>(HttpMethod.Post, "api/ddptv/" + TvDetails.Id + "/watched", body));
        }
    }

    /// <summary>A nutrition video: details, favourite and download.</summary>
    public class NutritionVideoDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        public int NutritionId { get; set; }
        public NutritionVideoModel NutritionVideo { get; private set; }

        public void Prepare(int parameter) => NutritionId = parameter;

        /// <summary>Loads the video (GET api/nutrition/{id}). Blocks.</summary>
        public void GetNutritionVideoDetails(int id)
        {
            var video = Call<NutritionVideoModel>(HttpMethod.Get, "api/nutrition/" + id);
            if (video == null)
            {
                return;
            }
            int user = SecurityContext.UserId;
            var local = DBService.GetItem<NutritionDownloadedContent>(x => x.RemoteId == id && x.UserId == user);
            if (local != null)
            {
                video.IsDownloaded = true;
                video.VideoUrl = video.DownloadUrl = local.VideoPath;
            }
            NutritionVideo = video;
        }

        /// <summary>Adds or removes the video from the favourites (POST api/nutrition/{id}/favorite). Blocks.</summary>
        public IMvxCommand ToggleFavoriteCommand => new MvxCommand(() =>
        {
            if (NutritionVideo == null) return;
            var answer = Call<FavoriteAnswer>(HttpMethod.Post, "api/nutrition/" + NutritionVideo.Id + "/favorite");
            if (answer != null)
            {
                NutritionVideo.IsFavorite = answer.IsFavorite;
                RaisePropertyChanged(nameof(NutritionVideo));
            }
        });

        class FavoriteAnswer
        {
            public bool IsFavorite { get; set; }
        }
    }

    public class NutritionDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        public int NutritionId { get; set; }
        public NutritionRecipeModel NutritionRecipe { get; private set; }

        public void Prepare(int parameter) => NutritionId = parameter;

        /// <summary>Loads the recipe (GET api/nutrition/{id}); a downloaded one reads its files. Blocks.</summary>
        public void GetRecipeDetails(int id)
        {
            var recipe = Call<NutritionRecipeModel>(HttpMethod.Get, "api/nutrition/" + id);
            if (recipe == null)
            {
                return;
            }
            int user = SecurityContext.UserId;
            var local = DBService.GetItem<NutritionDownloadedContent>(x => x.RemoteId == id && x.UserId == user);
            if (local != null)
            {
                recipe.IsDownloaded = true;
                recipe.InstructionsUrl = local.InstructionsPath;
                recipe.NutritionUrl = local.FactsPath;
                recipe.VideoUrl = string.IsNullOrEmpty(local.VideoPath) ? recipe.VideoUrl : local.VideoPath;
            }
            NutritionRecipe = recipe;
        }
    }

    public class NutritionPdfDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        public int NutritionId { get; set; }
        public NutritionPdfModel NutritionPdf { get; set; }

        public void Prepare(int parameter) => NutritionId = parameter;
    }
}
