using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross.Commands;
using Newtonsoft.Json;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The dashboard: tiles in the server's order, score and rank, program state, rate prompt.</summary>
    public class DashboardViewModel : BaseViewModel
    {
        public DashboardModel AllDashboardData { get; private set; }
        public List<DashboardTileModel> DashboardTiles { get; private set; }
        public List<int> TilesOrdinal { get; private set; }
        public List<ProgramModel> ProgramList { get; private set; }

        // What the detail commands open: the next program workout, or a live workout.
        public int NextUpWorkoutId { get; set; }
        public int UserProgramId { get; set; }
        public string PreviousSection { get; set; }
        public int LiveWorkoutId { get; set; }

        public IMvxCommand ShowWorkoutDetailCommand => new MvxCommand(() => NavigationService.Navigate(
            new VideosDetailViewModel { VideoId = NextUpWorkoutId, UserProgramVideoId = UserProgramId, PreviousSection = PreviousSection ?? "Dashboard" }));

        public IMvxCommand ShowLiveWorkoutDetailCommand => new MvxCommand(() => NavigationService.Navigate(new LiveWorkoutDetailsViewModel { VideoId = LiveWorkoutId }));

        /// <summary>Loads the dashboard (GET api/dashboard) and keeps it for offline use. Blocks.</summary>
        public void GetDashboard()
        {
            var data = Call<DashboardModel>(HttpMethod.Get, "api/dashboard?version=" + Uri.EscapeDataString(SessionContext.AppVersion ?? string.Empty));
            if (data == null)
            {
                return;
            }
            Use(data);
            SecurityContext.ProgramId = data.ProgramId;
            SecurityContext.IsGracePeriod = data.IsGracePeriod;
            var user = SecurityContext.UserId;
            var cache = DBService.GetItem<DashboardCache>(x => x.UserId == user) ?? new DashboardCache { UserId = user };
            cache.Data = JsonConvert.SerializeObject(data);
            DBService.InsertUpdateItem(cache);
        }

        void Use(DashboardModel data)
        {
            AllDashboardData = data;
            DashboardTiles = data.Tiles ?? new List<DashboardTileModel>();
            TilesOrdinal = data.TilesOrdinal;
            var next = DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Workout)?.ProgramWeek?.NextUpWorkout;
            if (next != null)
            {
                NextUpWorkoutId = next.VideoId ?? 0;
                UserProgramId = next.Id;
            }
            var live = DashboardTiles.FirstOrDefault(x => x.Tile == TileNumbers.Live)?.LiveWorkout;
            if (live != null)
            {
                LiveWorkoutId = live.Id;
            }
        }

        /// <summary>Offline: the last dashboard of this user, led by the offline tile.</summary>
        public void LoadOrderCache()
        {
            var user = SecurityContext.UserId;
            var cache = DBService.GetItem<DashboardCache>(x => x.UserId == user);
            DashboardModel data = null;
            try { data = cache?.Data == null ? null : JsonConvert.DeserializeObject<DashboardModel>(cache.Data); }
            catch (JsonException) { }
            data ??= new DashboardModel { TilesOrdinal = new List<int>() };
            data.ShowRatePrompt = false;
            data.Tiles = (data.Tiles ?? new List<DashboardTileModel>()).Where(x => x.Tile != TileNumbers.Offline).ToList();
            data.Tiles.Insert(0, new DashboardTileModel { Tile = TileNumbers.Offline });
            Use(data);
        }

        /// <summary>The programs to choose from (GET api/program/list). Blocks.</summary>
        public void GetProgramList() => ProgramList = Call<List<ProgramModel>>(HttpMethod.Get, "api/program/list");

        public void DoShowProgramSelectionView() =>
            NavigationService.Navigate(new ProgramSelectionViewModel { IsFromDashboard = true, Programs = ProgramList });

        /// <summary>Whether to ask for a rating now: the server counts dashboard visits and keeps the last answer. Asks once per load.</summary>
        public bool ShouldRatePopupDisplay()
        {
            var show = AllDashboardData?.ShowRatePrompt == true;
            if (show) AllDashboardData.ShowRatePrompt = false;
            return show;
        }

        /// <summary>Sends the answer to the rate prompt (POST api/app/rate) in the background.</summary>
        public void UpdateRateSelectionInfo(AppRateTypes selection)
        {
            var body = new { Selection = selection, SessionContext.AppVersion };
            Task.Run(() =>
            {
                try { ApiClient.Send<object>(HttpMethod.Post, "api/app/rate", body); }
                catch (Exception) { }
            });
        }
    }
}
