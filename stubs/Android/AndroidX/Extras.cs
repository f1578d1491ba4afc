// Stand-in for AndroidX (Core ResourcesCompat) and the AndroidX namespaces the app only names in usings.
using Android.Content.Res;
using Android.Graphics.Drawables;

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat
    {
        public static Drawable GetDrawable(Android.Content.Res.Resources res, int id, Android.Content.Res.Resources.Theme theme) => res.GetDrawable(id, theme);
    }
}

// The app only names these namespaces in usings; a type is needed for each to exist.
namespace AndroidX.Activity { internal static class ActivityNamespace { } }
namespace AndroidX.MediaRouter.Media { internal static class MediaRouterMediaNamespace { } }
namespace AndroidX.LocalBroadcastManager.Content { internal static class LocalBroadcastManagerNamespace { } }
namespace AndroidX.SwipeRefreshLayout.Widget { internal static class SwipeRefreshLayoutNamespace { } }
