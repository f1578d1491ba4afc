/*
 * Turns the sign-up model into an anonymous object for the register request, replacing placeholder
 * values with nulls.
 */
using FenveTro.MVVM.Models;

namespace FenveTro.MVVM.Mappers
{
    /// <summary>The sign-up answers as the register call sends them (POST api/account/register).</summary>
    public static class RegisterMapper
    {
        /// <summary>
        /// A Gender or ReferralId below 0, or a ProgramId of 0 or less, is sent as null. For
        /// example, an unchosen ReferralId of -1 goes out as null. The email is trimmed.
        /// </summary>
        public static object ToRequest(RegisterModel m) => new
        {
            m.FirstName, m.LastName, Nickname = m.Nickname ?? string.Empty, m.Phone, Email = m.Email?.Trim(), m.Password, m.PasswordConfirmation,
            m.HasMarketingMailRestriction, Birthdate = m.Birthdate.Date, m.IsHeightMetric, m.Height, m.IsWeightMetric, m.Weight,
            Gender = m.Gender < 0 ? (int?)null : m.Gender, ReferralId = m.ReferralId < 0 ? (int?)null : m.ReferralId,
            ProgramId = m.ProgramId > 0 ? (int?)m.ProgramId : null, m.DayOff
        };
    }
}
