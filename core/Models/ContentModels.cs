/*
 * Models for the workout, DDP TV and nutrition lists and details, filled from JSON. A list item
 * holds a JsonIgnore link to its list's view model, so its ShowDetailCommand can run that view
 * model's detail command; when ContentAccess refuses the user's role, it publishes an AlertMessage
 * instead. Detail models record a download as a database row keyed by remote id and user, then
 * switch their own URLs to the local paths so later playback uses the files. The nutrition kinds
 * share the base Store, which fills the common columns and takes a callback that adds each kind's
 * own paths before the single save.
 */
using System;
using System.Collections.ObjectModel;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;

namespace FenveTro.MVVM.Models
{
    /// <summary>Answer of GET api/workouts: the workouts by tag and the user's favourites.</summary>
    public class AllWorkoutsResult
    {
        /// <summary>
        /// Both lists start empty, so when the JSON leaves a property out it stays an empty
        /// collection rather than null.
        /// </summary>
        public ObservableCollection<CategorizedVideoResult> CategorizedVideos { get; set; } = new ObservableCollection<CategorizedVideoResult>();
        public ObservableCollection<VideoResult> Favorites { get; set; } = new ObservableCollection<VideoResult>();
    }

    public class CategorizedVideoResult
    {
        public TagResult Tag { get; set; }
        public ObservableCollection<VideoResult> Videos { get; set; } = new ObservableCollection<VideoResult>();
    }

    public class TagResult : ViewModelWithOrdinal
    {
        public int Id { get; set; }
        public string Name { get; set; }
        // Shown in the user's list (a custom list's item can be turned off).
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Null when Name is null, because of the ?. operator.
        /// </summary>
        public string FormattedName => Name?.ToUpperInvariant();
    }

    public class VideoResult : IViewPermissions
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// In seconds, the unit Formatting.Duration expects.
        /// </summary>
        public int Duration { get; set; }
        public int? Difficulty { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsWeeklyGuide { get; set; }
        public bool SubsCanSee { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool ExpCanSee { get; set; }
        public bool ExpCanWatch { get; set; }
        public bool TrialCanSee { get; set; }
        public bool TrialCanWatch { get; set; }
        public string CreatedOn { get; set; }
        public string Timestamp { get; set; }
        // The list's view model (workouts or DDP TV), for the item's commands.
        [JsonIgnore] public WorkoutsViewModel VideosVM { get; set; }
        [JsonIgnore] public DdptvViewModel DdpTvVM { get; set; }

        /// <summary>Opens the video's details, or asks to subscribe when the user's role may not watch it.</summary>
        [JsonIgnore] public IMvxCommand ShowDetailCommand => new MvxCommand(() =>
        {
            // ContentAccess.CanWatch gets the flags in the order subscriber, trial, expired and
            // picks one by the signed-in role; any other role may always watch. The access check
            // runs first. If both view models are set, DDP TV wins. If neither is set and access
            // is allowed, the command does nothing. Each read of ShowDetailCommand builds a new
            // MvxCommand.
            if (!ContentAccess.CanWatch(SubsCanWatch, TrialCanWatch, ExpCanWatch))
            {
                // The alert carries this item as sender and the current role, so whoever handles
                // it knows which role was refused.
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new AlertMessage(this, SecurityContext.UserRoleType));
            }
            else if (DdpTvVM != null)
            {
                DdpTvVM.ShowDDPTvDetail.Execute(this);
            }
            else if (VideosVM != null)
            {
                // The id is set before either command runs, so it is already on the view model
                // when the command executes. IsWeeklyGuide picks between the weekly-guide and
                // workout detail commands, and both run without a parameter.
                VideosVM.SelectedVideoId = Id;
                (IsWeeklyGuide ? VideosVM.ShowWeeklyGuideDetail : VideosVM.ShowWorkoutDetail).Execute();
            }
        });

        public string FormattedTitle => Title?.ToUpperInvariant();
        /// <summary>
        /// Duration 125 gives "2:05"; 3725 gives "1:02:05".
        /// </summary>
        public string FormattedDuration => Formatting.Duration(Duration);
    }

    /// <summary>A workout or DDP TV video's details; once downloaded its URLs point to the local files.</summary>
    public class VideoDetailsModel : IViewPermissions
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Instructor { get; set; }
        public int Duration { get; set; }
        public int? Difficulty { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string LowVideoUrl { get; set; }
        public string LowVideoPreviewUrl { get; set; }
        public string DownloadUrl { get; set; }
        public string DownloadPreviewUrl { get; set; }
        /// <summary>
        /// Copied into the download row's Size column by StoreInternally.
        /// </summary>
        public long ContentSize { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsDownloaded { get; set; }
        public bool SubsCanSee { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool ExpCanSee { get; set; }
        public bool ExpCanWatch { get; set; }
        public bool TrialCanSee { get; set; }
        public bool TrialCanWatch { get; set; }
        // Workouts: the intro can be skipped to QuickStartDuration (seconds); the preview clip of the details screen.
        public bool HasQuickStart { get; set; }
        public int QuickStartDuration { get; set; }
        public string MobileVideoPreviewUrl { get; set; }

        public string FormattedTitle => Title?.ToUpperInvariant();
        public string FormattedDuration => Formatting.Duration(Duration);

        /// <summary>Records the downloaded files (paths) for the signed-in user and plays from them from now on.</summary>
        public void StoreInternally(string previewPath, string videoPath, string thumbnailPath, bool isWorkoutVideo)
        {
            // The database service is resolved from the IoC container on every call, not held by
            // the model.
            var db = Mvx.IoCProvider.Resolve<IDatabaseService>();
            // The predicate below captures these locals rather than this object's properties, so
            // it compares against fixed values.
            int id = Id, user = SecurityContext.UserId;
            // A row is found by remote id, user and the workout flag together. So one item
            // downloaded by two users, or once as a workout and once as DDP TV, gives separate
            // rows, while a second download of the same item updates the existing row instead of
            // adding one.
            var row = db.GetItem<DownloadedContent>(x => x.RemoteId == id && x.UserId == user && x.IsWorkoutVideo == isWorkoutVideo) ?? new DownloadedContent();
            row.RemoteId = Id;
            row.UserId = user;
            row.IsWorkoutVideo = isWorkoutVideo;
            row.Title = Title;
            // The ImageUrl column gets the local thumbnail path, not the remote image URL.
            row.ImageUrl = thumbnailPath;
            row.VideoPath = videoPath;
            row.PreviewPath = previewPath;
            row.Size = ContentSize;
            // Saves the favourite state as it stands at download time.
            row.FavoriteForUser = IsFavorite;
            row.Difficulty = Difficulty;
            row.SubsCanSee = SubsCanSee; row.SubsCanWatch = SubsCanWatch;
            row.ExpCanSee = ExpCanSee; row.ExpCanWatch = ExpCanWatch;
            row.TrialCanSee = TrialCanSee; row.TrialCanWatch = TrialCanWatch;
            // UTC, so the stored time does not depend on the device's time zone.
            row.DownloadedOn = DateTime.UtcNow;
            db.InsertUpdateItem(row);
            // Called after the save, so the model switches to the local files only once the row
            // has been written.
            UseLocal(row);
        }

        /// <summary>
        /// VideoUrl and DownloadUrl both become the row's video path and DownloadPreviewUrl its
        /// preview path; MobileVideoUrl, LowVideoUrl and the other preview URLs keep their values.
        /// </summary>
        internal void UseLocal(DownloadedContent row)
        {
            IsDownloaded = true;
            VideoUrl = DownloadUrl = row.VideoPath;
            DownloadPreviewUrl = row.PreviewPath;
        }
    }

    /// <summary>A nutrition item (GET api/nutrition/{id}); the three kinds keep their own files.</summary>
    public class NutritionModel
    {
        public int Id { get; set; }
        public NutritionType NutritionType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int Duration { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsLiked { get; set; }
        public bool IsDownloaded { get; set; }
        public bool SubsCanSee { get; set; }
        public bool SubsCanWatch { get; set; }
        public bool ExpCanSee { get; set; }
        public bool ExpCanWatch { get; set; }
        public bool TrialCanSee { get; set; }
        public bool TrialCanWatch { get; set; }
        // The list's view model, for the item's command.
        [JsonIgnore] public NutritionViewModel NutritionVM { get; set; }

        /// <summary>Opens the item's details by its kind, or asks to subscribe when the user's role may not open it.</summary>
        [JsonIgnore] public IMvxCommand ShowDetailCommand => new MvxCommand(() =>
        {
            // The same access check as for videos. Recipe opens ShowNutritionRecipe, Pdf opens
            // ShowNutritionPdf, and every other type opens ShowNutritionVideo, each getting this
            // model as parameter. Without NutritionVM nothing happens.
            if (!ContentAccess.CanWatch(SubsCanWatch, TrialCanWatch, ExpCanWatch))
            {
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new AlertMessage(this, SecurityContext.UserRoleType));
            }
            else if (NutritionVM != null)
            {
                (NutritionType == NutritionType.Recipe ? NutritionVM.ShowNutritionRecipe
                    : NutritionType == NutritionType.Pdf ? NutritionVM.ShowNutritionPdf : NutritionVM.ShowNutritionVideo).Execute(this);
            }
        });

        public string FormattedTitle => Title?.ToUpperInvariant();
        public string FormattedDuration => Formatting.Duration(Duration);

        /// <summary>
        /// The row is keyed by remote id and user only, so each nutrition item has one row per user
        /// whatever its kind. The common columns are set first. The callback then adds the kind's
        /// own paths and may overwrite any column, and a single InsertUpdateItem writes everything.
        /// Returns the saved row.
        /// </summary>
        protected NutritionDownloadedContent Store(Action<NutritionDownloadedContent> fill)
        {
            var db = Mvx.IoCProvider.Resolve<IDatabaseService>();
            int id = Id, user = SecurityContext.UserId;
            var row = db.GetItem<NutritionDownloadedContent>(x => x.RemoteId == id && x.UserId == user) ?? new NutritionDownloadedContent();
            row.RemoteId = Id;
            row.UserId = user;
            row.NutritionType = NutritionType;
            row.Title = Title;
            row.FavoriteForUser = IsFavorite;
            row.SubsCanSee = SubsCanSee; row.SubsCanWatch = SubsCanWatch;
            row.ExpCanSee = ExpCanSee; row.ExpCanWatch = ExpCanWatch;
            row.TrialCanSee = TrialCanSee; row.TrialCanWatch = TrialCanWatch;
            row.DownloadedOn = DateTime.UtcNow;
            fill(row);
            db.InsertUpdateItem(row);
            // Set only after the save; if the write throws, the model is not marked downloaded.
            IsDownloaded = true;
            // Keeps the remote image when the callback stored no thumbnail path (null); an empty
            // string still replaces it.
            ImageUrl = row.ImageUrl ?? ImageUrl;
            return row;
        }
    }

    public class NutritionVideoModel : NutritionModel
    {
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string LowVideoUrl { get; set; }
        public string DownloadUrl { get; set; }
        public long Size { get; set; }

        public void StoreInternally(string previewPath, string videoPath, string thumbnailPath)
        {
            // Stores the local video, the thumbnail and this model's Size.
            Store(r => { r.VideoPath = videoPath; r.ImageUrl = thumbnailPath; r.Size = Size; });
            // After the save, both the streaming URL and the download URL point to the local video
            // file.
            VideoUrl = DownloadUrl = videoPath;
        }
    }

    public class NutritionRecipeModel : NutritionModel
    {
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string LowVideoUrl { get; set; }
        public long Size { get; set; }
        // The picture shown in the right tab (instructions or nutrition facts).
        [JsonIgnore] public string TabImageUrl { get; set; }
        public string InstructionsUrl { get; set; }
        public string NutritionUrl { get; set; }

        public void StoreInternally(string instructionsPath, string videoPath, string thumbnailPath, string factsPath)
        {
            // All four paths go into the one row, including null ones.
            Store(r => { r.InstructionsPath = instructionsPath; r.VideoPath = videoPath; r.ImageUrl = thumbnailPath; r.FactsPath = factsPath; });
            // The instructions and facts URLs switch to the local paths unconditionally.
            InstructionsUrl = instructionsPath;
            NutritionUrl = factsPath;
            // A recipe may come without a video, so VideoUrl keeps its remote value unless a local
            // path was given.
            if (!string.IsNullOrEmpty(videoPath)) VideoUrl = videoPath;
        }
    }

    public class NutritionPdfModel : NutritionModel
    {
        public string PdfUrl { get; set; }
        // The downloaded file's path (empty: the PDF is read from Content).
        [JsonIgnore] public string VideoUrl { get; set; }
        // The PDF itself (from the server when the details load).
        [JsonIgnore] public byte[] Content { get; set; }

        public void StoreInternally(string previewPath, string pdfPath, string thumbnailPath)
        {
            // Only the PDF path and the thumbnail go into the row.
            Store(r => { r.PdfPath = pdfPath; r.ImageUrl = thumbnailPath; });
            VideoUrl = pdfPath;
        }
    }
}
