/*
 * Shows a dialog-styled activity where the user reorders categories in a draggable list and saves
 * the new order. OnCreate checks the network, sizes the window and binds the view model's
 * categories to a DraggableListAdapter, whose callback collects analytics events in memory. Button
 * handlers are attached in OnResume and detached in OnPause. Saving runs the view model's DoSave
 * off the UI thread. On success it logs the collected events plus a category-specific event,
 * publishes an AlertMessage and finishes; on failure it shows an error dialog and re-attaches the
 * save handler.
 */
using Android.App;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Views;
using System;
using Android.Graphics.Drawables;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;
using FenveTro.MVVM.Messages;
using FenveTro.Android.Adapters;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Android.Graphics;
using System.Collections.Generic;
using FenveTro.Android.Support;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FenveTro.Android.Views
{
    [Activity(Label = "DORVEFEN YOGA",
    Theme = "@style/CustomDialogTheme", NoHistory = true)]
    public class PopupCategoryView : BaseOActivity
    {
        private DraggableListView workoutList;
        private MVVM.ViewModels.PopupCategoryViewModel vm;
        private View btnCancel;
        private View btnSave;
        private AlertDialog.Builder errorDialog = null;
        /// <summary>
        /// Events reported by the adapter are buffered here and sent to the analytics service only
        /// after a successful save, so a cancelled edit logs nothing.
        /// </summary>
        List<KeyValuePair<string, string>> analyticsEvents = new List<KeyValuePair<string, string>>();

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Without a network the method returns before SetContentView, so the buttons, list and
            // view model stay null; the null checks in OnResume and OnPause cover the buttons, and
            // the dialog's OK button finishes the activity.
            if(!DownloadSupport.IsNetworkAvailable(this))
            {
                ShowErrorDialog("Network Connection", "You need cellular or Wi-Fi service to continue.");
                return;
            }

            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.popupCategory);

            DisplayMetrics metrics = Resources.DisplayMetrics;

            var layout = FindViewById<RelativeLayout>(Resource.Id.layout);

            btnCancel = FindViewById(Resource.Id.btnCancel);
            btnSave = FindViewById(Resource.Id.btnSave);
            if (Xamarin.Essentials.DeviceInfo.Idiom == Xamarin.Essentials.DeviceIdiom.TV)
            {
                this.btnCancel.RequestFocus();
            }

            // Example: on a 1920x1080 screen, Height = 1080 - 100 = 980 and Width = (1920 / 3) * 2
            // = 1280; the integer division truncates before doubling, and X shifts the window by
            // 20 pixels.
            var attr = Window.Attributes;
            attr.X = 20;
            attr.Height = (metrics.HeightPixels) - 100;
            attr.Width = (metrics.WidthPixels / 3 ) * 2;
            Window.Attributes = attr;

            // InScaled = false decodes the image at its stored pixel size without density scaling,
            // and InSampleSize 1 keeps full resolution.
            BitmapFactory.Options options = new BitmapFactory.Options() { InSampleSize = 1, InScaled = false };
            using (Bitmap original = BitmapFactory.DecodeResource(Resources, Resource.Drawable.bg_popup, options))
                using (Drawable drawable = new BitmapDrawable(Resources, original))
                    layout.Background = drawable;

            workoutList = FindViewById<DraggableListView>(Resource.Id.lstGrid);
            vm = (MVVM.ViewModels.PopupCategoryViewModel)ViewModel;
            if (vm.HasException && MVVM.SessionContext.HasExpectationFailed)
            {
                vm.Logout();
                MVVM.SecurityContext.Clear();
                this.Finish();
            }

            // When there are no categories, the list gets no adapter and stays empty.
            if (vm.Categories == null) return;

            var categoryAdapter = new DraggableListAdapter(this, vm.Categories,
                vm.UserTagOrderFor,
                this.OnAnalyticsEvent);
            workoutList.Adapter = categoryAdapter;
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (btnCancel != null)
            {
                btnCancel.Click -= new EventHandler(btnClose_Click);
            }

            if (btnSave != null)
            {
                btnSave.Click -= new EventHandler(btnSave_Click);
            }
        }

        protected override void OnResume()
        {

            base.OnResume();
            if (btnCancel != null)
            {
                btnCancel.Click += new EventHandler(btnClose_Click);
            }

            if (btnSave != null)
            {
                // Removing before adding keeps at most one save subscription, because += on an
                // event allows duplicates; removal with a new EventHandler matches because
                // delegates for the same method and target compare equal.
                btnSave.Click -= new EventHandler(btnSave_Click);
                btnSave.Click += new EventHandler(btnSave_Click);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (errorDialog != null)
            {
                errorDialog.Dispose();
            }

            GC.Collect();
        }

        /// <summary>
        /// Passed to the adapter as its callback; each call appends one name/content pair.
        /// </summary>
        private void OnAnalyticsEvent(string eventName, string eventContent)
        {
            analyticsEvents.Add(new KeyValuePair<string, string>(eventName, eventContent));
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Finish();
        }

        private async void btnSave_Click(object sender, EventArgs e)
        {
            // Detaching first stops a second tap from starting another save while this one runs.
            btnSave.Click -= new EventHandler(btnSave_Click);
            PopupHelper.ShowLoadingDialog(this, "Loading");
            // DoSave runs on a thread-pool thread, and the code after the await resumes on the UI
            // context captured at the call.
            await Task.Run(() =>
            {
                vm.DoSave();
            });

            RunOnUiThread(() => PopupHelper.DismissLoadingDialog(this));

            if (vm.HasException)
            {
                errorDialog = new AlertDialog.Builder(this, Resource.Style.AlertDialogTheme);
                errorDialog.SetMessage("Could not save workouts category. Make sure you are connected to the internet and try again.");
                errorDialog.SetPositiveButton("Ok", (sen, de) => { });
                // Re-attaching the handler after a failure lets the user tap Save again to retry.
                btnSave.Click -= new EventHandler(btnSave_Click);
                btnSave.Click += new EventHandler(btnSave_Click);
                // This check keeps the dialog from being shown on an activity that is already
                // closing.
                if (!IsFinishing)
                {
                    RunOnUiThread(() => errorDialog.Show());
                }
            }
            else
            {
                foreach (var item in analyticsEvents)
                {
                    analyticsService.LogClick(item.Key, item.Value);
                }

                // This default name is logged when UserTagOrderFor matches none of the three cases
                // below.
                string categoriesNotification = "EditCategorySave";
                switch (vm.UserTagOrderFor)
                {
                    case MVVM.UserTagOrderType.workoutCategory:
                        categoriesNotification = "EditWorkoutCategorySave";
                        break;
                    case MVVM.UserTagOrderType.nutritionCategory:
                        categoriesNotification = "EditNutritionCategorySave";
                        break;
                    case MVVM.UserTagOrderType.ddptvCategory:
                        categoriesNotification = "EditDDPTVCategorySave";
                        break;
                }

                analyticsService.LogClick(categoriesNotification, null);


                var messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
                messenger.Publish(new AlertMessage(this, ""));
                Finish();
            }
        }

        private void ShowErrorDialog(string errorTitle, string errorMessage)
        {
            // The builder is created once and reused, so later calls keep the first title and
            // message.
            if (errorDialog == null)
            {
                errorDialog = new AlertDialog.Builder(this, Resource.Style.AlertDialogTheme);
                errorDialog.SetTitle(errorTitle);
                errorDialog.SetMessage(errorMessage);
                errorDialog.SetPositiveButton("OK", (sender, de) => { Finish(); return; });
            }

            if (!IsFinishing)
            {
                RunOnUiThread(() => errorDialog.Show());
            }
        }
    }
}
