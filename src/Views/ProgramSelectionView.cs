/*
 * Landscape screen for choosing a training program, driven by messenger messages from the view
 * model layer handled on the main thread. An OpenDialogMessage runs the selection flow, which
 * branches on dashboard origin, week one and a fitness difficulty comparison, and ends in
 * ChangeProgram with a restart choice. An OpenVideoMessage opens the selected program's video in a
 * separate player activity. ChangeProgram updates the program on a background thread, rewrites
 * calendar events when allowed, then navigates or finishes. Both subscriptions are made in
 * OnCreate and released in OnDestroy.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM;
using FenveTro.MVVM.ViewModels;
using Android.Graphics;
using FenveTro.Android.Support;
using MvvmCross;
using System.Threading.Tasks;
using Android.Content.PM;
using MvvmCross.Plugin.Messenger;
using FenveTro.MVVM.Messages;

namespace FenveTro.Android.Views
{
    [Activity(Label = "FENVETRO", ScreenOrientation = ScreenOrientation.SensorLandscape, ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden))]
    public class ProgramSelectionView : BaseOActivity
    {
        ProgramSelectionViewModel viewModel;
        private Button btnClose;
        /// <summary>
        /// The messenger and both tokens are kept so OnDestroy can unsubscribe each message type.
        /// </summary>
        private IMvxMessenger _messenger;
        private MvxSubscriptionToken _token;
        private MvxSubscriptionToken _token2;
        /// <summary>
        /// Blocks opening a second player while one is starting; it is cleared in OnResume, that
        /// is, once this screen is back in front.
        /// </summary>
        private bool IsVideoOnFullscreen;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            SetContentView(Resource.Layout.ProgramSelectionView);
            analyticsService.LogScreen("ProgramSelection");

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // Main-thread subscriptions let the handlers show dialogs and start activities
            // directly.
            _token = _messenger.SubscribeOnMainThread<OpenDialogMessage>(async obj =>
            {
                await DisplayAlertDialogAsync(obj);
            });

            _token2 = _messenger.SubscribeOnMainThread<OpenVideoMessage>(DisplayVideoInFullScreen);

            viewModel = (ProgramSelectionViewModel)ViewModel;

            btnClose = FindViewById<Button>(Resource.Id.buttonClose);
            var txtTitle = FindViewById<TextView>(Resource.Id.textTitle);

            // Coming from the dashboard, the close button is hidden.
            if (viewModel.IsFromDashboard)
                btnClose.Visibility = ViewStates.Gone;

            txtTitle.SetTextColor(Color.White);
            txtTitle.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
        }

        protected override void OnPause()
        {
            base.OnPause();
            btnClose.Click -= BtnClose_Click;
        }

        protected override void OnResume()
        {
            base.OnResume();
            btnClose.Click += BtnClose_Click;
            IsVideoOnFullscreen = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _messenger?.Unsubscribe<OpenDialogMessage>(_token);
            _messenger?.Unsubscribe<OpenVideoMessage>(_token2);
        }

        /// <summary>
        /// Back closes this screen with no further navigation.
        /// </summary>
        public override void OnBackPressed()
        {
            Finish();
        }

        void BtnClose_Click(object sender, EventArgs e)
        {
            btnClose.Click += (a, c) =>
            {
                this.StartActivity(typeof(MyProgramView));
            };
            Finish();
        }

        private void DisplayVideoInFullScreen(OpenVideoMessage obj)
        {
            // A repeated video message is ignored while the flag is set.
            if (IsVideoOnFullscreen)
            {
                return;
            }

            IsVideoOnFullscreen = true;

            // The player receives the program's title, video, image and mobile video URLs, and a
            // start position of 0.
            Intent intent = new Intent(this, typeof(Support.VideoPlayer));
            intent.PutExtra("title", obj.SelectedProgram.FormattedName);
            intent.PutExtra("cast", obj.SelectedProgram.VideoUrl);
            intent.PutExtra("img", obj.SelectedProgram.ImageUrl);
            intent.PutExtra("fileRes", obj.SelectedProgram.MobileVideoUrl);
            intent.PutExtra("pos", 0);
            StartActivity(intent);
        }

        private async Task DisplayAlertDialogAsync(OpenDialogMessage obj)
        {
            // Stored first because the dialogs and ChangeProgram read the selected program from
            // the view model.
            viewModel.SelectedProgram = obj.SelectedProgram;

            // From the dashboard there are no difficulty checks: the program is set at once with
            // restart.
            if (viewModel.IsFromDashboard)
            {
                await ChangeProgram(true);
            }
            else
            {
                analyticsService.LogClick("NewProgramSelectButton", viewModel.SelectedProgram.Name);
                // In week one a program no harder than the current fitness level is applied at
                // once; a harder one first shows a warning whose OK applies it with restart and
                // whose Cancel does nothing.
                if (viewModel.IsWeekOne)
                {
                    if (viewModel.SelectedProgram.FitnessLevelDifficulty <= viewModel.CurrentFitnessLevelDifficulty)
                    {
                        await ChangeProgram(true);
                    }
                    else
                    {
                        PopupHelper.ShowAlertDialog(this,
                                        "Program Selection",
                                        "Your fitness level is " + viewModel.CurrentProgramLevel + ".\nPlease note that your reported fitness level does not match the program you selected.",
                                        "OK",
                                        async (s, de) =>
                                        {
                                            await ChangeProgram(true);
                                        },
                                        "Cancel");
                    }
                }
                else
                {
                    // Past week one the restart dialog follows, preceded by the same warning when
                    // the program is harder.
                    if (viewModel.SelectedProgram.FitnessLevelDifficulty <= viewModel.CurrentFitnessLevelDifficulty)
                    {
                        ShowRestartDialog();
                    }
                    else
                    {
                        PopupHelper.ShowAlertDialog(this,
                                        "",
                                        "Your fitness level is " + viewModel.CurrentProgramLevel + ".\nPlease note that your reported fitness level does not match the program you selected.",
                                        "OK",
                                        (s, de) =>
                                        {
                                            ShowRestartDialog();
                                        },
                                        "Cancel");
                    }
                }
            }            
        }

        /// <summary>
        /// The continue option and its handler are both null when the selected program is the
        /// current one, leaving only restart and cancel; otherwise continuing calls
        /// ChangeProgram(false).
        /// </summary>
        void ShowRestartDialog()
        {
            PopupHelper.ShowAlertDialog(this,
                                        "Program Selection",
                                        "You are currently in " + viewModel.CurrentWeekName + " of your program. Do you want to restart from WEEK 1?\n(Any customizations will be lost.)",
                                        "Restart From Week 1",
                                        async (s, de) =>
                                        {
                                            analyticsService.LogClick("NewProgramRestartWeekButton", null);
                                            await ChangeProgram(true);
                                        },
                                viewModel.SelectedProgram.Id != viewModel.ProgramId ? "Continue From Current Week" : null,
                                viewModel.SelectedProgram.Id != viewModel.ProgramId ? async (s, de) =>
                                {
                                    analyticsService.LogClick("NewProgramContinueWeekButton", null);
                                    await ChangeProgram(false);
                                } : (EventHandler<DialogClickEventArgs>)null,
                                "Cancel");
        }

        /// <summary>
        /// The parameter becomes viewModel.Restart, with true meaning start again from week 1.
        /// </summary>
        async Task ChangeProgram(bool v)
        {
            Session.FromSelection = true;
            PopupHelper.ShowLoadingDialog(this, "Loading");
            viewModel.Restart = v;
            if (viewModel.IsFromDashboard)
            {
                // The dashboard path calls UpdateProgramForSignup and leaves the calendar alone.
                await Task.Run(() => {
                    viewModel.UpdateProgramForSignup();
                });              
            }
            else
            {
                await Task.Run(() =>
                {
                    viewModel.UpdateProgram();
                });

                // With calendar access, events from today and from the current date are removed
                // before the whole program is added back.
                if (SessionContext.CanAccessCalendar)
                {
                    RemoveAllCalendarEventsFromStartingToday();
                    RemoveCalendarEventsFromCurrentDate();
                    AddWholeProgramToCalendar();
                }
            }
                        
            PopupHelper.DismissLoadingDialog(this);

            // On failure the alert is shown and the screen stays open for another try.
            if (viewModel.HasException)
                PopupHelper.ShowAlertDialog(this,
                                            "Program is Selected",
                                            "Could not set the program.\n\nMake sure you are connected to the internet and try again.", "OK");
            else
            {                
                // On success the program-finished flag is cleared; a dashboard caller also has its
                // flag reset before the dashboard is opened.
                SecurityContext.IsProgramFinished = false;
                if (viewModel.IsFromDashboard)
                {
                    viewModel.IsFromDashboard = false;
                    await viewModel.NavigationService.Navigate<DashboardViewModel>();
                    Finish();
                }

                Finish();
            }
        }

    }
}
