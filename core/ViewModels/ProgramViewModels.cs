using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>An item of a list the user orders (program workouts by day, categories).</summary>
    public abstract class ViewModelWithOrdinal : MvxViewModel
    {
        public int Ordinal { get; set; }
    }

    public static class ProgramWeeks
    {
        // As strings.xml's dayoff, which SwapItems matches rest days by.
        public const string DayOff = "Day off";

        /// <summary>The date of a day (weekday, Sunday = 0) of a week (0-based): week 0 is the calendar week, Sunday first, of the program's start.</summary>
        public static DateTime DateOf(DateTime programStart, int week, int day) => programStart.Date.AddDays(7 * week + day - (int)programStart.DayOfWeek);

        /// <summary>Fills in the week: its number, label and start, each day without a workout as a rest day, ordinals by day.</summary>
        public static void Complete(ProgramListWeekModel week, DateTime programStart)
        {
            week.Number = week.WeekNumber;
            week.Name = "WEEK " + week.WeekNumber;
            week.ProgramCreatedOn = programStart;
            var all = week.ProgramVideos.ToList();
            for (int day = 0; day < 7; day++)
                if (!all.Any(v => v.Day == day))
                    all.Add(new ProgramListVideoModel { Day = day, WeekId = week.Id, WeekNumber = week.WeekNumber, VideoName = DayOff, IsCompleted = -1, IsSaved = true });
            var ordered = all.OrderBy(v => v.Day).ThenBy(v => v.Ordinal).ToList();
            foreach (var g in ordered.GroupBy(v => v.Day))
            {
                int i = 0;
                foreach (var v in g) { v.Ordinal = i++; v.ProgramCreatedOn = programStart; v.WeekNumber = week.WeekNumber; v.WeekId = week.Id; }
            }
            week.ProgramVideos = new ObservableCollection<ProgramListVideoModel>(ordered);
        }

        /// <summary>Stores a week's workouts (rest days left out) in their order: POST api/program/week.</summary>
        public static object SaveBody(int weekId, IEnumerable<ProgramListVideoModel> videos) => new
        {
            Id = weekId,
            ProgramVideos = videos.Where(v => v.IsCompleted != -1 && (v.VideoId ?? -1) > 0).OrderBy(v => v.Day).ThenBy(v => v.Ordinal)
                .Select(v => new { v.Id, VideoId = v.VideoId.Value, v.Day, v.Ordinal }).ToList()
        };
    }

    /// <summary>My program: the weeks of the user's program side by side.</summary>
    public class MyProgramViewModel : BaseViewModel
    {
        public UserProgramModel ProgramModel { get; private set; }

        /// <summary>Loads the program (GET api/program/my). Blocks.</summary>
        public void GetMyProgram()
        {
            var model = Call<UserProgramModel>(HttpMethod.Get, "api/program/my");
            if (model == null) return;
            foreach (var w in model.UserProgramWeeks) ProgramWeeks.Complete(w, model.CreatedOn);
            ProgramModel = model;
        }

        public void ShowProgramSelection() => NavigationService.Navigate<ProgramSelectionViewModel, object>(new { isFromDashboard = false });

        /// <summary>Opens the week to edit (id of the week).</summary>
        public void OpenPopup(int weekId) => NavigationService.Navigate(new WorkoutsWeekPopupViewModel { WeekId = weekId });
    }

    /// <summary>The first-visit explanation of My Program: seen once per user (api/program/infoseen).</summary>
    public class MyProgramInfoViewModel : BaseViewModel
    {
        class Seen { public bool IsSeen { get; set; } }

        public bool IsPopupSeen() => Call<Seen>(HttpMethod.Get, "api/program/infoseen")?.IsSeen ?? true;

        public bool MarkPopupSeen() => Call<Seen>(HttpMethod.Post, "api/program/infoseen", new { }) != null;
    }

    /// <summary>Edits one week of the program: add workouts to days, delete them, save.</summary>
    public class WorkoutsWeekPopupViewModel : BaseViewModel
    {
        static int lastWeekId;
        readonly List<MvxSubscriptionToken> tokens = new List<MvxSubscriptionToken>();
        int weekId;
        string search = "";
        ProgramListWeekModel programModel;

        public WorkoutsWeekPopupViewModel()
        {
            var messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            tokens.Add(messenger.Subscribe<ShouldUpdateViewMesage>(m => AddWorkout(m.Workout)));
            tokens.Add(messenger.Subscribe<ShouldCancelViewMesage>(m => { if (ProgramModel != null && m.WeekId == ProgramModel.Id) ProgramModel.ProgramVideos = new ObservableCollection<ProgramListVideoModel>(m.Week); }));
            tokens.Add(messenger.Subscribe<DeleteVideoMessage>(m => RemoveWorkout(m.Video)));
        }

        public int WeekId { get => weekId; set { weekId = value; if (value > 0) lastWeekId = value; } }

        public ProgramListWeekModel ProgramModel { get => programModel; set => SetProperty(ref programModel, value); }

        /// <summary>The workouts that can be added.</summary>
        public List<VideoResult> Videos { get; private set; } = new List<VideoResult>();

        /// <summary>Those whose title holds SearchStringForWorkouts.</summary>
        public List<VideoResult> VideosFiltered { get; private set; } = new List<VideoResult>();

        public string SearchStringForWorkouts
        {
            get => search;
            set
            {
                search = value ?? "";
                VideosFiltered = Videos.Where(v => (v.Title ?? "").ToUpperInvariant().Contains(search.ToUpperInvariant())).ToList();
            }
        }

        /// <summary>Loads the week (from api/program/my) and the workouts to pick from (api/workouts).</summary>
        public Task GetMyProgram() => Task.Run(() =>
        {
            if (WeekId <= 0) WeekId = lastWeekId;
            var program = Call<UserProgramModel>(HttpMethod.Get, "api/program/my");
            if (program == null) return;
            var week = program.UserProgramWeeks.FirstOrDefault(w => w.Id == WeekId) ?? program.UserProgramWeeks.FirstOrDefault();
            if (week == null) { HasException = true; return; }
            ProgramWeeks.Complete(week, program.CreatedOn);
            foreach (var v in week.ProgramVideos) v.IsEditing = true;
            WeekId = week.Id;
            var all = Call<AllWorkoutsResult>(HttpMethod.Get, "api/workouts");
            if (all == null) return;
            Videos = all.CategorizedVideos.SelectMany(c => c.Videos).GroupBy(v => v.Id).Select(g => g.First()).OrderBy(v => v.Title).ToList();
            VideosFiltered = Videos.ToList();
            ProgramModel = week;
        });

        void AddWorkout(ProgramListVideoModel workout)
        {
            if (ProgramModel == null || workout == null) return;
            var list = ProgramModel.ProgramVideos.Where(v => !(v.Day == workout.Day && v.IsCompleted == -1)).ToList();
            workout.IsEditing = true;
            // The picked row carries no length; the workout's is in the list it was picked from.
            workout.Duration = Videos.FirstOrDefault(v => v.Id == workout.VideoId)?.Duration ?? workout.Duration;
            list.Add(workout);
            Renumber(list);
        }

        void RemoveWorkout(ProgramListVideoModel workout)
        {
            if (ProgramModel == null || !ProgramModel.ProgramVideos.Contains(workout)) return;
            var list = ProgramModel.ProgramVideos.Where(v => v != workout).ToList();
            if (!list.Any(v => v.Day == workout.Day))
                list.Add(new ProgramListVideoModel { Day = workout.Day, WeekId = ProgramModel.Id, WeekNumber = ProgramModel.Number, VideoName = ProgramWeeks.DayOff, IsCompleted = -1, IsSaved = true, ProgramCreatedOn = ProgramModel.ProgramCreatedOn, IsEditing = true });
            Renumber(list);
        }

        void Renumber(List<ProgramListVideoModel> list)
        {
            var ordered = list.OrderBy(v => v.Day).ThenBy(v => v.Ordinal).ToList();
            foreach (var g in ordered.GroupBy(v => v.Day)) { int i = 0; foreach (var v in g) v.Ordinal = i++; }
            ProgramModel.ProgramVideos = new ObservableCollection<ProgramListVideoModel>(ordered);
            RaisePropertyChanged(nameof(ProgramModel));
        }

        /// <summary>Saves the week (POST api/program/week): null when it could not. Blocks.</summary>
        public ProgramWeekEditModel SaveCore()
        {
            var id = WeekId > 0 ? WeekId : ProgramModel?.Id ?? 0;
            return ProgramModel == null ? null : Call<ProgramWeekEditModel>(HttpMethod.Post, "api/program/week", ProgramWeeks.SaveBody(id, ProgramModel.ProgramVideos));
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            var messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            foreach (var t in tokens) t.Dispose();
            tokens.Clear();
        }
    }

    /// <summary>Choosing a program by category (from My Program, the program's end or the dashboard).</summary>
    public class ProgramSelectionViewModel : BaseViewModel, IMvxViewModel<object>
    {
        ProgramSelectionModel model;

        public bool IsFromDashboard { get; set; }
        public List<ProgramModel> Programs { get; set; }
        public List<ProgramCategoryModel> Categories => model?.Categories ?? new List<ProgramCategoryModel>();
        public SelectableProgramModel SelectedProgram { get; set; }
        public bool Restart { get; set; }
        public int ProgramId => model?.ProgramId ?? 0;
        public bool IsWeekOne => (model?.CurrentWeekNumber ?? 1) <= 1;
        public string CurrentWeekName => "WEEK " + (model?.CurrentWeekNumber ?? 1);
        public string CurrentProgramLevel => model?.FitnessLevel;
        public int CurrentFitnessLevelDifficulty => model?.FitnessLevelDifficulty ?? 0;

        /// <summary>The parameter is an object whose isFromDashboard property says where it was opened.</summary>
        public void Prepare(object parameter)
        {
            var p = parameter?.GetType().GetProperty("isFromDashboard", BindingFlags.Public | BindingFlags.Instance);
            if (p != null) IsFromDashboard = (bool)p.GetValue(parameter);
        }

        public override Task Initialize()
        {
            model = Call<ProgramSelectionModel>(HttpMethod.Get, "api/program/selection");
            if (model != null)
                foreach (var c in model.Categories) foreach (var p in c.Programs) p.IsCurrent = p.Id == model.ProgramId;
            RaisePropertyChanged(nameof(Categories));
            return Task.CompletedTask;
        }

        /// <summary>Changes to SelectedProgram (POST api/program/change), from week 1 when Restart. Blocks.</summary>
        public void UpdateProgram() => Change("api/program/change");

        /// <summary>The program picked when the previous one ended (from the dashboard): starts it from week 1. Blocks.</summary>
        public void UpdateProgramForSignup() { Restart = true; Change("api/program/change"); }

        void Change(string path)
        {
            if (SelectedProgram == null) { HasException = true; return; }
            Call<UserProgramModel>(HttpMethod.Post, path, new { ProgramId = SelectedProgram.Id, Restart });
        }
    }

    /// <summary>The end of a program: the results and the next program.</summary>
    public class ChangeProgramViewModel : BaseViewModel, IMvxViewModel<bool>
    {
        public bool IsFromDashboard { get; set; }
        public ProgramCompletionInfo ProgramCompletionData { get; private set; }
        public int NextProgramId { get; set; }
        public bool Restart { get; set; }

        public void Prepare(bool parameter) => IsFromDashboard = parameter;

        public override Task Initialize()
        {
            ProgramCompletionData = Call<ProgramCompletionInfo>(HttpMethod.Get, "api/program/completion");
            return Task.CompletedTask;
        }

        /// <summary>Starts the next program (from week 1 when Restart). Blocks.</summary>
        public void UpdateProgram()
        {
            var id = NextProgramId > 0 ? NextProgramId : ProgramCompletionData?.SelectedProgramId ?? 0;
            Call<UserProgramModel>(HttpMethod.Post, "api/program/change", new { ProgramId = id, Restart = true });
            if (!HasException) SecurityContext.IsProgramFinished = false;
        }
    }

    /// <summary>The user's own order of a list's categories (workouts, nutrition, DDP TV), some turned off.</summary>
    public class PopupCategoryViewModel : BaseViewModel, IMvxViewModel<UserTagOrderFor>
    {
        public UserTagOrderFor UserTagOrderFor { get; set; } = UserTagOrderFor.Workout;
        public List<TagResult> Categories { get; private set; }

        string Path => "api/tags/order?for=" + UserTagOrderFor.ToString().ToLowerInvariant();

        public void Prepare(UserTagOrderFor parameter) => UserTagOrderFor = parameter;

        public override Task Initialize()
        {
            Categories = Call<List<TagResult>>(HttpMethod.Get, Path);
            return Task.CompletedTask;
        }

        /// <summary>Stores the order shown and which are on (PUT api/tags/order). Blocks.</summary>
        public void DoSave()
        {
            if (Categories == null) return;
            var order = Categories.OrderBy(c => c.Ordinal).Select((c, i) => new { c.Id, Ordinal = i, c.IsActive }).ToList();
            Call<List<TagResult>>(HttpMethod.Put, Path, order);
        }
    }

    /// <summary>The user guide (a web page).</summary>
    public class GuideViewModel : BaseViewModel
    {
        public long ReceivedBytes { get; set; }
    }
}
