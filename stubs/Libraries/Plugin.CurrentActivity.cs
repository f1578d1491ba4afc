// Stand-in for Plugin.CurrentActivity (not the program): holds the activity the app's lifecycle callbacks report.
using Android.App;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        static readonly ICurrentActivity current = new CurrentActivityImplementation();
        public static ICurrentActivity Current => current;
    }

    class CurrentActivityImplementation : ICurrentActivity
    {
        public Activity Activity { get; set; }
    }
}
