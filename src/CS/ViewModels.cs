namespace FenveTro.Android.CS.ViewModels
{
    // LeaderboardView imports this namespace; it calls no member of it.
    internal static class ViewModelsNamespace { }
}
