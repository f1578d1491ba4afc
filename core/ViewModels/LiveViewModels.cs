using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using FenveTro.MVVM.Models;
using MvvmCross.Commands;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>A live workout's details: start time, whether it has started and may be watched.</summary>
    public class LiveWorkoutDetailsViewModel : BaseViewModel
    {
        public int VideoId { get; set; }
        private LiveWorkoutDetailModel liveWorkoutDetails;
        public LiveWorkoutDetailModel LiveWorkoutDetails { get => liveWorkoutDetails; private set => SetProperty(ref liveWorkoutDetails, value); }

        /// <summary>GET api/live/{id}; kept in SessionContext.LiveWorkout. Blocks.</summary>
        public void GetLiveWorkoutDetails(int id)
        {
            var d = Call<LiveWorkoutDetailModel>(HttpMethod.Get, "api/live/" + id);
            if (d == null) return;
            LiveWorkoutDetails = SessionContext.LiveWorkout = d;
        }

        /// <summary>Asks again whether the user may watch (a trial may have ended). Blocks.</summary>
        public void CheckAccessForLiveWorkout() => GetLiveWorkoutDetails(LiveWorkoutDetails?.Id ?? VideoId);

        /// <summary>Points for pairing a heart rate monitor (POST api/points/hrmpairing). Blocks.</summary>
        public void EarnPointsForHRMPairing() => Submit(HttpMethod.Post, "api/workouts/hrmpairing", new { }, out _);

        public IMvxCommand StartSession => new MvxCommand(() =>
        {
            if (LiveWorkoutDetails?.CanWatch == true)
                NavigationService.Navigate(new LiveWorkoutSessionViewModel { LiveWorkoutDetails = LiveWorkoutDetails });
        });
    }

    /// <summary>Joined live session: time, heart rates and calories; saved each minute and at the end.</summary>
    public class LiveWorkoutSessionViewModel : BaseViewModel
    {
        LiveWorkoutDetailModel details;
        int sessionId;

        public LiveWorkoutDetailModel LiveWorkoutDetails { get => details ?? SessionContext.LiveWorkout; set => details = value; }
        public List<int> HeartRates { get; } = new List<int>();
        public int TotalPlayedDuration { get; set; }
        public double TotalCaloriesBurned { get; set; }
        public int CurrentHeartRate { get; private set; }
        public int Points { get; private set; }

        public void UpdateHeartRate(int heartRate)
        {
            if (heartRate <= 0) return;
            HeartRates.Add(heartRate);
            CurrentHeartRate = heartRate;
            RaisePropertyChanged(nameof(CurrentHeartRate));
        }

        class SessionAnswer { public int SessionId { get; set; } public int Points { get; set; } }

        /// <summary>Stores the progress so far (POST api/live/{id}/session). Blocks.</summary>
        public void SaveWorkoutData() => Save(false, 0, 0);

        void Save(bool completed, int pointsWithoutHrm, int pointsWithHrm)
        {
            var id = LiveWorkoutDetails?.Id ?? 0;
            var a = Call<SessionAnswer>(HttpMethod.Post, "api/live/" + id + "/session", new
            {
                SessionId = sessionId, PlayedDuration = TotalPlayedDuration, CaloriesBurned = (int)TotalCaloriesBurned,
                AverageHeartRate = HeartRates.Count == 0 ? 0 : (int)HeartRates.Average(), MaxHeartRate = HeartRates.DefaultIfEmpty(0).Max(),
                Completed = completed, Points = completed ? (HeartRates.Count > 0 ? pointsWithHrm : pointsWithoutHrm) : 0
            });
            if (a != null) { sessionId = a.SessionId; Points = a.Points; }
        }

        /// <summary>Ends the session: stores the totals and the points (with or without a monitor) before the dashboard loads. Blocks.</summary>
        public void EndWorkoutSession(List<int> heartRates, int playedDuration, double calories, int kind, int pointsWithoutHrm, int pointsWithHrm, int bonus)
        {
            if (heartRates != null && !ReferenceEquals(heartRates, HeartRates)) { HeartRates.Clear(); HeartRates.AddRange(heartRates); }
            TotalPlayedDuration = playedDuration;
            TotalCaloriesBurned = calories;
            Save(true, pointsWithoutHrm + bonus, pointsWithHrm + bonus);
        }

        public IMvxCommand EndWorkoutSessionCommand => ShowDashboardCommand;
    }
}
