/*
 * Dialog-styled popup announcing a won prize, kept out of the back stack by NoHistory. After the
 * window is sized, a global layout listener waits for the video view to get a measured height,
 * then widens it to 16:9 once and starts the prize video. Redeem sets Session flags and opens
 * prizes; Close sets only the scorecard animation flag; both then finish.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using FenveTro.Android.Support;
using FenveTro.MVVM.ViewModels;
using Android.Views;

namespace FenveTro.Android.Views
{
    [Activity(Label = "FENVETRO", Theme = "@style/CustomDialogTheme", NoHistory = true)]
    public class ClaimPrizePopupView : BaseOActivity, ViewTreeObserver.IOnGlobalLayoutListener
    {
        VideoView videoView;
        Button btnRedeem;
        Button btnClose;
        RelativeLayout rlRoot;
        bool isVideoSet;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.ClearFlags(WindowManagerFlags.DimBehind);
            SetFinishOnTouchOutside(false);
            SetContentView(Resource.Layout.ClaimPrizeEarnedPopupView);

            var display = Resources.DisplayMetrics;
            var attrs = Window.Attributes;
            // The window is offset 20 pixels horizontally and made 100 pixels smaller than the
            // display in each dimension.
            attrs.X = 20;
            attrs.Height = display.HeightPixels - 100;
            attrs.Width = display.WidthPixels - 100;
            Window.Attributes = attrs;

            rlRoot = FindViewById<RelativeLayout>(Resource.Id.rlRoot);
            // Registered here and removed in OnDestroy, so OnGlobalLayout runs on every layout
            // pass of the root while the activity lives.
            rlRoot.ViewTreeObserver.AddOnGlobalLayoutListener(this);
            videoView = FindViewById<VideoView>(Resource.Id.videoView);
            btnRedeem = FindViewById<Button>(Resource.Id.buttonRedeem);
            btnClose = FindViewById<Button>(Resource.Id.buttonClose);

        }

        protected override void OnResume()
        {
            base.OnResume();
            btnClose.Click += BtnClose_Click;
            btnRedeem.Click += BtnRedeem_Click;
        }

        protected override void OnPause()
        {
            base.OnPause();
            btnClose.Click -= BtnClose_Click;
            btnRedeem.Click -= BtnRedeem_Click;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            rlRoot.ViewTreeObserver.RemoveOnGlobalLayoutListener(this);
            if (videoView != null)
                videoView.StopPlayback();
        }

        private async void BtnRedeem_Click(object sender, System.EventArgs e)
        {
            // Redeem turns scorecard animation off and asks for the redeem view, whereas Close
            // below turns animation on.
            Session.AnimateScorecard = false;
            Session.GoToRedeem = true;
            await NavigateTo<PrizesViewModel>(true);
            Finish();
        }

        void BtnClose_Click(object sender, System.EventArgs e)
        {
            Session.AnimateScorecard = true;
            Finish();
        }

        public void OnGlobalLayout()
        {
            // MeasuredHeight is 0 before the first measure pass, and isVideoSet makes the resize
            // and video start happen only once.
            if (!isVideoSet && videoView.MeasuredHeight > 0)
            {
                isVideoSet = true;
                var layoutParams = videoView.LayoutParameters;
                // Integer arithmetic keeps a 16:9 ratio: a measured height of 540 gives a width of
                // 960.
                layoutParams.Width = videoView.MeasuredHeight * 16 / 9;
                videoView.LayoutParameters = layoutParams;

                videoView.SetVideoURI(Session.GetResourceUri(this, Resource.Raw.prize_won_video));

                videoView.Start();

            }
        }
    }
}
