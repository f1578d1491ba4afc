/*
 * Provides the Cast framework's options. The Register attribute gives the class a fixed Java name,
 * GetCastOptions sets the receiver application ID from APP_ID, and no extra session providers are
 * added.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Cast.Framework;
using Android.Runtime;
using Object = Java.Lang.Object;

namespace FenveTro.Android.Support
{
    [Register("fenvetro/android/support/CastOptionsProvider")]
    public class CastOptionsProvider : Object, IOptionsProvider
    {
        private const string APP_ID = "CC1AD845";

        public CastOptionsProvider()
        {
        }
        public CastOptionsProvider(Context context)
        {
        }
        public IList<SessionProvider> GetAdditionalSessionProviders(Context appContext)
        {
            // An empty list leaves only the default Cast session provider.
            return new List<SessionProvider>();
        }

        public CastOptions GetCastOptions(Context appContext)
        {
            var builder = new CastOptions.Builder();
            return builder.SetReceiverApplicationId(APP_ID).Build();
        }
    }
}
