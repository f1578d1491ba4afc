/*
 * Shows the nutrition content list with search, offline fallback, subscription prompts and
 * deep-link handling. OnCreate checks account state and subscribes to AlertMessage twice through
 * static tokens that each new instance takes over. It then either builds a "Downloaded" category
 * from database rows when offline, or loads content through the view model on a background task
 * before version checks, error display and deep-link dispatch. OnResume re-attaches the UI
 * handlers and an error subscription that OnPause drops. An AlertMessage that carries a role opens
 * a subscription prompt, while one without a role reloads the contents and resizes the list.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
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
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Portrait-only activity; analyticsService, databaseService and ViewModel are used here
    /// without being declared in this class.
    /// </summary>
    [Activity(Label = "Nutrition", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NutritionView : BaseOActivity
    {
        #region Private members
        View btnSearch;
        Button btnClearText;
        EditText srchText;
        FrameLayout searchFrame;
        IMvxMessenger _messenger;
        /// <summary>
        /// Static, so these tokens are shared by every instance: each OnCreate unsubscribes
        /// whatever the previous instance stored before storing its own.
        /// </summary>
        static MvxSubscriptionToken _token;
        static MvxSubscriptionToken _token2;
        CorrectMvxRecyclerView listView;
        ImageView imgWorkoutHeader;
        NutritionViewModel VM;
        /// <summary>
        /// Layout params captured from the recycler in OnCreate and later given a new height in
        /// RefreshWorkouts.
        /// </summary>
        ViewGroup.LayoutParams paras;
        TextView txtNoResult;
        AlertDialog.Builder errorDialog;
        MvxSubscriptionToken _token3;
        /// <summary>
        /// The tokens this instance created, compared in OnDestroy against the static fields to
        /// tell whether the subscriptions are still its own.
        /// </summary>
        MvxSubscriptionToken _ownToken;
        MvxSubscriptionToken _ownToken2;
        #endregion

        /// <summary>
        /// Being async void, OnCreate returns to Android at its first pending await, so OnResume
        /// can run before the content has finished loading.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.NutritionView_);
            analyticsService.LogScreen("Nutrition");

            #region Account Expiration Logic
            // The expired message takes priority; the grace-period message is shown only for
            // accounts that are not expired.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }else if (SecurityContext.IsGracePeriod){
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }
            #endregion

            CustomAdapter.SelectedMenu = 5;
            try
            {
                listView = FindViewById<CorrectMvxRecyclerView>(Resource.Id.mRecyclerView);
                // A vertical linear list; the recycler is not treated as a scroll container.
                listView.SetLayoutManager(new AndroidX.RecyclerView.Widget.LinearLayoutManager(this) { Orientation = OrientationHelper.Vertical });
                listView.SetScrollContainer(false);
                paras = listView.LayoutParameters;

                _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

                // Drops the AlertMessage subscriptions left by an earlier instance so that only
                // one pair of handlers is live at a time.
                if (_token != null)
                {
                    _messenger.Unsubscribe<AlertMessage>(_token);
                }
                if (_token2 != null)
                {
                    _messenger.Unsubscribe<AlertMessage>(_token2);
                }

                // Both subscriptions receive every AlertMessage; DisplayAlertDialog acts only when
                // UserRoleType is set and RefreshWorkouts only when it is empty.
                _token = _messenger.SubscribeOnMainThread<AlertMessage>(DisplayAlertDialog);
                _token2 = _messenger.SubscribeOnMainThread<AlertMessage>(RefreshWorkouts);
                _ownToken = _token;
                _ownToken2 = _token2;
                btnClearText = FindViewById<Button>(Resource.Id.btnClearText);

                VM = (NutritionViewModel)ViewModel;

                // Logs out through the view model, clears the security context and asks the
                // activity to finish.
                if (SessionContext.HasExpectationFailed)
                {
                    await VM.Logout();
                    SecurityContext.Clear();
                    Finish();
                }

                imgWorkoutHeader = FindViewById<ImageView>(Resource.Id.imgWorkoutHeader);
                searchFrame = FindViewById<FrameLayout>(Resource.Id.searchFrame);
                btnSearch = FindViewById(Resource.Id.img_Search);
                srchText = FindViewById<EditText>(Resource.Id.srchText);
                txtNoResult = FindViewById<TextView>(Resource.Id.txtNoResult);

                // Offline path: nothing is requested, and the index is built only from
                // NutritionDownloadedContent rows in the local database.
                if (!DownloadSupport.IsNetworkAvailable(this))
                {
                    var downloadedConterntFromDB = databaseService.GetItems<NutritionDownloadedContent>();
                    // A fresh index replaces whatever the view model held, so offline it contains
                    // only the downloaded category and favorites.
                    VM.NutritionContents = new NutritionIndexViewModel();
                    if (downloadedConterntFromDB.Count > 0)
                    {
                        // The category goes in at position 0 with tag Id -1 and name "Downloaded".
                        // Image paths are combined with the download base path, e.g. base
                        // "/files/dl" and "a.jpg" give "/files/dl/a.jpg"; a rooted ImageUrl comes
                        // back from Path.Combine unchanged.
                        VM.NutritionContents.CategorizedVideos.Insert(0, new TaggedNutritionModel()
                        {
                            Tag = new TagResult() { Id = -1, Name = "Downloaded" },
                            Nutritions = new ObservableCollection<NutritionModel>(downloadedConterntFromDB.Select(dc => new NutritionModel()
                            {
                                Id = dc.RemoteId,
                                Title = dc.Title,
                                ImageUrl = Path.Combine(SessionContext.DownloadedContentBasePath, dc.ImageUrl),
                                IsFavorite = dc.FavoriteForUser,
                                NutritionType = dc.NutritionType,
                                SubsCanSee = dc.SubsCanSee,
                                SubsCanWatch = dc.SubsCanWatch,
                                ExpCanSee = dc.ExpCanSee,
                                ExpCanWatch = dc.ExpCanWatch,
                                TrialCanSee = dc.TrialCanWatch,
                                TrialCanWatch = dc.TrialCanWatch,
                            }).ToList())
                        });
                        // Reads the table again and keeps only rows flagged FavoriteForUser,
                        // filling just id, title, image and the favorite flag.
                        var favourites = databaseService.GetItems<NutritionDownloadedContent>()
                            .Where(dc => dc.FavoriteForUser)
                            .Select(dc => new NutritionModel()
                            {
                                Id = dc.RemoteId,
                                Title = dc.Title,
                                ImageUrl = Path.Combine(SessionContext.DownloadedContentBasePath, dc.ImageUrl),
                                IsFavorite = true
                            }).ToList();
                        foreach (var favourite in favourites)
                        {
                            VM.NutritionContents.Favorites.Add(favourite);
                        }
                    }else{
                        // Offline with nothing downloaded: a plain dialog is shown unless the
                        // activity is already finishing.
                        errorDialog = new AlertDialog.Builder(this, Resource.Style.DORVEFEN_Dialog);
                        errorDialog.SetTitle("Nutrition");
                        errorDialog.SetMessage("Unable to load nutrition content.\nMake sure you are connected to the internet and try again.");
                        errorDialog.SetPositiveButton("Ok", (de, sender) => { /*Close*/});
                        if(!IsFinishing)
                            RunOnUiThread(()=>{
                                errorDialog.Show();
                            });
                    }
                }
                else
                {
                    // Online path: the loading dialog stays up while GetNutritionContents runs on
                    // a thread-pool thread, and the continuation after the await dismisses it.
                    PopupHelper.ShowLoadingDialog(this, "Loading");
                    // NUTRITION A-SYNC TASK
                    await Task.Run(() =>
                    {
                        VM.GetNutritionContents();
                    });
                    // DISMISS THE LOADING
                    PopupHelper.DismissLoadingDialog(this);

                    // Checked after loading; an unsupported version logs out and closes, skipping
                    // the error and deep-link steps below.
                    if (!SessionContext.IsAppVersionSupported)
                    {
                        TriggerLogout();
                        Finish();
                        return;
                    }

                    //Recommend Version Dialog
                    if (!SessionContext.IsVersionAlreadyChecked)
                    {
                        PopupHelper.ShowRecommendVersionDialog(this, null);
                    }

                    // On a load error any pending deep link is cleared, so the check below skips
                    // it.
                    if (VM.HasException)
                    {
                        SessionContext.DeepLinkingMessageContent = null;
                        ErrorHandling.ShowErrorMessage("Nutrition", this);
                    }

                    if (SessionContext.DeepLinkingMessageContent != null)
                    {
                        ProcessDeepLinking();
                    }
                }
            }
            catch (Exception ee)
            {
                // Any exception during setup clears the pending deep link and writes only its
                // stack trace to the console; the activity stays open.
                SessionContext.DeepLinkingMessageContent = null;
                System.Console.Write(ee.StackTrace);
            }

        }

        /// <summary>
        /// Dropping the error subscription here means ErrorOccured dialogs appear only while the
        /// screen is in the foreground; a NullReferenceException is swallowed.
        /// </summary>
        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                if (_token3 != null)
                {
                    _messenger.Unsubscribe<ErrorOccuredMessage>(_token3);
                }
            }
            catch (NullReferenceException nre)
            {
            }
        }

        
        /// <summary>
        /// Handlers are attached on every resume; any previously attached ones are removed first,
        /// so a pause and resume cycle keeps a single set.
        /// </summary>
        protected override async void OnResume()
        {
            try
            {
                base.OnResume();

                // The version checks run on every resume, not only on creation.
                if (!SessionContext.IsAppVersionSupported)
                {
                    TriggerLogout();
                    Finish();
                    return;
                }

                if (!SessionContext.IsVersionAlreadyChecked)
                {
                    PopupHelper.ShowRecommendVersionDialog(this, null);
                }

                this.RemoveHandlers();
                this.AddHandlers();
                // Re-created on each resume and removed on pause. If _messenger was never
                // resolved, the resulting NullReferenceException sends control to the catch, which
                // reopens the nutrition view and finishes this one.
                _token3 = _messenger.SubscribeOnMainThread<ErrorOccuredMessage>(ErrorOccured);

            }
            catch (NullReferenceException nre)
            {
                await this.NavigateTo<FenveTro.MVVM.ViewModels.NutritionViewModel>(true);
                Finish();
            }
            
        }

        protected override void OnDestroy()
        {
            // The static tokens are unsubscribed only while they still equal this instance's own,
            // so a newer instance that has already replaced them keeps its subscriptions.
            base.OnDestroy();
            if (null != _token && _token == _ownToken)
                _messenger?.Unsubscribe<AlertMessage>(_token);
            if (null != _token2 && _token2 == _ownToken2)
                _messenger?.Unsubscribe<AlertMessage>(_token2);

            _messenger = null;
            if (_token == _ownToken)
            {
                _token?.Dispose();
                _token = null;
            }
            // The drawable is cleared before the image view is disposed and the field released.
            imgWorkoutHeader?.SetImageDrawable(null);
            imgWorkoutHeader?.Dispose();
            imgWorkoutHeader = null;
            errorDialog?.Dispose();
            RemoveHandlers();
        }

        /// <summary>
        /// Handler for ErrorHandling.Refresh: reloads by opening a new nutrition view and finishing
        /// this one.
        /// </summary>
        async void ErrorHandling_Refresh(object sender, bool e)
        {
            await this.NavigateTo<NutritionViewModel>(true);
            Finish();
        }

        async void srchText_KeyPress(object sender, View.KeyEventArgs e)
        {
            // Only an Enter key-down starts a search; every other key event is marked unhandled so
            // the text field processes it normally.
            if (e.Event.Action == KeyEventActions.Down && e.KeyCode == Keycode.Enter)
            {
                analyticsService.LogClick("NutritionsSearchButton", srchText.Text.Trim());

                LayoutMethods.HideSoftInput(this, null);

                // SEARCH A-SYNC TASK
                await Task.Run(() =>
                {
                    // The search command runs on a thread-pool thread; the scroll and the result
                    // checks run after it completes.
                    VM.SearchNutritionCommand.Execute(null);
                });
                listView.SmoothScrollToPosition(0);

                RunOnUiThread(() =>
                {
                    // An error takes precedence. The no-result label is updated only for a
                    // non-blank query, so a query of spaces trims to "" and leaves the label as it
                    // was.
                    if (VM.HasException)
                    {
                        errorDialog = new AlertDialog.Builder(this, Resource.Style.DORVEFEN_Dialog);
                        errorDialog.SetTitle("Nutrition");
                        errorDialog.SetMessage("Sorry we couldn't fulfill your request at the moment.");
                        errorDialog.SetPositiveButton("Ok", (se, de) =>
                        {/*Close*/
                        });
                        if (!IsFinishing)
                            RunOnUiThread(() =>
                            {
                                errorDialog.Show();
                            });
                    }
                    else if (!string.IsNullOrWhiteSpace(srchText.Text.Trim()))
                    {
                        // NO RESULT FOUND
                        if (VM.SearchNutritions.Count == 0)
                            txtNoResult.Visibility = ViewStates.Visible;
                        else
                            txtNoResult.Visibility = ViewStates.Invisible;
                    }

                });

            }
            else
                e.Handled = false;
        }

        /// <summary>
        /// Toggles the search frame. When opening, the search icon's right margin becomes the frame
        /// width plus 10 px, e.g. a 300 px frame gives 310, so the icon sits left of the frame.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            if (searchFrame.Visibility == ViewStates.Invisible)
            {
                searchFrame.Visibility = ViewStates.Visible;

                RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
                lp.RightMargin = searchFrame.Width + 10;
                btnSearch.LayoutParameters = lp;

                LayoutMethods.ShowSoftInput(this, srchText);
            }
            else
            {
                // Closing also hides the no-result label and restores the 10 px margin.
                searchFrame.Visibility = ViewStates.Invisible;
                txtNoResult.Visibility = ViewStates.Invisible;
                RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
                lp.RightMargin = 10;
                btnSearch.LayoutParameters = lp;
                LayoutMethods.HideSoftInput(this, null);
            }
        }

        /// <summary>
        /// Empties the query and closes the search the same way as the toggle; the search results
        /// themselves are left unchanged.
        /// </summary>
        private void btnClearText_Click(object sender, EventArgs e)
        {
            srchText.Text = "";
            searchFrame.Visibility = ViewStates.Invisible;
            txtNoResult.Visibility = ViewStates.Invisible;
            RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
            lp.RightMargin = 10;
            btnSearch.LayoutParameters = lp;
            LayoutMethods.HideSoftInput(this, null);
        }

        /// <summary>
        /// Subscribed on the main thread, so the dialog is shown directly without RunOnUiThread.
        /// </summary>
        void ErrorOccured(ErrorOccuredMessage obj)
        {
            errorDialog = new AlertDialog.Builder(this, Resource.Style.DORVEFEN_Dialog);
            errorDialog.SetMessage("Sorry, We couldn't fulfill your request at the moment.\nMake sure you are connected to the internet and try again");
            errorDialog.SetPositiveButton("Ok", (sender, de) => { /*Close*/});
            if (!IsFinishing)
                errorDialog.Show();
        }

        /// <summary>
        /// Only role-bearing messages prompt here. The role is lower-cased into the text, e.g.
        /// "Trial" reads "unavailable to trial users".
        /// </summary>
        void DisplayAlertDialog(AlertMessage obj)
        {
            if (!string.IsNullOrEmpty(obj.UserRoleType))
            {
                errorDialog = new AlertDialog.Builder(this, Resource.Style.DORVEFEN_Dialog);
                errorDialog.SetMessage("This content is unavailable to " + obj.UserRoleType.ToLower() + " users.\nTo gain access please update your subscription level.");
                errorDialog.SetPositiveButton("Subscribe Now", (sender, de) =>
                {
                    // The redirect flag is set before the subscription command runs.
                    SessionContext.RedirectToSubscriptionTier = true;
                    VM.ShowSubscriptionCommand.Execute(null);
                });
                errorDialog.SetNegativeButton("No Thanks", (sender, de) => { /*Close*/});
                if (!IsFinishing)
                    RunOnUiThread(() =>
                    {
                        errorDialog.Show();
                    });
            }
        }
        /// <summary>
        /// Callers check that DeepLinkingMessageContent is not null. The type matches
        /// case-insensitively through ToLower. Each case copies ContentId to VM.NutritionId before
        /// clearing the content, because the id is read from the object being cleared. Every path
        /// clears the content, so a link is acted on at most once.
        /// </summary>
        void ProcessDeepLinking()
        {
            if (SessionContext.DeepLinkingMessageContent.ContentType == null)
            {
                SessionContext.DeepLinkingMessageContent = null;
                return;
            }
            switch (SessionContext.DeepLinkingMessageContent.ContentType.ToLower())
            {
                case "video":
                    VM.NutritionId = SessionContext.DeepLinkingMessageContent.ContentId;
                    SessionContext.DeepLinkingMessageContent = null;
                    VM.ShowNutritionVideo.Execute(null);
                    break;

                case "pdf":
                    VM.NutritionId = SessionContext.DeepLinkingMessageContent.ContentId;
                    SessionContext.DeepLinkingMessageContent = null;
                    VM.ShowNutritionPdf.Execute(null);
                    break;
                case "recipe":
                    VM.NutritionId = SessionContext.DeepLinkingMessageContent.ContentId;
                    SessionContext.DeepLinkingMessageContent = null;
                    VM.ShowNutritionRecipe.Execute(null);
                    break;
                default:
                    SessionContext.DeepLinkingMessageContent = null;
                    break;
            }
        }

        /// <summary>
        /// Removing with a new delegate works because delegates compare equal by target and method;
        /// the null checks cover views that were never looked up.
        /// </summary>
        protected void RemoveHandlers()
        {
            if (srchText != null)
                srchText.KeyPress -= new EventHandler<View.KeyEventArgs>(srchText_KeyPress);
            if (btnSearch != null)
                btnSearch.Click -= new EventHandler(btnSearch_Click);
            if (btnClearText != null)
                btnClearText.Click -= new EventHandler(btnClearText_Click);
            ErrorHandling.Refresh -= ErrorHandling_Refresh;
        }

        /// <summary>
        /// Must follow RemoveHandlers, as OnResume does, to keep each handler attached once.
        /// </summary>
        protected void AddHandlers()
        {
            if (srchText != null)
                srchText.KeyPress += new EventHandler<View.KeyEventArgs>(srchText_KeyPress);
            if (btnSearch != null)
                btnSearch.Click += new EventHandler(btnSearch_Click);
            if (btnClearText != null)
                btnClearText.Click += new EventHandler(btnClearText_Click);
            ErrorHandling.Refresh += ErrorHandling_Refresh;
        }

        /// <summary>
        /// Runs for AlertMessages without a role. It reloads the contents in the background, then
        /// on the UI thread sets the list height from its items through
        /// ListViewHeightValueConverter: parameter 1 on extra-large screens, 2 otherwise. The dp
        /// result is then converted to pixels.
        /// </summary>
        async void RefreshWorkouts(AlertMessage obj)
        {
            if (string.IsNullOrEmpty(obj.UserRoleType))
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");
                // NUTRITION A-SYNC TASK
                await Task.Run(() =>
                {
                    VM.GetNutritionContents();
                });
                RunOnUiThread(() =>
                {
                    if (Session.ScreenLayout == global::Android.Content.Res.ScreenLayout.SizeXlarge)
                    {
                        paras.Height = ConvertDpToPixels(
                            ListViewHeightValueConverter.Convert(
                                listView.ItemsSource, 1)
                            );
                        listView.LayoutParameters = paras;
                    }

                    else
                    {
                        paras.Height = ConvertDpToPixels(
                          ListViewHeightValueConverter.Convert(
                              listView.ItemsSource, 2)
                          );
                        listView.LayoutParameters = paras;
                    }
                    PopupHelper.DismissLoadingDialog(this);
                });
            }

        }
        /// <summary>
        /// Truncates toward zero, e.g. 101 dp at density 2.75 gives 277.75, which returns 277.
        /// </summary>
        int ConvertDpToPixels(float dpValue)
        {
            int px = (int)(dpValue * Resources.DisplayMetrics.Density);
            return px;
        }
    }
}
