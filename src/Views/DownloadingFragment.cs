/*
 * Shows a download dialog and fetches the media a details screen needs for offline use, with the
 * path chosen by the constructor that built the fragment. The recipe, video, PDF and DDPTV
 * constructors run in-app downloads through DownloadSupport.DownloadContent and await them
 * together. Progress goes into a percentage dialog, the local paths go to the view model's
 * StoreInternally, and Download_OnFinish updates the screen's buttons. The workout constructor
 * instead queues up to three DownloadManager jobs, posts a notification and dismisses at once. The
 * nested receiver later collects each finished file, moves it into
 * SessionContext.DownloadedContentBasePath and stores the paths on SessionContext.WorkoutDetails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Fragment.App;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Enums;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using Java.IO;
using Java.Nio.Channels;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;
using File = Java.IO.File;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The views passed to the constructors belong to the host screen; this fragment hides, shows
    /// and enables them while a download runs and after it ends.
    /// </summary>
    public class DownloadingFragment : DialogFragment
    {
        private readonly Activity activity;
        /// <summary>
        /// Raw PDF bytes taken from the view model; only the PDF path uses them, writing them to a
        /// new file instead of downloading.
        /// </summary>
        private readonly byte[] file;
        private readonly string previewUrl;
        private readonly string url;
        /// <summary>
        /// Recipe-only URLs for the instructions and nutrition facts downloads.
        /// </summary>
        private readonly string instrUrl;
        private readonly string factUrl;
        private readonly string directory;
        private readonly string thumbUrl;
        /// <summary>
        /// True only for the workout constructor; selects the DownloadManager path and makes
        /// OnCreateDialog build a bare dialog without progress views.
        /// </summary>
        private readonly bool isWorkout;
        /// <summary>
        /// Set only by the three nutrition constructors; when it has a value, Download branches on
        /// it before looking at isWorkout.
        /// </summary>
        private readonly NutritionType? nutritionType;
        /// <summary>
        /// Set once state has been saved and never reset.
        /// </summary>
        private bool isBackgrounded;
        /// <summary>
        /// Highest whole percentage shown so far, so the bar only moves forward.
        /// </summary>
        private int previousPercentage;
        /// <summary>
        /// Created at the start of Download; Cancel_OnClick only cancels and dismisses once it
        /// exists.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// One reporter shared by whichever download in a branch is chosen to report progress; the
        /// other downloads get null.
        /// </summary>
        private readonly Progress<DownloadBytesProgress> progressReporter = new Progress<DownloadBytesProgress>();
        private readonly NutritionDetailsViewModel nutritionDetailsViewModel;
        private readonly NutritionPdfDetailsViewModel nutritionPdfDetailsViewModel;
        private readonly DdptvDetailsViewModel ddptvDetailsViewModel;
        private readonly NutritionVideoDetailsViewModel nutritionVideoDetailsViewModel;
        private readonly View downloadingIndicatorLayout;
        private readonly Button btnDeleteWorkout;
        private readonly ImageButton ibDownload;
        private ProgressBar progressBar;
        private TextView tvPercentage;
        private View btnStartSession;

        /// <summary>
        /// Static so the nested receiver, which outlives the dismissed fragment, can clear the
        /// started notification when all workout downloads finish.
        /// </summary>
        private static NotificationManager NotificationManager { get; set; }
        
        /// <summary>
        /// Used when the framework re-creates the fragment; every readonly field then keeps its
        /// default, so OnCreateDialog falls back to the base dialog.
        /// </summary>
        public DownloadingFragment() { }

        #region Workout Constructor
        public DownloadingFragment(Activity activity, string directory, ImageButton ibDownload, Button btnDeleteWorkout, View vDownloadingIndicatorLayout = null, View btnStartSession = null)
        {
            // The fragment isn't attached while its constructor runs, so base.Activity is normally
            // null and the passed activity is kept; each constructor repeats this.
            this.activity = base.Activity == null ? activity : base.Activity;
            this.directory = directory;
            // URLs are read from the static SessionContext.WorkoutDetails, so it must be set
            // before this constructor runs or the property access throws.
            this.thumbUrl = SessionContext.WorkoutDetails.ImageUrl;
            this.url = SessionContext.WorkoutDetails.DownloadUrl;
            this.previewUrl = SessionContext.WorkoutDetails.DownloadPreviewUrl;
            this.ibDownload = ibDownload;
            this.btnDeleteWorkout = btnDeleteWorkout;
            this.nutritionType = null;
            this.isWorkout = true;
            // The indicator and start-session button are optional; every use of them checks for
            // null.
            this.downloadingIndicatorLayout = vDownloadingIndicatorLayout;
            this.btnStartSession = btnStartSession;
        }

        #endregion

        #region DDPTV Constructor
        public DownloadingFragment(Activity activity, string directory, DdptvDetailsViewModel ddptvDetailsViewModel, ImageButton ibDownload)
        {
            this.activity = base.Activity == null ? activity : base.Activity;
            this.directory = directory;
            // Reads TvDetails immediately, so the view model must already hold its details.
            this.thumbUrl = ddptvDetailsViewModel.TvDetails.ImageUrl;
            this.url = ddptvDetailsViewModel.TvDetails.DownloadUrl;
            this.previewUrl = ddptvDetailsViewModel.TvDetails.DownloadPreviewUrl;
            this.ddptvDetailsViewModel = ddptvDetailsViewModel;
            this.ibDownload = ibDownload;
            this.nutritionType = null;
            this.isWorkout = false;
        }
        #endregion

        #region Video Nutrition Constructor
        public DownloadingFragment(Activity activity, string directory, NutritionVideoDetailsViewModel nutritionVideoDetailsViewModel, 
            ImageButton ibDownload, NutritionType nutritionType)
        {
            this.activity = base.Activity == null ? activity : base.Activity;
            this.directory = directory;
            this.thumbUrl = nutritionVideoDetailsViewModel.NutritionVideo.ImageUrl;
            // No previewUrl is set here; the video path downloads only the video and its
            // thumbnail.
            this.url = nutritionVideoDetailsViewModel.NutritionVideo.VideoUrl;
            this.nutritionVideoDetailsViewModel = nutritionVideoDetailsViewModel;
            this.ibDownload = ibDownload;
            this.nutritionType = nutritionType;
            this.isWorkout = false;
        }
        #endregion

        #region Recipe Nutrition Constructor
        public DownloadingFragment(Activity activity, string directory, NutritionDetailsViewModel nutritionDetailsViewModel, ImageButton ibDownload,
            NutritionType nutritionType)
        {
            this.activity = base.Activity == null ? activity : base.Activity;

            this.directory = directory;
            this.nutritionDetailsViewModel = nutritionDetailsViewModel;
            this.thumbUrl = nutritionDetailsViewModel.NutritionRecipe.ImageUrl;
            this.url = nutritionDetailsViewModel.NutritionRecipe.VideoUrl;
            this.instrUrl = nutritionDetailsViewModel.NutritionRecipe.InstructionsUrl;
            this.factUrl = nutritionDetailsViewModel.NutritionRecipe.NutritionUrl;
            this.ibDownload = ibDownload;
            this.nutritionType = nutritionType;
            this.isWorkout = false;
        }
        #endregion

        #region Pdf Nutrition Constructor
        public DownloadingFragment(Activity activity, string directory, NutritionPdfDetailsViewModel nutritionPdfDetailsViewModel, ImageButton ibDownload,
            NutritionType nutritionType)
        {
            this.activity = base.Activity == null ? activity : base.Activity;
            this.directory = directory;
            this.nutritionPdfDetailsViewModel = nutritionPdfDetailsViewModel;
            this.thumbUrl = nutritionPdfDetailsViewModel.NutritionPdf.ImageUrl;
            // No url is set; the PDF is already in memory and only the thumbnail is fetched from
            // the network.
            this.file = nutritionPdfDetailsViewModel.NutritionPdf.Content;
            this.ibDownload = ibDownload;
            this.nutritionType = nutritionType;
            this.isWorkout = false;
        }
        #endregion

        /// <summary>
        /// async void: any exception Download lets out is swallowed below, and control returns to
        /// the framework once Download first awaits unfinished work.
        /// </summary>
        public override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A fragment that has saved its state, or was restored from saved state, does not
            // start a new download; it is dismissed instead.
            if (!this.isBackgrounded && savedInstanceState == null)
            {
                try
                {
                    // The synchronous start of Download hides the host screen's download button
                    // and shows the indicator before OnCreateDialog runs.
                    await this.Download();
                }
                catch (Exception)
                {
                    // Ignore
                }
                
            }
            else
                this.Dismiss();
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // With no activity, as after re-creation through the parameterless constructor, a
            // default dialog is returned; OnCreate dismisses that fragment anyway.
            if (this.activity == null)
                return base.OnCreateDialog(savedInstanceState);
            AlertDialog.Builder builder = new AlertDialog.Builder(this.activity);
            // Workouts get an empty dialog: their progress is shown by the system download
            // notifications, and the fragment is dismissed as soon as the jobs are queued.
            if (!this.isWorkout)
            {
                View downloadingDialogLayout = activity.LayoutInflater.Inflate(Resource.Layout.downloading_dialog_content_layout, null);
                this.progressBar = downloadingDialogLayout.FindViewById<ProgressBar>(Resource.Id.downloadProgressBar);
                this.progressBar.Progress = 0;
                // Progress is wired up only here, so reports are shown only for non-workout
                // downloads; Download_OnFinish and Cancel_OnClick unsubscribe.
                this.progressReporter.ProgressChanged += this.Progress_OnProgressChanged;
                this.tvPercentage = downloadingDialogLayout.FindViewById<TextView>(Resource.Id.downloadingTxtPercent);
                // Neither back press nor a touch outside closes it, so the Cancel button is the
                // only way out while downloading.
                builder.SetView(downloadingDialogLayout)
                .SetNegativeButton("Cancel", this.Cancel_OnClick)
                .SetCancelable(false);
            }
            var dialog = builder.Create();
            dialog.SetCanceledOnTouchOutside(false);
            return dialog;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // After this, a later OnCreate on this instance dismisses instead of downloading
            // again.
            this.isBackgrounded = true;
        }

        private void Progress_OnProgressChanged(object sender, DownloadBytesProgress args)
        {
            try
            {
                // Example: PercentComplete 0.456 gives 45. A value of 100 fails the check below,
                // so only Download_OnFinish fills the bar.
                int percType = (int)(100 * args.PercentComplete);

                // A report is shown only if it raises the percentage; a repeated 45, or a lower
                // value from a second reporting download, leaves the bar alone.
                if (percType <= 99 && percType > this.previousPercentage)
                {
                    // The views are changed on the UI thread, whatever thread raised the report.
                    this.activity.RunOnUiThread(() =>
                    {
                        this.progressBar.Progress = (int)(100 * args.PercentComplete);
                        this.tvPercentage.Text = string.Format("{0}%", percType);
                    });
                    // Updated outside the UI callback, so a second report with the same value is
                    // rejected even before the first one is drawn.
                    this.previousPercentage = percType;
                }
            }
            catch(Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Shared end step of every successful path, including the workout receiver, which calls it
        /// with null arguments after the fragment was dismissed; the arguments are never read. It
        /// posts its work to the UI thread, so any thread may call it.
        /// </summary>
        private void Download_OnFinish(object sender, EventArgs args)
        {
            try
            {
                this.activity.RunOnUiThread(() =>
                {
                    // Null-checked because only the workout constructor supplies these views.
                    if (this.btnDeleteWorkout != null)
                        this.btnDeleteWorkout.Visibility = ViewStates.Visible;
                    if (this.progressBar != null)
                        this.progressBar.Progress = 100;
                    if (this.downloadingIndicatorLayout != null)
                        this.downloadingIndicatorLayout.Visibility = ViewStates.Gone;
                    if (this.progressReporter != null)
                        this.progressReporter.ProgressChanged -= Progress_OnProgressChanged;

                    this.ibDownload.Visibility = ViewStates.Visible;
                    // The download button comes back as a check mark to show the content is
                    // stored.
                    this.ibDownload.SetImageResource(Resource.Drawable.checkMark);
                    if (this.btnStartSession != null)
                    {
                        this.btnStartSession.Visibility = ViewStates.Visible;
                        this.btnStartSession.Enabled = true;
                    }
                    // Allows state loss because this can run after the host has saved its state,
                    // when a plain Dismiss would throw.
                    this.DismissAllowingStateLoss();
                });
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Restores the host screen's controls and stops the in-app downloads; every
        /// DownloadContent call in Download shares one token, so a single Cancel stops them all.
        /// </summary>
        private void Cancel_OnClick(object sender, DialogClickEventArgs args)
        {
            if (this.downloadingIndicatorLayout != null)
                this.downloadingIndicatorLayout.Visibility = ViewStates.Gone;
            if (this.ibDownload != null)
                this.ibDownload.Visibility = ViewStates.Visible;
            if (this.progressReporter != null)
                this.progressReporter.ProgressChanged -= Progress_OnProgressChanged;
            // Download creates the source in OnCreate before the dialog exists, so it is normally
            // set by the time Cancel can be pressed.
            if(this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
                if (this.ibDownload != null)
                    this.ibDownload.Enabled = true;
                this.Dismiss();
            }
            if (this.btnStartSession != null)
            {
                this.btnStartSession.Enabled = true;
            }
        }

        /// <summary>
        /// A nutrition type takes priority; without one, isWorkout chooses between DownloadManager
        /// and the DDPTV downloads. Each in-app branch ends in Download_OnFinish or Dismiss, and an
        /// exception from any await lands in the outer catch, which dismisses.
        /// </summary>
        private async Task Download()
        {
            // Hidden while downloading; Cancel_OnClick and Download_OnFinish show it again.
            if (this.ibDownload != null)
                this.ibDownload.Visibility = ViewStates.Gone;
            if (this.downloadingIndicatorLayout != null)
                this.downloadingIndicatorLayout.Visibility = ViewStates.Visible;

            // A new source for each run; its token is passed to every DownloadContent call below.
            this.cancellationTokenSource = new CancellationTokenSource();

            List<Task<string>> taskList = new List<Task<string>>();
            try
            {
                NutritionType? nutritionType = this.nutritionType;
                if (nutritionType.HasValue)
                {
                    switch (nutritionType.GetValueOrDefault())
                    {
                        // Any other nutrition type returns without downloading or dismissing.
                        default:
                            return;
                        case NutritionType.Recipe:
                            {
                                Task<string> nutritionContent = null;
                                string filename = string.Empty;
                                // The recipe video is optional; without it, the instructions
                                // download below carries the progress reporter so the bar still
                                // moves.
                                if (!string.IsNullOrWhiteSpace(this.url))
                                {
                                    nutritionContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    this.progressReporter,
                                    this.url,
                                    this.cancellationTokenSource.Token);
                                }
                                Task<string> thumbnailContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    null,
                                    this.thumbUrl,
                                    this.cancellationTokenSource.Token);
                                Task<string> factsContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    null,
                                    this.factUrl,
                                    this.cancellationTokenSource.Token);
                                Task<string> instructionsContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    nutritionContent == null ? this.progressReporter : null,
                                    this.instrUrl,
                                    this.cancellationTokenSource.Token);
                                // This order fixes the result indexes: 0 thumbnail, 1 facts, 2
                                // instructions, 3 video if it was started.
                                taskList.Add(thumbnailContent);
                                taskList.Add(factsContent);
                                taskList.Add(instructionsContent);
                                if (nutritionContent != null)
                                    taskList.Add(nutritionContent);

                                var results = await Task.WhenAll(taskList);
                                // Without a video there are three results and filename stays an
                                // empty string.
                                if (results.Length == 4)
                                    filename = results[3];
                                if (results.Length >= 3 && filename != null && this.nutritionDetailsViewModel != null && this.nutritionDetailsViewModel.NutritionRecipe != null)
                                {
                                    this.activity.RunOnUiThread(() =>
                                    {
                                        // Arguments are instructions, video, thumbnail and facts
                                        // paths, picked by the index order above.
                                        this.nutritionDetailsViewModel.NutritionRecipe.StoreInternally(results[2], filename, results[0], results[1]);

                                    });
                                    // Reloads the recipe details off the UI thread before the
                                    // finish step updates the screen.
                                    await Task.Run(() =>
                                    {
                                        this.nutritionDetailsViewModel.GetRecipeDetails(this.nutritionDetailsViewModel.NutritionId);
                                    });

                                    this.Download_OnFinish(this, new EventArgs());

                                }
                                else
                                    this.Dismiss(); return;
                            }
                        case NutritionType.Video:
                            {
                                Task<string> nutritionContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    this.progressReporter,
                                    this.url,
                                    this.cancellationTokenSource.Token);
                                Task<string> thumbnailContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    null,
                                    this.thumbUrl,
                                    this.cancellationTokenSource.Token);
                                // Result indexes: 0 video, 1 thumbnail.
                                taskList.Add(nutritionContent);
                                taskList.Add(thumbnailContent);

                                var results = await Task.WhenAll(taskList);
                                // The video path has no preview download, so an empty string fills
                                // the preview position of StoreInternally.
                                string previewGuid = string.Empty;
                                if (results.Length >= 2 && previewGuid != null && this.nutritionVideoDetailsViewModel != null && this.nutritionVideoDetailsViewModel.NutritionVideo != null)
                                {
                                    this.activity.RunOnUiThread(() =>
                                    {
                                        this.nutritionVideoDetailsViewModel.NutritionVideo.StoreInternally(previewGuid, results[0], results[1]);
                                    });
                                    this.Download_OnFinish(this, new EventArgs());
                                }
                                else
                                    this.Dismiss(); return;
                            }
                        case NutritionType.Pdf:
                            {
                                // Written under SessionContext.DownloadedContentBasePath, not into
                                // directory, with a new GUID name, so each run creates a distinct
                                // file.
                                Guid guid = Guid.NewGuid();
                                string filename = Path.Combine(SessionContext.DownloadedContentBasePath, guid.ToString() + ".pdf");
                                var fileStream = new FileOutputStream(filename);
                                fileStream.Write(file);
                                fileStream.Close();

                                // The thumbnail is the only network call, so it carries the
                                // progress reporter; ConfigureAwait(false) lets the rest run off
                                // the UI thread, and the store step is therefore posted back with
                                // RunOnUiThread.
                                string thumbnailUrl = await DownloadSupport.DownloadContent(
                                    this.directory,
                                    this.progressReporter,
                                    this.thumbUrl,
                                    this.cancellationTokenSource.Token).ConfigureAwait(false);
                                string previewGuid = string.Empty;
                                // A null thumbnail path dismisses without storing, even though the
                                // PDF file has already been written.
                                if (thumbnailUrl != null && this.nutritionPdfDetailsViewModel != null && this.nutritionPdfDetailsViewModel.NutritionPdf != null)
                                {
                                    this.activity.RunOnUiThread(() =>
                                    {
                                        this.nutritionPdfDetailsViewModel.NutritionPdf.StoreInternally(previewGuid, filename, thumbnailUrl);
                                    });
                                    this.Download_OnFinish(this, new EventArgs());
                                }
                                else
                                    this.Dismiss(); return;
                            }
                    }
                }
                else
                {
                    // The system DownloadManager carries on with the files after this fragment is
                    // dismissed.
                    if (this.isWorkout)
                    {
                        #region Downloading with Download Manager
                        // Display a message to the user that the download has started.
                        this.DisplayDownloadStartedNotification();

                        // Start downloading with the Download Manager with the broadcast receiver
                        var downloadReceiver = new DownloadManagerWorkoutBroadcastReceiver(this.activity, this.Download_OnFinish);
                        // Registered before any job is queued; the receiver ignores broadcasts
                        // until DownloadIds is set below.
                        Context.RegisterReceiver(downloadReceiver, new IntentFilter(DownloadManager.ActionDownloadComplete));
                        // -1 marks a URL that was blank and never queued.
                        long downloadIdWorkout = -1;
                        long downloadIdWorkoutImage = -1;
                        long downloadIdWorkoutPreview = -1;
                        if (!string.IsNullOrWhiteSpace(this.url))
                        {
                            downloadIdWorkout = DownloadSupport.Download(
                            this.Context,
                            this.url,
                            "Downloading workout.", false);
                        }
                            
                        if(!string.IsNullOrWhiteSpace(this.thumbUrl))
                        {
                            downloadIdWorkoutImage = DownloadSupport.Download(
                            this.Context,
                            this.thumbUrl,
                            null, false);
                        }
                        if(!string.IsNullOrWhiteSpace(this.previewUrl))
                        {
                            downloadIdWorkoutPreview = DownloadSupport.Download(
                            this.Context,
                            this.previewUrl,
                            null, false);
                        }
                        
                        // Positions are fixed, 0 workout, 1 thumbnail, 2 preview, and the receiver
                        // relies on them. An id of zero or less starts as finished so a skipped
                        // download can't hold up completion; with no preview URL the third entry
                        // is (-1, true).
                        downloadReceiver.DownloadIds = new List<KeyValuePair<long, bool>>()
                        {
                            new KeyValuePair<long, bool>(downloadIdWorkout, downloadIdWorkout <= 0 ? true : false),
                            new KeyValuePair<long, bool>(downloadIdWorkoutImage, downloadIdWorkoutImage <= 0 ? true : false),
                            new KeyValuePair<long, bool>(downloadIdWorkoutPreview, downloadIdWorkoutPreview <= 0 ? true : false)
                        };
                        // The dialog closes at once; the receiver later calls Download_OnFinish to
                        // update the host screen's views.
                        this.Dismiss();
                        #endregion

                    }
                    else
                    {
                        try
                        {
                            // URLs are read from the view model rather than the copied fields;
                            // url, thumbUrl and previewUrl were copied from these same TvDetails
                            // properties.
                            Task<string> nutritionContent = DownloadSupport.DownloadContent(
                                    this.directory,
                                    this.progressReporter,
                                    this.ddptvDetailsViewModel.TvDetails.DownloadUrl,
                                    this.cancellationTokenSource.Token);
                            Task<string> thumbnailContent = DownloadSupport.DownloadContent(
                                this.directory,
                                null,
                                this.ddptvDetailsViewModel.TvDetails.ImageUrl,
                                this.cancellationTokenSource.Token);
                            taskList.Add(nutritionContent);
                            taskList.Add(thumbnailContent);
                            // Task.CompletedTask is a placeholder; it is replaced, and cast back
                            // to Task<string>, only when a preview URL exists.
                            var previewTask = Task.CompletedTask;
                            string previewResult = string.Empty;
                            if (!string.IsNullOrWhiteSpace(this.previewUrl))
                            {
                                // Both the main video and the preview carry the progress reporter;
                                // the forward-only check in Progress_OnProgressChanged drops any
                                // report that would lower the bar.
                                previewTask = DownloadSupport.DownloadContent(
                                    this.directory,
                                    this.progressReporter,
                                    this.ddptvDetailsViewModel.TvDetails.DownloadPreviewUrl,
                                    this.cancellationTokenSource.Token);
                                taskList.Add((Task<string>)previewTask);
                            }

                            var results = await Task.WhenAll(taskList);
                            // Result indexes: 0 video, 1 thumbnail, 2 preview if queued; otherwise
                            // previewResult stays an empty string.
                            if (results.Length == 3)
                                previewResult = results[2];
                            if (results.Length >= 2 && previewResult != null && this.ddptvDetailsViewModel != null && this.ddptvDetailsViewModel.TvDetails != null)
                            {
                                this.activity.RunOnUiThread(() =>
                                {
                                    // The final false sets this apart from the workout store,
                                    // which passes true.
                                    this.ddptvDetailsViewModel.TvDetails.StoreInternally(previewResult, results[0], results[1], false);
                                });

                                this.Download_OnFinish(this, new EventArgs());
                            }
                            else
                                this.Dismiss();
                        }
                        catch (Exception)
                        {
                            this.Dismiss();
                        }
                        
                    }
                }
            }
            catch (Exception)
            {
                // Covers the branches without their own catch, including cancelled or failed
                // downloads surfacing from the awaits.
                this.Dismiss();
            }
        }

        /// <summary>
        /// Displays a notification that the download has started.
        /// </summary>
        private void DisplayDownloadStartedNotification()
        {
            // Kept in the static property so the receiver can clear it with CancelAll.
            NotificationManager notificationManager = (NotificationManager)Context.GetSystemService(Context.NotificationService);
            DownloadingFragment.NotificationManager = notificationManager;

            // Auto-cancel removes the notification when the user taps it.
            var builder = new NotificationCompat.Builder(Context, GetString(Resource.String.default_notification_channel_id))
                .SetSmallIcon(Resource.Drawable.iall_logo)
                .SetContentTitle(GetString(Resource.String.downloading))
                .SetContentText("Your download has started. You can check the download progress from notifications tab.")
                .SetAutoCancel(true)
                .SetVisibility(0)
                .SetPriority(2);

            // Android O (8.0) requires specifying a channel for the notification, channelId is specific to app, name appears in device settings
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
            {
                // Needed on API 26 and later, where notifications go through a channel; creating
                // an existing channel again changes nothing.
                var channel = new NotificationChannel(
                    "DownloadingFragmentChannel",
                    GetString(Resource.String.downloading),
                    NotificationImportance.Max);

                notificationManager.CreateNotificationChannel(channel);
            }

            // Posted with id 0, so a new workout download replaces the previous started
            // notification.
            notificationManager.Notify(0, builder.Build());
        }

        /// <summary>
        /// Tracks one workout's three DownloadManager jobs; when every one is finished it moves the
        /// files into app storage and stores their paths. The list order, workout, thumbnail,
        /// preview, is assumed throughout.
        /// </summary>
        public class DownloadManagerWorkoutBroadcastReceiver : BroadcastReceiver
        {
            private readonly Activity context;
            private readonly DownloadManager downloadManager;
            /// <summary>
            /// Maps a download id to its local file path; filled as completion broadcasts arrive,
            /// then rewritten with the moved paths.
            /// </summary>
            private readonly IDictionary<long, string> downloadUris;

            /// <summary>
            /// Called once all downloads are done; the fragment passes Download_OnFinish.
            /// </summary>
            private readonly Action<object, EventArgs> onDownloadFinishCallback;

            /// <summary>
            /// Each entry is (download id, finished), set by the fragment after the jobs are
            /// queued.
            /// </summary>
            public List<KeyValuePair<long, bool>> DownloadIds { get; set; }

            public DownloadManagerWorkoutBroadcastReceiver(Activity context, Action<object, EventArgs> onDownloadFinish = null)
            {
                this.context = context;
                this.downloadManager = DownloadSupport.GetDownloadManager(context);
                this.downloadUris = new Dictionary<long, string>();
                this.onDownloadFinishCallback = onDownloadFinish;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                // Broadcasts that arrive before DownloadIds is set are ignored.
                if (intent == null || this.DownloadIds == null || this.DownloadIds.Count <= 0)
                    return;
                if (DownloadManager.ActionDownloadComplete.Equals(intent.Action))
                {
                    // Every tracked id is queried, including -1 for a skipped job, which matches
                    // no row.
                    long[] ids = new long[this.DownloadIds.Count];
                    for (int x = 0; x < this.DownloadIds.Count; x++)
                    {
                        ids[x] = this.DownloadIds[x].Key;
                    }

                    // Get the ID of the download that just finished
                    long id = intent.GetLongExtra(DownloadManager.ExtraDownloadId, 0);

                    // Query the Download Manager for the files for each ID in the array
                    var query = new DownloadManager.Query().SetFilterById(ids);
                    var cursor = this.downloadManager.InvokeQuery(query);

                    // Query the cursor for the status of each download
                    if (cursor.MoveToFirst())
                    {
                        do
                        {
                            // Check if the download was successful
                            if ((long)DownloadStatus.Successful == cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnStatus)))
                            {
                                // Determine if the download finished
                                for (int x = 0; x < this.DownloadIds.Count; x++)
                                {
                                    // Only the entry matching the broadcast's id is marked
                                    // finished. Its path is read from the cursor row with that id.
                                    if (this.DownloadIds[x].Key == id && cursor.GetLong(cursor.GetColumnIndex(DownloadManager.ColumnId)) == id)
                                    {
                                        // Mark the download as finished
                                        this.DownloadIds[x] = new KeyValuePair<long, bool>(this.DownloadIds[x].Key, true);

                                        // Get the URI of the file
                                        string uri = cursor.GetString(cursor.GetColumnIndex(DownloadManager.ColumnLocalUri));
                                        if (uri.Contains("file:///"))
                                        {
                                            uri = uri.Split("file://")[1];
                                        }

                                        // If the same id is reported twice, the first path
                                        // recorded is kept.
                                        if (!this.downloadUris.ContainsKey(this.DownloadIds[x].Key))
                                            this.downloadUris.Add(this.DownloadIds[x].Key, uri);
                                    }
                                }
                            }
                        } while (cursor.MoveToNext());
                    }
                    // Check if all downloads are complete
                    bool isDone = true;
                    // A single unfinished entry means waiting for the next broadcast.
                    foreach (var item in this.DownloadIds)
                    {
                        if (!item.Value)
                            isDone = false;
                    }

                    if (isDone)
                    {
                        // Clears the notification posted by DisplayDownloadStartedNotification.
                        DownloadingFragment.NotificationManager?.CancelAll();
                        // We're done. Clean up.
                        if (SessionContext.WorkoutDetails != null)
                        {
                            try
                            {
                                File workoutFile = null;

                                File thumbnailDownloadFile = null;

                                File previewDownloadedFile = null;
                                // A missing path, from a skipped or unrecorded download, is stored
                                // as null so the indexer reads below find the key.
                                if (this.downloadUris.ContainsKey(DownloadIds[0].Key))
                                    workoutFile = new File(this.downloadUris[this.DownloadIds[0].Key]);
                                else 
                                    this.downloadUris.Add(DownloadIds[0].Key, null);

                                if (this.downloadUris.ContainsKey(DownloadIds[1].Key))
                                    thumbnailDownloadFile = new File(this.downloadUris[this.DownloadIds[1].Key]);
                                else 
                                    this.downloadUris.Add(DownloadIds[1].Key, null);

                                if (this.downloadUris.ContainsKey(DownloadIds[2].Key))
                                    previewDownloadedFile = new File(this.downloadUris[this.DownloadIds[2].Key]);
                                else 
                                    this.downloadUris.Add(DownloadIds[2].Key, null);

                                // MoveFileToInternalStorage returns null for a null input, so a
                                // skipped file stays null.
                                File workoutAppFile = MoveFileToInternalStorage(workoutFile);
                                File thumbnailAppUri = MoveFileToInternalStorage(thumbnailDownloadFile);
                                File previewAppUri = MoveFileToInternalStorage(previewDownloadedFile);

                                this.downloadUris[this.DownloadIds[0].Key] = workoutAppFile != null ? workoutAppFile.AbsolutePath : null;

                                this.downloadUris[this.DownloadIds[1].Key] = thumbnailAppUri != null ? thumbnailAppUri.AbsolutePath : null;

                                this.downloadUris[this.DownloadIds[2].Key] = previewAppUri != null ? previewAppUri.AbsolutePath : null;

                            }
                            catch (Exception)
                            {
                                // Ignore
                            }
                            finally
                            {
                                // Runs even when moving failed; the fragment's finish step ignores
                                // its null arguments.
                                this.onDownloadFinishCallback?.Invoke(null, null);
                                this.context.RunOnUiThread(() =>
                                {
                                    // Argument order is preview, workout, thumbnail; the true flag
                                    // differs from the DDPTV store's false.
                                    SessionContext.WorkoutDetails.StoreInternally(
                                    downloadUris[this.DownloadIds[2].Key], 
                                    downloadUris[this.DownloadIds[0].Key],
                                    downloadUris[this.DownloadIds[1].Key], true);
                                });
                            }
                        }

                        // Resets DownloadSupport's static id list once this workout is complete.
                        DownloadSupport.DownloadIds = null;

                        // Unregister the broadcast receiver
                        this.context.UnregisterReceiver(this);
                    }
                }
            }

            /// <summary>
            /// Copies a downloaded file into SessionContext.DownloadedContentBasePath under the
            /// same name and deletes the original. Errors are swallowed, so the destination File is
            /// returned whether or not the copy worked.
            /// </summary>
            private File MoveFileToInternalStorage(File file)
            {
                if (file == null)
                    return null;
                File outputFile = new File(SessionContext.DownloadedContentBasePath, file.Name);
                FileChannel outputChannel = null;
                FileChannel inputChannel = null;
                try
                {
                    outputChannel = new FileOutputStream(outputFile).Channel;
                    inputChannel = new FileInputStream(file).Channel;
                    // Copies from position 0 through the whole input size in one TransferTo call.
                    inputChannel.TransferTo(0, inputChannel.Size(), outputChannel);
                    inputChannel.Close();
                    // The source is deleted only after the copy call returns without throwing.
                    file.Delete();
                }
                catch(Exception)
                {
                    // Ignore
                }
                finally
                {
                    // Closing again does nothing if the input channel was already closed in the
                    // try.
                    inputChannel?.Close();
                    outputChannel?.Close();
                }
                return outputFile;
            }
        }
    }
}
