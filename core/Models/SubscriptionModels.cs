/*
 * Holds the subscription status returned by the server and turns its dates and renewal flags into
 * display text. Web-side and store-side subscriptions are kept as parallel groups of active flag,
 * order source, term and auto-renew flag. The formatted properties are recomputed from the raw
 * values on every read, so they always match the current dates.
 */
using System;
using System.Globalization;

namespace FenveTro.MVVM.Models
{
    /// <summary>
    /// The user's subscription as the server works it out from the dates (GET api/subscription/status).
    /// Sub*: bought on the web site or given; Mob*: bought in a store (MobileType 2 Google Play, 3 Amazon).
    /// </summary>
    public class SubscriptionResult
    {
        public string UserRoleType { get; set; }
        public bool IsVIP { get; set; }
        public bool IsGiftTier { get; set; }
        public bool IsGracePeriod { get; set; }
        public string OrganizationName { get; set; }
        public DateTime MemberSince { get; set; }
        public DateTime? SubscriptionExpiresOn { get; set; }
        public DateTime? TrialExpiresOn { get; set; }
        public DateTime? MembershipExpiredOn { get; set; }

        public bool IsSubActive { get; set; }
        public string SubOrderSource { get; set; }
        public string SubTerm { get; set; }
        public bool IsSubAutoRenew { get; set; }

        public bool IsMobSubActive { get; set; }
        public int MobileType { get; set; }
        public string MobOrderSource { get; set; }
        public string MobTerm { get; set; }
        public bool IsMobAutoRenew { get; set; }

        public string FormattedMemberSince => Date(MemberSince);
        public string FormattedSubscriptionExpiresDate => Date(SubscriptionExpiresOn);
        public string FormattedTrialExpiresOn => Date(TrialExpiresOn);
        public string FormattedMembershipExpiredOn => Date(MembershipExpiredOn);
        public string SubRenewalText => Renewal(IsSubAutoRenew);
        public string MobRenewalText => Renewal(IsMobAutoRenew);

        /// <summary>
        /// Both renewal texts read SubscriptionExpiresOn. With no date they are empty; otherwise
        /// the flag picks "Renews on " or "Ends on " before the formatted date.
        /// </summary>
        string Renewal(bool autoRenew) => SubscriptionExpiresOn == null ? string.Empty
            : (autoRenew ? "Renews on " : "Ends on ") + Date(SubscriptionExpiresOn);

        /// <summary>
        /// A null date gives an empty string. Otherwise the invariant culture keeps slashes and a
        /// two-digit month and day, whatever the device culture.
        /// </summary>
        static string Date(DateTime? date) => date?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
