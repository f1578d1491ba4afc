namespace FenveTro.MVVM.Analytic
{
    // ProfileView imports this namespace; the analytics it logs go through Services.IAnalyticsService.
    internal static class AnalyticNamespace { }
}
