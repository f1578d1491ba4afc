/*
 * Shows the maintenance layout in a full-screen landscape activity and keeps a new
 * MaintenanceViewModel in a field.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using FenveTro.MVVM.ViewModels;
using MvvmCross.Platforms.Android.Views;

namespace FenveTro.Android.Views
{
    [Activity(
      Label = "DORVEFEN YOGA",
      ScreenOrientation = ScreenOrientation.SensorLandscape,
      Theme = "@style/Theme.MyAppTheme.FullScreen",
      ConfigurationChanges = ConfigChanges.Orientation |
                             ConfigChanges.ScreenSize |
                             ConfigChanges.KeyboardHidden
    )]
    public class MaintenanceView : MvxActivity
    {
        private MaintenanceViewModel viewModel;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.maintenancelayout);
            viewModel = new MaintenanceViewModel ();
        }
    }
}
