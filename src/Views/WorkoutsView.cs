/*
 * Shows a landscape screen of workout videos driven by a WorkoutsViewModel, with a search box and
 * a fallback to locally downloaded videos when there is no network. OnCreate finds the views and
 * replaces the static messenger subscriptions, so the newest instance handles alert, close-session
 * and program-popup messages. It then either builds the list from the local DownloadedContent
 * table or loads it on a background task, and reacts to version, error, program-finished and
 * deep-link state. OnResume attaches the search handlers, the error-message subscription and the
 * refresh event, and OnPause detaches them, so they are live only while the screen is in the
 * foreground.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Object = Java.Lang.Object;
using System.Linq.Expressions;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The activity is locked to sensor landscape and declares orientation, keyboard and
    /// screen-size changes as handled by itself, so Android does not restart it for them and
    /// OnCreate's load does not run again.
    /// </summary>
    [Activity(Label = "Videos", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.SensorLandscape, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.KeyboardHidden | global::Android.Content.PM.ConfigChanges.ScreenSize)]
    public class WorkoutsView : BaseOActivity
    {
        /// <summary>
        /// Resolved from the IoC container at the start of OnCreate and read by OnResume to count
        /// calendar events.
        /// </summary>
        public IDatabaseService DBService { get; set; }
        Button btnClearText;
        View btnSearch, btnEdit;
        EditText srchText;
        FrameLayout searchFrame;
        private IMvxMessenger _messenger;
        /// <summary>
        /// These tokens are static, so they are shared by every instance of the activity; a newly
        /// created instance can find the previous instance's subscriptions and remove them before
        /// adding its own.
        /// </summary>
        private static MvxSubscriptionToken _token;
        private static MvxSubscriptionToken _token2;
        private static MvxSubscriptionToken _token4;
        private static MvxSubscriptionToken _token5;
        /// <summary>
        /// Records which instance registered the static tokens, so OnDestroy of an older instance
        /// leaves a newer instance's subscriptions in place.
        /// </summary>
        private static WorkoutsView _tokenOwner;
        /// <summary>
        /// Per-instance token for the error-message subscription, recreated on every OnResume and
        /// unsubscribed in OnPause.
        /// </summary>
        private MvxSubscriptionToken _token3;
        /// <summary>
        /// Read again from the starting intent on every resume, so the calendar check repeats each
        /// time the screen comes back.
        /// </summary>
        bool cameFromSaveWeek = false;
        AlertDialog.Builder builder;
        CorrectMvxRecyclerView listView;
        private WorkoutsViewModel VM;
        TextView txtNoResult;
        Button btnCustom;
        /// <summary>
        /// Holds the list view's own LayoutParams object; RefreshWorkouts rewrites its height and
        /// assigns it back so the list lays out again at the new size.
        /// </summary>
        public ViewGroup.LayoutParams paras { get; set; }
        TextView txtWorkoutHeader;
        AlertDialog.Builder errorDialog;

        /// <summary>
        /// Because this is async void, everything before the first await runs inside the
        /// framework's create call, and the rest continues on the UI thread after the background
        /// load finishes. Any exception inside the try, including a failed view-model cast, is only
        /// written to the console.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            DBService = Mvx.IoCProvider.Resolve<IDatabaseService>();
            SetContentView(Resource.Layout.videolistview);
            analyticsService.LogScreen("Workouts");
            CustomAdapter.SelectedMenu = 2;
            // The expired check comes first, so an expired account that is also in its grace
            // period sees only the expired text.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }
            try
            {

                #region Getting Controls

                listView = FindViewById<CorrectMvxRecyclerView>(Resource.Id.list);
                listView.SetLayoutManager(new LinearLayoutManager(this) { Orientation = LinearLayoutManager.Vertical });
                listView.SetScrollContainer(false);
                // This keeps a reference to the same LayoutParams instance rather than a copy,
                // which RefreshWorkouts relies on when it resizes the list.
                paras = listView.LayoutParameters;
                txtWorkoutHeader = FindViewById<TextView>(Resource.Id.txtWorkoutHeader);
                txtWorkoutHeader.SetTextColor(global::Android.Graphics.Color.Black);
                btnEdit = FindViewById(Resource.Id.btnEdit);
                _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
                // A previous instance may still hold the static tokens; unsubscribing them first
                // keeps each message from being delivered to two activities at once.
                if (_token != null)
                    _messenger.Unsubscribe<AlertMessage>(_token);

                if (_token2 != null)
                    _messenger.Unsubscribe<AlertMessage>(_token2);
                if (_token4 != null)
                    _messenger.Unsubscribe<CloseSessionMessage>(_token4);
                if (_token5 != null)
                    _messenger.Unsubscribe<ShowMyProgramPopupMessage>(_token5);

                // Two handlers listen for AlertMessage: DisplayAlertDialog acts only when
                // UserRoleType is non-empty and RefreshWorkouts only when it is empty, so each
                // message triggers exactly one of them.
                _token = _messenger.SubscribeOnMainThread<AlertMessage>(DisplayAlertDialog);
                _token2 = _messenger.SubscribeOnMainThread<AlertMessage>(RefreshWorkouts);
                _token4 = _messenger.SubscribeOnMainThread<CloseSessionMessage>(CloseThis);
                _token5 = _messenger.SubscribeOnMainThread<ShowMyProgramPopupMessage>(OnMyProgramPopupOpen);
                // Taking ownership here lets OnDestroy decide whether this instance may release
                // the static tokens.
                _tokenOwner = this;

                btnClearText = FindViewById<Button>(Resource.Id.btnClearText);
                btnCustom = FindViewById<Button>(Resource.Id.btnCustom);
                // The base activity's bound view model is cast once and reused by every handler
                // below; the cast throws if the screen is bound to another type.
                VM = (WorkoutsViewModel)ViewModel;

                DisplayMetrics displayMetrics = Resources.DisplayMetrics;
                int dpWidth = ConvertPixelsToDp(displayMetrics.WidthPixels);

                BitmapFactory.Options options = new BitmapFactory.Options
                {
                    InSampleSize = 1,
                    InScaled = false
                };

                searchFrame = FindViewById<FrameLayout>(Resource.Id.searchFrame);

                btnSearch = FindViewById(Resource.Id.btnSearch);
                srchText = FindViewById<EditText>(Resource.Id.srchText);
                txtNoResult = FindViewById<TextView>(Resource.Id.txtNoResult);

                //Font Applying
                TextView txtHi = FindViewById<TextView>(Resource.Id.txtHi);
                TextView txtName = FindViewById<TextView>(Resource.Id.txtName);
                TextView txtUser = FindViewById<TextView>(Resource.Id.txtUser);
                TextView txtDay = FindViewById<TextView>(Resource.Id.txtDay);
                TextView txtDateTime = FindViewById<TextView>(Resource.Id.txtDateTime);

                txtHi.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
                txtName.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
                txtUser.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
                txtDay.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);
                txtDateTime.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.Normal);


                builder = new AlertDialog.Builder(this, 2131886343);
                builder.SetPositiveButton("OK", delegate
                {
                });
                #endregion

                txtWorkoutHeader.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);

                // Offline branch: editing is disabled and the list is built only from local rows
                // flagged as workout videos, with no call to the view model's loader.
                if (!DownloadSupport.IsNetworkAvailable(this))
                {
                    btnEdit.Enabled = false;

                    List<DownloadedContent> downloadedContents = databaseService.GetItems<DownloadedContent>(x => x.IsWorkoutVideo).ToList();
                    // A fresh result object replaces whatever the view model held, so only
                    // downloaded content appears while offline.
                    VM.AllWorkouts = new AllWorkoutsResult();

                    if (downloadedContents.Count > 0)
                    {
                        // The downloaded videos go first as a synthetic category with Id -1 named
                        // "Downloaded"; each image path is the stored relative path combined with
                        // the local download base path.
                        VM.AllWorkouts.CategorizedVideos.Insert(0, new CategorizedVideoResult()
                        {
                            Tag = new TagResult()
                            {
                                Id = -1,
                                Name = "Downloaded"
                            },
                            Videos = new System.Collections.ObjectModel.ObservableCollection<VideoResult>(downloadedContents.Select(dc => new VideoResult()
                            {
                                Id = dc.RemoteId,
                                Title = dc.Title,
                                ImageUrl = Path.Combine(SessionContext.DownloadedContentBasePath, dc.ImageUrl),
                                VideosVM = VM,
                                IsFavorite = dc.FavoriteForUser,
                                Difficulty = dc.Difficulty,
                                SubsCanSee = dc.SubsCanSee,
                                SubsCanWatch = dc.SubsCanWatch,
                                ExpCanSee = dc.ExpCanSee,
                                ExpCanWatch = dc.ExpCanWatch,
                                TrialCanSee = dc.TrialCanWatch,
                                TrialCanWatch = dc.TrialCanWatch
                            }).ToList())
                        });

                        // Favorites come from a second read of the table, filtered in memory to
                        // workout videos marked favorite. These items carry only id, title, image
                        // and IsFavorite, without the view-model link or access flags set on the
                        // category items.
                        List<VideoResult> favoriteDownloadedContents = databaseService.GetItems<DownloadedContent>(null)
                            .Where(dc => dc.IsWorkoutVideo && dc.FavoriteForUser)
                            .Select(dc => new VideoResult()
                            {
                                Id = dc.RemoteId,
                                Title = dc.Title,
                                ImageUrl = Path.Combine(SessionContext.DownloadedContentBasePath, dc.ImageUrl),
                                IsFavorite = true
                            }).ToList();

                        foreach (VideoResult video in favoriteDownloadedContents)
                        {
                            VM.AllWorkouts.Favorites.Add(video);
                        }                        
                    }
                    else
                    {
                        // With no downloaded content, the offline screen shows a load-failure
                        // dialog instead of an empty list, unless the activity is already
                        // finishing.
                        errorDialog = new AlertDialog.Builder(this, Resource.Style.CustomAlertDialog);
                        errorDialog.SetTitle("Workouts");
                        errorDialog.SetMessage("Unable to load workouts.\nMake sure you are connected to the internet and try again.");
                        errorDialog.SetPositiveButton("Ok", (sender, de) =>
                        {

                        });
                        if (!this.IsFinishing)
                        {
                            RunOnUiThread(() => errorDialog.Show());
                        }
                    }
                }
                else
                {
                    // Online branch: the loading dialog is shown on the UI thread, GetVideos runs
                    // on a thread-pool thread, and the await resumes on the UI thread to dismiss
                    // the dialog.
                    PopupHelper.ShowLoadingDialog(this, "Loading");

                    await Task.Run(() =>
                    {
                        VM.GetVideos();
                    });
                    
                    PopupHelper.DismissLoadingDialog(this);
                    // An unsupported app version logs the user out and closes the screen, and none
                    // of the later checks run.
                    if (!SessionContext.IsAppVersionSupported)
                    {
                        TriggerLogout();

                        Finish();
                    }
                    else
                    {
                        if (!SessionContext.IsVersionAlreadyChecked)
                        {
                            PopupHelper.ShowRecommendVersionDialog(this);
                        }
                        // The expectation-failed path logs out and calls Finish but does not
                        // return, so the empty-list dialog check and ShowErrorMessage below still
                        // run afterwards.
                        if (VM.HasException)
                        {
                            if (SessionContext.HasExpectationFailed)
                            {
                                await VM.Logout();
                                SecurityContext.Clear();
                                Finish();
                            }

                            // The failure dialog appears only when no categories were loaded;
                            // ShowErrorMessage below runs for every exception either way.
                            if (VM.AllWorkouts.CategorizedVideos.Count == 0)
                            {
                                errorDialog = new AlertDialog.Builder(this, Resource.Style.CustomAlertDialog);
                                errorDialog.SetTitle("Workouts");
                                errorDialog.SetMessage("Unable to load workouts.\nMake sure you are connected to the internet and try again.");
                                errorDialog.SetPositiveButton("Ok", (sender, de) =>
                                {

                                });
                                if (!this.IsFinishing)
                                {
                                    errorDialog.Show();
                                }
                            }

                            ErrorHandling.ShowErrorMessage("Videos", this);
                        }

                        // A finished program redirects to the dashboard and closes this screen. A
                        // pending deep link is processed only when the program is not finished,
                        // and it is processed even after an exception.
                        if (SecurityContext.IsProgramFinished)
                        {
                            await NavigateTo<DashboardViewModel>(true);
                            this.Finish();
                        }
                        else if (SessionContext.DeepLinkingMessageContent != null)
                        {
                            ProcessDeepLinking();
                        }
                    }
                }                
            }
            catch (Exception dx) { System.Console.Write(dx.Message); }
        }

        /// <summary>
        /// Consumes the pending deep link exactly once: every path clears
        /// SessionContext.DeepLinkingMessageContent, and a null content type is dropped without
        /// navigation. Matching is case-insensitive, so "WeeklyGuide" and "weeklyguide" both reach
        /// the weekly guide detail; unknown types are discarded.
        /// </summary>
        private void ProcessDeepLinking()
        {
            if (SessionContext.DeepLinkingMessageContent.ContentType == null)
            {
                SessionContext.DeepLinkingMessageContent = null;
                return;
            }

            switch (SessionContext.DeepLinkingMessageContent.ContentType.ToLower())
            {
                case "ddp":
                    // The content id is copied into the view model before the shared link is
                    // cleared, because clearing drops the only reference to it.
                    VM.SelectedVideoId = SessionContext.DeepLinkingMessageContent.ContentId;
                    SessionContext.DeepLinkingMessageContent = null;
                    VM.ShowWorkoutDetail.Execute();
                    break;
                case "custom":
                    SessionContext.DeepLinkingMessageContent = null;
                    VM.StartCustomWorkout.Execute();
                    break;
                case "weeklyguide":
                    VM.SelectedVideoId = SessionContext.DeepLinkingMessageContent.ContentId;
                    SessionContext.DeepLinkingMessageContent = null;
                    VM.ShowWeeklyGuideDetail.Execute();
                    break;
                default:
                    SessionContext.DeepLinkingMessageContent = null;
                    break;
            }
        }
        #region Events

        /// <summary>
        /// Attached to ErrorHandling.Refresh only between OnResume and OnPause. It reloads the
        /// videos the same way OnCreate does but skips the version, program-finished and deep-link
        /// checks.
        /// </summary>
        private async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            PopupHelper.ShowLoadingDialog(this, "Loading");

            await Task.Run(() =>
            {
                VM.GetVideos();
            });

            PopupHelper.DismissLoadingDialog(this);

            if (VM.HasException)
            {
                ErrorHandling.ShowErrorMessage("Videos", this);
            }
        }

        /// <summary>
        /// Events are read before the intent flag so the calendar is filled only when this screen
        /// was opened with SaveWeeksPopup set and no calendar events exist yet.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            List<CalendarEvent> events = DBService.GetItems<CalendarEvent>(null);

            cameFromSaveWeek = Intent.GetBooleanExtra("SaveWeeksPopup", false);
            if (cameFromSaveWeek && events.Count == 0)
            {
                AddWholeProgramToCalendar();
            }

            // The version check repeats on every resume; the handlers below are attached only when
            // the version is supported.
            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();

                this.Finish();
            }
            else
            {
                if (!SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this);
                }
                // Handlers are added on each resume and removed in OnPause, so they never stack.
                // The null checks cover an OnCreate that stopped before finding these views.
                if (btnClearText != null)
                {
                    btnClearText.Click += btnClearText_Click;
                }
                if (srchText != null)
                {
                    srchText.KeyPress += srchText_KeyPress;
                }
                if (btnSearch != null)
                {
                    btnSearch.Click += btnSearch_Click;
                }
                if (_messenger != null)
                {
                    // A new error subscription is created on each resume; OnPause unsubscribes it,
                    // so error dialogs appear only while the screen is in front.
                    _token3 = _messenger.SubscribeOnMainThread<ErrorOccuredMessage>(ErrorOccured);
                }
                ErrorHandling.Refresh += ErrorHandling_RefreshAsync;
            }

        }


        /// <summary>
        /// Mirrors OnResume: removes the view handlers, the error subscription and the refresh
        /// handler, then forces a garbage collection.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            RemoveHandlers();
            if (_messenger != null)
                _messenger.Unsubscribe<ErrorOccuredMessage>(_token3);
            GC.Collect();
            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_messenger != null)
            {
                // Each token is unsubscribed, disposed and cleared, so a later instance sees null
                // and skips unsubscribing it again. The shared tokens are released only by the
                // instance that registered them.
                if (_token != null && _tokenOwner == this)
                {
                    _messenger.Unsubscribe<AlertMessage>(_token);
                    _token.Dispose();
                    _token = null;
                }
                if (_token2 != null && _tokenOwner == this)
                {
                    _messenger.Unsubscribe<AlertMessage>(_token2);
                    _token2.Dispose();
                    _token2 = null;
                }
                // This token belongs to the instance, so it is released without the ownership
                // check used for the shared tokens.
                if (_token3 != null)
                {
                    _messenger.Unsubscribe<ErrorOccuredMessage>(_token3);
                    _token3.Dispose();
                    _token3 = null;
                }
                if (_token4 != null && _tokenOwner == this)
                {
                    _messenger.Unsubscribe<CloseSessionMessage>(_token4);
                    _token4.Dispose();
                    _token4 = null;
                }
                if (_token5 != null && _tokenOwner == this)
                {
                    _messenger.Unsubscribe<ShowMyProgramPopupMessage>(_token5);
                    _token5.Dispose();
                    _token5 = null;
                }

            }
            // Clearing the owner stops the static field from keeping a destroyed activity
            // reachable.
            if (_tokenOwner == this)
                _tokenOwner = null;
            _messenger = null;
            // The custom button's background drawable is disposed and detached so the destroyed
            // view no longer holds it.
            if (btnCustom != null)
            {
                btnCustom.Background?.Dispose();
                btnCustom.Background = null;
            }
            GC.Collect();
        }

        /// <summary>
        /// Only an Enter key-down starts a search. The trimmed text is searched on a background
        /// thread, the list scrolls back to the top, and the no-result label is updated. For an
        /// empty or whitespace query the label is left as it was.
        /// </summary>
        private async void srchText_KeyPress(object sender, View.KeyEventArgs e)
        {
            if ((e.Event.Action == KeyEventActions.Down) && (e.KeyCode == Keycode.Enter))
            {
                analyticsService.LogClick("SearchWorkoutButton", srchText.Text.Trim());
                LayoutMethods.HideSoftInput(this, null);

                await Task.Run(() =>
                {
                    VM.Search(srchText.Text.Trim());
                });

                listView.SmoothScrollToPosition(0);

                RunOnUiThread(() =>
                {
                    if (VM.HasException)
                    {
                        errorDialog = new AlertDialog.Builder(this, Resource.Style.CustomAlertDialog);
                        errorDialog.SetTitle("Workouts");
                        errorDialog.SetMessage("Sorry we couldn't fulfill your request at the moment.");
                        errorDialog.SetPositiveButton("Ok", (se, de) =>
                        {

                        });
                        if (!this.IsFinishing)
                        {
                            RunOnUiThread(() => errorDialog.Show());
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(srchText.Text.Trim()))
                    {
                        if (VM.SearchWorkouts.Count == 0)
                        {
                            txtNoResult.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            txtNoResult.Visibility = ViewStates.Invisible;
                        }
                    }
                });


            }
            else
            {
                // Enter key-up and all other keys are marked unhandled, so the EditText still
                // processes them as normal typing.
                e.Handled = false;
            }
        }

        /// <summary>
        /// Requires a network connection and toggles the search frame. Opening it pushes the search
        /// button left by the frame width plus 10 pixels; for example, a 400-pixel frame gives a
        /// right margin of 410. Because the frame is hidden with Invisible rather than Gone, it
        /// keeps its measured width while hidden.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                ShowErrorDialog("Network Connection", "You need cellular or Wi-Fi service to change your program.");
                return;
            }

            if (searchFrame.Visibility == ViewStates.Invisible)
            {
                searchFrame.Visibility = ViewStates.Visible;
                RelativeLayout.LayoutParams param = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
                param.RightMargin = searchFrame.Width + 10;
                btnSearch.LayoutParameters = param;

                LayoutMethods.ShowSoftInput(this, srchText);
            }
            else
            {
                searchFrame.Visibility = ViewStates.Invisible;
                txtNoResult.Visibility = ViewStates.Invisible;
                RelativeLayout.LayoutParams param = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
                param.RightMargin = 10;
                btnSearch.LayoutParameters = param;

                LayoutMethods.HideSoftInput(this, null);
            }
        }

        /// <summary>
        /// Resets the search UI to its closed state, with the same 10-pixel margin as closing via
        /// the search button; it does not run the search again.
        /// </summary>
        private void btnClearText_Click(object sender, EventArgs e)
        {
            srchText.Text = "";
            searchFrame.Visibility = ViewStates.Invisible;
            txtNoResult.Visibility = ViewStates.Invisible;
            RelativeLayout.LayoutParams param = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
            param.RightMargin = 10;
            btnSearch.LayoutParameters = param;

            LayoutMethods.HideSoftInput(this, null);
        }

        #region Messages

        /// <summary>
        /// Acts only on alert messages that name a role; the role is lowercased into the text, so
        /// "Trial" reads as "trial users". Choosing to subscribe sets the redirect flag before
        /// running the subscription command.
        /// </summary>
        private void DisplayAlertDialog(AlertMessage obj)
        {
            if (!string.IsNullOrEmpty(obj.UserRoleType))
            {
                errorDialog = new AlertDialog.Builder(this, Resource.Style.CustomAlertDialog);
                errorDialog.SetMessage("This content is unavailable to " + obj.UserRoleType.ToLower() + " users.\nTo gain access please update your subscription level.");
                errorDialog.SetPositiveButton("Subscribe Now", (sender, de) =>
                {
                    SessionContext.RedirectToSubscriptionTier = true;
                    VM.ShowSubscriptionCommand.Execute();
                });
                errorDialog.SetNegativeButton("No Thanks", (sender, de) =>
                {

                });
                if (!this.IsFinishing)
                {
                    RunOnUiThread(() => errorDialog.Show());
                }

            }
        }

        /// <summary>
        /// Shared by the search button for its no-network message; the dialog is skipped when the
        /// activity is finishing.
        /// </summary>
        private void ShowErrorDialog(string errorTitle, string errorMessage)
        {
            errorDialog = new AlertDialog.Builder(this, Resource.Style.CustomAlertDialog);
            errorDialog.SetTitle(errorTitle);
            errorDialog.SetMessage(errorMessage);
            errorDialog.SetPositiveButton("OK", (sender, de) =>
            {

            });

            if (!this.IsFinishing)
            {
                RunOnUiThread(() => errorDialog.Show());
            }
        }

        /// <summary>
        /// Handles alert messages without a role by reloading the videos, then resizing the list to
        /// fit them. The converter's dp result for the current items is turned into pixels, with 2
        /// passed on extra-large screens and 1 otherwise. The loading dialog is dismissed only
        /// after the resize.
        /// </summary>
        private async void RefreshWorkouts(AlertMessage obj)
        {

            if (string.IsNullOrEmpty(obj.UserRoleType))
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");

                await Task.Run(() =>
                {
                    VM.GetVideos();
                });
                if (VM.HasException)
                {
                    ErrorHandling.ShowErrorMessage("Videos", this);
                }
                RunOnUiThread(() =>
                {
                    if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeXlarge)
                    {
                        paras.Height = ConvertDpToPixels(ListViewHeightValueConverter.Convert(listView.ItemsSource, 1));
                        listView.LayoutParameters = paras;
                    }
                    else
                    {
                        paras.Height = ConvertDpToPixels(ListViewHeightValueConverter.Convert(listView.ItemsSource, 2));
                        listView.LayoutParameters = paras;
                    }
                    PopupHelper.DismissLoadingDialog(this);
                });
                
            }
        }

        /// <summary>
        /// Only a close message whose UserRoleType equals 2 finishes this screen; all other values
        /// are ignored.
        /// </summary>
        private void CloseThis(CloseSessionMessage obj)
        {
            if (obj.UserRoleType == 2)
            {
                Finish();
            }
        }

        /// <summary>
        /// The selected workout is passed through a static property on the popup view before
        /// navigation; messages without a workout are ignored.
        /// </summary>
        private async void OnMyProgramPopupOpen(ShowMyProgramPopupMessage message)
        {
            if (message.SelectedWorkout != null)
            {
                MyProgramPopupView.SelectedWorkout = message.SelectedWorkout;
                await NavigateTo<MyProgramPopupViewModel>(false);
            }
        }

        /// <summary>
        /// The subscription delivers on the main thread, so the dialog is shown directly without
        /// RunOnUiThread.
        /// </summary>
        private void ErrorOccured(ErrorOccuredMessage obj)
        {
            errorDialog = new AlertDialog.Builder(this, Resource.Style.CustomAlertDialog);
            errorDialog.SetMessage("Sorry, We couldn't fulfill your request at the moment.\nMake sure you are connected to the internet and try again");
            errorDialog.SetPositiveButton("Ok", (sender, de) =>
            {

            });
            if (!this.IsFinishing)
            {
                errorDialog.Show();
            }
        }

        #endregion




        #endregion



        #region Helpers
        /// <summary>
        /// The result is truncated toward zero: 1080 pixels at density 2.625 gives 411.4, returned
        /// as 411.
        /// </summary>
        int ConvertPixelsToDp(float pixelValue)
        {
            var dp = (int)((pixelValue) / Resources.DisplayMetrics.Density);
            return dp;
        }

        /// <summary>
        /// The result is also truncated: 100 dp at density 2.625 gives 262.5, returned as 262.
        /// </summary>
        int ConvertDpToPixels(float dpValue)
        {
            var pixels = (int)(dpValue * Resources.DisplayMetrics.Density);
            return pixels;
        }


        /// <summary>
        /// Detaches the handlers attached in OnResume; removing a handler that was never attached
        /// has no effect.
        /// </summary>
        protected void RemoveHandlers()
        {
            srchText.KeyPress -= srchText_KeyPress;
            btnSearch.Click -= btnSearch_Click;
            btnClearText.Click -= btnClearText_Click;
        }

        #endregion
    }
}
