/*
 * Runs the landscape messages screen: a list of messages, the selected message's body in a web
 * view, and a video preview with thumbnail, play and delete buttons. OnCreate styles the views,
 * subscribes to item-selected messages and, when a network is available, loads the messages on a
 * background thread; when offline it clears the view model's list instead. Each selection
 * published through the messenger reaches SelectedItemChange, which resets the preview and loads
 * the new video address. Button and completion handlers are attached in OnResume and detached in
 * OnPause, so they are attached only while the screen is in the foreground. The play button opens
 * the full-screen VideoPlayer activity, which can seek this preview through the static handler
 * that OnResume installs and OnDestroy clears.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Uri = Android.Net.Uri;

namespace FenveTro.Android.Views
{
    [Activity(Label = "Messages", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class MessagesView : BaseOActivity
    {
        MessagesViewModel viewModel;
        /// <summary>
        /// Subscription handle returned by SubscribeOnMainThread in OnCreate; OnDestroy passes it
        /// back to the messenger to end the subscription.
        /// </summary>
        MvxSubscriptionToken token;
        /// <summary>
        /// Resolved from the MvvmCross container when the activity object is constructed, before
        /// OnCreate runs.
        /// </summary>
        readonly IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        /// <summary>
        /// Set in OnPause when the preview was playing, so OnResume restarts it. OnResume
        /// resets it to false once playback is restarted.
        /// </summary>
        bool wasPlayingVideo;

        VideoView videoView;
        View btnPlayButton;
        View btnDelete;
        ImageView ivThumbnail;
        RelativeLayout rlMsg;

        public static Handler MessageHandler { get; set; }

        CorrectMvxRecyclerView messageList;
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.message_view);

            analyticsService.LogScreen("Messages");

            Session.SetupMessageImages(this);

            // Expired takes priority: a user who is both expired and in a grace period sees only
            // the expired text.
            if (SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if (SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            CustomAdapter.SelectedMenu = 7;

            TextView tvMessage = FindViewById<TextView>(Resource.Id.tvMessages);
            TextView tvNoMsg = FindViewById<TextView>(Resource.Id.tvNoMsg);
            TextView tvDate = FindViewById<TextView>(Resource.Id.tvDate);
            TextView tvSubject = FindViewById<TextView>(Resource.Id.tvSubject);
            TextView tvBody = FindViewById<TextView>(Resource.Id.tvBody);
            TextView tvHeader = FindViewById<TextView>(Resource.Id.tvHeader);
            ImageView ivCompose = FindViewById<ImageView>(Resource.Id.ivCompose);
            ivThumbnail = FindViewById<ImageView>(Resource.Id.ivThumbnail);

            tvMessage.SetTextColor(Color.Black);
            tvNoMsg.SetTextColor(Color.Black);

            rlMsg = FindViewById<RelativeLayout>(Resource.Id.rlMsg);
            btnPlayButton = FindViewById(Resource.Id.btnPlayButton);
            btnDelete = FindViewById(Resource.Id.btnDeleteMsg);
            videoView = FindViewById<VideoView>(Resource.Id.videoView);
            messageList = FindViewById<CorrectMvxRecyclerView>(Resource.Id.messageList);
            // The list is a vertical linear list whose items come from the view model's bindings;
            // this activity only sets its layout.
            messageList.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
            messageList.SetScrollContainer(false);

            Color newBlue = Color.ParseColor("#2ba9e0");

            tvMessage.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);
            tvNoMsg.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);
            tvDate.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);
            tvBody.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);
            tvHeader.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);

            tvNoMsg.Visibility = global::Android.Views.ViewStates.Invisible;

            tvBody.SetTextColor(newBlue);
            tvSubject.SetTextColor(newBlue);

            // Zoom is available by pinch only, since the on-screen zoom buttons are hidden; a
            // plain WebViewClient keeps link navigation inside this view instead of handing it to
            // another app.
            BindableWebView messageBodyWeb = FindViewById<BindableWebView>(Resource.Id.messageBodyWeb);
            messageBodyWeb.Settings.BuiltInZoomControls = true;
            messageBodyWeb.Settings.DisplayZoomControls = false;
            messageBodyWeb.SetWebViewClient(new WebViewClient());
            messageBodyWeb.Settings.JavaScriptEnabled = true;
            messageBodyWeb.Settings.MixedContentMode = MixedContentHandling.NeverAllow;

            // The base activity supplies the bound view model; this cast assumes it is a
            // MessagesViewModel.
            viewModel = (MessagesViewModel)ViewModel;

            // Selections arrive on the UI thread, so SelectedItemChange can touch views directly.
            token = messenger.SubscribeOnMainThread<ItemSelectedMessage>(SelectedItemChange);

            // get image resources
            BitmapFactory.Options options = new BitmapFactory.Options { InSampleSize = 1, InScaled = false };

            // The using blocks dispose the managed wrappers once the drawables are handed to the
            // views.
            using (Bitmap composeBtnImg = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.msg_compose_button, options))
            using (var composeBtnBackground = new BitmapDrawable(this.Resources, composeBtnImg))
            {
                ivCompose.SetImageDrawable(composeBtnBackground);
            }

            using (Bitmap msgBackgroundImg = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.msg_background, options))
            using (var msgBackground = new BitmapDrawable(this.Resources, msgBackgroundImg))
            {
                rlMsg.Background = msgBackground;
            }

            // check if it has internet connection
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                // With no connection, any previously loaded messages, the selection and the count
                // are reset so the screen shows no stale data.
                if (viewModel.Messages != null)
                {
                    viewModel.Messages.AllMessages.Clear();
                    viewModel.SelectedMessage = null;
                    viewModel.Count = 0;
                }

                PopupHelper.ShowAlertDialog(this, "", "Unable to load messages. Make sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
                tvNoMsg.Visibility = global::Android.Views.ViewStates.Invisible;
            }
            else
            {
                PopupHelper.ShowLoadingDialog(this, "Loading");
                // GetMessages runs on a worker thread while the loading dialog shows; the await
                // resumes here afterward, so the later view changes happen after loading ends.
                await Task.Run(() =>
                {
                    viewModel.GetMessages();
                });
                PopupHelper.DismissLoadingDialog(this);

                // The version flags are read only after loading, which suggests the request sets
                // them; an unsupported version logs out and closes this screen before any error is
                // shown.
                if (!SessionContext.IsAppVersionSupported)
                {
                    TriggerLogout();
                    Finish();
                    return;
                }

                if (!SessionContext.IsVersionAlreadyChecked)
                    PopupHelper.ShowRecommendVersionDialog(this);

                if (viewModel.HasException)
                {
                    tvNoMsg.Visibility = global::Android.Views.ViewStates.Invisible;
                    // When this flag is set the user is logged out and the activity finishes, but
                    // execution still reaches ShowErrorMessage below.
                    if (SessionContext.HasExpectationFailed)
                    {
                        await viewModel.Logout();
                        SecurityContext.Clear();
                        Finish();
                    }
                    ErrorHandling.ShowErrorMessage("Messages", this);
                }
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Detaching here matches the attaching in OnResume, so a pause and resume cycle never
            // leaves a handler attached twice.
            btnPlayButton.Click -= BtnPlay_Click;
            videoView.Completion -= Video_Completion;
            btnDelete.Click -= BtnDelete_Click;
            ErrorHandling.Refresh -= ErrorHandling_Refresh;

            // Playback is not paused here; only the flag is set so OnResume can call Start again.
            if (videoView.IsPlaying)
            {
                wasPlayingVideo = true;
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (!SessionContext.IsAppVersionSupported)
            {
                TriggerLogout();
                this.Finish();
                return;
            }

            if (!SessionContext.IsVersionAlreadyChecked)
                PopupHelper.ShowRecommendVersionDialog(this);

            btnPlayButton.Click += BtnPlay_Click;
            videoView.Completion += Video_Completion;
            btnDelete.Click += BtnDelete_Click;
            ErrorHandling.Refresh += ErrorHandling_Refresh;

            // A new handler is installed on each resume; it treats the message's Obj as an int
            // position in milliseconds and seeks the preview to it.
            VideoPlayer.MessageHandler = new Handler((message) =>
            {
                int temp = (int)message.Obj;
                videoView.SeekTo(temp);
            });

            if (wasPlayingVideo)
            {
                wasPlayingVideo = false;
                videoView.Start();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Disposes this class's static handler if one has been set; VideoPlayer's handler is
            // cleared separately below.
            if (MessageHandler != null) MessageHandler.Dispose();

            if (videoView.IsPlaying)
            {
                videoView.StopPlayback();
            }

            // Disposing and clearing the background releases the bitmap drawable set in OnCreate.
            if (rlMsg.Background != null)
            {
                rlMsg.Background.Dispose();
                rlMsg.Background = null;
            }

            viewModel.SelectedMessage = null;

            // unsubcribe to avoid message being published multiple times
            messenger.Unsubscribe<ItemSelectedMessage>(token);

            VideoPlayer.MessageHandler = null;
            GC.Collect();
        }

        /// <summary>
        /// Builds the intent for the full-screen player from the selected message: its subject,
        /// both video addresses, the thumbnail, and the preview's current position as pos.
        /// SelectedMessage must not be null here.
        /// </summary>
        void BtnFull_Click(object sender, EventArgs e)
        {
            Intent i = new Intent(this, typeof(VideoPlayer));
            string fileRes = viewModel.SelectedMessage.MobileVideoUrl;

            i.PutExtra("title", viewModel.SelectedMessage.Subject);
            i.PutExtra("cast", viewModel.SelectedMessage.VideoUrl);
            i.PutExtra("img", viewModel.SelectedMessage.ThumbnailUrl);
            i.PutExtra("fileRes", fileRes);
            i.PutExtra("pos", videoView.CurrentPosition);
            StartActivity(i);
        }

        /// <summary>
        /// The play button does not start the inline preview; with a connection it opens the
        /// full-screen player, otherwise it only shows an alert.
        /// </summary>
        void BtnPlay_Click(object sender, EventArgs e)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                PopupHelper.ShowAlertDialog(this, "", "Sorry, we couldn't fulfill your request.\nMake sure you are connected to the internet and try again.", "OK", null, "", null, "", null);
            }
            else
            {
                BtnFull_Click(this, new EventArgs());
            }
        }

        /// <summary>
        /// At the end of playback the thumbnail and play button reappear and the preview rewinds to
        /// the start.
        /// </summary>
        void Video_Completion(object sender, EventArgs e)
        {
            ivThumbnail.Visibility = btnPlayButton.Visibility = global::Android.Views.ViewStates.Visible;
            videoView.SeekTo(0);
        }

        /// <summary>
        /// Replaces this screen with a freshly navigated messages view, then closes this instance.
        /// </summary>
        async void ErrorHandling_Refresh(object sender, bool e)
        {
            await NavigateTo<MessagesViewModel>(true);
            this.Finish();
        }

        void BtnDelete_Click(object sender, EventArgs e)
        {
            PopupHelper.ShowDeleteMessageDialog(this, BtnDeleteDialogYes_Click);
        }

        /// <summary>
        /// Resets the preview through SelectedItemChange with the current message before the delete
        /// request, so a playing video stops first. The toast reports the returned success flag.
        /// </summary>
        async void BtnDeleteDialogYes_Click(object sender, EventArgs e)
        {
            PopupHelper.ShowLoadingDialog(this, "Deleting Message");
            SelectedItemChange(new ItemSelectedMessage(this, viewModel.SelectedMessage));
            bool success = await viewModel.DoDeleteAsync();
            PopupHelper.DismissLoadingDialog(this);

            if (success)
                Toast.MakeText(this, "Message Deleted", ToastLength.Long).Show();
            else
                Toast.MakeText(this, "An error occured while deleting the message. Please try again later.", ToastLength.Long).Show();
        }

        /// <summary>
        /// Stops any playback, rewinds, and shows the thumbnail again before loading the new
        /// message. For a message whose MobileVideoUrl is blank, the play button is hidden and no
        /// URI is set. When VideoToAdd is null the button keeps its previous state.
        /// </summary>
        void SelectedItemChange(ItemSelectedMessage obj)
        {
            if (videoView.IsPlaying)
            {
                videoView.SeekTo(0);
                videoView.StopPlayback();
            }

            ivThumbnail.Visibility = global::Android.Views.ViewStates.Visible;

            if (obj.VideoToAdd != null)
            {
                if (!string.IsNullOrWhiteSpace(obj.VideoToAdd.MobileVideoUrl))
                {
                    // Only the mobile address is loaded into the preview; the other address is
                    // passed to the full player as cast.
                    Uri uri = Uri.Parse(obj.VideoToAdd.MobileVideoUrl);
                    videoView.SetVideoURI(uri);
                    btnPlayButton.Visibility = global::Android.Views.ViewStates.Visible;
                }
                else
                {
                    btnPlayButton.Visibility = global::Android.Views.ViewStates.Invisible;
                }
            }
        }
    }
}
