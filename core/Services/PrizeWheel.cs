using System;
using System.Net.Http;
using FenveTro.MVVM.Models;

namespace FenveTro.MVVM.Services
{
    /// <summary>
    /// The prize wheel shown after a logged workout. The server draws the spin; its bonus is
    /// credited only when the user continues (Claim).
    /// </summary>
    public static class PrizeWheel
    {
        /// <summary>
        /// Draws a spin (POST api/prizes/wheel/spin; doubled with a heart-rate monitor) into
        /// SessionContext.Prwh*; true when the wheel is to be shown. Blocks.
        /// </summary>
        public static bool Spin(bool withHrm)
        {
            SessionContext.PrwhPointAngle = null;
            SessionContext.PrwhBonusPts = 0;
            try
            {
                var reply = ApiClient.Send<PrizeWheelSpin>(HttpMethod.Post, "api/prizes/wheel/spin", new { WithHrm = withHrm });
                var spin = reply.Body;
                if (!reply.Ok || spin == null || !spin.CanShowPopup) return false;
                SessionContext.PrwhPointAngle = spin.PointAngle;
                SessionContext.PrwhBonusPts = spin.BonusPoints;
                SessionContext.PrwhRedeemablePts = spin.RedeemablePoints;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Credits the drawn bonus (POST api/prizes/wheel/claim). Blocks.</summary>
        public static void Claim()
        {
            try
            {
                ApiClient.Send<object>(HttpMethod.Post, "api/prizes/wheel/claim", new object());
            }
            catch (Exception)
            {
                // The spin stays unclaimed on the server.
            }
        }
    }
}
