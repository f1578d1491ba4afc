/*
 * Four view models back the tracker screens: the scorecard, the workout stats, the body
 * measurements and the progress pictures. Each fetches its data from the server through
 * BaseViewModel's Call and assigns the answer to a property whose setter raises a change notice
 * for the bound views. MeasurementsViewModel builds every request through Load and Save under the
 * api/measurements/ prefix. Each update posts one entry and takes the model the server sends back
 * as the new state, then picks CurrentMeasurement again from it. GetChartData fills ChartValues,
 * which the monthly, quarterly and yearly getters then filter by date, so it has to run before
 * them. Weight results and the member-since date are also copied into SecurityContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Models;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The scorecard: points, rank among all users, calories and consistency.</summary>
    public class ScoreCardViewModel : BaseViewModel
    {
        ScoreModel scores;
        public ScoreModel Scores { get => scores; set => SetProperty(ref scores, value); }

        /// <summary>Loads the scorecard. Blocks: call it off the main thread.</summary>
        public void GetPoints()
        {
            // A null answer is ignored, so the scores already on screen stay in place.
            var answer = Call<ScoreModel>(HttpMethod.Get, "api/tracker/scorecard");
            if (answer != null) Scores = answer;
        }

        /// <summary>1 -> "ST", 2 -> "ND", 3 -> "RD", 11 -> "TH" ...</summary>
        public string GetRankOrdinal(int rank)
        {
            // Ranks ending in 11, 12 or 13 take TH before the last digit is looked at: 112 % 100
            // is 12, so 112 gives TH and not ND, while 102 gives ND and 21 gives ST.
            if (rank % 100 >= 11 && rank % 100 <= 13) return "TH";
            // Zero and negative ranks fall to TH, because their last digit is 0 or negative.
            return (rank % 10) switch { 1 => "ST", 2 => "ND", 3 => "RD", _ => "TH" };
        }
    }

    /// <summary>The workout logs: summary, weekly charts and one workout's stats.</summary>
    public class StatsViewModel : BaseViewModel
    {
        StatsModel model;
        WorkoutStatsModel workoutModel;
        public StatsModel Model { get => model; set => SetProperty(ref model, value); }
        public WorkoutStatsModel WorkoutModel { get => workoutModel; set => SetProperty(ref workoutModel, value); }
        public int WorkoutId { get; set; }

        /// <summary>Filter 1 all workouts, 2 the program's (on demand and live), 3 custom ones. Blocks.</summary>
        public void GetStats(int filter)
        {
            // Model is assigned even when Call returns null, so a failed load clears the screen's
            // stats.
            Model = Call<StatsModel>(HttpMethod.Get, "api/tracker/stats?filter=" + filter);
            // Only a real date is stored, converted to local time and cut to the day.
            if (Model != null && Model.MemberSince != default) SecurityContext.CreatedOn = Model.MemberSince.ToLocalTime().Date;
        }

        /// <summary>One logged workout's stats (null when not found). Blocks.</summary>
        public void WorkoutStats(int id)
        {
            WorkoutModel = Call<WorkoutStatsModel>(HttpMethod.Get, "api/tracker/workouts/" + id);
        }

        /// <summary>Removes a workout from the log. Blocks.</summary>
        public void DeleteWorkoutLog(int id)
        {
            Call<object>(HttpMethod.Delete, "api/tracker/workouts/" + id);
            // The current WorkoutId is reset only when the deleted log is that workout and the
            // call raised no exception.
            if (!HasException && WorkoutId == id) WorkoutId = 0;
        }
    }

    /// <summary>
    /// Weight, body measurements, injuries and pain, blood pressure, blood sugar and A1C: each
    /// group is loaded, updated and read back from the server; ChartValues holds the history of
    /// the type last asked for. The methods block: call them off the main thread.
    /// </summary>
    public class MeasurementsViewModel : BaseViewModel
    {
        WeightMeasurementModel weightModel;
        BodyMeasurementsModel measureModel;
        PainMeasurementModel painModel;
        BloodPressureMeasurementsModel bloodPressureModel;
        BloodSugarMeasurementModel bloodSugarModel;
        A1CMeasurementModel a1cModel;
        MeasurementBaseModel currentMeasurement;
        /// <summary>
        /// Starts empty, and the setter below turns null into an empty list, so ChartValues is
        /// never null.
        /// </summary>
        List<MeasurementChartValueModel> chartValues = new List<MeasurementChartValueModel>();

        public WeightMeasurementModel WeightModel { get => weightModel; set => SetProperty(ref weightModel, value); }
        public BodyMeasurementsModel MeasureModel { get => measureModel; set => SetProperty(ref measureModel, value); }
        public PainMeasurementModel PainModel { get => painModel; set => SetProperty(ref painModel, value); }
        public BloodPressureMeasurementsModel BloodPressureModel { get => bloodPressureModel; set => SetProperty(ref bloodPressureModel, value); }
        public BloodSugarMeasurementModel BloodSugarModel { get => bloodSugarModel; set => SetProperty(ref bloodSugarModel, value); }
        public A1CMeasurementModel A1CModel { get => a1cModel; set => SetProperty(ref a1cModel, value); }
        // Told each time it is set: the body part screens clear their fields before setting it, the same part again included.
        public MeasurementBaseModel CurrentMeasurement { get => currentMeasurement; set { currentMeasurement = value; RaisePropertyChanged(); } }
        public List<MeasurementChartValueModel> ChartValues { get => chartValues; set => SetProperty(ref chartValues, value ?? new List<MeasurementChartValueModel>()); }

        /// <summary>
        /// Fetches one measurement group, for example "weight" gives GET api/measurements/weight.
        /// </summary>
        T Load<T>(string group) where T : class => Call<T>(HttpMethod.Get, "api/measurements/" + group);

        T Save<T>(string path, object body) where T : class => Call<T>(HttpMethod.Post, "api/measurements/" + path, body);

        /// <summary>
        /// The body of a single reading: the enum is sent as its integer id together with the
        /// value.
        /// </summary>
        static object Entry(MeasurementType type, double value) => new { MeasurementTypeId = (int)type, Value = value };

        public void MeasurementsWeight()
        {
            var answer = Load<WeightMeasurementModel>("weight");
            if (answer != null) SetWeight(answer);
        }

        /// <summary>
        /// Every weight load and update passes through here, so WeightModel and the weights in
        /// SecurityContext stay in step.
        /// </summary>
        void SetWeight(WeightMeasurementModel model)
        {
            WeightModel = model;
            // The current value and the model's IsMetric flag are handed to
            // SecurityContext.Pounds. A missing measurement passes null.
            SecurityContext.CurrentWeight = SecurityContext.Pounds(model.Measurement?.CurrentValue, model.IsMetric);
            SecurityContext.StartingWeight = (double?)model.StartingWeight;
        }

        public void MeasurementsUpdateCurrentWeight(double value)
        {
            var answer = Save<WeightMeasurementModel>("weight", Entry(MeasurementType.Weight, value));
            if (answer != null) SetWeight(answer);
        }

        public void MeasurementsUpdateStartingWeight(double value)
        {
            // The starting weight and the goal weight post only a value, without a measurement
            // type id, each to its own path.
            var answer = Save<WeightMeasurementModel>("weight/start", new { Value = value });
            if (answer != null) SetWeight(answer);
        }

        public void MeasurementsUpdateGoalWeight(double value)
        {
            var answer = Save<WeightMeasurementModel>("weight/goal", new { Value = value });
            if (answer != null) SetWeight(answer);
        }

        /// <summary>Body measurements, with the given type as the current one.</summary>
        public void MeasurementsMeasurements(MeasurementType type)
        {
            var answer = Load<BodyMeasurementsModel>("body");
            if (answer == null) return;
            MeasureModel = answer;
            // Picks the requested part, or an empty placeholder for it when the user has no
            // reading of that type yet.
            CurrentMeasurement = Current(answer.Measurements, (int)type);
        }

        public void MeasurementsUpdateBodyMeasurement(double value)
        {
            // Saves under the type of the measurement on screen, or Chest when none has been
            // chosen yet.
            var type = CurrentMeasurement?.Measurement?.MeasurementType ?? MeasurementType.Chest;
            var answer = Save<BodyMeasurementsModel>("body", Entry(type, value));
            if (answer == null) return;
            MeasureModel = answer;
            CurrentMeasurement = Current(answer.Measurements, (int)type);
        }

        public void MeasurementsPain()
        {
            var answer = Load<PainMeasurementModel>("pain");
            if (answer == null) return;
            PainModel = answer;
            // Opens on the first injury with a rating above zero, or on HeadInjuryPain when none
            // is rated.
            var first = answer.Measurements.FirstOrDefault(m => m.Measurement.CurrentValue > 0);
            CurrentMeasurement = Current(answer.Measurements, first?.Measurement.MeasurementTypeId ?? (int)MeasurementType.HeadInjuryPain);
        }

        public void MeasurementsUpdatePainMeasurement(int rate)
        {
            // The rating is saved for the injury on screen, with the same HeadInjuryPain default
            // as the load.
            var type = CurrentMeasurement?.Measurement?.MeasurementType ?? MeasurementType.HeadInjuryPain;
            var answer = Save<PainMeasurementModel>("pain", Entry(type, rate));
            if (answer == null) return;
            PainModel = answer;
            CurrentMeasurement = Current(answer.Measurements, (int)type);
        }

        public void MeasurementsAddUserNote(string note)
        {
            var type = CurrentMeasurement?.Measurement?.MeasurementType ?? MeasurementType.HeadInjuryPain;
            // The note is tied to the current injury's type id, and the pain model comes back with
            // it included.
            var answer = Save<PainMeasurementModel>("pain/note", new { MeasurementTypeId = (int)type, Note = note });
            if (answer == null) return;
            PainModel = answer;
            CurrentMeasurement = Current(answer.Measurements, (int)type);
        }

        public void MeasurementsBloodPressure()
        {
            var answer = Load<BloodPressureMeasurementsModel>("bloodpressure");
            if (answer != null) BloodPressureModel = answer;
        }

        /// <summary>
        /// Systolic readings are stored as BLOOD_PRESSURE and diastolic readings as
        /// BLOOD_PRESSURE_2, and both go to the same bloodpressure path.
        /// </summary>
        public void MeasurementsUpdateSystolicBloodPressure(int value) => SaveBloodPressure(MeasurementType.BLOOD_PRESSURE, value);

        public void MeasurementsUpdateDiastolicBloodPressure(int value) => SaveBloodPressure(MeasurementType.BLOOD_PRESSURE_2, value);

        void SaveBloodPressure(MeasurementType type, int value)
        {
            var answer = Save<BloodPressureMeasurementsModel>("bloodpressure", Entry(type, value));
            if (answer != null) BloodPressureModel = answer;
        }

        public void MeasurementsBloodSugar()
        {
            var answer = Load<BloodSugarMeasurementModel>("bloodsugar");
            if (answer != null) BloodSugarModel = answer;
        }

        /// <summary>
        /// The before-meal and after-meal readings differ only in their measurement type.
        /// </summary>
        public void MeasurementsUpdateBeforeMealBS(int value) => SaveBloodSugar(MeasurementType.BloodSugarBeforeMeal, value);

        public void MeasurementsUpdateAfterMealBS(int value) => SaveBloodSugar(MeasurementType.BloodSugarAfterMeal, value);

        void SaveBloodSugar(MeasurementType type, int value)
        {
            var answer = Save<BloodSugarMeasurementModel>("bloodsugar", Entry(type, value));
            if (answer != null) BloodSugarModel = answer;
        }

        public void MeasurementsA1C()
        {
            var answer = Load<A1CMeasurementModel>("a1c");
            if (answer != null) A1CModel = answer;
        }

        public void MeasurementsUpdateA1C(double value)
        {
            var answer = Save<A1CMeasurementModel>("a1c", Entry(MeasurementType.HemoglobinA1C, value));
            if (answer != null) A1CModel = answer;
        }

        /// <summary>
        /// Saves the user's diabetes type (-1 unsure, 0 no, 1 type 1, 2 type 2); screen 1 is the A1C
        /// screen, else the blood sugar screen. Both screens' models carry it.
        /// </summary>
        public async Task MeasurementsUpdateDiabetesType(int diabetesType, int screen = 0)
        {
            // The blocking Save runs on a pool thread, so callers can await it from the main
            // thread.
            var answer = await Task.Run(() => Save<DiabetesTypeModel>("diabetestype", new { Value = diabetesType }));
            if (answer == null) return;
            // The type is written into whichever models are already loaded instead of replacing
            // them, so no setter fires.
            if (BloodSugarModel != null) BloodSugarModel.DiabetesType = answer.DiabetesType;
            if (A1CModel != null) A1CModel.DiabetesType = answer.DiabetesType;
            // The change notice is raised by hand, and only for the screen that asked: 1 is the
            // A1C screen, any other value the blood sugar screen.
            RaisePropertyChanged(screen == 1 ? nameof(A1CModel) : nameof(BloodSugarModel));
        }

        /// <summary>
        /// The history of one type, oldest first, into ChartValues (and the current measurement's);
        /// blood pressure brings the diastolic history too, as BpView draws both from it.
        /// </summary>
        public void GetChartData(MeasurementType type)
        {
            var answer = Call<List<MeasurementChartValueModel>>(HttpMethod.Get, "api/measurements/chart/" + (int)type);
            if (answer == null) return;
            if (type == MeasurementType.BLOOD_PRESSURE)
            {
                var diastolic = Call<List<MeasurementChartValueModel>>(HttpMethod.Get, "api/measurements/chart/" + (int)MeasurementType.BLOOD_PRESSURE_2);
                // If the diastolic fetch fails, nothing is changed, not even with the systolic
                // values already fetched.
                if (diastolic == null) return;
                answer.AddRange(diastolic);
            }
            // Both blood pressure series are merged into one list sorted by CreatedOn, so their
            // points are interleaved by date.
            ChartValues = answer.OrderBy(v => v.CreatedOn).ToList();
            // The history is also attached to the measurement on screen, but only when that
            // measurement is of the requested type.
            if (CurrentMeasurement?.Measurement != null && CurrentMeasurement.Measurement.MeasurementTypeId == (int)type)
                CurrentMeasurement.ChartValues = ChartValues;
        }

        /// <summary>
        /// These windows are measured back from DateTime.Now; the quarterly one, for example, keeps
        /// only values created in the last three months.
        /// </summary>
        public List<MeasurementChartValueModel> GetMonthlyChartData() => Since(DateTime.Now.AddMonths(-1));

        public List<MeasurementChartValueModel> GetQuarterlyChartData() => Since(DateTime.Now.AddMonths(-3));

        public List<MeasurementChartValueModel> GetYearlyChartData() => Since(DateTime.Now.AddYears(-1));

        /// <summary>
        /// The cutoff is inclusive: a value created exactly at `from` is kept.
        /// </summary>
        List<MeasurementChartValueModel> Since(DateTime from) => (ChartValues ?? new List<MeasurementChartValueModel>()).Where(v => v.CreatedOn >= from).ToList();

        // The measurement of the type, or an empty one (value 0, id 0) with the notes already kept for the type.
        static MeasurementBaseModel Current(List<MeasurementBaseModel> list, int typeId) =>
            list.FirstOrDefault(m => m.Measurement.MeasurementTypeId == typeId) ?? new MeasurementBaseModel
            {
                Measurement = new MeasurementModel { MeasurementTypeId = typeId },
                NoteList = list.SelectMany(m => m.NoteList ?? new List<MeasurementUserNoteModel>()).Where(n => n.MeasurementTypeId == typeId).ToList()
            };
    }

    /// <summary>Progress pictures by body position.</summary>
    public class ProgressPicsViewModel : BaseViewModel
    {
        ProgressPicsModel progressPics;
        public ProgressPicsModel ProgressPics { get => progressPics; set => SetProperty(ref progressPics, value); }

        /// <summary>Loads the positions and the user's pictures (contents come later, one by one). Blocks.</summary>
        public void GetProgressPics()
        {
            // A failed load clears ProgressPics instead of keeping the old pictures.
            var answer = Call<ProgressPicsModel>(HttpMethod.Get, "api/progresspics");
            if (answer == null)
            {
                ProgressPics = null;
                return;
            }
            // Link runs before the assignment, so the views are only ever given the linked model.
            answer.Link();
            ProgressPics = answer;
        }
    }
}
