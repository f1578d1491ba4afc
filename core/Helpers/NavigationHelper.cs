namespace FenveTro.MVVM.Helpers
{
    public static class NavigationHelper
    {
        /// <summary>Row positions: the side menu (DASHBOARD..LOGOUT) and the measurements menu (WEIGHTS..A1C).</summary>
        public enum MenuOnClick
        {
            DASHBOARD = 0, MYPROGRAM = 1, WORKOUTS = 2, SCORECARD = 3, GUIDE = 4, MEALCALENDER = 5, TV = 6, MESSAGES = 7, SETTINGS = 8, LOGOUT = 9,
            WEIGHTS = 0, MEASUREMENTS = 1, INJURIES = 2, BLOODPRESSURE = 3, BLOODSUGAR = 4, A1C = 5
        }
    }
}
