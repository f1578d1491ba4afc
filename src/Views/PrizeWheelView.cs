/*
 * Runs a full-screen prize wheel dialog: the user drags the wheel on the left half of the screen,
 * then flings it vertically or taps the spin icon on TV devices, and the wheel spins to land on
 * the angle stored in SessionContext.PrwhPointAngle. A GestureDetector sends scroll events to
 * small 100 ms turns and fling events to a long decelerating spin. The spin's end handler shows
 * the congratulations view and then starts a counter that animates the points from
 * SessionContext.PrwhRedeemablePts up by SessionContext.PrwhBonusPts. The continue button sends
 * the prize points in the background, and both buttons then navigate back to the section given by
 * the launching intent and close the session. The fields isWheelSpinned, startAngle, endAngle and
 * gestureDetector carry state between the drag, spin and count stages.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Media;
using Android.Widget;
using System;
using FenveTro.Android.Support;
using FenveTro.Android.Adapters;
using Android.Graphics;
using Android.Content;
using Android.Animation;
using Android.Util;
using System.Threading.Tasks;
using FenveTro.MVVM.ViewModels;
using MvvmCross.Plugin.Messenger;
using FenveTro.MVVM.Messages;
using System.Globalization;
using FenveTro.MVVM;
using Xamarin.Essentials;
using FenveTro.MVVM.Helpers;

namespace FenveTro.Android.Views
{
    [Activity(Label = "PrizeWheelView", Theme = "@style/CustomDialogTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden)]
    public class PrizeWheelView : BaseOActivity, GestureDetector.IOnGestureListener
    {
        /// <summary>
        /// Minimum vertical travel in pixels a fling needs before it counts as a swipe in OnFling.
        /// </summary>
        private const int SWIPE_THRESHOLD = 10;
        /// <summary>
        /// Minimum vertical fling speed, in pixels per second as GestureDetector reports it, for a
        /// swipe to trigger a spin.
        /// </summary>
        private const int SWIPE_VELOCITY_THRESHOLD = 10;

        WorkoutSummaryViewModel vm;
        IMvxMessenger _messenger;
        ImageView arrowImg, wheelImg, openingPopupImg, hrLightImg, pwOpeningImg, ivSpinIcon;
        Button continueButton, skipButton, btnPopupCont;
        RotateAnimation rotateAnimator, bigRotateAnimator;
        ValueAnimator valueAnimator;
        MediaPlayer spinningSound, spinningEndSound, incrementSoundCal, hrDetectedSound;
        LinearLayout congratsView;
        FrameLayout openingPopupLayout;
        TextView pointsTitleTxtView, pointsText, hrText1, hrText2, doubleTxt, congratsLabel,
            prizePointLabel, pointsTextLabel;

        /// <summary>
        /// Section to return to: 0 is the dashboard, 1 is my program, and any other value is the
        /// workout section, as chosen in NavigateToSection.
        /// </summary>
        int prevSectionInt;
        /// <summary>
        /// Set to true when the big spin starts; from then on scroll events and touch forwarding
        /// are ignored, so the wheel cannot be dragged again.
        /// </summary>
        bool isWheelSpinned;
        GestureDetector gestureDetector;
        /// <summary>
        /// startAngle holds the last drag angle so each small turn continues from where the
        /// previous one stopped; endAngle is the wheel angle left by dragging, which becomes the
        /// starting angle of the big spin.
        /// </summary>
        float startAngle, endAngle;
        PointF startPoint, lastPoint;

        /// <summary>
        /// override method for handling creation of current activity (PrizeWheelView)
        /// </summary>
        /// <param name="savedInstanceState"></param>  
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The MvvmCross setup is made ready before base.OnCreate and before the messenger is
            // resolved from the IoC provider below, so both work even when the activity starts
            // with a fresh process.
            var setup = MvvmCross.Platforms.Android.Core.MvxAndroidSetupSingleton
                                               .EnsureSingletonAvailable(ApplicationContext);
            setup.EnsureInitialized();
            base.OnCreate(savedInstanceState);
            // Android requires window features to be requested before SetContentView is called.
            this.RequestWindowFeature(WindowFeatures.NoTitle);

            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);
            this.SetFinishOnTouchOutside(false);
            OverridePendingTransition(Resource.Animation.fade_out, Resource.Animation.scale_up);

            SetContentView(Resource.Layout.prize_wheel_view);

            _messenger = MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>();
            vm = new WorkoutSummaryViewModel();
            // If the extra is missing the value defaults to 0, which sends the user to the
            // dashboard.
            prevSectionInt = Intent.GetIntExtra("previousPageInt", 0);

            wheelImg = FindViewById<ImageView>(Resource.Id.wheelView);
            arrowImg = FindViewById<ImageView>(Resource.Id.arrowView);
            continueButton = FindViewById<Button>(Resource.Id.continue_button);
            skipButton = FindViewById<Button>(Resource.Id.skip_button);
            pointsTitleTxtView = FindViewById<TextView>(Resource.Id.points_title_txt_view);
            pointsText = FindViewById<TextView>(Resource.Id.points_text);
            hrText1 = FindViewById<TextView>(Resource.Id.tv_hr_text1);
            hrText2 = FindViewById<TextView>(Resource.Id.tv_hr_text2);
            doubleTxt = FindViewById<TextView>(Resource.Id.tv_double_txt);
            btnPopupCont = FindViewById<Button>(Resource.Id.btnPopupCont);
            openingPopupImg = FindViewById<ImageView>(Resource.Id.openingPopup);
            openingPopupLayout = FindViewById<FrameLayout>(Resource.Id.layoutOpeningPopup);
            congratsView = FindViewById<LinearLayout>(Resource.Id.congratsLayout);
            congratsLabel = FindViewById<TextView>(Resource.Id.congratsLabel);
            prizePointLabel = FindViewById<TextView>(Resource.Id.prizePointLabel);
            pointsTextLabel = FindViewById<TextView>(Resource.Id.pointsTextLabel);
            hrLightImg = FindViewById<ImageView>(Resource.Id.hrLightImg);
            ivSpinIcon = FindViewById<ImageView>(Resource.Id.ivSpinIcon);

            // These three players are created once here; the spinning sound is created later for
            // each spin because its clip depends on the spin duration.
            spinningEndSound = MediaPlayer.Create(this, Resource.Raw.prize_wheel_spinning_end);
            incrementSoundCal = MediaPlayer.Create(this, Resource.Raw.prize_wheel_points_count);
            hrDetectedSound = MediaPlayer.Create(this, Resource.Raw.hr_detected_sound);

            gestureDetector = new GestureDetector(ApplicationContext, this);

            continueButton.Click += ContinueButton_Click;
            skipButton.Click += SkipButton_Click;
            btnPopupCont.Click += BtnPopupCont_Click;
            // Only TV devices get a tap-to-spin path, since they have no touch swipe.
            if (DeviceInfo.Idiom == DeviceIdiom.TV)
                ivSpinIcon.Click += IvSpinIcon_Click;

            skipButton.Visibility = ViewStates.Visible;
            continueButton.Visibility = ViewStates.Gone;
            congratsView.Visibility = ViewStates.Invisible;

            pointsTitleTxtView.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            pointsText.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            hrText1.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            hrText2.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            doubleTxt.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            congratsLabel.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            prizePointLabel.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            pointsTextLabel.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);

            // This font replaces the one set on prizePointLabel a few lines above, so the bonus
            // label ends up in this typeface.
            prizePointLabel.SetTypeface(Session.FontPaintedLady, TypefaceStyle.Normal);
            // N0 with the invariant culture groups thousands with commas and drops decimals, e.g.
            // 1500 shows as "1,500".
            prizePointLabel.Text = string.Format(CultureInfo.InvariantCulture, "{0:N0}", SessionContext.PrwhBonusPts);
            pointsText.Text = string.Format(CultureInfo.InvariantCulture, "{0:N0}", SessionContext.PrwhRedeemablePts);
            doubleTxt.Visibility = ViewStates.Invisible;

            PopupHelper.DismissLoadingDialog(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Unsubscribing a handler that is no longer attached, as BtnPopupCont_Click may have
            // done already, has no effect in C#.
            continueButton.Click -= ContinueButton_Click;
            skipButton.Click -= SkipButton_Click;
            btnPopupCont.Click -= BtnPopupCont_Click;

            // Each player is stopped, disposed and set to null so that no sound keeps playing
            // after the activity is gone.
            if (spinningSound != null)
            {
                spinningSound.Stop();
                spinningSound.Dispose();
                spinningSound = null;
            }

            if (hrDetectedSound != null)
            {
                hrDetectedSound.Stop();
                hrDetectedSound.Dispose();
                hrDetectedSound = null;
            }

            if (spinningEndSound != null)
            {
                spinningEndSound.Stop();
                spinningEndSound.Dispose();
                spinningEndSound = null;
            }
            if (incrementSoundCal != null)
            {
                incrementSoundCal.Stop();
                incrementSoundCal.Dispose();
                incrementSoundCal = null;
            }

            if (wheelImg != null)
            {
                wheelImg.Dispose();
                wheelImg = null;
            }
            if (arrowImg != null)
            {
                arrowImg.Dispose();
                arrowImg = null;
            }
            if (pwOpeningImg != null)
            {
                pwOpeningImg.Dispose();
                pwOpeningImg = null;
            }
        }

        /// <summary>
        /// override method for handling touch on the left half of the screen
        /// </summary>
        /// <param name="e">MotionEvent param</param>  
        public override bool OnTouchEvent(MotionEvent e)
        {
            DisplayMetrics metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(metrics);
            int width = metrics.WidthPixels;
            // Touches right of the screen's middle are ignored. The activity only receives touches
            // that no child view consumed.
            if (e.GetX() > (width / 2))
            {
                return false;
            }


            // Left-half touches reach the gesture detector only until the big spin starts; after
            // the spin, the detector is disposed and set to null.
            if (gestureDetector != null && !isWheelSpinned)
            {
                gestureDetector.OnTouchEvent(e);
            }
            return false;
        }

        /// <summary>
        /// EventHandler executed when user click the ContinueButton
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void ContinueButton_Click(object sender, EventArgs e)
        {
            // Removes this activity's handlers from the current animator instances so that no
            // pending animation callback updates views while the activity is closing. Only the
            // latest instance held in each field is covered.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            if (rotateAnimator != null)
            {
                rotateAnimator.AnimationStart -= RotateAnimator_AnimationStart;
                rotateAnimator.AnimationEnd -= RotateAnimator_AnimationEnd;
            }

            if (bigRotateAnimator != null)
            {
                bigRotateAnimator.AnimationStart -= BigRotateAnimator_AnimationStart;
                bigRotateAnimator.AnimationEnd -= BigRotateAnimator_AnimationEnd;
            }

            if (valueAnimator != null)
            {
                valueAnimator.Update -= ValueAnimator_Update;
                valueAnimator.AnimationEnd -= ValueAnimator_AnimationEnd;
            }

            // The prize points are sent off the UI thread. ContinueWith runs whether the send
            // succeeds or fails, so navigation always happens, and it goes back to the UI thread
            // to touch the dialog and views.
            Task.Factory.StartNew(() =>
            {
                MessageHelper.SendPrizeWheelPts();
            }).ContinueWith(task =>
            {
                RunOnUiThread(() =>
                {
                    PopupHelper.DismissLoadingDialog(this);
                    NavigateToSection();
                });
            });
        }

        /// <summary>
        /// EventHandler executed when user click the skipButton
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void SkipButton_Click(object sender, EventArgs e)
        {
            // Navigates without sending the prize points. After the spin this button is relabelled
            // "CONTINUE" and stays visible until the point count ends.
            PopupHelper.ShowLoadingDialog(this, "Loading");
            NavigateToSection();
        }

        /// <summary>
        /// EventHandler executed when user click the btnPopupCont
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void BtnPopupCont_Click(object sender, EventArgs e)
        {
            // Hides the opening popup for good: its images are disposed and the handler removes
            // itself, so the button cannot fire again.
            openingPopupLayout.Visibility = ViewStates.Gone;
            if (openingPopupImg != null)
            {
                openingPopupImg.Dispose();
                openingPopupImg = null;
            }
            if (pwOpeningImg != null)
            {
                pwOpeningImg.Dispose();
                pwOpeningImg = null;
            }
            btnPopupCont.Click -= BtnPopupCont_Click;
        }

        /// <summary>
        /// EventHandler executed when user TV clicks the ivSpinIcon
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void IvSpinIcon_Click(object sender, EventArgs e)
        {
            // Simulates a downward fling with a random speed from 2000 to 9999. For example, 4200
            // falls in the over-3000 band of OnSwipeDown, giving 720 degrees over 4000 ms.
            OnSwipeDown(null, null, new Random().Next(2000, 10000));
        }


        /// <summary>
        /// Builds the big spin for an upward fling. Upward flings report negative velocityY, so the
        /// thresholds are negative and the rotation goes the other way from OnSwipeDown.
        /// </summary>
        private void OnSwipeUp(MotionEvent e1, MotionEvent e2, float velocityY)
        {
            ivSpinIcon.Enabled = false;
            int rotationCount = 360;
            long bigRotateDuration = 4000;

            // The checks run in order. For example, -6000 passes the first check (720, 4000 ms)
            // and then the second (2880, 6000 ms); -4000 passes only the first and then reaches
            // the final else, ending as 720 over 2000 ms.
            if (velocityY < -3000)
            {
                rotationCount *= 2;
                bigRotateDuration = 4000;
            }
            if (velocityY < -5000)
            {
                rotationCount *= 4;
                bigRotateDuration = 6000;
            }
            else if (velocityY < -20000)
            {
                rotationCount *= 10;
                bigRotateDuration = 8000;
            }
            else
            {
                bigRotateDuration = 2000;
            }

            // The target angle is turned into a negative rotation that adds the extra full turns.
            // For example, with an angle of 90 and 720 degrees of turns, toAngle is -(720 + 270) =
            // -990.
            var angleOfTarget = 360 - (float)SessionContext.PrwhPointAngle.Value;
            var toAngle = -(rotationCount + angleOfTarget);
            // The spin starts from the angle the drag left the wheel at, so the wheel does not
            // jump when the spin begins.
            var fromAngle = 360 - endAngle;

            // Rotates about the image's own centre (0.5, 0.5 of its size). FillAfter keeps the
            // wheel resting on the target angle after the animation ends.
            bigRotateAnimator = new RotateAnimation(fromAngle, toAngle, Dimension.RelativeToSelf, .5f, Dimension.RelativeToSelf, .5f);
            bigRotateAnimator.Duration = bigRotateDuration;
            bigRotateAnimator.Interpolator = new DecelerateInterpolator();
            bigRotateAnimator.FillBefore = true;
            bigRotateAnimator.FillAfter = true;
            bigRotateAnimator.FillEnabled = true;

            wheelImg.StartAnimation(bigRotateAnimator);
            // Each fling makes a new animator with its own handlers. The start handler sets
            // isWheelSpinned, which blocks further touch input.
            bigRotateAnimator.AnimationStart += BigRotateAnimator_AnimationStart;
            bigRotateAnimator.AnimationEnd += BigRotateAnimator_AnimationEnd;
        }

        /// <summary>
        /// Builds the big spin for a downward fling or a TV tap. Faster flings add more full turns
        /// and a longer duration, and the durations 2000, 4000, 6000 and 8000 ms are the ones the
        /// start handler uses to pick the sound clip.
        /// </summary>
        private void OnSwipeDown(MotionEvent e1, MotionEvent e2, float velocityY)
        {
            skipButton.Visibility = ViewStates.Invisible;
            ivSpinIcon.Enabled = false;
            int rotationCount = 360;
            long bigRotateDuration = 4000;

            // Bands are checked from fastest down: over 6000 gives 3600 degrees over 8000 ms, over
            // 5000 gives 1440 over 6000 ms, over 3000 gives 720 over 4000 ms, and anything else
            // gives 360 over 2000 ms.
            if (velocityY > 6000)
            {
                rotationCount *= 10;
                bigRotateDuration = 8000;
            }
            else if (velocityY > 5000)
            {
                rotationCount *= 4;
                bigRotateDuration = 6000;
            }
            else if (velocityY > 3000)
            {
                rotationCount *= 2;
                bigRotateDuration = 4000;
            }
            else
            {
                bigRotateDuration = 2000;
            }

            // Example: with PrwhPointAngle 90, angleOfTarget is -270; with 720 degrees of turns,
            // toAngle is 450; with endAngle 0, fromAngle is -360. The wheel therefore turns
            // clockwise 810 degrees to rest on the target.
            var angleOfTarget = -(360 - (float)SessionContext.PrwhPointAngle.Value);
            var toAngle = rotationCount + angleOfTarget;
            var fromAngle = -(360 - endAngle);

            bigRotateAnimator = new RotateAnimation(fromAngle, toAngle, Dimension.RelativeToSelf, .5f, Dimension.RelativeToSelf, .5f);
            bigRotateAnimator.Duration = bigRotateDuration;
            bigRotateAnimator.Interpolator = new DecelerateInterpolator();
            bigRotateAnimator.FillBefore = true;
            bigRotateAnimator.FillAfter = true;
            bigRotateAnimator.FillEnabled = true;

            wheelImg.StartAnimation(bigRotateAnimator);
            bigRotateAnimator.AnimationStart += BigRotateAnimator_AnimationStart;
            bigRotateAnimator.AnimationEnd += BigRotateAnimator_AnimationEnd;
        }

        public void OnLongPress(MotionEvent e) { }
        public void OnShowPress(MotionEvent e) { }

        public bool OnSingleTapUp(MotionEvent e)
        {
            return false;
        }

        /// <summary>
        /// Returning true tells the detector that the down event was handled.
        /// </summary>
        public bool OnDown(MotionEvent e)
        {
            return true;
        }

        /// <summary>
        /// Turns a drag into a short rotation. Android passes e1 as the down event of the gesture,
        /// so the computed angle is measured from where the drag began, not from the previous
        /// scroll step.
        /// </summary>
        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            if ((isWheelSpinned == true) || (e1 == null || e2 == null))
            {
                return false;
            }

            startPoint = new PointF(e1.GetX(), e1.GetY());
            lastPoint = new PointF(e2.GetX(), e2.GetY());
            // The angle is doubled and negated so the wheel turns faster than the finger and in
            // the matching direction. The old angle is kept in startAngle so the next small turn
            // starts from here.
            var mAngle = CalcAngle(startPoint, lastPoint);
            endAngle = -mAngle * 2;
            rotateWheel(-startAngle * 2, -mAngle * 2);
            startAngle = mAngle;
            return false;
        }

        /// <summary>
        /// A fling counts as a swipe only when it is mostly vertical and passes both thresholds.
        /// For example, dy = 200, dx = 30 and vy = 4500 calls OnSwipeDown; horizontal flings return
        /// false and do nothing.
        /// </summary>
        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            if (e1 == null || e2 == null)
            {
                return false;
            }

            var mDiffX = e2.GetX() - e1.GetX();
            var mDiffY = e2.GetY() - e1.GetY();

            if (Math.Abs(mDiffY) > Math.Abs(mDiffX) && Math.Abs(mDiffY) > SWIPE_THRESHOLD && Math.Abs(velocityY) > SWIPE_VELOCITY_THRESHOLD)
            {
                // Screen Y grows downward, so a positive difference means a downward swipe.
                if (mDiffY > 0)
                {
                    OnSwipeDown(e1, e2, velocityY);
                }
                else
                {
                    OnSwipeUp(e1, e2, velocityY);
                }
                return true;
            }

            return false;
        }

        private void RotateAnimator_AnimationStart(object sender, Animation.AnimationStartEventArgs e)
        {
            // Both buttons are disabled while a drag turn plays, so the user cannot leave in the
            // middle of a turn.
            skipButton.Enabled = false;
            continueButton.Enabled = false;
        }

        /// <summary>
        /// EventHandler executed when the smallturn animation ends
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void RotateAnimator_AnimationEnd(object sender, Animation.AnimationEndEventArgs e)
        {   //make changes when wheel rotation ended 
            // The skip button is re-enabled only when no target angle has been set, because a spin
            // cannot start without one.
            if (!SessionContext.PrwhPointAngle.HasValue)
            {
                skipButton.Enabled = true;
                skipButton.Visibility = ViewStates.Visible;
                continueButton.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// EventHandler executed when the bigturn animation starts
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void BigRotateAnimator_AnimationStart(object sender, Animation.AnimationStartEventArgs e)
        {
            // Runs on the UI thread, because the handler updates views and starts sounds after
            // awaited delays.
            RunOnUiThread(async () =>
            {
                isWheelSpinned = true;
                var spinningDuration = (int)e.Animation.Duration;

                // Only the four durations produced by the swipe methods have a clip. Any other
                // duration leaves spinningSound unchanged, and the null check below covers the
                // case where no clip was created.
                switch (e.Animation.Duration)
                {
                    case 2000:
                        spinningSound = MediaPlayer.Create(this, Resource.Raw.prize_wheel_spinning_1);
                        break;

                    case 4000:
                        spinningSound = MediaPlayer.Create(this, Resource.Raw.prize_wheel_spinning_2);
                        break;

                    case 6000:
                        spinningSound = MediaPlayer.Create(this, Resource.Raw.prize_wheel_spinning_3);
                        break;

                    case 8000:
                        spinningSound = MediaPlayer.Create(this, Resource.Raw.prize_wheel_spinning_4);
                        break;
                }

                if (spinningSound != null && !spinningSound.IsPlaying)
                {
                    spinningSound.Start();
                }

                // One second into the spin, the heart-rate panel shows whether a monitor was used:
                // "DETECTED" with x2 when one was used, or red "NOT DETECTED" with x1 when
                // SessionContext.WithoutHRM is set. The same cue sound plays in both cases.
                if (!SessionContext.WithoutHRM)
                {
                    await Task.Delay(1000);
                    hrLightImg.SetImageResource(Resource.Drawable.red_light);
                    hrText2.Text = "DETECTED";
                    hrText2.SetTextColor(Color.White);
                    doubleTxt.Text = "x2";
                    if (hrDetectedSound != null)
                    {
                        hrDetectedSound.Start();
                    }
                }
                else
                {
                    await Task.Delay(1000);
                    hrText2.Text = "NOT DETECTED";
                    doubleTxt.Text = "x1";
                    hrText2.SetTextColor(Color.ParseColor("#ffcc0000"));
                    doubleTxt.SetTextColor(Color.ParseColor("#ffcc0000"));
                    doubleTxt.Visibility = ViewStates.Visible;
                    if (hrDetectedSound != null)
                    {
                        hrDetectedSound.Start();
                    }
                }
                await Task.Delay(spinningDuration);
            });
        }

        /// <summary>
        /// EventHandler executed when the bigturn animation ended
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="e">EventArgs e</param>  
        private void BigRotateAnimator_AnimationEnd(object sender, Animation.AnimationEndEventArgs e)
        { //make changes when wheel rotation ended 
            RunOnUiThread(async () =>
            {
                // The spinning clip is stopped only in the first branch; in the else branch it is
                // left playing. Both branches stop the heart-rate cue and play the end sound.
                if (spinningSound == null || !spinningSound.IsPlaying)
                {
                    if (spinningSound != null)
                    {
                        spinningSound.Stop();
                    }
                    if (hrDetectedSound != null)
                    {
                        hrDetectedSound.Stop();
                    }
                    if (spinningEndSound != null)
                    {
                        spinningEndSound.Start();
                    }
                }
                else
                {
                    if (hrDetectedSound != null)
                    {
                        hrDetectedSound.Stop();
                    }
                    if (spinningEndSound != null)
                    {
                        spinningEndSound.Start();
                    }
                }

                // Once the spin is done, the result views appear and the skip button is relabelled
                // "CONTINUE", which lets the user leave before the count ends.
                doubleTxt.Visibility = ViewStates.Visible;
                congratsView.Visibility = ViewStates.Visible;
                skipButton.Text = "CONTINUE";
                skipButton.Visibility = ViewStates.Visible;

                // The detector is disposed and set to null so that OnTouchEvent stops forwarding
                // gestures and the wheel cannot be spun again.
                if (gestureDetector != null)
                {
                    gestureDetector.Dispose();
                    gestureDetector = null;
                }

                // The continuation may run off the UI thread, which is why CountCoins moves its
                // work back with RunOnUiThread.
                await Task.Delay(3000).ContinueWith((arg) => { CountCoins(); });
            });
        }



        private void ValueAnimator_Update(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
        {
            // Shows each frame's current integer from the counter in the same grouped N0 format as
            // the starting value.
            pointsText.Text = string.Format(CultureInfo.InvariantCulture, "{0:N0}", (int)e.Animation.GetAnimatedValue(""));
        }



        private void ValueAnimator_AnimationEnd(object sender, EventArgs e)
        {
            // Once the count ends, a toast shows the points earned for the cached workout, which
            // is null-safe, together with the bonus. The continue button then replaces skip, so
            // leaving now goes through the path that sends the points.
            PopupHelper.ShowPrizeWheelPointsToast(this, SessionContext.CachedWorkout?.PointsEarned.ToString(), SessionContext.PrwhBonusPts.ToString());
            if (incrementSoundCal != null)
            {
                incrementSoundCal.Stop();
            }

            continueButton.Enabled = true;
            skipButton.Visibility = ViewStates.Invisible;
            continueButton.Visibility = ViewStates.Visible;
        }



        /// <summary>
        /// method used for smallturn animation
        /// </summary>
        /// <param name="fromDegree">float value</param>
        /// <param name="toDegree">float value</param>
        public void rotateWheel(float fromDegree, float toDegree)
        {   //small turn
            // Each drag step makes a new 100 ms rotation from the previous drag angle to the new
            // one. FillAfter keeps the wheel at the new angle between steps, and rotateAnimator
            // always holds the latest instance.
            rotateAnimator = new RotateAnimation(fromDegree, toDegree, Dimension.RelativeToSelf, .5f, Dimension.RelativeToSelf, .5f);
            rotateAnimator.Duration = 100;
            rotateAnimator.SetInterpolator(this, Resource.Animation.accelerate_decelerate);
            rotateAnimator.FillBefore = true;
            rotateAnimator.FillAfter = true;
            rotateAnimator.FillEnabled = true;
            // start the animation
            wheelImg.StartAnimation(rotateAnimator);
            // The start and end handlers disable the buttons during the turn and restore skip only
            // when no target angle exists.
            rotateAnimator.AnimationStart += RotateAnimator_AnimationStart;
            rotateAnimator.AnimationEnd += RotateAnimator_AnimationEnd;
        }

        /// <summary>
        /// method used for calculating angle based from wheel arrow
        /// </summary>
        /// <param name="e1">PointF e1 param</param>
        /// <param name="e2">PointF e2 param</param>
        /// <returns>float variable</returns>
        private float CalcAngle(PointF e1, PointF e2)
        {
            // Any exception is logged, and the method returns 0 so that the drag causes no
            // rotation instead of crashing.
            try
            {
                //wheel center points
                float cx = wheelImg.Width / 2;
                float cy = wheelImg.Height / 2;
                //calculate angle
                var a1 = (Math.Asin(e1.Y / Math.Sqrt((e1.X * e1.X) + (e1.Y * e1.Y))) * 180 / System.Math.PI);
                var a2 = (Math.Asin(e2.Y / Math.Sqrt((e2.X * e2.X) + (e2.Y * e2.Y))) * 180 / System.Math.PI);
                var a = (a1 - a2);
                return (float)a;
            }
            catch (Exception ex)
            {
                Logger.Report(ex);
                return 0;
            }
        }


        /// <summary>
        /// method for counting coins on screen
        /// </summary>
        private void CountCoins()
        {
            // Stops the end-of-spin sound, starts the counting sound and animates the points over
            // 4 seconds. For example, 1200 redeemable plus 300 bonus counts from 1,200 to 1,500.
            RunOnUiThread(() =>
            {
                if (spinningEndSound != null)
                {
                    spinningEndSound.Stop();
                }
                if (incrementSoundCal != null)
                {
                    incrementSoundCal.Start();
                }

                int to = (int)(SessionContext.PrwhRedeemablePts + SessionContext.PrwhBonusPts);

                valueAnimator = ValueAnimator.OfInt(SessionContext.PrwhRedeemablePts, to);
                valueAnimator.SetDuration(4000);
                // The update handler writes each value into pointsText. The end handler shows the
                // result toast and brings up the continue button.
                valueAnimator.Update += ValueAnimator_Update;
                valueAnimator.AnimationEnd += ValueAnimator_AnimationEnd;

                valueAnimator.Start();

            });
        }

        /// <summary>
        /// method for navigating back to the previous section and closing the session
        /// </summary>
        private void NavigateToSection()
        {
            // The menu selection is set to match the target screen before its command runs, so the
            // side menu highlights the section the user returns to.
            if (prevSectionInt == 0)
            {
                CustomAdapter.SelectedMenu = 0;
                vm.ShowDashboardCommand.Execute(null);
            }
            else if (prevSectionInt == 1)
            {
                CustomAdapter.SelectedMenu = 1;
                vm.ShowMyProgramCommand.Execute(null);
            }
            else
            {
                CustomAdapter.SelectedMenu = 2;
                vm.ShowWorkoutCommand.Execute(null);
            }
            // The close-session message is sent after navigation starts. Finish then closes this
            // dialog activity, and OnDestroy releases its sounds and images.
            _messenger.Publish(new CloseSessionMessage(this, 1));
            Finish();
        }
    }
}
