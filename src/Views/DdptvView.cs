/*
 * Runs the DDP TV video screen. OnCreate sets up the views and a reusable alert dialog, then fills
 * the view model. When offline it uses locally downloaded content; when online it fetches videos
 * on a background task and then runs the version, error, logout and deep-link checks. Two
 * AlertMessage subscriptions share one message type: a message carrying a user role type shows a
 * subscription prompt, and one without it reloads videos and resizes the list. Click, key and
 * error handlers live only between OnResume and OnPause, while the alert subscriptions last until
 * OnDestroy.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services.Interfaces;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Ddptv", ScreenOrientation = ScreenOrientation.Sensor)]
    public class DdptvView : BaseOActivity
    {
        DdptvViewModel viewModel;
        private IMvxMessenger _messenger;
        /// <summary>
        /// _token and _token2 are static, so they outlive one activity instance. OnCreate
        /// unsubscribes whatever they hold before subscribing again, so the fields only ever hold
        /// the latest instance's subscriptions.
        /// </summary>
        private static MvxSubscriptionToken _token;
        private static MvxSubscriptionToken _token2;
        /// <summary>
        /// Records the token this instance created, so OnDestroy can tell whether a newer instance
        /// has since replaced the static _token.
        /// </summary>
        private MvxSubscriptionToken _ownToken;
        /// <summary>
        /// The ErrorOccuredMessage subscription, renewed in every OnResume and released in every
        /// OnPause.
        /// </summary>
        private MvxSubscriptionToken _token3;
        EditText etSearch;
        FrameLayout flSearch;
        View btnSearch;
        Button btnClearText;
        CorrectMvxRecyclerView listView;
        TextView tvNoResult;

        RelativeLayout rlDialLayout;
        /// <summary>
        /// The recycler view's own layout params object; the refresh handlers change its Height and
        /// assign it back to resize the list to its content.
        /// </summary>
        ViewGroup.LayoutParams paras;

        /// <summary>
        /// Styled dialog inflated once in OnCreate; its OK button does nothing but dismiss it.
        /// </summary>
        Dialog builder;

        /// <summary>
        /// Being async void, the lifecycle does not wait for the awaited fetch, so OnResume can run
        /// while videos are still loading. The fields OnResume uses are all assigned before the
        /// first await.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.DdptvLayout);

            analyticsService.LogScreen("DDPTV");

            // Expired takes precedence over the grace period, so at most one banner text is shown.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                this.ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                this.ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            CustomAdapter.SelectedMenu = 6;
            etSearch = FindViewById<EditText>(Resource.Id.editSearchDDPTV);
            flSearch = FindViewById<FrameLayout>(Resource.Id.frameSearchDDPTV);
            btnSearch = FindViewById(Resource.Id.buttonSearchDDPTV);

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            // Drops subscriptions left in the static fields by an earlier instance; without this
            // the old activity would keep receiving every AlertMessage.
            if (_token != null)
                _messenger.Unsubscribe<AlertMessage>(_token);

            if (_token2 != null)
                _messenger.Unsubscribe<AlertMessage>(_token2);

            _token = _messenger.SubscribeOnMainThread<AlertMessage>(DisplayAlertDialog);
            // Both handlers receive every AlertMessage. DisplayAlertDialog acts only when
            // UserRoleType is non-empty and RefreshWorkouts only when it is null or empty, so
            // exactly one of them responds to each message.
            _token2 = _messenger.SubscribeOnMainThread<AlertMessage>(async obj => await RefreshWorkouts(obj));
            _ownToken = _token;

            View btnSubscribe = FindViewById(Resource.Id.buttonSubscribe);
            ImageView imgTag = FindViewById<ImageView>(Resource.Id.imgTag);
            tvNoResult = FindViewById<TextView>(Resource.Id.textViewSearchNoResult);
            viewModel = (DdptvViewModel)base.ViewModel;
            btnClearText = FindViewById<Button>(Resource.Id.buttonDDPTVClearText);

            var options = new BitmapFactory.Options
            {
                InSampleSize = 1,
                InScaled = false	// prevent bitmap scaling
            };
            using (Bitmap bitmapTag = BitmapFactory.DecodeResource(Resources, Resource.Drawable.DDPTVTagIcon, options))
            using (BitmapDrawable drawableNoScaling = new BitmapDrawable(Resources, bitmapTag))
            {
                imgTag.SetImageDrawable(drawableNoScaling);
            }

            listView = FindViewById<CorrectMvxRecyclerView>(Resource.Id.mvxrecyclerViewDDPTV);
            // With scroll container turned off, the window does not count the list as a region to
            // shrink when the soft keyboard appears.
            listView.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
            listView.SetScrollContainer(false);
            paras = listView.LayoutParameters;

            builder = new Dialog(this, Resource.Style.Custom_Alert_Dialog);
            View view = this.LayoutInflater.Inflate(Resource.Layout.DDPAlertDlgLayout, null);
            TextView dlgMsg = view.FindViewById<TextView>(Resource.Id.textdlgmsg);
            dlgMsg.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            Button dlgOkButton = view.FindViewById<Button>(Resource.Id.buttondlgOk);
            dlgOkButton.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            dlgOkButton.Click += (sender, e) =>
            {
                builder.Dismiss();
            };

            // The dialog size is given in dp and converted to pixels; at density 2.0 it becomes
            // 640 by 300 pixels, with the cast truncating any fraction.
            ViewGroup.LayoutParams alertViewparams = new ViewGroup.LayoutParams((int)(320 * (Resources.DisplayMetrics.Density)),
                (int)(150 * (Resources.DisplayMetrics.Density)));

            rlDialLayout = view.FindViewById<RelativeLayout>(Resource.Id.rlDialLayout);

            builder.SetContentView(view, alertViewparams);

            // A transparent window background leaves the inflated layout's own background as the
            // only visible frame.
            builder.Window.SetBackgroundDrawableResource(Resource.Color.Transparent);

            // Offline path: subscribing is disabled, and the view model gets a fresh DdpTvModel
            // built only from non-workout items stored in the local database.
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                btnSubscribe.Enabled = false;
                viewModel.DdpTv = new DdpTvModel();
                var downloadedContent = viewModel.DBService.GetItems<DownloadedContent>(dc => !dc.IsWorkoutVideo);
                if (downloadedContent.Count > 0)
                {
                    // Downloaded items go into a pseudo category with tag Id -1. It is inserted at
                    // index 0, so it is listed first, and each image path is joined to the
                    // downloaded content base directory.
                    viewModel.DdpTv.CategorizedVideos.Insert(0, new CategorizedVideoResult
                    {
                        Tag = new TagResult
                        {
                            Id = -1,
                            Name = "Downloaded"
                        },
                        Videos = new System.Collections.ObjectModel.ObservableCollection<VideoResult>(downloadedContent.Select(dc => new VideoResult
                        {
                            Id = dc.RemoteId,
                            Title = dc.Title,
                            ImageUrl = Path.Combine(SessionContext.DownloadedContentBasePath, dc.ImageUrl), // Later Xamarin versions don't like having the path separated by '\'
                            DdpTvVM = viewModel,
                            IsFavorite = dc.FavoriteForUser,
                            SubsCanSee = dc.SubsCanSee,
                            SubsCanWatch = dc.SubsCanWatch,
                            ExpCanSee = dc.ExpCanSee,
                            ExpCanWatch = dc.ExpCanWatch,
                            TrialCanSee = dc.TrialCanWatch,
                            TrialCanWatch = dc.TrialCanWatch
                        }).ToList())
                    });
                }
                else
                {
                    // With no connection and nothing downloaded, the list stays empty and only
                    // this alert explains why.
                    PopupHelper.ShowAlertDialog(this, "DDP TV", "Unable to load DDP TV content.\nMake sure you are connected to the internet and try again.", "OK");
                }
            }
            else
            {
                // The fetch runs on a pool thread so the UI stays responsive behind the loading
                // dialog; the code after the await resumes on the UI thread.
                PopupHelper.ShowLoadingDialog(this, "Loading");
                await Task.Run(() => viewModel.GetVideos());
                PopupHelper.DismissLoadingDialog(this);

                // OnResume may already have run before the fetch finished, so the version checks
                // are repeated once it completes.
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

                if (viewModel.HasException)
                {
                    // An expectation failure ends the session: the view model logs out, the
                    // security context is cleared and the activity closes. Other errors show a
                    // message only when there are no categorized videos at all.
                    if (SessionContext.HasExpectationFailed)
                    {
                        await viewModel.Logout();
                        SecurityContext.Clear();

                        Finish();
                    }
                    else
                    {
                        if (viewModel.DdpTv == null || viewModel.DdpTv.CategorizedVideos == null || viewModel.DdpTv.CategorizedVideos.Count == 0)
                        {
                            ErrorHandling.ShowErrorMessage("DDP TV", this);
                        }
                    }
                }
                else
                {
                    // A pending deep link is handled only after a fetch without exceptions.
                    if (SessionContext.DeepLinkingMessageContent != null)
                    {
                        ProcessDeepLinking();
                    }
                }
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // An unsupported app version logs out and closes the screen before any handler is
            // attached.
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

            // Handlers are attached here and removed in OnPause, so each pause and resume cycle
            // adds exactly one of each.
            if (btnSearch != null)
            {
                btnSearch.Click += BtnSearch_Click;
            }

            if (etSearch != null)
            {
                etSearch.KeyPress += EtSearch_KeyPress;
            }

            if (btnClearText != null)
            {
                btnClearText.Click += BtnClearText_Click;
            }

            ErrorHandling.Refresh += ErrorHandling_Refresh;

            if (_messenger != null)
            {
                // _messenger is only set in OnCreate, hence the check before subscribing.
                _token3 = _messenger.SubscribeOnMainThread<ErrorOccuredMessage>(ErrorOccured);
            }
        }

        /// <summary>
        /// Mirrors OnResume by removing every handler and the error subscription added there,
        /// keeping the counts balanced across repeated pause and resume cycles.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            btnSearch.Click -= BtnSearch_Click;
            etSearch.KeyPress -= EtSearch_KeyPress;
            btnClearText.Click -= BtnClearText_Click;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;

            _messenger.Unsubscribe<ErrorOccuredMessage>(_token3);
            GC.Collect();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Unsubscribes only when the static token is still this instance's own. If a newer
            // DdptvView has replaced it, that instance's subscriptions are left intact.
            if (_token == _ownToken)
            {
                _messenger.Unsubscribe<AlertMessage>(_token);
                _messenger.Unsubscribe<AlertMessage>(_token2);
            }

            // Releases the dialog layout's background drawable and detaches it from the view.
            if (rlDialLayout != null)
            {
                rlDialLayout.Background?.Dispose();
                rlDialLayout.Background = null;
            }
        }

        /// <summary>
        /// Reloads the videos in the background. The continuation posts two UI-thread callbacks:
        /// the first repeats OnCreate's error handling, the second resizes the list and dismisses
        /// the loading dialog.
        /// </summary>
        void ErrorHandling_Refresh(object sender, bool e)
        {
            PopupHelper.ShowLoadingDialog(this, "Loading");

            Task.Run(() =>
            {
                viewModel.GetVideos();
            }).ContinueWith(task =>
            {
                RunOnUiThread(() =>
                {
                if (viewModel.HasException)
                {
                    if (SessionContext.HasExpectationFailed)
                    {
                        viewModel.Logout();
                        SecurityContext.Clear();

                        Finish();
                    }
                    else
                    {
                        if (viewModel.DdpTv == null || viewModel.DdpTv.CategorizedVideos == null || viewModel.DdpTv.CategorizedVideos.Count == 0)
                        {
                            ErrorHandling.ShowErrorMessage("DDP TV", this);
                        }
                    }
                }
                });

                RunOnUiThread(() =>
                {
                    // Screens of any size other than normal pass 1 as the converter's second
                    // argument, and normal screens pass 2. The converter's dp result is turned
                    // into pixels.
                    if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
                    {
                        // For example, a converter result of 400 dp at density 1.5 gives a height
                        // of 600 pixels.
                        paras.Height = ConvertDpToPixels(ListViewHeightValueConverter.Convert(listView.ItemsSource, 1));
                        listView.LayoutParameters = paras;
                    }
                    else
                    {
                        paras.Height = ConvertDpToPixels(ListViewHeightValueConverter.Convert(listView.ItemsSource, 2));
                        listView.LayoutParameters = paras;
                    }
                    // The loading dialog shown at the start closes only after the list has been
                    // resized.
                    PopupHelper.DismissLoadingDialog(this);
                });
            });
        }

        /// <summary>
        /// Clears the query and collapses the search frame, resetting the search button's right
        /// margin to 10 raw pixels and hiding the no-result label and the keyboard.
        /// </summary>
        void BtnClearText_Click(object sender, EventArgs e)
        {
            etSearch.Text = "";
            flSearch.Visibility = ViewStates.Gone;
            tvNoResult.Visibility = ViewStates.Gone;

            var con = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
            con.RightMargin = 10;
            btnSearch.LayoutParameters = con;

            this.HideSoftInput();
        }

        /// <summary>
        /// Toggles the search frame. Opening it sets the button's right margin to the frame width
        /// plus 10, so a frame 300 pixels wide gives a margin of 310. Closing it restores the
        /// margin to 10.
        /// </summary>
        void BtnSearch_Click(object sender, EventArgs e)
        {
            if (flSearch.Visibility == ViewStates.Gone)
            {
                flSearch.Visibility = ViewStates.Visible;

                var con = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
                con.RightMargin = flSearch.Width + 10;
                btnSearch.LayoutParameters = con;
                this.ShowSoftInput(etSearch);
            }
            else
            {
                flSearch.Visibility = ViewStates.Gone;
                tvNoResult.Visibility = ViewStates.Gone;

                var con = (RelativeLayout.LayoutParams)btnSearch.LayoutParameters;
                con.RightMargin = 10;
                btnSearch.LayoutParameters = con;

                this.HideSoftInput();
            }
        }

        /// <summary>
        /// Only an Enter key-down runs a search, using the trimmed text. Every other key is marked
        /// unhandled so the EditText still processes it as normal typing.
        /// </summary>
        async void EtSearch_KeyPress(object sender, View.KeyEventArgs e)
        {
            if (e.Event.Action == global::Android.Views.KeyEventActions.Down && e.KeyCode == global::Android.Views.Keycode.Enter)
            {
                this.analyticsService.LogClick("DDPTVSearchButton", etSearch.Text.Trim());
                this.HideSoftInput();
                // The search runs off the UI thread; HasException and SearchWorkouts are read only
                // after it completes.
                await Task.Run(() => viewModel.Search(etSearch.Text.Trim()));

                listView.SmoothScrollToPosition(0);

                RunOnUiThread(() =>
                {
                    if (viewModel.HasException)
                    {
                        PopupHelper.ShowAlertDialog(this, "DDP TV",
                            "Sorry we couldn't fulfill your request at the moment.", "OK");
                        return;
                    }

                    // For a blank query, the no-result label keeps whatever visibility it already
                    // had.
                    if (string.IsNullOrWhiteSpace(etSearch.Text.Trim()))
                    {
                        return;
                    }

                    if (viewModel.SearchWorkouts.Count == 0)
                    {
                        tvNoResult.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        tvNoResult.Visibility = ViewStates.Gone;
                    }
                });
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Acts only on messages that carry a user role type, which is lower-cased into the text,
        /// so "Trial" reads "trial users". Choosing Subscribe Now sets the redirect flag before
        /// running the subscription command.
        /// </summary>
        private void DisplayAlertDialog(AlertMessage obj)
        {
            if (string.IsNullOrEmpty(obj.UserRoleType))
                return;

            PopupHelper.ShowAlertDialog(this, "", "This content is unavailable to " + obj.UserRoleType.ToLower() +
                    " users." + "\nTo gain access please update your subscription level.",
                "Subscribe Now",
                (sender, de) =>
                {
                    SessionContext.RedirectToSubscriptionTier = true;
                    viewModel.ShowSubscriptionCommand.Execute(null);
                }, "No Thanks");
        }

        /// <summary>
        /// Shows the same connectivity alert for any ErrorOccuredMessage received while the screen
        /// is resumed.
        /// </summary>
        private void ErrorOccured(ErrorOccuredMessage obj)
        {
            PopupHelper.ShowAlertDialog(this, "",
               "Sorry, We couldn't fulfill your request at the moment." +
           "\nMake sure you are connected to the internet and try again", "OK");
        }

        /// <summary>
        /// Acts only on messages without a user role type. It reloads the videos and then resizes
        /// the list, passing 1 to the converter on extra-large screens and 2 on all others.
        /// </summary>
        private async Task RefreshWorkouts(AlertMessage obj)
        {
            if (!string.IsNullOrEmpty(obj.UserRoleType))
                return;

            PopupHelper.ShowLoadingDialog(this, "Loading");

            await Task.Run(() => viewModel.GetVideos());

            RunOnUiThread(() =>
            {
                if (Session.ScreenLayout == global::Android.Content.Res.ScreenLayout.SizeXlarge)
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

        /// <summary>
        /// A content id of 0 is discarded without navigation. In both branches the pending deep
        /// link is cleared, so it is processed at most once.
        /// </summary>
        void ProcessDeepLinking()
        {
            if (SessionContext.DeepLinkingMessageContent.ContentId == 0)
            {
                SessionContext.DeepLinkingMessageContent = null;
                return;
            }

            // The id is copied into VideoID before the session value is cleared, so the detail
            // command still opens the requested video.
            viewModel.VideoID = SessionContext.DeepLinkingMessageContent.ContentId;
            SessionContext.DeepLinkingMessageContent = null;

            viewModel.ShowDDPTvDetail.Execute(null);
        }
        /// <summary>
        /// The cast truncates toward zero: 10.5 dp at density 1.5 is 15.75, giving 15 pixels.
        /// </summary>
        private int ConvertDpToPixels(float dpValue)
        {
            int px = (int)(dpValue * Resources.DisplayMetrics.Density);
            return px;
        }
    }
}
