/*
 * Detail view models for DDP TV videos and for nutrition videos, recipes and PDFs. Prepare
 * receives the item's id. A blocking load method then fetches the item from the server. If the
 * current user has a download row for it, the load swaps the remote urls for local paths before
 * assigning the model, so the view is notified once with final values. The favourite and like
 * commands go through NutritionToggle, which posts to the server and copies both returned flags
 * onto the item. The DDP TV model also times playback and reports the seconds watched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>A DDP TV video: details, played time (for points) and its download.</summary>
    public class DdptvDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        /// <summary>
        /// Runs between StartTimer and StopTimer. Each stop folds its elapsed time into
        /// PlayedDuration and resets it, so several play and pause cycles add up.
        /// </summary>
        readonly Stopwatch watch = new Stopwatch();

        public int Id { get; set; }
        private VideoDetailsModel tvDetails;
        public VideoDetailsModel TvDetails { get => tvDetails; private set => SetProperty(ref tvDetails, value); }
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
            // The !IsWorkoutVideo test keeps a workout download that shares this remote id from
            // being used for this video.
            var local = DBService.GetItem<DownloadedContent>(x => x.RemoteId == id && x.UserId == user && !x.IsWorkoutVideo);
            if (local != null)
            {
                details.UseLocal(local);
            }
            // Assigned after the local swap, so the view never binds to remote urls that are
            // replaced a moment later.
            TvDetails = details;
        }

        public void StartTimer() => watch.Start();

        public void StopTimer()
        {
            watch.Stop();
            // Truncates to whole seconds: a run of 2.9 s adds 2, and a run under one second adds
            // 0.
            PlayedDuration += (int)watch.Elapsed.TotalSeconds;
            // Reset makes the next Start count from zero. Without it, the seconds already added
            // would be added again at the next stop.
            watch.Reset();
        }

        /// <summary>Reports the time watched (POST api/ddptv/{id}/watched); the server awards points through the points hub.</summary>
        public async Task CheckPointGain()
        {
            // Stopping first counts the current run before the check. With no seconds in total,
            // for example when the timer never started, nothing is sent.
            StopTimer();
            if (TvDetails == null || PlayedDuration <= 0)
            {
                return;
            }
            var body = new { PlayedDuration, TotalDuration };
            // Call blocks, so it runs on a pool thread while this method awaits it.
            await Task.Run(() => Call<object>(HttpMethod.Post, "api/ddptv/" + TvDetails.Id + "/watched", body));
        }
    }

    /// <summary>A nutrition video: details, favourite and download.</summary>
    public class NutritionVideoDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        public int NutritionId { get; set; }
        private NutritionVideoModel nutritionVideo;
        public NutritionVideoModel NutritionVideo { get => nutritionVideo; private set => SetProperty(ref nutritionVideo, value); }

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
                // Both urls point at the local file, so playing and downloading use the stored
                // copy.
                video.VideoUrl = video.DownloadUrl = local.VideoPath;
            }
            NutritionVideo = video;
        }

        /// <summary>Adds or removes the video from the favourites (POST api/nutrition/{id}/favorite). Blocks.</summary>
        public IMvxCommand ToggleFavoriteCommand => new MvxCommand(() => this.Toggle(NutritionVideo, "favorite", nameof(NutritionVideo)));
    }

    /// <summary>
    /// Shared by the nutrition video and recipe view models for both the favourite and the like
    /// toggle.
    /// </summary>
    static class NutritionToggle
    {
        // Flips the item's favourite or like on the server (POST api/nutrition/{id}/{what}) and keeps the answer. Blocks.
        internal static void Toggle(this BaseViewModel vm, NutritionModel item, string what, string property)
        {
            if (item == null) return;
            ApiClient.Reply<ToggleAnswer> reply = null;
            // A thrown send is swallowed here. It ends the same way as a reply that is not Ok:
            // answer stays null.
            try { reply = ApiClient.Send<ToggleAnswer>(HttpMethod.Post, "api/nutrition/" + item.Id + "/" + what); }
            catch (Exception) { }
            var answer = reply?.Ok == true ? reply.Body : null;
            // Set on every call, so a success clears an earlier failure flag. On failure the item
            // keeps its old flags.
            vm.HasException = answer == null;
            if (answer == null) return;
            // Both flags come from the server's answer, so a favourite toggle also refreshes the
            // like state.
            item.IsFavorite = answer.IsFavorite;
            item.IsLiked = answer.IsLiked;
            // The item changes in place and its reference stays the same. Raising the owning
            // property's name makes the view read it again.
            vm.RaisePropertyChanged(property);
        }

        class ToggleAnswer
        {
            public bool IsFavorite { get; set; }
            public bool IsLiked { get; set; }
        }
    }

    public class NutritionDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        public int NutritionId { get; set; }
        private NutritionRecipeModel nutritionRecipe;
        public NutritionRecipeModel NutritionRecipe { get => nutritionRecipe; private set => SetProperty(ref nutritionRecipe, value); }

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
                // The video path replaces both video urls only when present. Otherwise the remote
                // urls stay.
                if (!string.IsNullOrEmpty(local.VideoPath)) recipe.VideoUrl = recipe.MobileVideoUrl = local.VideoPath;
            }
            NutritionRecipe = recipe;
        }

        /// <summary>Adds or removes the recipe from the favourites. Blocks.</summary>
        public IMvxCommand ToggleFavoriteCommand => new MvxCommand(() => this.Toggle(NutritionRecipe, "favorite", nameof(NutritionRecipe)));

        /// <summary>Likes the recipe or takes the like back (POST api/nutrition/{id}/like).</summary>
        public IMvxCommand ToggleLikeCommand => new MvxCommand(() => Task.Run(() => this.Toggle(NutritionRecipe, "like", nameof(NutritionRecipe))));
    }

    public class NutritionPdfDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        public int NutritionId { get; set; }
        private NutritionPdfModel nutritionPdf;
        public NutritionPdfModel NutritionPdf { get => nutritionPdf; set => SetProperty(ref nutritionPdf, value); }

        public void Prepare(int parameter) => NutritionId = parameter;

        /// <summary>Loads the item (GET api/nutrition/{id}) and its PDF (a downloaded file, else GET api/nutrition/{id}/pdf). Blocks.</summary>
        public void GetNutritionPdfDetails(int id)
        {
            var pdf = Call<NutritionPdfModel>(HttpMethod.Get, "api/nutrition/" + id);
            if (pdf == null)
            {
                return;
            }
            int user = SecurityContext.UserId;
            var local = DBService.GetItem<NutritionDownloadedContent>(x => x.RemoteId == id && x.UserId == user);
            // A stored row is not enough; the PDF file must still exist, else the PDF is fetched
            // from the server again.
            if (local != null && File.Exists(local.PdfPath))
            {
                pdf.IsDownloaded = true;
                pdf.VideoUrl = local.PdfPath;
            }
            else
            {
                try
                {
                    var reply = ApiClient.Send<object>(HttpMethod.Get, "api/nutrition/" + id + "/pdf");
                    // A reply that is not Ok and a thrown send both leave HasException true.
                    HasException = !reply.Ok;
                    pdf.Content = reply.Bytes;
                }
                catch (Exception)
                {
                    HasException = true;
                }
                // Returns without assigning, so NutritionPdf keeps its earlier value when the PDF
                // could not be fetched.
                if (HasException) return;
            }
            // Reached with a local path or with bytes fetched from the server, never with a failed
            // fetch.
            NutritionPdf = pdf;
        }
    }
}
