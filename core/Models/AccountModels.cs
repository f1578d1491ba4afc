using System;
using System.Collections.Generic;
using FenveTro.MVVM.Enums;

namespace FenveTro.MVVM.Models
{
    /// <summary>What the sign-up steps collect, step by step (SessionContext.RegisterModel).</summary>
    public class RegisterModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Nickname { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string PasswordConfirmation { get; set; }
        public bool HasMarketingMailRestriction { get; set; }
        public DateTime Birthdate { get; set; }
        // Height: feet and inches, or metres and centimetres; Height is the total in inches or centimetres.
        public bool IsHeightMetric { get; set; }
        public string HeightMeterFeetPart { get; set; }
        public string HeightCmInchPart { get; set; }
        public int Height { get; set; }
        // Weight in pounds, or kilograms when IsWeightMetric.
        public bool IsWeightMetric { get; set; }
        public double Weight { get; set; }
        // -1: not chosen, 0: male, 1: female.
        public int Gender { get; set; }
        public int ReferralId { get; set; }
        public int ProgramId { get; set; }
        // The weekday of the sign-up (Sunday 0).
        public int DayOff { get; set; }

        public void SetGender(bool isMale) => Gender = isMale ? 0 : 1;
    }

    /// <summary>Answer of GET api/account/registerinfo: texts and choices of the sign-up.</summary>
    public class RegisterBasicInfoModel
    {
        public string PrivacyPolicy { get; set; }
        public string TermsConditions { get; set; }
        public List<ReferralModel> ReferralList { get; set; } = new List<ReferralModel>();
    }

    public class ReferralModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A program offered at sign-up (GET api/program/signup); ImageUrl is relative to the server.</summary>
    public class ProgramListModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int Difficulty { get; set; }

        public string GetDifficultyHexColorCode() => Difficulty switch
        {
            <= 1 => "#4CAF50",
            2 => "#2BA9E0",
            3 => "#F7A21B",
            _ => "#F74C7E"
        };
    }

    /// <summary>A subscription product the store sells (GET api/subscription/products).</summary>
    public class FetchedProduct
    {
        public int Id { get; set; }
        public string ProductId { get; set; }
        public string ImageUrl { get; set; }
    }

    /// <summary>An Amazon purchase as sent to the server.</summary>
    public class AmazonStoreRequestModel
    {
        public string SubscriptionUserId { get; set; }
        public string ReceiptId { get; set; }
        public int SystemUserId { get; set; }
        public string PackageName { get; set; }
    }

    /// <summary>
    /// The profile (GET and PUT api/account/profile). Height and weight are in cm and kg when
    /// IsMeasurementMetric, else in inches and pounds; ProfilePic is the picture's bytes.
    /// </summary>
    public class UserProfileModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Nickname { get; set; }
        public DateTime Birthdate { get; set; }
        // The birthday as shown, month/day/year (e.g. 3/7/1990).
        public string BirthDateStr { get; set; }
        public GenderType? Gender { get; set; }
        public int? Height { get; set; }
        public double? Weight { get; set; }
        public bool IsMeasurementMetric { get; set; }
        public int? FitnessLevelId { get; set; }
        public List<FitnessLevelModel> FitnessLevels { get; set; } = new List<FitnessLevelModel>();
        public byte[] ProfilePic { get; set; }
    }

    public class FitnessLevelModel
    {
        public int Id { get; set; }
        public string Name { get; set; }

        // The spinner shows the name.
        public override string ToString() => Name;
    }
}
