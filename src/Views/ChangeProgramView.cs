/*
 * Full-screen landscape screen shown when a training program ends: it reads the completion data
 * from its view model and closes itself at once unless a completed program is present. Otherwise
 * it fills in the program name and stats, picks a looping video and background by the ShowCongrats
 * flag, and lets the user choose the next program from a drop-down list. The Select button applies
 * the choice through UpdateProgram on a background thread and goes to the dashboard, while
 * Continue opens program selection instead. Click handlers are attached in OnResume and detached
 * in OnPause, and a video stopped in OnPause is recorded in stoppedVideo so OnResume can reload
 * and restart it.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.OS;
using FenveTro.Android.Support;
using Android.Graphics;
using FenveTro.MVVM.ViewModels;
using FenveTro.Android.Adapters;

namespace FenveTro.Android.Views
{
    [Activity(Label = "FENVETRO", ScreenOrientation = ScreenOrientation.SensorLandscape, ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden))]
    public class ChangeProgramView : BaseOActivity
    {
        /// <summary>
        /// Cast once in OnCreate; every handler reads and writes the chosen program and restart
        /// choice through it.
        /// </summary>
        ChangeProgramViewModel viewModel;
        Button btnContinue;
        Button btnSelect;
        VideoView videoView;
        ListView lvProgram;
        TextView tvSelected;
        CheckBox cbStart;
        RelativeLayout rlVideoFrame;
        LinearLayout llDropdown;
        /// <summary>
        /// Completion data cached in OnCreate; it stays null when OnCreate finishes early, which is
        /// why OnResume checks it before use.
        /// </summary>
        MVVM.Models.ProgramCompletionInfo result;
        /// <summary>
        /// Set only in OnPause when the video was playing; OnResume reloads the video, starts it
        /// again and clears this flag.
        /// </summary>
        bool stoppedVideo;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            // The window is drawn without dimming whatever is behind it.
            Window.ClearFlags(WindowManagerFlags.DimBehind);
            SetContentView(Resource.Layout.ChangeProgramView);

            // Touches outside the window do not close this screen, so the user must leave through
            // one of its buttons.
            SetFinishOnTouchOutside(false);

            viewModel = (ChangeProgramViewModel)ViewModel;

            // The window is sized to the display less 10 pixels each way, so a 1920x1080 display
            // gives a 1910x1070 window.
            var display = Resources.DisplayMetrics;
            var attrs = Window.Attributes;
            attrs.Height = display.HeightPixels - 10;
            attrs.Width = display.WidthPixels - 10;
            Window.Attributes = attrs;

            videoView = FindViewById<VideoView>(Resource.Id.videoView);
            btnContinue = FindViewById<Button>(Resource.Id.btnContinue);
            btnSelect = FindViewById<Button>(Resource.Id.btnSelect);
            llDropdown = FindViewById<LinearLayout>(Resource.Id.llDropdown);
            rlVideoFrame = FindViewById<RelativeLayout>(Resource.Id.rlVideoFrame);
            var tvMain = FindViewById<TextView>(Resource.Id.textView2);
            var tvCongrats = FindViewById<TextView>(Resource.Id.tvCongrats);
            var tvTotalPoints = FindViewById<TextView>(Resource.Id.tvPoints);
            var tvPointsTitle = FindViewById<TextView>(Resource.Id.tvPointsTitle);
            var tvCaloriesBurned = FindViewById<TextView>(Resource.Id.tvCals);
            var tvCaloriesTitle = FindViewById<TextView>(Resource.Id.tvCalsTitle);
            var tvCaloriesUnit = FindViewById<TextView>(Resource.Id.tvCalsUnit);
            var tvWorkDone = FindViewById<TextView>(Resource.Id.tvWrkDone);
            var tvWorkTitle = FindViewById<TextView>(Resource.Id.tvWrkTitle);
            var tvTotalWork = FindViewById<TextView>(Resource.Id.tvTotalWrk);
            var tvProgram = FindViewById<TextView>(Resource.Id.textView6);
            var tvPrgCongrats = FindViewById<TextView>(Resource.Id.tvProgram);
            var tvProgramStart = FindViewById<TextView>(Resource.Id.textView7);
            var tvEncourage = FindViewById<TextView>(Resource.Id.textView3);
            tvSelected = FindViewById<TextView>(Resource.Id.textView1);
            cbStart = FindViewById<CheckBox>(Resource.Id.cbStart);
            lvProgram = FindViewById<ListView>(Resource.Id.pgrmList);

            tvMain.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvPrgCongrats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvTotalPoints.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvCaloriesBurned.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvWorkDone.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvProgram.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvTotalWork.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            cbStart.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvEncourage.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvSelected.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            tvCongrats.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            tvWorkTitle.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            tvCaloriesTitle.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
            btnContinue.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            btnSelect.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);

            // Only these two views are null-checked before styling; every other looked-up view is
            // assumed to exist in the layout.
            if (tvProgramStart != null)
                tvProgramStart.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            if (tvCaloriesUnit != null)
                tvCaloriesUnit.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            // With no completion data, or a program that is not completed, nothing is shown and
            // the activity closes right away.
            if (viewModel.ProgramCompletionData == null || !viewModel.ProgramCompletionData.IsProgramCompleted)
            {
                Finish();
                return;
            }

            result = viewModel.ProgramCompletionData;

            // ShowCongrats false keeps the layout's background and plays the encouragement loop;
            // true disposes the current background before swapping in the congratulations drawable
            // and loop.
            if (!result.ShowCongrats)
            {
                tvMain.Text = "YOUR PROGRAM SCHEDULE HAS ENDED. TRY AGAIN BRO.";
                videoView.SetVideoURI(Session.GetResourceUri(this, Resource.Raw.missionAccomplishedEncouragedLoop));
            }
            else
            {
                rlVideoFrame.Background.Dispose();
                rlVideoFrame.SetBackgroundResource(Resource.Drawable.congradsBg);
                tvMain.Text = "CONGRATULATIONS!!! YOU'VE COMPLETED";
                videoView.SetVideoURI(Session.GetResourceUri(this, Resource.Raw.congratsLoop));
            }
            tvPrgCongrats.Text = result.ProgramName;
            // "N0" adds group separators and rounds to no decimals, so 12345.6 shows as "12,346"
            // under an en-US culture.
            tvTotalPoints.Text = result.TotalPoints.ToString("N0");
            tvCaloriesBurned.Text = result.CaloriesBurned.ToString("N0");
            tvWorkDone.Text = result.CompletedWorkouts.ToString();
            tvTotalWork.Text = result.TotalWorkouts.ToString();
            // The selection label starts as the finished program's name, which the block below
            // uses to preselect the next program.
            tvSelected.Text = result.ProgramName;

            // The next program is matched by display name against the selection label; if no name
            // matches, NextProgramId keeps whatever value the view model already held.
            if (result.ProgramList != null && result.ProgramList.Count > 0)
            {
                var nextProgram =result.ProgramList
                                    .FirstOrDefault(x => x.Name == tvSelected.Text);
                if (nextProgram != null)
                    viewModel.NextProgramId = nextProgram.Id;

                // Session images are prepared before the list adapter is created.
                Session.SetupChangeProgramImages(this);

                lvProgram.Adapter = new ChangeProgramListAdapter(this, result.ProgramList);
            }

            // Restart defaults to true until the check box reports a change through
            // CbStart_CheckedChange.
            viewModel.Restart = true;            

            videoView.Start();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Each handler added here is removed in OnPause; the two lists must stay paired, or a
            // resume would attach a handler twice and fire it twice per click.
            btnContinue.Click += BtnContinue_Click;
            llDropdown.Click += LlDropdown_Click;
            lvProgram.ItemClick += LvProgram_ItemClick;
            btnSelect.Click += BtnSelect_Click;
            cbStart.CheckedChange += CbStart_CheckedChange;
            videoView.Completion += VideoView_Completion;

            // The video URI is set again before Start because StopPlayback was called in OnPause;
            // zero completed workouts selects the sad background and encouragement loop, any other
            // count the congratulations ones.
            if (stoppedVideo)
            {
                if (result != null && result.CompletedWorkouts == 0)
                {
                    rlVideoFrame.Background.Dispose();
                    rlVideoFrame.SetBackgroundResource(Resource.Drawable.congradsBgSad);
                    videoView.SetVideoURI(Session.GetResourceUri(this, Resource.Raw.missionAccomplishedEncouragedLoop));
                    videoView.Start();
                }
                else
                {
                    rlVideoFrame.Background.Dispose();
                    rlVideoFrame.SetBackgroundResource(Resource.Drawable.congradsBg);
                    videoView.SetVideoURI(Session.GetResourceUri(this, Resource.Raw.congratsLoop));
                    videoView.Start();
                }
                stoppedVideo = false;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            btnContinue.Click -= BtnContinue_Click;
            lvProgram.ItemClick -= LvProgram_ItemClick;
            btnSelect.Click -= BtnSelect_Click;
            llDropdown.Click -= LlDropdown_Click;
            cbStart.CheckedChange -= CbStart_CheckedChange;
            videoView.Completion -= VideoView_Completion;

            // Only a playing video is flagged, so a video that already ended and was hidden by
            // VideoView_Completion is not restarted on resume.
            if (videoView.IsPlaying)
            {
                stoppedVideo = true;
                videoView.StopPlayback();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Releases the list background held in the shared Session and nulls it, so no later
            // reader gets a disposed object.
            if (Session.PrgListBg != null)
            {
                Session.PrgListBg.Dispose();
                Session.PrgListBg = null;
            }
        }

        private void CbStart_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // The check box state is copied straight into the view model's Restart flag used by
            // UpdateProgram.
            viewModel.Restart = e.IsChecked;
        }

        async void BtnSelect_Click(object sender, EventArgs e)
        {
            // UpdateProgram runs on a thread-pool thread behind a loading dialog so the UI thread
            // stays free; HasException is read only after the dialog is dismissed.
            PopupHelper.ShowLoadingDialog(this, "Changing Program");
            await System.Threading.Tasks.Task.Run(() => { viewModel.UpdateProgram(); });
            PopupHelper.DismissLoadingDialog(this);

            if (viewModel.HasException)
            {
                Toast.MakeText(this, "An error occured, please try again later.", ToastLength.Long).Show();
            }
            else
            {
                Toast.MakeText(this, "Program Changed.", ToastLength.Long).Show();
                // On success the dashboard is opened first, then this screen closes.
                viewModel.ShowDashboardCommand.Execute(null);
                Finish();
            }
        }

        void LvProgram_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The adapter's item text becomes the label and its item id, narrowed from long to
            // int, becomes the next program id.
            string selected = lvProgram.Adapter.GetItem(e.Position).ToString();
            int programId = (int)lvProgram.Adapter.GetItemId(e.Position);

            tvSelected.Text = selected;
            viewModel.NextProgramId = programId;

            // Picking an entry closes the drop-down list.
            lvProgram.Visibility = ViewStates.Gone;
        }

        private void LlDropdown_Click(object sender, EventArgs e)
        {
            // Each tap on the drop-down header toggles the list between visible and gone.
            if (lvProgram.Visibility == ViewStates.Visible)
                lvProgram.Visibility = ViewStates.Gone;
            else
                lvProgram.Visibility = ViewStates.Visible;
        }

        private async void BtnContinue_Click(object sender, EventArgs e)
        {
            // Playback is stopped before navigating away.
            if (videoView.IsPlaying) videoView.StopPlayback();

            // Program, week and selected-program ids come from the completion data, and the
            // dashboard origin flag is passed on; this screen finishes only after the navigation
            // call completes.
            await viewModel.NavigationService.Navigate<ProgramSelectionViewModel, object>(new
            {
                selectedProgram = viewModel.ProgramCompletionData.SelectedProgramId,
                weekId = viewModel.ProgramCompletionData.CurrentWeekId,
                programId = viewModel.ProgramCompletionData.CurrentProgramId,
                canShowPopOver = true,
                levelDiff = 100,
                currentWeek = string.Empty,
                programLevel = string.Empty,
                isFromDashboard = viewModel.IsFromDashboard
            });

            Finish();
        }

        private void VideoView_Completion(object sender, EventArgs e)
        {
            // When a video ends it is hidden rather than replayed.
            videoView.Visibility = ViewStates.Invisible;
        }
    }
}
