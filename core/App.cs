using MvvmCross.ViewModels;

namespace FenveTro.MVVM
{
    /// <summary>
    /// The core's MvvmCross application. The Android side starts the first screen itself (SplashScreen).
    /// </summary>
    public class CoreApp : MvxApplication
    {
    }
}
