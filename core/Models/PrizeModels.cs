/*
 * Models for the points store, prize claims, shipping addresses, the leaderboards and the prize
 * wheel. PointsFormat formats point counts with the invariant culture's group separators for every
 * Formatted*Points and cost property, so they read the same whatever the device's culture. Country
 * and State override ToString, so anything that shows items through ToString shows their names.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FenveTro.MVVM.Models
{
    static class PointsFormat
    {
        /// <summary>
        /// N0 under the invariant culture uses a comma for groups and no decimals: 12345 gives
        /// "12,345" and -1200 gives "-1,200".
        /// </summary>
        internal static string Of(int points) => string.Format(CultureInfo.InvariantCulture, "{0:N0}", points);
    }

    /// <summary>A prize of the points store (GET api/prizes). Custom prizes need no shipping address.</summary>
    public class PrizeModel
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int Cost { get; set; }
        public bool isCustom { get; set; }
        // The user may redeem prizes at all (subscribers only).
        public bool CanRedeem { get; set; }
        /// <summary>
        /// Sizes starts empty, while PrizeStockList and NotifyList have no initializer and stay
        /// null when the JSON leaves them out.
        /// </summary>
        public List<string> Sizes { get; set; } = new List<string>();
        public List<PrizeStockModel> PrizeStockList { get; set; }
        public List<NotifyListModel> NotifyList { get; set; }
        // The size chosen on the details screen, sent with the claim.
        public string PrizeSize { get; set; }

        public string FormattedProductName => ProductName?.ToUpperInvariant();
        /// <summary>
        /// Cost 1500 gives "1,500 PTS".
        /// </summary>
        public string FormattedCost => PointsFormat.Of(Cost) + " PTS";
    }

    public class PrizeStockModel
    {
        public string PrizeSize { get; set; }
        // In stock.
        public bool StockQuantity { get; set; }
    }

    public class NotifyListModel
    {
        public string PrizeSize { get; set; }
        // The user asked to be told when this size is back.
        public bool IsNotify { get; set; }
    }

    public class PrizesResult
    {
        public int RedeemablePts { get; set; }
        public List<PrizeModel> Prizes { get; set; } = new List<PrizeModel>();
        /// <summary>
        /// The same format, but without the " PTS" suffix.
        /// </summary>
        public string FormattedRedeemablePts => PointsFormat.Of(RedeemablePts);
    }

    public class PrizeDetailsResult
    {
        public PrizeModel Prize { get; set; }
        public int AvailablePoints { get; set; }
    }

    /// <summary>Where a prize goes; the server keeps the last one given and returns it.</summary>
    public class ShippingInfoModel
    {
        public string Fullname { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Zip { get; set; }
        public string StateName { get; set; }
        public int CountryId { get; set; }
    }

    public class Country
    {
        public int Key { get; set; }
        public string Name { get; set; }
        public bool RequireZip { get; set; }
        /// <summary>
        /// Returns Name for display.
        /// </summary>
        public override string ToString() => Name;
    }

    public class StateValue
    {
        public string Name { get; set; }
        public int CountryId { get; set; }
    }

    public class State
    {
        public int Key { get; set; }
        public StateValue Value { get; set; }
        /// <summary>
        /// Null when Value is null, through the ?. operator.
        /// </summary>
        public override string ToString() => Value?.Name;
    }

    public class ClaimPrizeRequest
    {
        public int PrizeId { get; set; }
        public string PrizeSize { get; set; }
        public ShippingInfoModel ShippingInfo { get; set; }
    }

    public class ClaimPrizeAnswer
    {
        public string Reason { get; set; }
        public bool IsOutOfStock { get; set; }
        public int RedeemablePoints { get; set; }
    }

    public class LeaderboardItemModel
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public int Points { get; set; }
        public bool IsCurrentUser { get; set; }
        /// <summary>
        /// Rank 7 gives "#7"; unlike the organization rank, 0 still gives "#0".
        /// </summary>
        public string FormattedRank => "#" + Rank;
        public string FormattedPoints => PointsFormat.Of(Points) + " PTS";
    }

    /// <summary>GET api/leaderboard: everyone ranked by points earned, and the user's organization apart.</summary>
    public class LeaderboardResult
    {
        public List<LeaderboardItemModel> Leaderboard { get; set; } = new List<LeaderboardItemModel>();
        public List<LeaderboardItemModel> OrganizationLeaderboard { get; set; } = new List<LeaderboardItemModel>();
        public string OrganizationName { get; set; }
        public int Rank { get; set; }
        public int OrganizationRank { get; set; }
        public int UserMonthlyPoints { get; set; }
        public int UserRedeemablePoints { get; set; }
        public string FormattedRank => "#" + Rank;
        /// <summary>
        /// A rank of 0 or below shows "-", so a user without an organization rank sees a dash; 3
        /// gives "#3".
        /// </summary>
        public string FormattedOrganizationRank => OrganizationRank > 0 ? "#" + OrganizationRank : "-";
        public string FormattedUserMonthlyPoints => PointsFormat.Of(UserMonthlyPoints);
        /// <summary>
        /// Both point totals use the group format without a suffix: 2500 gives "2,500".
        /// </summary>
        public string FormattedUserRedeemablePoints => PointsFormat.Of(UserRedeemablePoints);
    }

    /// <summary>POST api/prizes/wheel/spin: where the wheel stops and the bonus it gives.</summary>
    public class PrizeWheelSpin
    {
        public bool CanShowPopup { get; set; }
        public double PointAngle { get; set; }
        public int BonusPoints { get; set; }
        public int RedeemablePoints { get; set; }
    }
}
