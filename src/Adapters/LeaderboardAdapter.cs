namespace FenveTro.Android.Adapters
{
    /// <summary>
    /// The leaderboard list's adapter. LeaderboardView imports its static members (`using static`)
    /// but uses none: the list is an MvxListView bound to LeaderboardViewModel's entries.
    /// </summary>
    public class LeaderboardAdapter
    {
    }
}
