// Replacement for the app's backend (not the program): the subscription status, worked out from the user's dates.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    public partial class User
    {
        // Where the running subscription was bought ("Website", "Google Play", "Amazon"), its term and renewal.
        public string SubscriptionSource { get; set; }
        public string SubscriptionTerm { get; set; }
        public bool IsAutoRenew { get; set; }
        public bool IsVip { get; set; }
        public string OrganizationName { get; set; }
    }

    public static class SubscriptionApi
    {
        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            app.MapGet("/api/subscription/status", (HttpRequest request, Store store) =>
            {
                var u = store.UserByToken(token(request));
                if (u == null) return Results.Unauthorized();
                var today = DateTime.UtcNow.Date;
                var role = u.RoleType(today);
                var end = u.SubscriptionEndDate;
                bool active = end >= today;
                var gift = store.Signup.GiftSubscriptions.FirstOrDefault(g => string.Equals(g.Email, u.Email, StringComparison.OrdinalIgnoreCase));
                bool isGift = active && gift != null && u.SubscriptionSource == null;
                int mobileType = u.SubscriptionSource switch { "Google Play" => 2, "Amazon" => 3, _ => 0 };
                bool mob = active && mobileType != 0;
                bool site = active && !mob && (isGift || u.SubscriptionSource != null);
                DateTime? expired = role == "Expired" ? new[] { end, u.TrialEndDate }.Max() : null;
                return Results.Ok(new
                {
                    UserRoleType = role, IsVIP = u.IsVip, IsGiftTier = isGift, IsGracePeriod = end < today && end >= today.AddDays(-7),
                    u.OrganizationName,
                    MemberSince = u.CreatedOn?.Date ?? u.TrialEndDate?.AddDays(-store.Signup.TrialDays) ?? today,
                    SubscriptionExpiresOn = end, TrialExpiresOn = role == "Trial" ? u.TrialEndDate : null, MembershipExpiredOn = expired,
                    IsSubActive = site, SubOrderSource = site ? (isGift ? "Gift" : u.SubscriptionSource) : null,
                    SubTerm = site ? (isGift ? gift.Days + " days" : u.SubscriptionTerm) : null, IsSubAutoRenew = site && !isGift && u.IsAutoRenew,
                    IsMobSubActive = mob, MobileType = mob ? mobileType : 0, MobOrderSource = mob ? u.SubscriptionSource : null,
                    MobTerm = mob ? u.SubscriptionTerm : null, IsMobAutoRenew = mob && u.IsAutoRenew
                });
            });
        }
    }
}
