/*
 * Measurement kinds use the server's numeric ids, alongside a blood sugar diabetes answer and
 * display names for the kinds. Display names come from a fixed table for the kinds listed there.
 * Any other kind uses its enum name with "InjuryPain" replaced by " Injury". An extension in the
 * Models namespace forwards to the same helper, so type.GetDisplayNameOfMeasurementType() and the
 * static call give the same text.
 */
using System.Collections.Generic;

namespace FenveTro.MVVM.Enums
{
    // Ids as the server stores them: 1 A1C, 2-3 blood pressure, 4-5 blood sugar, 6-21 and 32-33 pain, 22-30 body, 31 weight.
    public enum MeasurementType
    {
        HemoglobinA1C = 1,
        /// <summary>
        /// The names table shows these as "Systolic" (2) and "Diastolic" (3), the two readings of
        /// one blood pressure entry.
        /// </summary>
        BLOOD_PRESSURE = 2,
        BLOOD_PRESSURE_2 = 3,
        BloodSugarBeforeMeal = 4,
        BloodSugarAfterMeal = 5,
        HeadInjuryPain = 6,
        NeckInjuryPain = 7,
        LeftShoulderInjuryPain = 8,
        RightShoulderInjuryPain = 9,
        LeftElbowInjuryPain = 10,
        RightElbowInjuryPain = 11,
        LeftWristInjuryPain = 12,
        RightWristInjuryPain = 13,
        ChestInjuryPain = 14,
        StomachInjuryPain = 15,
        LeftHipInjuryPain = 16,
        RightHipInjuryPain = 17,
        LeftKneeInjuryPain = 18,
        RightKneeInjuryPain = 19,
        LeftAnkleInjuryPain = 20,
        RightAnkleInjuryPain = 21,
        Chest = 22,
        /// <summary>
        /// An alias with the same value 22 as Chest, so both names parse to the same value and
        /// compare equal.
        /// </summary>
        CHEST = Chest,
        Waist = 23,
        Hip = 24,
        LeftBicep = 25,
        RightBicep = 26,
        LeftThigh = 27,
        RightThigh = 28,
        LeftCalf = 29,
        RightCalf = 30,
        Weight = 31,
        /// <summary>
        /// Ids 32 and 33 come after Weight, so the pain ids are not one continuous range.
        /// </summary>
        UpperBackInjuryPain = 32,
        LowerBackInjuryPain = 33
    }

    public enum BloodSugarDiabetesType
    {
        /// <summary>
        /// -1 stands for an unsure answer, which keeps 0 meaning no and 1 and 2 meaning the
        /// diabetes type.
        /// </summary>
        Unsure = -1,
        No = 0,
        YesType1 = 1,
        YesType2 = 2
    }

    public static class MeasurementTypeHelper
    {
        /// <summary>
        /// This table holds the kinds whose enum names would not read well after the fallback.
        /// NeckInjuryPain falls back to "Neck Injury" and Waist stays "Waist". LeftBicep is listed,
        /// because the fallback would leave it as "LeftBicep".
        /// </summary>
        static readonly Dictionary<MeasurementType, string> names = new Dictionary<MeasurementType, string>
        {
            [MeasurementType.HemoglobinA1C] = "A1C", [MeasurementType.BLOOD_PRESSURE] = "Systolic", [MeasurementType.BLOOD_PRESSURE_2] = "Diastolic",
            [MeasurementType.BloodSugarBeforeMeal] = "Before Meal", [MeasurementType.BloodSugarAfterMeal] = "After Meal",
            [MeasurementType.LeftBicep] = "Left Bicep", [MeasurementType.RightBicep] = "Right Bicep", [MeasurementType.LeftThigh] = "Left Thigh",
            [MeasurementType.RightThigh] = "Right Thigh", [MeasurementType.LeftCalf] = "Left Calf", [MeasurementType.RightCalf] = "Right Calf",
            [MeasurementType.UpperBackInjuryPain] = "Upper Back Injury", [MeasurementType.LowerBackInjuryPain] = "Lower Back Injury",
            [MeasurementType.LeftShoulderInjuryPain] = "Left Shoulder Injury", [MeasurementType.RightShoulderInjuryPain] = "Right Shoulder Injury",
            [MeasurementType.LeftElbowInjuryPain] = "Left Elbow Injury", [MeasurementType.RightElbowInjuryPain] = "Right Elbow Injury",
            [MeasurementType.LeftWristInjuryPain] = "Left Wrist Injury", [MeasurementType.RightWristInjuryPain] = "Right Wrist Injury",
            [MeasurementType.LeftHipInjuryPain] = "Left Hip Injury", [MeasurementType.RightHipInjuryPain] = "Right Hip Injury",
            [MeasurementType.LeftKneeInjuryPain] = "Left Knee Injury", [MeasurementType.RightKneeInjuryPain] = "Right Knee Injury",
            [MeasurementType.LeftAnkleInjuryPain] = "Left Ankle Injury", [MeasurementType.RightAnkleInjuryPain] = "Right Ankle Injury",
        };

        /// <summary>"Neck Injury", "Left Calf", "Waist"...: pain names end in " Injury" (the graph title drops it).</summary>
        public static string GetDisplayNameOfMeasurementType(MeasurementType type) =>
            names.TryGetValue(type, out var n) ? n : type.ToString().Replace("InjuryPain", " Injury");
    }
}

namespace FenveTro.MVVM.Models
{
    using FenveTro.MVVM.Enums;

    public static class MeasurementTypeExtensions
    {
        /// <summary>
        /// The extension form of the helper; it returns exactly the helper's result.
        /// </summary>
        public static string GetDisplayNameOfMeasurementType(this MeasurementType type) => MeasurementTypeHelper.GetDisplayNameOfMeasurementType(type);
    }
}
