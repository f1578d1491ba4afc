/*
 * Drives a cast receiver from the local player's control views. It finds the play, rewind,
 * fast-forward, fullscreen, time and seek bar views inside the anchor and wires their events to
 * CastHelper calls. A RemoteSeekBarTimer reads the remote position every 100 ms to keep the seek
 * bar in step. Setup runs on the UI thread from the constructor, and DisposeController detaches
 * the same handlers and cancels the timer. When the remote media has text tracks, a caption button
 * and a single-choice dialog are added. Positions and the bar's range are in milliseconds.
 */
using Android.App;
using Android.Gms.Cast;
using Android.Gms.Cast.Framework;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using FenveTro.Android.Support;
using System;
using System.Collections.Generic;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FenveTro.Android.Adapters
{
    public class RemoteMediaController : FrameLayout
    {
        private readonly Activity activity;
        private readonly CastHelper castHelper;
        private readonly ViewGroup anchor;
        private ViewGroup.LayoutParams oldParams;
        private ImageButton btnFf, btnFull, btnPlay, btnRew;
        private TextView txtTime;
        private SeekBar progressBar;
        private bool progressTouched;
        private RemoteSeekBarTimer seekBarTimer;
        private AlertDialog dialogSubtitles;

        public RemoteMediaController(Activity activity, ViewGroup anchor, CastHelper castHelper) : base(activity)
        {
            this.activity = activity;
            this.anchor = anchor;
            this.castHelper = castHelper;
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // The original layout params are kept so FullScreen_Click can restore them.
                    // The anchor may sit in a RelativeLayout or a FrameLayout, so the second cast
                    // is tried when the first fails.
                    oldParams = (RelativeLayout.LayoutParams)anchor.LayoutParameters;
                }
                catch (Exception)
                {
                    oldParams = (FrameLayout.LayoutParams)anchor.LayoutParameters;
                }
                btnFf = anchor.FindViewById<ImageButton>(Resource.Id.exo_ffwd);
                btnFull = anchor.FindViewById<ImageButton>(Resource.Id.exo_fullscreen);
                btnPlay = anchor.FindViewById<ImageButton>(Resource.Id.exo_play);
                btnRew = anchor.FindViewById<ImageButton>(Resource.Id.exo_rew);
                txtTime = anchor.FindViewById<TextView>(Resource.Id.exo_position);
                progressBar = anchor.FindViewById<SeekBar>(Resource.Id.exo_progress);
                // The bar's range is the remote media length, and the timer counts down that same
                // length in 100 ms ticks.
                progressBar.Max = (int)castHelper.GetRemotePlayerTotalLength();
                txtTime.Text = "00:00";
                seekBarTimer = new RemoteSeekBarTimer(activity, progressBar.Max, 100, progressBar, castHelper);
                seekBarTimer.Start();

                btnPlay.Click += BtnPlay_Click;
                btnFull.Click += FullScreen_Click;
                btnFf.Click += BtnFf_Click;
                btnRew.Click += BtnRew_Click;
                progressBar.ProgressChanged += ProgressBar_ProgressChanged;
                progressBar.StartTrackingTouch += ProgressBar_StartTrackingTouch;
                progressBar.StopTrackingTouch += ProgressBar_StopTrackingTouch;
                SetSubtitlesButton();
            });
        }

        private void SetSubtitlesButton()
        {
            // Returns without adding a button or dialog when the cast client has no media tracks.
            var tracks = (castHelper as CastHelperAndroid).RemoteMediaClient?.MediaInfo?.MediaTracks;
            if (tracks == null) return;

            // Entry 0 is always "None" with id -1, and text tracks follow in the same order in
            // both lists, so a dialog index maps straight to trackEntries.
            var trackEntries = new List<KeyValuePair<long, string>>();
            var trackList = new List<string>();

            trackEntries.Add(new KeyValuePair<long, string>(-1, "None"));
            trackList.Add("None");

            foreach (var item in tracks)
            {
                if (item.Type == MediaTrack.TypeText)
                {
                    trackEntries.Add(new KeyValuePair<long, string>(item.Id, item.Name));
                    trackList.Add(item.Name);
                }
            }
            // When only the None entry is present there are no text tracks, so nothing more is
            // added.
            if (trackEntries.Count < 2) return;

            var controlsLayout = (ViewGroup)btnPlay.Parent;
            // The tag lookup stops repeated calls from adding a second caption button.
            if (controlsLayout.FindViewWithTag("button_subtitle") == null)
            {
                var btn = new ImageButton(activity) { Tag = "button_subtitle" };
                btn.SetBackgroundResource(Resource.Drawable.AVDCaption);

                if (controlsLayout is LinearLayout)
                {
                    // Sizes are in dp: 40 dp square with an 8 dp top margin in a LinearLayout, and
                    // 30 dp otherwise. At a density of 2, 40 dp is 80 pixels.
                    LinearLayout.LayoutParams layoutParams =
                        new LinearLayout.LayoutParams(
                            (int)(40 * activity.Resources.DisplayMetrics.Density),
                            (int)(40 * activity.Resources.DisplayMetrics.Density));
                    layoutParams.TopMargin = (int)(8 * activity.Resources.DisplayMetrics.Density);
                    controlsLayout.AddView(btn, layoutParams);
                }
                else
                {
                    ViewGroup.LayoutParams layoutParams =
                        new ViewGroup.LayoutParams(
                            (int)(30 * activity.Resources.DisplayMetrics.Density),
                            (int)(30 * activity.Resources.DisplayMetrics.Density));
                    controlsLayout.AddView(btn, layoutParams);
                }
                btn.Click -= BtnSubtitle_Click;
                btn.Click += BtnSubtitle_Click;
            }

            var builder = new AlertDialog.Builder(activity);
            builder.SetTitle("Caption Selection");

            builder.SetSingleChoiceItems(trackList.ToArray(), 0, (sender, e) =>
            {
                var alert = sender as AlertDialog;

                var index = e.Which;
                // Choosing None sends an empty id array, which turns off the active tracks. Any
                // other choice sends the single selected track id. Either is sent only when a cast
                // session is connected.
                var ids = new long[0];

                if (index > 0)
                {
                    ids = new long[] { trackEntries[index].Key };
                }

                var castSession = CastContext.GetSharedInstance(activity)?.SessionManager?.CurrentCastSession;
                if (castSession != null && castSession.IsConnected)
                {
                    castSession.RemoteMediaClient.SetActiveMediaTracks(ids);
                }
                alert.Dismiss();
            });
            builder.SetNegativeButton("CANCEL", (sender, e) => { });
            // The dialog is built here but shown only from the caption button.
            dialogSubtitles = builder.Create();
        }

        private void BtnSubtitle_Click(object sender, EventArgs e)
        {
            dialogSubtitles.Show();
        }

        private void BtnRew_Click(object sender, EventArgs e)
        {
            activity.RunOnUiThread(() =>
            {
                if (castHelper.CastState != Support.CastState.Connected) return;

                long resultPosition;
                long position = castHelper.GetRemotePlayerCurrentPosition();
                // Rewinds 7 seconds, so 30000 becomes 23000. If the position read back after the
                // seek is not positive, the bar is set to 0; otherwise it is set to the computed
                // target.
                position -= 7000L;
                castHelper.SeekTo(position);
                if (castHelper.GetRemotePlayerCurrentPosition() > 0)
                {
                    resultPosition = position;
                }
                else
                {
                    resultPosition = 0;
                }
                progressBar.Progress = (int)resultPosition;
            });
        }

        private void BtnFf_Click(object sender, EventArgs e)
        {
            activity.RunOnUiThread(() =>
            {
                if (castHelper.CastState != Support.CastState.Connected) return;

                long resultPosition;
                long position = castHelper.GetRemotePlayerCurrentPosition();
                // Skips ahead 20 seconds, for example 30000 to 50000, with the same read-back
                // check as rewind.
                position += 20000L;
                castHelper.SeekTo(position);
                if (castHelper.GetRemotePlayerCurrentPosition() > 0)
                {
                    resultPosition = position;
                }
                else
                {
                    resultPosition = 0;
                }
                progressBar.Progress = (int)resultPosition;
            });
        }

        private void ProgressBar_StopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            if (castHelper.CastState != Support.CastState.Connected) return;
            // Dragging has ended. A new timer is started because the timer takes its starting
            // offset from the bar when it is constructed. Playback then resumes and the pause icon
            // is shown.
            progressTouched = false;
            if (seekBarTimer != null)
            {
                btnPlay.SetImageResource(Resource.Drawable.exo_controls_pause);
                seekBarTimer = new RemoteSeekBarTimer(activity, progressBar.Max, 100, progressBar, castHelper);
                seekBarTimer.Start();
                castHelper.Play();
            }
        }

        private void ProgressBar_StartTrackingTouch(object sender, SeekBar.StartTrackingTouchEventArgs e)
        {
            if (castHelper.CastState != Support.CastState.Connected) return;
            // While the user drags, the remote player is paused and the timer is cancelled so its
            // ticks do not move the bar.
            progressTouched = true;
            if (castHelper.CastPlayerState == CastPlayerState.Playing)
            {
                if (seekBarTimer != null)
                {
                    castHelper.Pause();
                    seekBarTimer.Cancel();
                }
            }
        }

        private void ProgressBar_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            if (castHelper.CastState != Support.CastState.Connected) return;

            // Each progress change during a drag sends a seek, so the remote position follows the
            // thumb. The label always shows minutes and seconds; for example, 75000 becomes 01:15.
            if (progressTouched)
            {
                var msecInString = progressBar.Progress;
                castHelper.SeekTo(msecInString);
            }
            txtTime.Text = TimeSpan.FromMilliseconds(progressBar.Progress).ToString(@"mm\:ss");
        }

        public void BtnPlay_Click(object sender, EventArgs e)
        {
            if (castHelper.CastState != Support.CastState.Connected) return;
            // Toggles on the remote player's state and keeps the timer and the button icon in
            // step.
            if (castHelper.CastPlayerState == CastPlayerState.Playing)
            {
                castHelper?.Pause();
                seekBarTimer?.Cancel();
                btnPlay?.SetImageResource(Resource.Drawable.exo_controls_play);
            }
            else
            {
                castHelper?.Play();
                seekBarTimer?.Start();
                btnPlay?.SetImageResource(Resource.Drawable.exo_controls_pause);
            }
        }

        public void DisposeController()
        {
            // If the UI-thread setup has not run yet, the buttons are null and the exception from
            // detaching is swallowed here.
            try
            {
                btnPlay.Click -= BtnPlay_Click;
                btnFull.Click -= FullScreen_Click;
                btnFf.Click -= BtnFf_Click;
                btnRew.Click -= BtnRew_Click;
                if (progressBar != null)
                {
                    progressBar.ProgressChanged -= ProgressBar_ProgressChanged;
                    progressBar.StartTrackingTouch -= ProgressBar_StartTrackingTouch;
                    progressBar.StopTrackingTouch -= ProgressBar_StopTrackingTouch;
                }
                if (seekBarTimer != null)
                {
                    seekBarTimer.Cancel();
                    seekBarTimer.Dispose();
                    seekBarTimer = null;
                }

            }
            catch (Exception)
            {

            }
        }

        public void FullScreen_Click(object sender, EventArgs e)
        {
            var metrics = Resources.DisplayMetrics;
            var height = metrics.HeightPixels;
            var width = metrics.WidthPixels;
            // The anchor counts as fullscreen when its height equals the screen height. Entering
            // fullscreen builds params of the same layout type as the saved ones and brings the
            // anchor to the front; leaving restores the saved params.
            if (anchor.LayoutParameters.Height != height)
            {
                anchor.LayoutParameters = oldParams is FrameLayout.LayoutParams
                    ? new FrameLayout.LayoutParams(width, height)
                    : (ViewGroup.LayoutParams)new RelativeLayout.LayoutParams(width, height);
                anchor.BringToFront();
            }
            else
            {
                anchor.LayoutParameters = oldParams;
            }
        }
    }

    /// <summary>
    /// Count-down timer that moves a seek bar. Without a CastHelper it advances the bar from
    /// elapsed time; with one, it copies the remote position on each tick while the receiver is
    /// playing.
    /// </summary>
    internal class RemoteSeekBarTimer : global::Android.OS.CountDownTimer
    {
        private readonly Activity activity;
        private readonly SeekBar seekBar;
        private readonly int seekBarBeginValue;
        private readonly CastHelper castHelper;

        public RemoteSeekBarTimer(Activity activity, long millisInFuture, long countDownInterval, SeekBar seekBar, CastHelper castHelper = null) : base(millisInFuture, countDownInterval)
        {
            this.activity = activity;
            this.seekBar = seekBar;
            // The bar's value at construction is the offset that OnTick adds to the elapsed time.
            this.seekBarBeginValue = seekBar.Progress;
            this.castHelper = castHelper;
        }

        public override void OnFinish() => seekBar.Progress = seekBar.Max;
        public override void OnTick(long millisUntilFinished)
        {
            activity.RunOnUiThread(() =>
            {
                // The negated type test holds only when castHelper is null. Example without one:
                // Max 60000, a begin value of 10000 and 59900 ms left give 60000 - 59900 + 10000 =
                // 10100.
                if (!(castHelper is CastHelper) && seekBar.Max > 0)
                {
                    seekBar.Progress = (int)(seekBar.Max - millisUntilFinished + seekBarBeginValue);
                }
                else
                {
                    if (castHelper?.CastPlayerState == CastPlayerState.Playing)
                    {
                        seekBar.Progress = (int)castHelper.GetRemotePlayerCurrentPosition();
                    }
                }
            });
        }
    }
}
