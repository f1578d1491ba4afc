/*
 * Backs the stats and progress-picture screens. Score, weekly chart and per-workout models are
 * plain data, while the picture models carry their own commands and reach the platform through
 * messenger messages to pick, take, show or confirm deleting a picture. UploadPicture posts new
 * bytes and puts the stored picture at the front of its position. After the position list is
 * deserialized, Link has to run so each picture has its Parent, because deletion removes a picture
 * through that link. Picture bytes are fetched lazily by GetContentAsync and kept in Content, with
 * IsLoaded set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Services;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.Models
{
    public class ScoreModel
    {
        public decimal TotalPoints { get; set; }
        // The points of the next prize, and the points just earned when a prize was reached.
        public decimal NextRewardPoint { get; set; }
        public decimal NewEarnedRewardPoint { get; set; }
        public int UserRank { get; set; }
        public int RankListCount { get; set; }
        public int RankPercentage { get; set; }
        public int CaloriesBurned { get; set; }
        public int Consistency { get; set; }
    }

    public class DiabetesTypeModel
    {
        public int DiabetesType { get; set; }
    }

    public class WeeklyDataModel
    {
        // Weeks since the user joined (0 is the first).
        public string Week { get; set; }
        public double Data { get; set; }
    }

    public class WorkoutAllStatsModel
    {
        public List<WeeklyDataModel> WeeklyCaloriesBurned { get; set; } = new List<WeeklyDataModel>();
        public List<WeeklyDataModel> WeeklyAvgHeartRate { get; set; } = new List<WeeklyDataModel>();
        public List<WeeklyDataModel> WeeklyRatings { get; set; } = new List<WeeklyDataModel>();
    }

    public class StatsModel
    {
        public DateTime MemberSince { get; set; }
        // Totals of the listed workouts: count, hours played, points and bonus points.
        public int TotalWorkouts { get; set; }
        public double TotalHours { get; set; }
        public int TotalPoints { get; set; }
        public int TotalBonusPoints { get; set; }
        /// <summary>
        /// An unset (default) MemberSince shows as an empty string rather than a formatted minimum
        /// date. Otherwise the value is converted to local time and printed month/day/year with
        /// slashes, regardless of device culture.
        /// </summary>
        public string FormattedMemberSince => MemberSince == default ? "" : MemberSince.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        public List<WorkoutEntryModel> WorkoutEntries { get; set; } = new List<WorkoutEntryModel>();
        public WorkoutAllStatsModel WorkoutAllStats { get; set; } = new WorkoutAllStatsModel();
    }

    /// <summary>One logged workout: totals, zones (percent) and its heart rate readings.</summary>
    public class WorkoutStatsModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime? CompletedOn { get; set; }
        /// <summary>
        /// A null CompletedOn yields an empty string.
        /// </summary>
        public string FormattedCompletedOn => CompletedOn?.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "";
        public int Points { get; set; }
        public int BonusPoints { get; set; }
        public int CaloriesBurned { get; set; }
        // Seconds.
        public int Duration { get; set; }
        public int? AvgHeartRate { get; set; }
        public int? PercentInZone { get; set; }
        public int? AboveZone { get; set; }
        public int? BelowZone { get; set; }
        public int? PercentCompleted { get; set; }
        public DateTime StartTime { get; set; }
        public List<HeartRateModel> WorkoutDetails { get; set; } = new List<HeartRateModel>();

        /// <summary>
        /// Negative seconds are clamped to zero. The format switches to hours at 3600, so 125 gives
        /// "02:05" and 3725 gives "1:02:05". The backslashes escape the colons, as TimeSpan custom
        /// formats require.
        /// </summary>
        public string FormatDuration(int seconds) =>
            TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(seconds >= 3600 ? "h\\:mm\\:ss" : "mm\\:ss", CultureInfo.InvariantCulture);

        /// <summary>Minutes from the start of the workout to the reading.</summary>
        public double CalculateDurationForHeartRate(DateTime time)
        {
            // The start is StartTime when it is set, else the earliest reading, else the reading
            // itself, which gives 0 minutes. A reading at 10:02:30 against a start of 10:00:00
            // gives 2.5, and readings before the start clamp to 0.
            var start = StartTime != default ? StartTime : WorkoutDetails.Count > 0 ? WorkoutDetails.Min(x => x.Time) : time;
            return Math.Max(0, (time - start).TotalMinutes);
        }
    }

    public class PositionModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class ProgressPicsModel
    {
        public ObservableCollection<PositionPictureModel> AllPositionPictures { get; set; } = new ObservableCollection<PositionPictureModel>();

        /// <summary>Sets each picture's Parent.</summary>
        public void Link()
        {
            // Parent is excluded from JSON, so after deserialization every picture has a null
            // Parent until this runs. Without it, DeletePictureCommand still deletes on the server
            // but leaves the picture in the list.
            foreach (var position in AllPositionPictures)
                foreach (var pic in position.Pictures)
                    pic.Parent = position;
        }
    }

    /// <summary>A body position (side, front, rear ...) and the user's pictures of it.</summary>
    public class PositionPictureModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// 15 * 1024 * 1024 is 15,728,640 bytes; IsImageFileSizeValid accepts a picture of exactly
        /// that size.
        /// </summary>
        public const int MaxFileSize = 15 * 1024 * 1024;
        /// <summary>
        /// CreateThumbnail passes this to ReduceProgressImageSize as its size argument, where full
        /// pictures use MaxPixelForProgressPic (1600).
        /// </summary>
        public const int ThumbnailPixels = 200;

        public PositionModel Position { get; set; }
        public ObservableCollection<ProgressPicModel> Pictures { get; set; } = new ObservableCollection<ProgressPicModel>();

        /// <summary>
        /// Resolved from the MvvmCross container on every access rather than cached, so the
        /// container must be set up before any command or method here runs.
        /// </summary>
        static IMvxMessenger Messenger => Mvx.IoCProvider.Resolve<IMvxMessenger>();

        /// <summary>
        /// Each read builds a fresh command. The message carries this position as both sender and
        /// payload.
        /// </summary>
        public IMvxCommand OpenImagePickerCommand => new MvxCommand(() => Messenger.Publish(new OpenImagePicker(this, this)));
        public IMvxCommand TakePhotoCommand => new MvxCommand(() => Messenger.Publish(new TakePhoto(this, this)));

        /// <summary>At most 15 MB; a larger picture is refused with a message to the screen.</summary>
        public bool IsImageFileSizeValid(byte[] image)
        {
            // A null array fails the check as well as an oversized one. On failure, a
            // CloseSessionMessage with 0 is published before returning false.
            if (image != null && image.Length <= MaxFileSize) return true;
            Messenger.Publish(new CloseSessionMessage(this, 0));
            return false;
        }

        public byte[] ReduceProgressImageSizeIfNecessary(byte[] image)
        {
            // Null and pictures of at most 2,097,152 bytes are returned as the same array,
            // untouched. Larger ones go to the picture service with the 1600-pixel limit.
            if (image == null || image.Length <= Constants.Defaults.MaxProgressPicBytes) return image;
            return Mvx.IoCProvider.Resolve<IPictureService>().ReduceProgressImageSize(image, Constants.Defaults.MaxPixelForProgressPic, 80);
        }

        /// <summary>
        /// Thumbnails are made from every non-null image, whatever its size; null stays null.
        /// </summary>
        public byte[] CreateThumbnail(byte[] image) =>
            image == null ? null : Mvx.IoCProvider.Resolve<IPictureService>().ReduceProgressImageSize(image, ThumbnailPixels, 70);

        /// <summary>Sends the picture; once stored it replaces the default picture of the position.</summary>
        public async void UploadPicture(byte[] image, byte[] thumbnail, int positionId)
        {
            // The true/false DetailOpenedMessage pair brackets the server call and is published
            // whether the call succeeds or not.
            Messenger.Publish(new DetailOpenedMessage(this, true));
            var reply = await Task.Run(() =>
            {
                // The call runs on a worker thread, and any exception becomes a null reply. Every
                // kind of failure therefore ends in the same error message below.
                try { return ApiClient.Send<ProgressPicModel>(HttpMethod.Post, "api/progresspics", new { PositionId = positionId, Content = image, Thumbnail = thumbnail }); }
                catch (Exception) { return null; }
            });
            Messenger.Publish(new DetailOpenedMessage(this, false));
            // On failure the picture list is left unchanged.
            if (reply == null || !reply.Ok || reply.Body == null)
            {
                Messenger.Publish(new ErrorOccuredMessage(this, true));
                return;
            }
            var pic = reply.Body;
            // The returned picture is given the local bytes and IsLoaded, so GetContentAsync will
            // not fetch them again. It is also given Parent, so its delete command can remove it
            // from this position.
            pic.Content = image;
            pic.IsLoaded = true;
            pic.Parent = this;
            // Default placeholder entries are copied to a list before removal, because removing
            // from the collection while enumerating it would throw. The new picture then goes
            // first.
            foreach (var d in Pictures.Where(p => p.IsDefault).ToList()) Pictures.Remove(d);
            Pictures.Insert(0, pic);
        }
    }

    /// <summary>A progress picture; Content is loaded on demand.</summary>
    public class ProgressPicModel : MvxNotifyPropertyChanged
    {
        bool isLoaded;
        byte[] content;

        public int Id { get; set; }
        public int PositionId { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// SetProperty raises PropertyChanged only when the value actually changes, so bound views
        /// refresh when content arrives.
        /// </summary>
        public bool IsLoaded { get => isLoaded; set => SetProperty(ref isLoaded, value); }
        public byte[] Content { get => content; set => SetProperty(ref content, value); }
        /// <summary>
        /// Kept out of JSON because it points back to the owning position; Link or UploadPicture
        /// sets it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public PositionPictureModel Parent { get; set; }

        static IMvxMessenger Messenger => Mvx.IoCProvider.Resolve<IMvxMessenger>();

        public IMvxCommand ShowInFullSizeCommand => new MvxCommand(() => Messenger.Publish(new ShowImageInFullSizeMessage(this, Id, PositionId)));
        public IMvxCommand OpenDialogCommand => new MvxCommand(() => Messenger.Publish(new OpenDialogMessage(this, Id)));

        /// <summary>Deletes the picture on the server and from its position (blocks).</summary>
        public IMvxCommand DeletePictureCommand => new MvxCommand(() =>
        {
            // Runs on the calling thread, so the caller waits for the server. A failed reply or
            // any exception publishes ErrorOccuredMessage and keeps the picture. The picture is
            // removed from Parent only on success, and nothing is removed when Parent is null.
            try
            {
                var reply = ApiClient.Send<object>(HttpMethod.Delete, "api/progresspics/" + Id);
                if (!reply.Ok) { Messenger.Publish(new ErrorOccuredMessage(this, true)); return; }
                Parent?.Pictures.Remove(this);
            }
            catch (Exception) { Messenger.Publish(new ErrorOccuredMessage(this, true)); }
        });

        /// <summary>Loads the picture from the server (once).</summary>
        public async void GetContentAsync()
        {
            // Default pictures have no server content and loaded pictures already have it, so both
            // return at once.
            if (IsLoaded || IsDefault) return;
            var reply = await Task.Run(() =>
            {
                try { return ApiClient.Send<object>(HttpMethod.Get, "api/progresspics/" + Id + "/content"); }
                catch (Exception) { return null; }
            });
            // Content and IsLoaded are set only for an OK reply with at least one byte. Otherwise
            // the picture stays unloaded, and a later call tries again.
            if (reply != null && reply.Ok && reply.Bytes.Length > 0)
            {
                Content = reply.Bytes;
                IsLoaded = true;
            }
        }
    }
}

namespace FenveTro.MVVM.Constants
{
    public static partial class Defaults
    {
        // Progress pictures: longest side in pixels, and the size above which they are reduced.
        public const int MaxPixelForProgressPic = 1600;
        /// <summary>
        /// 2 * 1024 * 1024 is 2,097,152 bytes, the size above which
        /// ReduceProgressImageSizeIfNecessary sends a picture to be reduced.
        /// </summary>
        public const int MaxProgressPicBytes = 2 * 1024 * 1024;
    }
}

namespace FenveTro.MVVM.Messages
{
    using FenveTro.MVVM.Models;

    public class OpenImagePicker : MvxMessage
    {
        public OpenImagePicker(object sender, PositionPictureModel position) : base(sender) { PositionPictureModel = position; }
        public PositionPictureModel PositionPictureModel { get; }
    }

    public class TakePhoto : MvxMessage
    {
        public TakePhoto(object sender, PositionPictureModel position) : base(sender) { PositionPictureModel = position; }
        public PositionPictureModel PositionPictureModel { get; }
    }

    // Asks to confirm the deletion of a picture.
    public class OpenDialogMessage : MvxMessage
    {
        /// <summary>
        /// Each constructor sets only its own property, so a deletion message has a null
        /// SelectedProgram and a program message has Id 0.
        /// </summary>
        public OpenDialogMessage(object sender, int id) : base(sender) { Id = id; }
        public int Id { get; }
        // Or: a program chosen in the program selection, to confirm.
        public OpenDialogMessage(object sender, SelectableProgramModel program) : base(sender) { SelectedProgram = program; }
        public SelectableProgramModel SelectedProgram { get; }
    }

    public class ShowImageInFullSizeMessage : MvxMessage
    {
        public ShowImageInFullSizeMessage(object sender, int id, int positionId) : base(sender) { Id = id; PositionId = positionId; }
        public int Id { get; }
        public int PositionId { get; }
    }
}

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The picture shown full size (SessionContext.SelectedProgressPic): saves it to the gallery.</summary>
    public class ProgressPicDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// Does nothing when no picture is selected or its content has not been loaded.
        /// </summary>
        public void DoSavePicCommand()
        {
            var pic = SessionContext.SelectedProgressPic;
            if (pic?.Content != null)
                Mvx.IoCProvider.Resolve<IPictureService>().SaveImageToGallery(pic.Content);
        }
    }
}
