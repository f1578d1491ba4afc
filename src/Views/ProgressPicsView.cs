/*
 * An Android screen that shows a user's progress pictures grouped by body position, with tab
 * buttons to the other tracking screens. OnCreate builds the layout and a delete-confirmation
 * dialog and subscribes to seven messenger message types. It then loads the pictures on a
 * background thread and fills each empty position with a bundled placeholder image. OnResume and
 * OnPause attach and detach click handlers, and OnDestroy releases bitmaps, dialogs and
 * subscriptions. Two fields carry state between calls: positionPictureModelPositionId goes from
 * OpenImagePicker to HandleGalleryImageUpload after the picker returns, and id goes from
 * OpenDialog to btnOk_Click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.CustomClasses;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Controllers;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Platform = Xamarin.Essentials.Platform;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;
using DeviceIdiom = Xamarin.Essentials.DeviceIdiom;
using MvvmCross.DroidX.RecyclerView;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The screen is locked to landscape. Because orientation, screen-size and layout changes are
    /// listed as handled, Android does not recreate the activity for them, so the subscriptions and
    /// the async load in OnCreate are not repeated when the device turns.
    /// </summary>
    [Activity(Label = "Progress Pictures", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.Landscape)]
    public class ProgressPicsView : BaseOActivity
    {
        #region Private Properties
        /// <summary>
        /// Cast from ViewModel in OnCreate and null before that, so every handler that reads it
        /// relies on OnCreate having run.
        /// </summary>
        private ProgressPicsViewModel vm;
        /// <summary>
        /// Resolved from the MvvmCross container when the activity object is constructed, before
        /// OnCreate.
        /// </summary>
        private IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        /// <summary>
        /// MvvmCross messenger subscriptions are weak by default and stay alive only while their
        /// token is referenced, so each token is kept in a field until OnDestroy unsubscribes it.
        /// </summary>
        private MvxSubscriptionToken _token;
        private MvxSubscriptionToken _token2;
        private MvxSubscriptionToken _token3;
        private MvxSubscriptionToken _token4;
        private MvxSubscriptionToken _token5;
        private MvxSubscriptionToken _token6;
        private MvxSubscriptionToken _token7;
        /// <summary>
        /// Delete-confirmation dialog, built once in OnCreate, shown by OpenDialog and dismissed by
        /// either of its buttons.
        /// </summary>
        private Dialog builder;
        private TextView msg;
        private ImageButton btnOk;
        private ImageButton btnNo;
        private RelativeLayout dialLayout;
        /// <summary>
        /// Request code for the image picker; OnActivityResult ignores results that carry any other
        /// code.
        /// </summary>
        private int RESULT_IMAGEPICKER = 9876;
        /// <summary>
        /// Position id of the picker request in flight. It stays -1 until OpenImagePicker sets it,
        /// and while it is -1 HandleGalleryImageUpload finds no matching position and only
        /// dismisses the loading dialog.
        /// </summary>
        private int positionPictureModelPositionId = -1;
        /// <summary>
        /// Id of the picture waiting for delete confirmation, written by OpenDialog and read by
        /// btnOk_Click.
        /// </summary>
        private int id;
        /// <summary>
        /// Placeholder bitmaps added by CreateDefaultPicture; OnDestroy disposes them and empties
        /// the list.
        /// </summary>
        private List<Bitmap> bitMapList;
        private Button btnProgPic;
        private Button btnAchi;
        private Button btnMsr;
        private Button btnStats;
        /// <summary>
        /// Replaced with a new builder each time an alert is shown, so it only ever refers to the
        /// latest alert.
        /// </summary>
        private AndroidX.AppCompat.App.AlertDialog.Builder errorDialog;
        private Button btnLeaderboard;
        /// <summary>
        /// Most recent full-size picture dialog, created by ShowImageInFullSize and closed by its
        /// cancel icon or after a delete.
        /// </summary>
        private Dialog dialogFullScreenImage;
        #endregion

        #region Methods

        #region protected
        /// <summary>
        /// Because this is async void, everything after the first await resumes later on the UI
        /// thread. Before that point the method sets up the UI synchronously: banners, tabs,
        /// subscriptions, backgrounds and the delete dialog.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ProgressPics);

            analyticsService.LogScreen("ProgressPics");

            // Expired is checked first, so the grace-period banner appears only for accounts that
            // have not expired.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            // Marks menu entry 3 as the selected one in the shared menu adapter.
            CustomAdapter.SelectedMenu = 3;

            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMsr);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchi);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);
            var color = Color.ParseColor("#f1511a");
            var option = new BitmapFactory.Options { InSampleSize = 1 };

            Session.SetupProgressImages(this);

            // Larger screen layouts get the highlighted icon above the tab text and a custom font
            // on all five tabs. Normal-size screens instead get the highlight as the tab's
            // background.
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                btnProgPic.SetCompoundDrawablesWithIntrinsicBounds(null, ContextCompat.GetDrawable(this, Resource.Drawable.progress_tabbtn), null, null);
                btnProgPic.SetTextColor(color);

                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }
            else
            {
                btnProgPic.SetBackgroundResource(Resource.Drawable.progress_tabbtn);
            }

            bitMapList = new List<Bitmap>();

            var viewImage = FindViewById<RelativeLayout>(Resource.Id.progPicsImg);
            var listView = FindViewById<CorrectMvxRecyclerView>(Resource.Id.listView);
            var paras = listView.LayoutParameters;
            var lblProgPics = FindViewById<TextView>(Resource.Id.labelProgPics);
            listView.SetLayoutManager(new LinearLayoutManager(this) { Orientation = LinearLayoutManager.Vertical });
            listView.SetScrollContainer(false);
            lblProgPics.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            lblProgPics.SetTextColor(color);
            // The subscriptions are made before the picture load below, so messages published
            // during the load already reach these handlers, which run on the main thread.
            _token = messenger.SubscribeOnMainThread<OpenDialogMessage>(OpenDialog);
            _token2 = messenger.SubscribeOnMainThread<DetailOpenedMessage>(Loading);
            _token3 = messenger.SubscribeOnMainThread<ErrorOccuredMessage>(ShowError);
            _token4 = messenger.SubscribeOnMainThread<CloseSessionMessage>(ShowSizeExceed);
            _token5 = messenger.SubscribeOnMainThread<OpenImagePicker>(OpenImagePicker);
            _token6 = messenger.SubscribeOnMainThread<TakePhoto>(TakePhoto);
            _token7 = messenger.SubscribeOnMainThread<ShowImageInFullSizeMessage>(ShowImageInFullSize);

            // TV devices are recorded as "FireTV"; any other device records the name of its
            // screen-layout enum value.
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                SessionContext.ScreenSize = "FireTV";
            }
            else
            {
                SessionContext.ScreenSize = Session.ScreenLayout.ToString();
            }
            // An InSampleSize of 4 decodes at a quarter of the width and height, for example
            // 2048x1536 becomes 512x384, which is a sixteenth of the pixels.
            var imageOption = new BitmapFactory.Options { InSampleSize = 4 };
            if (Session.ScreenLayout != ScreenLayout.SizeNormal)
            {
                using var backgroundBitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.progressbg, imageOption);
                using Drawable background = new BitmapDrawable(Resources, backgroundBitmap);
                viewImage.Background = background;
            }
            else
            {
                var whiteColor = Color.ParseColor("#2ba9e0");

                using var backgroundBitmapLp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.progressbglp, imageOption);
                using Drawable background = new BitmapDrawable(Resources, backgroundBitmapLp);

                viewImage.Background = background;
                lblProgPics.SetTextColor(Color.White);
            }

            builder = new Dialog(this, Resource.Style.StatTrakDialog);
            var dialogView = LayoutInflater.Inflate(Resource.Layout.dialogpicture, null);
            msg = dialogView.FindViewById<TextView>(Resource.Id.MasterTemplatePicsId);
            msg.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            msg.Text = "ARE YOU SURE YOU WANT\nTO DELETE THIS PICTURE?";
            btnOk = dialogView.FindViewById<ImageButton>(Resource.Id.btnOk);
            btnNo = dialogView.FindViewById<ImageButton>(Resource.Id.btnNo);
            // The dialog size is given in dp and scaled by screen density; at density 2.0 it comes
            // out as 640x300 pixels.
            var paramsBuilder = new ViewGroup.LayoutParams((int)(320 * Resources.DisplayMetrics.Density), (int)(150 * Resources.DisplayMetrics.Density));

            dialLayout = dialogView.FindViewById<RelativeLayout>(Resource.Id.MainDialLayPic);
            using (var bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.deletesql, imageOption))
            {
                using (var background = new BitmapDrawable(Resources, bitmap))
                {
                    dialLayout.Background = background;
                }
            }
            builder.SetContentView(dialogView, paramsBuilder);
            // The window background is made clear so that only the layout's own background image
            // shows around the dialog content.
            builder.Window.SetBackgroundDrawableResource(Resource.Color.clearcolor);

            vm = (ProgressPicsViewModel)ViewModel;
            // When offline, the picture area is hidden and an alert is shown. The load and the
            // version, permission and logout checks below are all skipped.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                viewImage.Visibility = ViewStates.Gone;
                errorDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.CustomAlertDialogStyle);
                errorDialog.SetTitle("Progress Pics");
                errorDialog.SetMessage("Unable to load progress pictures.  Make sure you are connected to the internet and try again.");
                errorDialog.SetPositiveButton("Ok", (sender, e) =>
                {
                    return;
                });
                // Skips showing the dialog if the activity is already closing.
                if (!IsFinishing)
                {
                    errorDialog.Show();
                }
            }
            else
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");
                // GetProgressPics runs on the thread pool so the UI thread stays free to draw the
                // loading dialog; it is awaited before any result is read.
                await Task.Run(() =>
                {
                    vm.GetProgressPics();
                });
                PopupHelper.DismissLoadingDialog(this);

                // An unsupported app version logs the user out and closes the screen before
                // anything else is shown.
                if (!SessionContext.IsAppVersionSupported)
                {
                    TriggerLogout();
                    Finish();
                    return;
                }

                if (!SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this);
                }

                // A null result only shows an error here; execution continues through the logout
                // and permission checks and stops at the second null check below.
                if (vm.ProgressPics == null)
                {
                    ErrorHandling.ShowErrorMessage("ProgressPics", this);
                }

                // When this flag is set, the user is logged out through the view model, the
                // security context is cleared and the screen closes.
                if (SessionContext.HasExpectationFailed)
                {
                    await vm.Logout();
                    SecurityContext.Clear();
                    Finish();
                    return;
                }

                //Check if permission is granted to saving files in device
                PermissionHelper.CheckStoragePermissions(this, true);

                if (vm.ProgressPics == null)
                {
                    return;
                }

                #region Load Images
                // A position with no pictures gets a placeholder. For every other position, a
                // content fetch is started for each picture but not awaited, so the loop finishes
                // before the image data arrives.
                var collection = vm.ProgressPics.AllPositionPictures;
                var progressPics = collection.SelectMany(x => x.Pictures).ToList();
                foreach (var pic in collection)
                {
                    if (pic.Pictures.Count == 0)
                    {
                        CreateDefaultPicture(pic);
                    }
                    else
                    {
                        foreach (var picRes in pic.Pictures)
                        {
                            picRes.GetContentAsync();
                        }
                    }
                }
                #endregion

                // The list height is computed from its items with argument 1 for larger layouts
                // and 2 for normal ones. The result is in dp and is converted to pixels before
                // being applied.
                RunOnUiThread(() =>
                {
                    if (Session.ScreenLayout != ScreenLayout.SizeNormal)
                    {
                        paras.Height = ConvertDpToPixels(ListViewHeightValueConverter.Convert(listView.ItemsSource, 1));
                        listView.LayoutParameters = paras;
                    }
                    else
                    {
                        paras.Height = ConvertDpToPixels(ListViewHeightValueConverter.Convert(listView.ItemsSource, 2));
                        listView.LayoutParameters = paras;
                    }
                });
            }
        }
        #endregion

        /// <summary>
        /// The version is checked again on every resume. Each handler attached here is removed in
        /// OnPause, so it is attached exactly once while the screen is in the foreground. btnNo and
        /// the other tabs are assigned in OnCreate together with btnOk and btnStats, so one null
        /// check covers each group.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
            {
                PopupHelper.ShowRecommendVersionDialog(this);
            }

            if(btnOk != null)
            {
                btnOk.Click += btnOk_Click;
                btnNo.Click += btnNo_Click;
            }

            if (btnStats != null)
            {
                btnStats.Click += btnStats_Click;
                btnMsr.Click += btnMsr_Click;
                btnProgPic.Click += btnProgPic_Click;
                btnAchi.Click += btnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }

            // Detached in OnPause, so only a resumed instance reacts to a refresh request.
            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (btnOk != null)
            {
                btnOk.Click -= btnOk_Click;
                btnNo.Click -= btnNo_Click;
            }

            if (btnStats != null)
            {
                btnStats.Click -= btnStats_Click;
                btnMsr.Click -= btnMsr_Click;
                btnProgPic.Click -= btnProgPic_Click;
                btnAchi.Click -= btnAchi_Click;
                btnLeaderboard.Click -= BtnLeaderboard_Click;
            }

            ErrorHandling.Refresh -= ErrorHandling_Refresh;
            GC.Collect();
        }

        /// <summary>
        /// Releases what this screen created. The shared Session.SeeAll and CollapsedSeeAll are
        /// disposed together whenever SeeAll is set. After that come the placeholder bitmaps, the
        /// dialog background, the delete dialog and the seven subscriptions.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Session.SeeAll != null)
            {
                Session.SeeAll.Dispose();
                Session.SeeAll = null;

                Session.CollapsedSeeAll.Dispose();
                Session.CollapsedSeeAll = null;
            }

            if (bitMapList.Count > 0)
            {
                foreach (Bitmap bmp in bitMapList)
                {
                    bmp.Dispose();
                }
                bitMapList.Clear();
            }

            if (dialLayout != null)
            {
                dialLayout.Background?.Dispose();
                dialLayout.Background = null;
            }

            if (builder != null)
            {
                builder.Dispose();
                builder = null;
            }

            // All seven tokens are assigned together in OnCreate, so _token stands in for the
            // whole set.
            if (messenger != null && _token != null)
            {
                messenger.Unsubscribe<OpenDialogMessage>(_token);
                messenger.Unsubscribe<DetailOpenedMessage>(_token2);
                messenger.Unsubscribe<ErrorOccuredMessage>(_token3);
                messenger.Unsubscribe<CloseSessionMessage>(_token4);
                messenger.Unsubscribe<OpenImagePicker>(_token5);
                messenger.Unsubscribe<TakePhoto>(_token6);
                messenger.Unsubscribe<ShowImageInFullSizeMessage>(_token7);
            }
            GC.Collect();
        }

        /// <summary>
        /// Only a picker result with Ok and non-null data starts an upload. The loading dialog
        /// shown here is dismissed by HandleGalleryImageUpload on its early-exit paths.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == RESULT_IMAGEPICKER)
            {
                if (resultCode == Result.Ok && data != null)
                {
                    PopupHelper.ShowLoadingDialog(this, "Loading");
                    HandleGalleryImageUpload(data.Data);
                }
            }
        }

        /// <summary>
        /// The pipeline finds the position recorded by OpenImagePicker, reads the picked file fully
        /// into memory and checks its size. It then decodes it, reads the EXIF rotation, shrinks
        /// and rotates the bitmap, and re-encodes it as PNG. Finally the model may shrink the bytes
        /// further before uploading them with a thumbnail. Each early exit dismisses the loading
        /// dialog.
        /// </summary>
        public async void HandleGalleryImageUpload(global::Android.Net.Uri uri)
        {
            var positionModel = vm.ProgressPics?.AllPositionPictures?.Where(x => x.Position.Id == positionPictureModelPositionId).FirstOrDefault();
            if (positionModel == null)
            {
                PopupHelper.DismissLoadingDialog(this);
                return;
            }
            var imgBytes = DownloadHelper.ReadFully(ContentResolver.OpenInputStream(uri));

            // The size check runs on the raw file bytes before decoding. A null read or a failed
            // check only closes the loading dialog.
            if (imgBytes != null && positionModel.IsImageFileSizeValid(imgBytes))
            {
                var bitmap = await BitmapFactory.DecodeByteArrayAsync(imgBytes, 0, imgBytes.Length);

                if (bitmap == null)
                {
                    PopupHelper.DismissLoadingDialog(this);
                    return;
                }

                // EXIF orientation is read from a file path taken from MediaStore. When no path is
                // found, rotationAngle stays 0 and the image is kept as decoded.
                var path = GetPathFromURI(uri);
                int rotationAngle = 0;
                if (path != null)
                {
                    ExifInterface exif = new ExifInterface(path);
                    var rotation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)global::Android.Media.Orientation.Normal);
                    rotationAngle = ExifToDegrees(rotation);
                }

                //reduce image size
                if (bitmap.Width > Defaults.MaxPixelForProgressPic || bitmap.Height > Defaults.MaxPixelForProgressPic)
                {
                    // Scales so that the longer side equals the limit while keeping the aspect
                    // ratio, with integer division truncating the other side. With a limit of
                    // 1000, a 4000x3000 image becomes 1000x750 and a 3000x4000 image becomes
                    // 750x1000.
                    if (bitmap.Width > bitmap.Height)
                    {
                        var height = Defaults.MaxPixelForProgressPic * bitmap.Height / bitmap.Width;
                        bitmap = Bitmap.CreateScaledBitmap(bitmap, Defaults.MaxPixelForProgressPic, height, true);
                    }
                    else
                    {
                        var width = Defaults.MaxPixelForProgressPic * bitmap.Width / bitmap.Height;
                        bitmap = Bitmap.CreateScaledBitmap(bitmap, width, Defaults.MaxPixelForProgressPic, true);
                    }
                }
                
                //rotate image
                if (rotationAngle > 0)
                {
                    // Rotation is done after scaling, so the matrix works on the smaller bitmap; a
                    // 90 or 270 degree turn swaps width and height.
                    Matrix mtx = new Matrix();
                    mtx.SetRotate(rotationAngle);
                    bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, mtx, true);
                }
                #region Images
                using (MemoryStream stream = new MemoryStream())
                {
                    // PNG is lossless, and Android ignores the quality argument for it, so 0 does
                    // not lower the quality.
                    await bitmap.CompressAsync(Bitmap.CompressFormat.Png, 0, stream);
                    imgBytes = stream.ToArray();
                    stream.Flush();
                }

                bitmap.Recycle();

                // The model may shrink the PNG bytes further. The thumbnail is then made from
                // those same bytes, and both are uploaded under the stored position id.
                imgBytes = positionModel.ReduceProgressImageSizeIfNecessary(imgBytes);
                positionModel.UploadPicture(imgBytes, positionModel.CreateThumbnail(imgBytes), positionPictureModelPositionId);
                imgBytes = null;
                #endregion
            }
            else
            {
                PopupHelper.DismissLoadingDialog(this);
            }
        }

        /// <summary>
        /// A refresh opens a new instance of this screen and then closes the current one.
        /// </summary>
        private async void ErrorHandling_Refresh(object sender, bool e)
        {
            await NavigateTo<ProgressPicsViewModel>(true);
            Finish();
        }

        #region Screen Navigation
        /// <summary>
        /// Each tab runs its view model command and then closes this screen, so tab screens do not
        /// pile up on the back stack. The progress-pictures tab reopens this same screen.
        /// </summary>
        private void btnAchi_Click(object sender, EventArgs e)
        {
            vm.ShowScorecard.Execute();
            Finish();
        }
        private void btnMsr_Click(object sender, EventArgs e)
        {
            vm.ShowMeasureCommand.Execute();
            Finish();
        }

        private void btnStats_Click(object sender, EventArgs e)
        {
            vm.ShowStatsCommand.Execute();
            Finish();
        }
        private void btnProgPic_Click(object sender, EventArgs e)
        {
            vm.ShowProgressPicsCommand.Execute();
            Finish();
        }
        #endregion

        #region Modal
        /// <summary>
        /// Cancelling only closes the confirmation dialog; id keeps its value until the next
        /// OpenDialog.
        /// </summary>
        void btnNo_Click(object sender, EventArgs e)
        {
            builder.Dismiss();
        }

        /// <summary>
        /// After confirmation, an offline device gets an alert and nothing is deleted. Otherwise
        /// the first picture with the stored id across all positions is found. The pictures sharing
        /// its position are counted before the delete, the delete runs on the thread pool, and the
        /// UI is updated on the UI thread once the delete finishes.
        /// </summary>
        void btnOk_Click(object sender, EventArgs e)
        {
            builder.Dismiss();
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                errorDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.CustomAlertDialogStyle);
                errorDialog.SetTitle("Progress Pictures");
                errorDialog.SetMessage("Could not delete picture.\nMake sure you are connected to the internet and try again.");
                errorDialog.SetPositiveButton("Ok", (sen, de) =>
                {
                    return;
                });
                if (!IsFinishing)
                {
                    errorDialog.Show();
                }
            }
            else
            {
                var positionPics = vm.ProgressPics.AllPositionPictures;
                var picture = positionPics.SelectMany(x => x.Pictures).Where(x => x.Id == id).FirstOrDefault();
                var positionCount = positionPics.SelectMany(x => x.Pictures).Where(x => x.PositionId == picture.PositionId).Count();
                var positionId = picture.PositionId;
                Task.Run(() =>
                {
                    picture.DeletePictureCommand.Execute();
                }).ContinueWith((task) =>
                {
                    RunOnUiThread(() =>
                    {
                        // A count of 1 means the deleted picture was the only one in its position.
                        // The list is emptied and a placeholder is added, the same way OnCreate
                        // fills empty positions.
                        if (positionCount == 1)
                        {
                            picture.Parent.Pictures.Clear();

                            foreach (var pos in positionPics)
                            {
                                if (pos.Position.Id == positionId)
                                {
                                    CreateDefaultPicture(pos);
                                }
                            }
                        }
                        // Closes the full-size view if one is open; any exception from dismissing
                        // or disposing it is ignored.
                        try
                        {
                            dialogFullScreenImage?.Dismiss();
                            dialogFullScreenImage?.Dispose();
                        }
                        catch { }
                    });
                });
            }
        }
        #endregion
        private void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            vm.ShowLeaderboardCommand.Execute();
            Finish();
        }

        #region Private Functions
        /// <summary>
        /// Shows the upload-failure alert only when the message's IsOpen is true; other messages of
        /// this type are ignored.
        /// </summary>
        private void ShowError(ErrorOccuredMessage obj)
        {
            if (obj.IsOpen)
            {
                errorDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.CustomAlertDialogStyle);
                errorDialog.SetTitle("Progress Pictures");
                errorDialog.SetMessage("Could not upload picture.\nMake sure you are connected to the internet and try again.");
                errorDialog.SetPositiveButton("Ok", (sen, de) =>
                {
                    return;
                });
                if (!IsFinishing)
                {
                    RunOnUiThread(() =>
                    {
                        errorDialog.Show();
                    });
                }
            }
        }

        /// <summary>
        /// Every CloseSessionMessage is shown as the image-size alert with a fixed 15 MB limit in
        /// its text.
        /// </summary>
        private void ShowSizeExceed(CloseSessionMessage obj)
        {
            errorDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.CustomAlertDialogStyle);
            errorDialog.SetTitle("Progress Pictures");
            errorDialog.SetMessage("Image size cannot be larger than 15 MB.");
            errorDialog.SetPositiveButton("Ok", (sen, de) =>
            {
                return;
            });
            if (!IsFinishing)
            {
                RunOnUiThread(() =>
                {
                    errorDialog.Show();
                });
            }
        }

        /// <summary>
        /// If permission is missing, it is requested and the method returns without recording the
        /// position, so the user has to tap again. Otherwise the position id is stored for
        /// HandleGalleryImageUpload. TV devices open a generic content chooser and other devices
        /// open the pick action, both limited to images.
        /// </summary>
        private void OpenImagePicker(OpenImagePicker obj)
        {
            // Check if permission is granted to saving files in device
            if (!PermissionHelper.CheckIfPermissionsGranted(this, PermissionHelper.externalStoragePermissions))
            {
                PermissionHelper.CheckStoragePermissions(this, true);
                return;
            }
            analyticsService.LogClick("ProgressPicsUploadFromFileButton(" + obj.PositionPictureModel.Position.Name + ")");

            positionPictureModelPositionId = obj.PositionPictureModel.Position.Id;

            Intent photoPickerIntent = default;

            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                photoPickerIntent = new Intent(Intent.ActionGetContent);
            }
            else
            {
                photoPickerIntent = new Intent(Intent.ActionPick);
            }
            photoPickerIntent.SetType("image/*");
            StartActivityForResult(photoPickerIntent, RESULT_IMAGEPICKER);
        }

        /// <summary>
        /// Checks the permission and logs the click; no camera capture is started here.
        /// </summary>
        private void TakePhoto(TakePhoto obj)
        {
            // Check if permission is granted to saving files in device
            if (!PermissionHelper.CheckIfPermissionsGranted(this, PermissionHelper.externalStoragePermissions))
            {
                PermissionHelper.CheckStoragePermissions(this, true);
                return;
            }

            analyticsService.LogClick("ProgressPicsTakePhotoButton(" + obj.PositionPictureModel.Position.Name + ")");
        }

        /// <summary>
        /// IsOpen true shows the loading dialog and false dismisses it.
        /// </summary>
        private void Loading(DetailOpenedMessage obj)
        {
            if (obj.IsOpen)
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");
            }
            else
            {
                PopupHelper.DismissLoadingDialog(this);
            }
        }

        /// <summary>
        /// The id is stored before the dialog is shown so that btnOk_Click deletes the picture that
        /// asked for confirmation.
        /// </summary>
        private void OpenDialog(OpenDialogMessage obj)
        {
            id = obj.Id;
            builder.Show();
        }
        /// <summary>
        /// Position ids 1 to 6 each map to a bundled placeholder image, and any other id produces
        /// none. The image is PNG-encoded asynchronously, and the resulting model is added on the
        /// UI thread. It gets Id 1 and IsDefault true, and Id 1 is what ShowImageInFullSize uses to
        /// hide the download icon.
        /// </summary>
        private void CreateDefaultPicture(PositionPictureModel item)
        {
            MemoryStream ms;

            Bitmap bmp = null;

            if (item.Position.Id == 1)
            {
                bmp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.fullProgDefault);
            }
            else if (item.Position.Id == 2)
            {
                bmp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.fullProgDefaultFront);
            }
            else if (item.Position.Id == 3)
            {
                bmp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.fullProgDefaultRear);
            }
            else if (item.Position.Id == 4)
            {
                bmp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.fullProgDefaultArticulated);
            }
            else if (item.Position.Id == 5)
            {
                bmp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.fullProgDefaultParallel);
            }
            else if (item.Position.Id == 6)
            {
                bmp = BitmapFactory.DecodeResource(Resources, Resource.Drawable.fullProgDefaultObliques);
            }

            if (bmp != null)
            {
                ms = new MemoryStream();

                // The continuation may run off the UI thread, so the list change, closing the
                // stream and releasing the bitmap are all done through RunOnUiThread.
                bmp.CompressAsync(Bitmap.CompressFormat.Png, 100, ms).ContinueWith(task =>
                {
                    RunOnUiThread(() =>
                    {
                        item.Pictures.Add(new ProgressPicModel()
                        {
                            IsLoaded = false,
                            PositionId = item.Position.Id,
                            UserId = SecurityContext.UserId,
                            CreatedOn = DateTime.Now,
                            Content = ms.ToArray(),
                            Id = 1,
                            IsDefault = true
                        });

                        ms.Close();
                        bitMapList.Add(bmp);
                        bmp.Dispose();
                    });
                });
            }
        }

        /// <summary>
        /// Multiplies by density and truncates toward zero; for example, 100 dp at density 2.75
        /// gives 275 pixels.
        /// </summary>
        private int ConvertDpToPixels(float dpValue)
        {
            var value = (int)(dpValue * Resources.DisplayMetrics.Density);
            return value;
        }

        /// <summary>
        /// Queries the MediaStore data column for the URI. The result is null when there is no
        /// cursor or no row, and the cursor is closed in both of those cases.
        /// </summary>
        private string GetPathFromURI(global::Android.Net.Uri contentUri)
        {
            string res = null;
            String[] proj = { MediaStore.Images.ImageColumns.Data };
            var cursor = ContentResolver.Query(contentUri, proj, null, null, null);
            if (cursor != null && cursor.MoveToFirst())
            {
                res = cursor.GetString(cursor.GetColumnIndexOrThrow(MediaStore.Images.ImageColumns.Data));
            }
            if (cursor != null)
            {
                cursor.Close();
            }
            return res;
        }

        /// <summary>
        /// Only the three plain rotations map to degrees; every other EXIF value, including the
        /// mirrored ones, gives 0 and no rotation.
        /// </summary>
        private int ExifToDegrees(int exifOrientation)
        {
            if (exifOrientation == (int)global::Android.Media.Orientation.Rotate90) { return 90; }
            else if (exifOrientation == (int)global::Android.Media.Orientation.Rotate180) { return 180; }
            else if (exifOrientation == (int)global::Android.Media.Orientation.Rotate270) { return 270; }
            return 0;
        }

        /// <summary>
        /// Picture ids can repeat across positions, since every placeholder uses Id 1. So when more
        /// than one picture matches, the list is narrowed to the message's position and the first
        /// match is shown in a new full-size dialog.
        /// </summary>
        private void ShowImageInFullSize(ShowImageInFullSizeMessage obj)
        {
            ImageView ivDownload = null;
            var positionPics = vm.ProgressPics.AllPositionPictures;
            List<ProgressPicModel> progressPicModel = positionPics?.SelectMany(x => x.Pictures)?.Where(x => x.Id == obj.Id)?.ToList();

            if (progressPicModel != null && progressPicModel.Count > 0)
            {
                try
                {
                    if (progressPicModel.Count > 1)
                    {
                        progressPicModel = progressPicModel.Where(x => x.PositionId == obj.PositionId).ToList();
                    }

                    var progressPic = progressPicModel[0];

                    var bytes = progressPic?.Content;
                    if (bytes == null)
                    {
                        return;
                    }

                    SessionContext.SelectedProgressPic = progressPic;

                    ProgressPicDetailsViewModel viewModelProgressPicDetails = new ProgressPicDetailsViewModel();
                    Bitmap bmp = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);

                    dialogFullScreenImage = new Dialog(this, Resource.Style.SavePicDialog);
                    dialogFullScreenImage.Window.ClearFlags(WindowManagerFlags.DimBehind);
                    dialogFullScreenImage.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
                    dialogFullScreenImage.SetContentView(Resource.Layout.ProgressPicDetailsCollapsedView);

                    var ivProgressPic = dialogFullScreenImage.FindViewById<ImageView>(Resource.Id.ivProgressPictureDetails);
                    ivDownload = dialogFullScreenImage.FindViewById<ImageView>(Resource.Id.ivDownloadPictureDetails);
                    var ivDeletePic = dialogFullScreenImage.FindViewById<ImageView>(Resource.Id.ivDeletePictureDetails);
                    var imgCancel = dialogFullScreenImage.FindViewById<ImageView>(Resource.Id.imgCancelDetails);

                    ivProgressPic.SetImageBitmap(bmp);

                    // Id 1 marks a placeholder from CreateDefaultPicture, so the download icon is
                    // hidden for it.
                    if(progressPic.Id == 1)
                    {
                        ivDownload.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        // The icon is disabled first so it cannot start a second save, and it
                        // stays disabled for the life of this dialog. The save runs on the thread
                        // pool and the toast appears after it returns.
                        ivDownload.Click += async (sender, e) =>
                        {
                            ivDownload.Enabled = false;
                            await Task.Run(() =>
                            {
                                viewModelProgressPicDetails.DoSavePicCommand();
                            });

                            PopupHelper.ShowToast(this, "Successfully downloaded!", ToastLength.Long);
                        };
                    }

                    imgCancel.Click += (sender, e) =>
                    {
                        try
                        {
                            dialogFullScreenImage?.Dismiss();
                            dialogFullScreenImage?.Dispose();
                        }
                        catch { }
                    };

                    // The delete icon is shown only on TV, and it opens the same confirmation flow
                    // that ends in btnOk_Click.
                    if (DeviceInfo.Idiom == DeviceIdiom.TV)
                    {
                        ivDeletePic.Visibility = ViewStates.Visible;

                        ivDeletePic.Click += (sender, e) =>
                        {
                            progressPic.OpenDialogCommand.Execute();
                        };
                    }

                    dialogFullScreenImage.Show();
                }
                catch (Exception)
                {
                    dialogFullScreenImage?.Dismiss();
                }  
            }
        }
        #endregion
        #endregion
    }
}
