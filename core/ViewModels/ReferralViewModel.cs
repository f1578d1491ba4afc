/*
 * Decides whether to ask the referral question and records the answer. A local Preferences flag
 * skips the server check. The flag is set when the server reports the question already answered or
 * when the answer posts without error, so the server is not asked again.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>"How did you hear about us?": asked once, until the user has answered.</summary>
    public class ReferralViewModel : BaseViewModel
    {
        /// <summary>The sources to choose from, or null when the user has answered already (GET api/account/referral).</summary>
        public async Task<List<ReferralSourceModel>> CheckUserReferral()
        {
            var preferences = DBService.GetItem<Preferences>();
            // A stored true returns null without any network call, so callers treat null as
            // nothing to ask.
            if (preferences.IsReferralSelected)
            {
                return null;
            }
            var answer = await Task.Run(() => Call<ReferralAnswer>(HttpMethod.Get, "api/account/referral"));
            // A null reply returns null but leaves the flag unset, so the server is asked again on
            // the next call.
            if (answer == null)
            {
                return null;
            }
            if (answer.IsReferralSelected)
            {
                MarkSelected(preferences);
                return null;
            }
            return answer.ReferralSources;
        }

        /// <summary>Stores the user's answer (POST api/account/referral).</summary>
        public async Task SendSelectedReferral(int referralSourceId)
        {
            await Task.Run(() => Call<object>(HttpMethod.Post, "api/account/referral", new { ReferralSourceId = referralSourceId }));
            // The flag is set only when the POST left HasException unset, so a failed send leaves
            // the question to be asked again.
            if (!HasException)
            {
                MarkSelected(DBService.GetItem<Preferences>());
            }
        }

        void MarkSelected(Preferences preferences)
        {
            preferences.IsReferralSelected = true;
            DBService.InsertUpdateItem(preferences);
        }

        class ReferralAnswer
        {
            public bool IsReferralSelected { get; set; }
            public List<ReferralSourceModel> ReferralSources { get; set; }
        }
    }
}
