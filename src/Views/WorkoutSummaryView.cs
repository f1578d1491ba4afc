/*
 * Shows an animated workout summary dialog and then records and leaves the finished workout.
 * OnCreate fills the view model's SummaryDetails and SessionContext.CachedWorkout from the saved
 * bundle when needed, then reveals the rows in timed steps with sounds, and counts up calories and
 * then points. The end of the points count enlarges and shrinks the character image, takes a
 * screenshot, ticks the log box and enables the complete button. That button optionally runs the
 * view model's complete command in the background, then opens the prize wheel, an error dialog or
 * the previous section. OnSaveInstanceState and OnCreate use the same bundle keys, so the summary
 * can be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Xamarin.Facebook.Share.Widget;
using Xamarin.Essentials;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// The activity handles orientation, keyboard and screen size changes itself, so rotating the
    /// device does not recreate it and restart the reveal sequence. The dialog theme shows it as a
    /// popup over the session.
    /// </summary>
    [Activity(Label = "Workout Summary", Theme = "@style/CustomDialogTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
    public class WorkoutSummaryView : BaseOActivity
    {
        /// <summary>
        /// Set from ViewModel in OnCreate. Every later handler reads SummaryDetails and the
        /// commands from it, so it must be assigned before any handler can run.
        /// </summary>
        private WorkoutSummaryViewModel vm;
        /// <summary>
        /// Resolved from the MvvmCross IoC container in OnCreate. It is used only to publish
        /// CloseSessionMessage when the summary closes.
        /// </summary>
        private IMvxMessenger _messenger;
        /// <summary>
        /// A single Random is shared by all instances. RandomNumber reaches it only under syncLock,
        /// because Random is not safe for calls from several threads at once.
        /// </summary>
        private static readonly Random randomNumber = new Random();
        private static readonly object syncLock = new object();
        private Animation leftIn;
        private Animation leftInFarther;
        /// <summary>
        /// Returns a value from min up to but not including max. RandomNumber(1, 4) therefore
        /// yields 1, 2 or 3, which matches the three image branches in OnCreate.
        /// </summary>
        public static int RandomNumber(int min, int max)
        {
            lock (syncLock)
            { // synchronize
                return randomNumber.Next(min, max);
            }
        }
        private TextView txtCal;
        private TextView txtPoints;
        private Animation leftIn2;
        /// <summary>
        /// The image's size before ValueAnimatorPts_AnimationEnd enlarges it by 15%. The shrink
        /// animation uses these values as its target.
        /// </summary>
        private int oldWidth;
        private int oldHeight;
        private CheckBox chkLog;
        private Button btnComplete;
        private TextView txtWorkoutName;
        private ImageButton btnCustomWorkout;
        private ListView typeList;
        private TextView txtPts;


        /// <summary>
        /// Three swoosh players go with the three slide-in steps. Two coin players go with the two
        /// counters, and bang plays when the points count finishes. All are created in OnCreate and
        /// disposed in OnDestroy.
        /// </summary>
        private MediaPlayer slideSound;
        private MediaPlayer slideZone;
        private MediaPlayer slideTime;
        private MediaPlayer incrementSoundCal;
        private MediaPlayer incrementSoundPoints;
        private MediaPlayer bang;
        /// <summary>
        /// Count-up animators: valueAnimator drives the calories text and valueAnimatorPts drives
        /// the points text. The second one starts only when the first one ends.
        /// </summary>
        private ValueAnimator valueAnimator;
        private ValueAnimator valueAnimatorPts;
        private ImageView imgDallas;

        /// <summary>
        /// Screenshot of the whole window, taken once the points animation has settled.
        /// </summary>
        private Bitmap screenShotImg;
        private Button btnShare;
        private Dialog popupDialog;
        private string packageName;
        private string packageName1;

        private string AppName;
        private ShareDialog shareDialog;

        /// <summary>
        /// Declared async void so the reveal steps can be spaced with Task.Delay. Control returns
        /// to Android at the first await, and the later steps run as continuations while the
        /// activity may already be paused or destroyed.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Removes the title bar, loads the layout and keeps a touch outside the dialog from
            // closing it. Together with the empty OnBackPressed, this leaves the complete button
            // as the only way out.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.workout_summary_view);
            SetFinishOnTouchOutside(false);

            OverridePendingTransition(Resource.Animation.zoom_out, Resource.Animation.mb_zoom_out);
            // Sizes the window to the display minus 20 pixels in each direction. On a 1080x1920
            // screen it becomes 1060x1900, pinned at X = 0.
            WindowManagerLayoutParams wmlp = Window.Attributes;
            wmlp.X = 0;
            wmlp.Height = Resources.DisplayMetrics.HeightPixels - 20;
            wmlp.Width = Resources.DisplayMetrics.WidthPixels - 20;
            Window.Attributes = wmlp;

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            var txtSummaryTitle = FindViewById<TextView>(Resource.Id.txtSummaryTitle);
            txtWorkoutName = FindViewById<TextView>(Resource.Id.txtWorkoutName);
            var txtAvgHr = FindViewById<TextView>(Resource.Id.txtAvgHr);
            var txtInZone = FindViewById<TextView>(Resource.Id.txtInZone);
            var txtBelowZone = FindViewById<TextView>(Resource.Id.txtBelowZone);
            var txtAboveZone = FindViewById<TextView>(Resource.Id.txtAboveZone);
            var txtTotalTime = FindViewById<TextView>(Resource.Id.txtTotalTime);
            txtCal = FindViewById<TextView>(Resource.Id.txtCal);
            txtPoints = FindViewById<TextView>(Resource.Id.txtPoints);

            var txtAvgHrHeader = FindViewById<TextView>(Resource.Id.txtAvgHrHeader);
            var txtTotalTimeHeader = FindViewById<TextView>(Resource.Id.txtTotalTimeHeader);
            var txtCalHeader = FindViewById<TextView>(Resource.Id.txtCalHeader);
            var txtLogWorkout = FindViewById<TextView>(Resource.Id.txtLogWorkout);
            var txtCompleteSummary = FindViewById<TextView>(Resource.Id.txtCompleteSummary);
            txtPts = FindViewById<TextView>(Resource.Id.txtPts);
            var txtItemPts = FindViewById<TextView>(Resource.Id.txtItemPts);
            var txtItemName = FindViewById<TextView>(Resource.Id.txtItemName);
            var txtItemType = FindViewById<TextView>(Resource.Id.txtItemType);

            var imgHeart = FindViewById<ImageView>(Resource.Id.imgHeart);
            var imgInZone = FindViewById<ImageView>(Resource.Id.imgInZone);
            var imgTotalTime = FindViewById<ImageView>(Resource.Id.imgTotalTime);
            imgDallas = FindViewById<ImageView>(Resource.Id.ImgDallas);

            // Picks one of three character poses at random. The image stays invisible until the
            // points count ends.
            int randomImageCharacter = RandomNumber(1, 4);
            if (randomImageCharacter == 1)
            {
                imgDallas.SetImageResource(Resource.Drawable.dccFistPump);
            }
            else if (randomImageCharacter == 2)
            {
                imgDallas.SetImageResource(Resource.Drawable.dccHandsHip);
            }
            else
            {
                imgDallas.SetImageResource(Resource.Drawable.dccHandsInAir);
            }

            chkLog = FindViewById<CheckBox>(Resource.Id.chkLog);
            btnComplete = FindViewById<Button>(Resource.Id.btnComplete);
            btnCustomWorkout = FindViewById<ImageButton>(Resource.Id.btnCustomWorkout);
            btnShare = FindViewById<Button>(Resource.Id.btnShare);
            typeList = FindViewById<ListView>(Resource.Id.typeList);

            //Hide advert on TV
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
            {
                // Removes the advert text on TV devices. Share is also meant to be shown only off
                // TV below.
                FindViewById(Resource.Id.txtAdvertText).Visibility = ViewStates.Gone;
            }

            // Stays disabled until ValueAnimatorPts_AnimationEnd turns it on, so the workout
            // cannot be completed before the counters finish.
            btnComplete.Enabled = false;

            // When a heart rate monitor is in use, the item type and name fields are hidden. They
            // stay visible only in the no-monitor mode.
            if (!SessionContext.WithoutHRM)
            {
                txtItemType.Visibility = ViewStates.Invisible;
                txtItemName.Visibility = ViewStates.Invisible;
            }

            // Every animated row starts invisible. Each reveal step below makes its row visible at
            // the same time as it starts the slide-in.
            imgDallas.Visibility = ViewStates.Invisible;
            txtAvgHr.Visibility = ViewStates.Invisible;
            txtInZone.Visibility = ViewStates.Invisible;
            txtAboveZone.Visibility = ViewStates.Invisible;
            txtBelowZone.Visibility = ViewStates.Invisible;
            txtTotalTime.Visibility = ViewStates.Invisible;
            txtCal.Visibility = ViewStates.Invisible;
            imgHeart.Visibility = ViewStates.Invisible;
            imgInZone.Visibility = ViewStates.Invisible;
            imgTotalTime.Visibility = ViewStates.Invisible;
            txtPoints.Visibility = ViewStates.Invisible;
            btnCustomWorkout.Visibility = ViewStates.Invisible;
            txtPts.Visibility = ViewStates.Invisible;

            // Applies the two app fonts from Session, FontDcc for values and FontDincBold for
            // headers and buttons. txtInZone is set twice with the same font.
            txtAvgHr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtInZone.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtTotalTime.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtCal.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtPoints.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            chkLog.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtItemPts.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtItemType.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtItemName.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtInZone.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtBelowZone.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            txtAboveZone.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

            btnComplete.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtAvgHrHeader.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtTotalTimeHeader.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtCalHeader.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtWorkoutName.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtSummaryTitle.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtLogWorkout.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);
            txtCompleteSummary.SetTypeface(Session.FontDincBold, TypefaceStyle.Normal);

            // The view model comes from the base activity. Everything below reads and writes its
            // SummaryDetails.
            vm = (WorkoutSummaryViewModel)ViewModel;

            // Restores state only when the view model came back without calories and a saved
            // bundle exists, as after process recreation. On a first open, bundle is null and the
            // view model data is used as is.
            if (!vm.SummaryDetails.CaloriesBurned.HasValue && bundle != null)
            {
                // OnSaveInstanceState writes nullable values as 0 when they are empty. Here 0 is
                // treated as absent, so the nullable field is left unset. A saved TimeInZone of 0
                // therefore stays null and later shows " 0%".
                if (bundle.GetInt("WorkoutTypeId") != 0)
                {
                    vm.SummaryDetails.WorkoutTypeId = bundle.GetInt("WorkoutTypeId");
                }

                // These are copied even when 0, so a missing AvgHeartRate comes back as 0 rather
                // than null and shows "0" instead of "--".
                vm.SummaryDetails.AvgHeartRate = bundle.GetInt("AvgHeartRate");
                vm.SummaryDetails.CaloriesBurned = bundle.GetInt("CaloriesBurned");

                if (bundle.GetInt("TimeInZone") != 0)
                {
                    vm.SummaryDetails.TimeInZone = bundle.GetInt("TimeInZone");
                }

                if (bundle.GetInt("BelowZone") != 0)
                {
                    vm.SummaryDetails.BelowZone = bundle.GetInt("BelowZone");
                }

                if (bundle.GetInt("AboveZone") != 0)
                {
                    vm.SummaryDetails.AboveZone = bundle.GetInt("AboveZone");
                }

                vm.SummaryDetails.Name = bundle.GetString("Name");
                vm.SummaryDetails.PointsEarned = bundle.GetInt("PointsEarned");
                vm.SummaryDetails.LiveWorkoutVideoDuration = bundle.GetInt("LiveWorkoutVideoDuration");
                vm.SummaryDetails.IsLiveWorkout = bundle.GetBoolean("IsLiveWorkout");
                vm.SummaryDetails.PreviousSection = bundle.GetInt("PreviousSection");
                vm.SummaryDetails.FormattedTotalTime = bundle.GetString("FormattedTotalTime");
                vm.SummaryDetails.TotalTime = bundle.GetInt("TotalTime");

                // The same restore is done for the shared SessionContext.CachedWorkout, using the
                // "...Session" keys where the names would clash with the summary keys.
                // WorkoutTypeId reads the same key as the summary. OnSaveInstanceState writes that
                // key twice, and the bundle keeps the later value, which comes from the cached
                // workout.
                SessionContext.CachedWorkout.Source = bundle.GetString("Source");

                if (bundle.GetInt("UserProgramVideoId") != 0)
                {
                    SessionContext.CachedWorkout.UserProgramVideoId = bundle.GetInt("UserProgramVideoId");
                }

                if (bundle.GetInt("VideoId") != 0)
                {
                    SessionContext.CachedWorkout.VideoId = bundle.GetInt("VideoId");
                }

                if (bundle.GetInt("WorkoutTypeId") != 0)
                {
                    SessionContext.CachedWorkout.WorkoutTypeId = bundle.GetInt("WorkoutTypeId");
                }

                SessionContext.CachedWorkout.Name = bundle.GetString("NameSession");
                SessionContext.CachedWorkout.UserId = bundle.GetInt("UserId");
                SessionContext.CachedWorkout.SiteRootUrl = bundle.GetString("SiteRootUrl");
                SessionContext.CachedWorkout.AvgHeartRate = bundle.GetInt("AvgHeartRateSession");
                SessionContext.CachedWorkout.CaloriesBurned = bundle.GetInt("CaloriesBurnedSession");
                SessionContext.CachedWorkout.Rating = bundle.GetInt("Rating");
                SessionContext.CachedWorkout.WorkoutDuration = bundle.GetInt("WorkoutDuration");

                if (bundle.GetInt("AboveZoneSession") != 0)
                {
                    SessionContext.CachedWorkout.AboveZone = bundle.GetInt("AboveZoneSession");
                }

                if (bundle.GetInt("BelowZoneSession") != 0)
                {
                    SessionContext.CachedWorkout.BelowZone = bundle.GetInt("BelowZoneSession");
                }

                if (bundle.GetInt("TimeInZoneSession") != 0)
                {
                    SessionContext.CachedWorkout.TimeInZone = bundle.GetInt("TimeInZoneSession");
                }

                SessionContext.CachedWorkout.PointsEarned = bundle.GetInt("PointsEarnedSession");
                SessionContext.CachedWorkout.IsLiveWorkout = bundle.GetBoolean("IsLiveWorkoutSession");
                SessionContext.CachedWorkout.SerializedHeartRates = bundle.GetString("HeartRates");
                SessionContext.CachedWorkout.TimeZoneOffset = bundle.GetDouble("TimeZoneOffset");
                SessionContext.CachedWorkout.IsDaylightSavingTime = bundle.GetBoolean("IsDaylightSavingTime");
                SessionContext.SignalRConnectionId = bundle.GetString("SignalRConnectionId");
            }

            // Sound players are created before the first delay, because the reveal steps start and
            // stop them from here on.
            slideSound = MediaPlayer.Create(this, Resource.Raw.swoosh);
            slideZone = MediaPlayer.Create(this, Resource.Raw.swoosh);
            slideTime = MediaPlayer.Create(this, Resource.Raw.swoosh);
            incrementSoundCal = MediaPlayer.Create(this, Resource.Raw.soundMarioCoin);
            incrementSoundPoints = MediaPlayer.Create(this, Resource.Raw.soundMarioCoin);
            bang = MediaPlayer.Create(this, Resource.Raw.soundMario);

            // First pause before the reveal. After it, the soft keyboard is hidden in case the
            // name field had focus.
            await Task.Delay(500);

            LayoutMethods.HideSoftInput(this, txtWorkoutName);

            // Step 1: slides in the average heart rate and heart icon with a swoosh, and fills the
            // text values for all rows while they are still hidden. leftIn, leftIn2 and
            // leftInFarther are separate loads of the same animation, one per step.
            RunOnUiThread(() =>
            {
                leftIn = AnimationUtils.LoadAnimation(this, Resource.Animation.slide_left);
                leftIn2 = AnimationUtils.LoadAnimation(this, Resource.Animation.slide_left);
                leftInFarther = AnimationUtils.LoadAnimation(this, Resource.Animation.slide_left);

                txtAvgHr.StartAnimation(leftIn);
                imgHeart.StartAnimation(leftIn);

                txtTotalTime.Text = vm.SummaryDetails.FormattedTotalTime;
                slideSound.Start();

                txtAvgHr.Visibility = imgHeart.Visibility = ViewStates.Visible;
                btnShare.Visibility = ViewStates.Visible;

                if (DeviceInfo.Idiom != DeviceIdiom.TV)
                {
                    btnShare.Visibility = ViewStates.Visible;
                }

                // The name and the list button depend on the workout kind. A live workout or a
                // workout with a VideoId shows its stored name. Any other workout is custom: it
                // gets the type picker button, the custom images and a list adapter over
                // SessionContext.CachedWorkoutTypes.
                if (SessionContext.CachedWorkout.IsLiveWorkout)
                {
                    txtWorkoutName.Text = SessionContext.CachedWorkout.Name;
                    btnCustomWorkout.Visibility = ViewStates.Invisible;
                }
                else
                if (SessionContext.CachedWorkout.VideoId.HasValue)
                {
                    txtWorkoutName.Text = SessionContext.CachedWorkout.Name;
                }
                else
                {
                    btnCustomWorkout.Visibility = ViewStates.Visible;

                    Session.SetupCustomSummaryImages(this);
                    typeList.Adapter = new CustomSpinnerAdapter(this, SessionContext.CachedWorkoutTypes);
                }

                // The zone percentages are keyed on TimeInZone alone. If it has a value, BelowZone
                // and AboveZone are printed even when null, which gives just "%".
                if (vm.SummaryDetails.TimeInZone == null)
                {
                    txtAboveZone.Text = txtInZone.Text = txtBelowZone.Text = " 0%";
                }
                else
                {
                    txtInZone.Text = vm.SummaryDetails.TimeInZone + "%";
                    txtBelowZone.Text = vm.SummaryDetails.BelowZone + "%";
                    txtAboveZone.Text = vm.SummaryDetails.AboveZone + "%";
                }

                // A null average heart rate shows "--" rather than a number.
                if (vm.SummaryDetails.AvgHeartRate == null)
                {
                    txtAvgHr.Text = "--";
                }
                else
                {
                    txtAvgHr.Text = vm.SummaryDetails.AvgHeartRate.ToString();
                }
            });

            await Task.Delay(500);

            // Steps 2 and 3: the zone row and then the total time row slide in 500 ms apart. Each
            // step stops the previous swoosh player before starting its own.
            try
            {
                RunOnUiThread(() =>
                {
                    slideSound.Stop();
                    slideZone.Start();
                    imgInZone.StartAnimation(leftIn2);
                    txtInZone.StartAnimation(leftIn2);
                    txtBelowZone.StartAnimation(leftIn2);
                    txtAboveZone.StartAnimation(leftIn2);
                    txtInZone.Visibility = imgInZone.Visibility = txtBelowZone.Visibility = txtAboveZone.Visibility = ViewStates.Visible;
                });

                await Task.Delay(500);

                RunOnUiThread(() =>
                {
                    slideZone.Stop();
                    slideTime.Start();
                    imgTotalTime.StartAnimation(leftInFarther);
                    txtTotalTime.StartAnimation(leftInFarther);
                    txtTotalTime.Visibility = imgTotalTime.Visibility = ViewStates.Visible;
                });

                shareDialog = new ShareDialog(this);
            }
            catch (ObjectDisposedException)
            {
                // If a player or view has been disposed because the activity was destroyed during
                // the delays, the code navigates to this same view model again and finishes this
                // instance. The rest of the sequence does not run.
                await NavigateTo<WorkoutSummaryViewModel>(true);
                Finish();
                return;
            }

            // Step 4 begins 750 ms later. The calories text appears and the coin sound runs while
            // the count-up plays.
            await Task.Delay(750);

            RunOnUiThread(() =>
            {
                txtCal.Visibility = ViewStates.Visible;
            });

            incrementSoundCal.Start();

            // Each animator counts from 0 to its target, and the target also serves as the
            // duration in milliseconds. For 350 calories the count runs from 0 to 350 over 350 ms.
            // Null calories give 0, and 0 points give a 0 ms run.
            valueAnimator = ValueAnimator.OfInt(0, vm.SummaryDetails.CaloriesBurned.GetValueOrDefault());
            valueAnimatorPts = ValueAnimator.OfInt(0, vm.SummaryDetails.PointsEarned);
            valueAnimator.SetDuration(vm.SummaryDetails.CaloriesBurned.GetValueOrDefault());
            valueAnimator.Update += ValueAnimator_Update;
            valueAnimator.AnimationEnd += ValueAnimator_AnimationEnd;
            valueAnimator.Start();

            // The points animator is only configured here. ValueAnimator_AnimationEnd starts it,
            // so the two counts run one after the other.
            valueAnimatorPts.SetDuration(vm.SummaryDetails.PointsEarned);
            valueAnimatorPts.Update += ValueAnimatorPts_Update;
            valueAnimatorPts.AnimationEnd += ValueAnimatorPts_AnimationEnd;


        }

        /// <summary>
        /// Detaches the same handlers that OnResume attaches. Each pause-resume cycle therefore
        /// leaves exactly one subscription per event, and no click is handled while the activity is
        /// not in the foreground.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            btnComplete.Click -= btnCompleteSummary_Click;
            btnShare.Click -= btnShare_Click;
            btnCustomWorkout.Click -= btnOpenList_Click;
            txtWorkoutName.KeyPress -= txtWorkoutName_KeyPress;
            typeList.ItemClick -= typeList_ItemClick;
        }
        protected override void OnResume()
        {
            base.OnResume();

            btnComplete.Click += btnCompleteSummary_Click;
            btnShare.Click += btnShare_Click;
            btnCustomWorkout.Click += btnOpenList_Click;
            txtWorkoutName.KeyPress += txtWorkoutName_KeyPress;
            typeList.ItemClick += typeList_ItemClick;
        }

        /// <summary>
        /// Releases the animations, media players and animators created in OnCreate. The animator
        /// handlers are removed before disposal, and both animators are checked for null because
        /// OnCreate may have ended before creating them.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            leftIn?.Dispose();
            leftIn = null;

            leftIn2?.Dispose();
            leftIn2 = null;

            leftInFarther?.Dispose();
            leftInFarther = null;

            // bang is stopped before it is disposed, since it may still be playing from the end of
            // the points animation.
            bang.Stop();

            slideSound.Dispose();
            slideZone.Dispose();
            slideTime.Dispose();
            incrementSoundCal.Dispose();
            incrementSoundPoints.Dispose();
            bang.Dispose();

            if (valueAnimator != null)
            {
                valueAnimator.Update -= ValueAnimator_Update;
                valueAnimator.AnimationEnd -= ValueAnimator_AnimationEnd;
                valueAnimator.Dispose();
            }

            if (valueAnimatorPts != null)
            {
                valueAnimatorPts.Update -= ValueAnimatorPts_Update;
                valueAnimatorPts.AnimationEnd -= ValueAnimatorPts_AnimationEnd;
                valueAnimatorPts.Dispose();
            }

            // Forces a garbage collection after releasing the native-backed players and animators.
            GC.Collect();
        }

        /// <summary>
        /// Skipping the base call means the back key does nothing. Combined with
        /// SetFinishOnTouchOutside(false), the dialog closes only through NavigateToSection,
        /// ShowErrorDialog or the ObjectDisposedException path.
        /// </summary>
        public override void OnBackPressed()
        {
            //overriden because summary should not be canceled.
            return;
        }

        /// <summary>
        /// Writes the summary and the cached workout into the bundle that OnCreate reads back.
        /// Nullable ints are stored as 0 when empty, which OnCreate reads as "not set" for the id
        /// and zone fields.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            var summary = vm.SummaryDetails;

            outState.PutInt("WorkoutTypeId", summary.WorkoutTypeId.GetValueOrDefault(0));
            outState.PutInt("AvgHeartRate", summary.AvgHeartRate.GetValueOrDefault(0));
            outState.PutInt("CaloriesBurned", summary.CaloriesBurned.GetValueOrDefault(0));
            outState.PutInt("TimeInZone", summary.TimeInZone.GetValueOrDefault(0));
            outState.PutInt("BelowZone", summary.BelowZone.GetValueOrDefault(0));
            outState.PutInt("AboveZone", summary.AboveZone.GetValueOrDefault(0));
            outState.PutString("Name", summary.Name);
            outState.PutInt("PointsEarned", summary.PointsEarned);
            outState.PutInt("LiveWorkoutVideoDuration", summary.LiveWorkoutVideoDuration);
            outState.PutBoolean("IsLiveWorkout", summary.IsLiveWorkout);
            outState.PutInt("PreviousSection", summary.PreviousSection);
            outState.PutString("FormattedTotalTime", summary.FormattedTotalTime);
            outState.PutInt("TotalTime", summary.TotalTime);

            // The cached workout fields use separate "...Session" keys where they share a name
            // with summary fields, except WorkoutTypeId, which overwrites the key written above.
            outState.PutString("Source", SessionContext.CachedWorkout.Source);
            outState.PutInt("UserProgramVideoId", SessionContext.CachedWorkout.UserProgramVideoId.GetValueOrDefault(0));
            outState.PutInt("VideoId", SessionContext.CachedWorkout.VideoId.GetValueOrDefault(0));
            outState.PutInt("WorkoutTypeId", SessionContext.CachedWorkout.WorkoutTypeId.GetValueOrDefault(0));
            outState.PutString("NameSession", SessionContext.CachedWorkout.Name);
            outState.PutInt("UserId", SessionContext.CachedWorkout.UserId);
            outState.PutString("SiteRootUrl", SessionContext.CachedWorkout.SiteRootUrl);
            outState.PutInt("AvgHeartRateSession", SessionContext.CachedWorkout.AvgHeartRate.GetValueOrDefault(0));
            outState.PutInt("CaloriesBurnedSession", SessionContext.CachedWorkout.CaloriesBurned.GetValueOrDefault(0));
            outState.PutInt("Rating", SessionContext.CachedWorkout.Rating);
            outState.PutInt("WorkoutDuration", SessionContext.CachedWorkout.WorkoutDuration);
            outState.PutInt("AboveZoneSession", SessionContext.CachedWorkout.AboveZone.GetValueOrDefault(0));
            outState.PutInt("BelowZoneSession", SessionContext.CachedWorkout.BelowZone.GetValueOrDefault(0));
            outState.PutInt("TimeInZoneSession", SessionContext.CachedWorkout.TimeInZone.GetValueOrDefault(0));
            outState.PutInt("PointsEarnedSession", SessionContext.CachedWorkout.PointsEarned);
            outState.PutBoolean("IsLiveWorkoutSession", SessionContext.CachedWorkout.IsLiveWorkout);
            outState.PutInt("LiveWorkoutVideoDurationSession", SessionContext.CachedWorkout.LiveWorkoutVideoDuration);
            outState.PutString("HeartRates", SessionContext.CachedWorkout.SerializedHeartRates);
            outState.PutDouble("TimeZoneOffset", SessionContext.CachedWorkout.TimeZoneOffset);
            outState.PutBoolean("IsDaylightSavingTime", SessionContext.CachedWorkout.IsDaylightSavingTime);
            outState.PutString("SignalRConnectionId", SessionContext.SignalRConnectionId);

            // The base call comes last, after all custom keys are in the bundle.
            base.OnSaveInstanceState(outState);
        }

        #region Components

        /// <summary>
        /// Toggles the workout type list. A tap while it is visible hides it, and otherwise shows
        /// it.
        /// </summary>
        private void btnOpenList_Click(object sender, EventArgs e)
        {
            if (typeList.Visibility == ViewStates.Visible)
            {
                typeList.Visibility = ViewStates.Invisible;
                return;
            }
            typeList.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// The list's first entry means "enter a name". Any other entry sets the cached workout's
        /// type id from the adapter's item id and uses the item's text as its name.
        /// </summary>
        private void typeList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var listView = (ListView)sender;
            var value = listView.Adapter.GetItem(e.Position).ToString();
            var id = (int)listView.Adapter.GetItemId(e.Position);

            if (e.Position != 0)
            {
                SessionContext.CachedWorkout.WorkoutTypeId = id;
                SessionContext.CachedWorkout.Name = value;
                txtWorkoutName.Text = value;
            }
            else
            {
                // For the first entry, the name field is enabled and cleared, including its hint,
                // and the keyboard is opened so the user can type a custom name.
                txtWorkoutName.Enabled = true;
                txtWorkoutName.Text = txtWorkoutName.Hint = "";

                LayoutMethods.ShowSoftInput(this, txtWorkoutName);
            }


            // The list closes after any choice.
            listView.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Enter on key down commits the typed name to the cached workout and clears its type id,
        /// marking it as a custom-named workout. Other keys are passed on for normal handling.
        /// </summary>
        private void txtWorkoutName_KeyPress(object sender, View.KeyEventArgs e)
        {
            if (e.Event.Action == KeyEventActions.Down && e.KeyCode == Keycode.Enter)
            {
                SessionContext.CachedWorkout.Name = txtWorkoutName.Text;
                SessionContext.CachedWorkout.WorkoutTypeId = null;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Called from the complete button. It disables the button at once, so a second tap cannot
        /// start LeaveSummary twice.
        /// </summary>
        private void btnCompleteSummary_Click(object sender, EventArgs e)
        {
            btnComplete.Enabled = false;

            //Analytics
            if (SessionContext.CachedWorkout != null)
            {
                // The analytics label is the cached workout name, or "Custom Workout" when the
                // name is null.
                var logged = vm.LogWorkout ? "Logged" : "Not logged";
                var label = SessionContext.CachedWorkout.Name != null ? SessionContext.CachedWorkout.Name : "Custom Workout";
                analyticsService.LogClick("CompleteWorkoutButton( " + logged + " )", label);
            }

            // Only workouts without a VideoId get their name settled here. A typed name wins and
            // clears the type id. With logging on and no typed name, the name becomes "CUSTOM
            // WORKOUT" with no type.
            if (SessionContext.CachedWorkout.VideoId == null)
            {
                if (!string.IsNullOrWhiteSpace(txtWorkoutName.Text))
                {
                    SessionContext.CachedWorkout.Name = txtWorkoutName.Text;
                    SessionContext.CachedWorkout.WorkoutTypeId = null;
                    LeaveSummary(false);
                    return;
                }

                if (chkLog.Checked)
                {
                    SessionContext.CachedWorkout.Name = "CUSTOM WORKOUT";
                    SessionContext.CachedWorkout.WorkoutTypeId = null;
                    LeaveSummary(false);
                    return;
                }

                // A custom workout that is neither named nor logged leaves with the cached name as
                // it is.
                LeaveSummary(false);
            }
            else
            {
                LeaveSummary(false);
            }
        }

        /// <summary>
        /// Without storage permission, the tap only starts the permission request and returns. The
        /// user has to tap share again after granting it.
        /// </summary>
        private void btnShare_Click(object sender, EventArgs e)
        {
            if (!SessionContext.StoragePermissionGranted)
            {
                PermissionHelper.CheckStoragePermissions(this, true);
                return;
            }

            View view = this.Window.DecorView; //to take screenshot of whole activity
            SaveAndShare(view);
        }

        /// <summary>
        /// Draws the given view into a bitmap and writes it as JPEG at quality 100 to
        /// Download/workoutshare.jpg on external storage, replacing any earlier file. It then opens
        /// a share chooser for it.
        /// </summary>
        private void SaveAndShare(View view)
        {
            // ARGB_8888 uses 4 bytes per pixel, so a 1080x1920 window takes about 8.3 MB.
            Bitmap bitmap = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888);
            view.Draw(new Canvas(bitmap));
            //bitmap is ready

            string externalStorage = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            string filePath = System.IO.Path.Combine(externalStorage, "Download/workoutshare.jpg");
            System.IO.Stream stream = null;
            try
            {
                // Any exception while writing is swallowed. The check below decides between
                // sharing and showing the error toast.
                stream = new FileStream(filePath, FileMode.Create);
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);
                stream.Flush();
                stream.Close();
            }
            catch (Exception)
            {

            }

            if (stream != null)
            {
                // Before a file Uri is put into the intent, the VM policy is replaced with one
                // built with no checks enabled.
                StrictMode.VmPolicy.Builder builder = new StrictMode.VmPolicy.Builder();
                StrictMode.SetVmPolicy(builder.Build());
                PackageManager pm = this.PackageManager;
                Intent share = new Intent(Intent.ActionSend);
                share.SetType("image/*");

                Java.IO.File image = new Java.IO.File(filePath);
                global::Android.Net.Uri imageUri = global::Android.Net.Uri.FromFile(image);
                share.PutExtra(Intent.ExtraStream, imageUri);

                this.StartActivity(Intent.CreateChooser(share, "Share to"));
            }
            else
            {
                PopupHelper.ShowToast(this, "An error occurred while sharing your summary. Please try again.", ToastLength.Long);
            }
        }

        #endregion

        #region Animation Handlers

        /// <summary>
        /// Runs when the points count ends. It plays the bang, shows the character image enlarged
        /// by 15%, and animates it back to its measured size over 100 ms. Then it takes the
        /// screenshot, ticks the log box and enables the complete button.
        /// </summary>
        private async void ValueAnimatorPts_AnimationEnd(object sender, EventArgs e)
        {
            if (incrementSoundPoints != null)
            {
                incrementSoundPoints.Stop();
            }
            bang.Start();

            imgDallas.Visibility = ViewStates.Visible;
            // The size before enlarging is saved in oldWidth and oldHeight, which the resize
            // animation uses as its target.
            imgDallas.Measure(imgDallas.MeasuredWidth, imgDallas.MeasuredHeight);
            oldHeight = imgDallas.Height;
            oldWidth = imgDallas.Width;
            RelativeLayout.LayoutParams imageViewParams = imgDallas.LayoutParameters as RelativeLayout.LayoutParams;
            // Integer arithmetic adds 15% rounded down. A height of 200 becomes 230, and 199
            // becomes 199 + 29 = 228.
            imageViewParams.Height = imgDallas.Height + (imgDallas.Height * 15 / 100);
            imageViewParams.Width = imgDallas.Width + (imgDallas.Width * 15 / 100);
            imgDallas.LayoutParameters = imageViewParams;

            // A short wait lets the enlarged size be laid out before the shrink animation starts.
            await Task.Delay(50);
            ResizePictureAnimation anim = new ResizePictureAnimation(imgDallas, oldWidth, oldHeight);
            anim.Duration = 100;
            imgDallas.StartAnimation(anim);

            // The screenshot is taken after the 100 ms shrink has had time to finish, so it shows
            // the settled image.
            await Task.Delay(200);

            View view = this.Window.DecorView; //to take screenshot of whole activity
            screenShotImg = getScreenshot(view);

            // Logging defaults to on once the summary is complete. Only from this point can the
            // button be pressed.
            chkLog.Checked = true;
            btnComplete.Enabled = true;
        }

        /// <summary>
        /// Shows the animator's current int value with thousands separators in the invariant
        /// culture, so 1234 appears as "1,234".
        /// </summary>
        private void ValueAnimatorPts_Update(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
        {
            txtPoints.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N0}", (int)e.Animation.GetAnimatedValue(""));
        }

        /// <summary>
        /// Runs when the calories count ends. It reveals the points row, swaps the calories coin
        /// sound for the points one and starts the points count, which ends in
        /// ValueAnimatorPts_AnimationEnd.
        /// </summary>
        private void ValueAnimator_AnimationEnd(object sender, EventArgs e)
        {
            txtPts.Visibility = txtPoints.Visibility = ViewStates.Visible;

            if (incrementSoundCal != null)
            {
                incrementSoundCal.Stop();
            }

            if (incrementSoundPoints != null)
            {
                incrementSoundPoints.Start();
            }

            valueAnimatorPts.Start();
        }

        /// <summary>
        /// Same formatting as the points counter, applied to the calories text on every animation
        /// frame.
        /// </summary>
        private void ValueAnimator_Update(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
        {
            txtCal.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N0}", (int)e.Animation.GetAnimatedValue(""));
        }

        #endregion

        /// <summary>
        /// Draws the view into a new ARGB_8888 bitmap of the view's size. Any exception, such as a
        /// view with zero width or height, returns null instead.
        /// </summary>
        private static Bitmap getScreenshot(View view)
        {
            try
            {
                Bitmap screenshot = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888);
                view.Draw(new Canvas(screenshot));
                return screenshot;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets offline mode from the current network state and shows a loading dialog only when
        /// online. The toWorkout argument is not read.
        /// </summary>
        private async void LeaveSummary(bool toWorkout)
        {
            if (!DownloadSupport.IsNetworkAvailable(this))
            {
                SessionContext.IsOfflineMode = true;
            }
            else
            {
                SessionContext.IsOfflineMode = false;
                PopupHelper.ShowLoadingDialog(this, "Loading");
            }

            // With logging on, the complete command runs on a thread pool thread. Its result is
            // handled back on the UI thread: a sync exception shows the error dialog, and
            // otherwise the prize wheel opens when allowed and online.
            if (chkLog.Checked)
            {
                await Task.Run(() =>
                {
                    vm.CompleteWorkoutCommand.Execute(null);
                }).ContinueWith(arg =>
                {
                    // The continuation runs off the UI thread, so every view and dialog call is
                    // wrapped in RunOnUiThread.
                    RunOnUiThread(() =>
                    {
                        if (vm.HasSyncException)
                        {
                            ShowErrorDialog();
                        }
                        else if (SessionContext.PrwhCanShowPopup && DownloadSupport.IsNetworkAvailable(this))
                        {
                            // The prize wheel receives the previous section, so it can return to
                            // where the workout started.
                            var intent = new Intent(this, typeof(PrizeWheelView));
                            intent.PutExtra("previousPageInt", vm.SummaryDetails.PreviousSection);
                            StartActivity(intent);
                        }
                        else
                        {
                            // When there is no prize wheel, the loading dialog is dismissed. The
                            // user then sees the error dialog if the network is gone, or returns
                            // to the previous section.
                            PopupHelper.DismissLoadingDialog(this);
                            if (!DownloadSupport.IsNetworkAvailable(this))
                            {
                                if (chkLog.Checked)
                                {
                                    ShowErrorDialog();
                                }
                                else
                                {
                                    NavigateToSection();
                                }
                            }
                            else
                            {
                                NavigateToSection();
                            }
                        }
                    });
                });
            }
            else
            {
                // Without logging, nothing is sent and the summary goes straight back to the
                // previous section.
                NavigateToSection();
            }
        }

        /// <summary>
        /// Maps PreviousSection to a destination: 0 is the dashboard, 1 is my program, and any
        /// other value is workouts. The menu selection is set to match. It then publishes
        /// CloseSessionMessage and finishes this activity.
        /// </summary>
        private void NavigateToSection()
        {
            if (vm.SummaryDetails.PreviousSection == 0)
            {
                CustomAdapter.SelectedMenu = 0;
                vm.ShowDashboardCommand.Execute(null);
            }
            else if (vm.SummaryDetails.PreviousSection == 1)
            {
                CustomAdapter.SelectedMenu = 1;
                vm.ShowMyProgramCommand.Execute(null);
            }
            else
            {
                CustomAdapter.SelectedMenu = 2;
                vm.ShowWorkoutCommand.Execute(null);
            }

            _messenger.Publish(new CloseSessionMessage(this, 1));
            Finish();
        }

        /// <summary>
        /// Shows a non-cancelable notice that the workout is kept locally. Its only button goes to
        /// the dashboard, closes the session and finishes.
        /// </summary>
        private void ShowErrorDialog()
        {
            var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this, Resource.Style.dialogCustom);
            builder.SetCancelable(false);
            builder.SetMessage("Data from this workout will be stored locally\nuntil an internet connection is available.");
            builder.SetPositiveButton("Ok", (se, de) =>
            {
                CustomAdapter.SelectedMenu = 0;
                vm.ShowDashboardCommand.Execute(null);
                _messenger.Publish(new CloseSessionMessage(this, 1));
                Finish();
            });
            // The dialog is skipped when the activity is already finishing, since it could not be
            // shown on a closing window.
            if (!IsFinishing)
                builder.Show();
        }
    }
}
