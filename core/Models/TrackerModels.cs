/*
 * Holds the body-tracker data received from the server. Each measurement kind stores its first and
 * latest value, and each tracker groups those values with their notes, chart history and a unit
 * flag. The integer type id is the stored value, and the enum is derived from it on every read.
 * Group lists start empty rather than null, and the A1C and weight models start with a measurement
 * already given its type, so screens can bind to them before any data arrives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FenveTro.MVVM.Enums;

namespace FenveTro.MVVM.Models
{
    /// <summary>One kind of measurement of the user: its first and latest value.</summary>
    public class MeasurementModel
    {
        public int Id { get; set; }
        public int MeasurementTypeId { get; set; }
        /// <summary>
        /// This is a plain cast, so an id that matches no enum member still converts, to an unnamed
        /// value.
        /// </summary>
        public MeasurementType MeasurementType => (MeasurementType)MeasurementTypeId;
        public double StartingValue { get; set; }
        public double CurrentValue { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }

    public class MeasurementUserNoteModel
    {
        public int Id { get; set; }
        public int MeasurementTypeId { get; set; }
        public string Note { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class MeasurementChartValueModel
    {
        public int MeasurementTypeId { get; set; }
        public MeasurementType Type => (MeasurementType)MeasurementTypeId;
        public double Value { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>A measurement with its notes and, once loaded, its history.</summary>
    public class MeasurementBaseModel
    {
        public MeasurementModel Measurement { get; set; }
        public List<MeasurementUserNoteModel> NoteList { get; set; } = new List<MeasurementUserNoteModel>();
        public List<MeasurementChartValueModel> ChartValues { get; set; } = new List<MeasurementChartValueModel>();
    }

    public class MeasurementsGroupModel
    {
        public bool IsMetric { get; set; }
        public List<MeasurementBaseModel> Measurements { get; set; } = new List<MeasurementBaseModel>();
    }

    public class BodyMeasurementsModel : MeasurementsGroupModel
    {
        public string GetStartingValueOfType(MeasurementType type)
        {
            var m = Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == (int)type);
            // Returns an empty string both when the type is missing and when its starting value is
            // 0, so an unset value shows as a blank field. Otherwise the number is printed with
            // the invariant culture, so 72.5 stays "72.5" on any device.
            return m == null || m.Measurement.StartingValue == 0 ? "" : m.Measurement.StartingValue.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class PainMeasurementModel : MeasurementsGroupModel { }

    public class BloodPressureMeasurementsModel : MeasurementsGroupModel { }

    public class BloodSugarMeasurementModel : MeasurementsGroupModel
    {
        public int DiabetesType { get; set; }
    }

    public class A1CMeasurementModel
    {
        public int DiabetesType { get; set; }
        public MeasurementModel Measurement { get; set; } = new MeasurementModel { MeasurementTypeId = (int)MeasurementType.HemoglobinA1C };
    }

    public class WeightMeasurementModel
    {
        public bool IsMetric { get; set; }
        /// <summary>
        /// These start at 0 rather than null, while Height starts null.
        /// </summary>
        public decimal? StartingWeight { get; set; } = 0;
        public decimal? GoalWeight { get; set; } = 0;
        public decimal? Height { get; set; }
        public DateTime? CreatedOn { get; set; }
        public MeasurementModel Measurement { get; set; } = new MeasurementModel { MeasurementTypeId = (int)MeasurementType.Weight };
    }
}
