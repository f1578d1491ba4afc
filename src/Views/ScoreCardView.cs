/*
 * Shows the scorecard screen, whose figures come from ScoreCardViewModel: reward points,
 * consistency percentage, calories burned and group rank, each as a number and a crescent progress
 * ring. OnCreate builds and styles the views, hides the root layout and fetches scores with
 * vm.GetPoints on a worker thread. If the version check and expectation check pass, DisplayUI
 * starts ValueAnimators that count every figure up from zero, and their handlers set the final
 * values when they end. OnResume and OnPause attach and detach the click and refresh handlers as a
 * pair. Every navigation button and deep link runs a view-model command and then finishes this
 * activity.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Graphics.Drawables;
using Android.OS;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using Android.Widget;
using static Android.Animation.ValueAnimator;
using System.Threading;
using Android.Animation;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Util;
using Android.Views;
using AndroidX.Core.Content;
using Xamarin.Essentials;
using Math = System.Math;
using Plugin.CurrentActivity;
using AndroidX.Core.Content.Resources;
using static Android.Content.Res.Resources;

namespace FenveTro.Android.Views
{
    /// <summary>
    /// Locked to landscape with sensor rotation, so the wide crescent layout stays horizontal when
    /// the device is flipped.
    /// </summary>
    [Activity(Label = "Tracker", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.SensorLandscape)]  
    public class ScoreCardView : BaseOActivity
    {
        Button btnStats;
        Button btnMsr;
        Button btnAchi;
        Button btnProgPic;
        Button btnLeaderboard;
        /// <summary>
        /// Cast from BaseOActivity.ViewModel in OnCreate; it is the source of every figure shown,
        /// through vm.Scores.
        /// </summary>
        ScoreCardViewModel vm;
        RelativeLayout rootLayout;
        Button btnViewMeasurements;
        ImageView imgRecord, imgDallas, imgProfPicInside;
        ImageButton btnInfo;
        private TextView txtIntime, txtCalories, txtPercent, txtRewardNum, txtScoreCard, txtGroupName, txtGroupRankOrdinal, txtRewardLimit;
        /// <summary>
        /// progress shows reward points, consistencyProgress shows consistency, caloriesProgress
        /// shows calories and intimeProgress shows rank percentage. All four are display-only
        /// rings.
        /// </summary>
        CrescentProgressBar intimeProgress, caloriesProgress, consistencyProgress, progress;
        /// <summary>
        /// Timer fields read by the OnRun, OnZone, OnCalories and OnConsistency callbacks, which
        /// dispose a timer and null it once its counter reaches its target.
        /// </summary>
        Timer timerPoints, timerConsistency, timerCalories, timerInzone;
        /// <summary>
        /// Step counters for those timer callbacks. counterZone is also seeded with RankPercentage
        /// in DisplayUI.
        /// </summary>
        int counterPoints = 0, counterConsis = 0, counterCalories = 0, counterZone = 0;
        /// <summary>
        /// Kept as fields so OnDestroy can unhook their handlers and dispose them; each Animate
        /// method overwrites its field with a new animator.
        /// </summary>
        ValueAnimator valueAnimator, valueAnimatorRankProgress, valueAnimatorRankTxt, valueForCon, valueForCal;

        /// <summary>
        /// async void, so Android's lifecycle continues into OnStart and OnResume while the awaited
        /// GetPoints is still running. That is why OnResume must tolerate vm.Scores still being
        /// null.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.act_scoreboard);

            analyticsService.LogScreen("Scorecard");

            txtScoreCard = FindViewById<TextView>(Resource.Id.txtScorecard);

            // An expired role and a grace period are checked in that order, so an expired account
            // shows only the expiry text even if it is also in grace.
            if (FenveTro.MVVM.SecurityContext.UserRoleType.Equals("Expired"))
            {
                ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
            }
            else if(SecurityContext.IsGracePeriod)
            {
                ShowAccountExpiredText("Update your payment information for uninterrupted service");
            }

            imgProfPicInside = FindViewById<ImageView>(Resource.Id.imgProfPicInside);
            SetProfileBitmap(imgProfPicInside);

            FenveTro.Android.Adapters.CustomAdapter.SelectedMenu = 3;

            txtRewardNum = FindViewById<TextView>(Resource.Id.txtReward);
            txtRewardLimit = FindViewById<TextView>(Resource.Id.txtRewardLimit);
            var rewardPointText = FindViewById<TextView>(Resource.Id.txtRewardPoints);
            txtPercent = FindViewById<TextView>(Resource.Id.txtPercent);
            var thisWeekCaloriesLabel = FindViewById<TextView>(Resource.Id.txtLbl1);
            var txtWtw = FindViewById<TextView>(Resource.Id.txtTWTW);
            txtCalories = FindViewById<TextView>(Resource.Id.txtCalories);
            var txtAdditionalDetails = FindViewById<TextView>(Resource.Id.txtLbl3);
            txtIntime = FindViewById<TextView>(Resource.Id.txtInTimePercent);
            txtGroupName = FindViewById<TextView>(Resource.Id.txtInTime);
            txtGroupRankOrdinal = FindViewById<TextView>(Resource.Id.txtInTimePercentSuffix);
            var txtInTimeDetails = FindViewById<TextView>(Resource.Id.txtLbl4);
            var txtUpdate = FindViewById<TextView>(Resource.Id.txtUpdate);
            var txtThisWeekCaloriesLabel = FindViewById<TextView>(Resource.Id.txtThisWeek2);

            var txtUsername = FindViewById<TextView>(Resource.Id.txtWelcomeUser);

            progress = FindViewById<CrescentProgressBar>(Resource.Id.circularRewardPoints);
            consistencyProgress = FindViewById<CrescentProgressBar>(Resource.Id.circularConsistencyPercent);
            caloriesProgress = FindViewById<CrescentProgressBar>(Resource.Id.circularCaloriesCount);
            intimeProgress = FindViewById<CrescentProgressBar>(Resource.Id.circularInTimePercent);

            imgDallas = FindViewById<ImageView>(Resource.Id.imgDallas);
            imgRecord = FindViewById<ImageView>(Resource.Id.imgRecord);

            // Touch is disabled and the pointer is hidden (alpha 0 and transparent colour) on all
            // four rings, so they act only as progress indicators and cannot be dragged.
            progress.SetIsTouchEnabled(false);
            progress.SetPointerAlpha(0);
            progress.SetPointerColor(global::Android.Graphics.Color.Transparent);


            consistencyProgress.SetIsTouchEnabled(false);
            consistencyProgress.SetPointerAlpha(0);
            consistencyProgress.SetPointerColor(global::Android.Graphics.Color.Transparent);


            caloriesProgress.SetIsTouchEnabled(false);
            caloriesProgress.SetPointerAlpha(0);
            caloriesProgress.SetPointerColor(global::Android.Graphics.Color.Transparent);


            intimeProgress.SetIsTouchEnabled(false);
            intimeProgress.SetPointerAlpha(0);
            intimeProgress.SetPointerColor(global::Android.Graphics.Color.Transparent);

            // Shared orange used for three of the rings and for the achievement button text on
            // large screens.
            var circleColor = global::Android.Graphics.Color.ParseColor("#f1511a");

            btnStats = FindViewById<Button>(Resource.Id.btnStats);
            btnMsr = FindViewById<Button>(Resource.Id.btnMeasurement);
            btnAchi = FindViewById<Button>(Resource.Id.btnAchievement);
            btnProgPic = FindViewById<Button>(Resource.Id.btnProgPic);
            btnLeaderboard = FindViewById<Button>(Resource.Id.btnLeaderboard);
            btnViewMeasurements = FindViewById<Button>(Resource.Id.viewMeasurementButton);
            btnInfo = FindViewById<ImageButton>(Resource.Id.btnInfo);

            txtUsername.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            txtThisWeekCaloriesLabel.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtRewardNum.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            txtRewardLimit.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            rewardPointText.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtPercent.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            thisWeekCaloriesLabel.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtWtw.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtCalories.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            txtAdditionalDetails.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtIntime.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Bold);
            txtGroupName.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtInTimeDetails.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);
            txtUpdate.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.Normal);

            RunOnUiThread(() =>
			{
				txtWtw.Text = "CONSISTENCY";
                txtThisWeekCaloriesLabel.Text = "CALORIES BURNED";
                txtUpdate.Text = "UPDATE MEASUREMENTS AND\nPROGRESS PICS TO EARN MORE POINTS";
            });


            BitmapFactory.Options options = new BitmapFactory.Options();

            options.InSampleSize = 1;
            options.InScaled = false;

            // Any screen size other than Normal gets the condensed font on the buttons. The
            // achievement button then gets its image as a top compound drawable with orange text.
            // Normal screens use that image as the button background instead.
            if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
            {
                btnStats.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnMsr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnAchi.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnProgPic.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                btnLeaderboard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                txtScoreCard.SetTypeface(Session.FontAvenirNextLTPro, TypefaceStyle.BoldItalic);
                btnAchi.SetCompoundDrawablesWithIntrinsicBounds(null, ResourcesCompat.GetDrawable(this.Resources, Resource.Drawable.btnAchievement, null), null, null);
                btnAchi.SetTextColor(circleColor);
            }
            else
            {
                btnAchi.SetBackgroundResource(Resource.Drawable.btnAchievement);
                txtScoreCard.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }


            vm = (ScoreCardViewModel)this.ViewModel;

            // The reward ring uses light blue; the other three use the shared orange.
            rootLayout = FindViewById<RelativeLayout>(Resource.Id.rlScoreCardActivityRootLayout);
            var colorLightBlue = global::Android.Graphics.Color.ParseColor("#2ba9e0");
            progress.SetCircleProgressColor(colorLightBlue);
            consistencyProgress.SetCircleProgressColor(circleColor);
            caloriesProgress.SetCircleProgressColor(circleColor);
            intimeProgress.SetCircleProgressColor(circleColor);

            DisplayMetrics metrics = this.Resources.DisplayMetrics;

            // InSampleSize 4 decodes the background at a quarter of its width and height (one
            // sixteenth of the pixels), which keeps the full-screen bitmap small.
            var tmp = new BitmapFactory.Options() { InSampleSize = 4 };

            // Non-normal screens use the tacbox background and normal screens use tacLongBox,
            // matching the button styling chosen above.
            if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
            {
                using (var bmpTemp = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.tacbox, tmp))
                using (var bg = new BitmapDrawable(this.Resources, bmpTemp))
                    rootLayout.Background = bg;
            }
            else
            {
                using (var bmpTemp = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.tacLongBox, tmp))
                using (var bg = new BitmapDrawable(this.Resources, bmpTemp))
                    rootLayout.Background = bg;
            }

            // The layout stays hidden until DisplayUI has data. If DisplayUI takes its error path,
            // the layout remains invisible behind the error message.
            rootLayout.Visibility = ViewStates.Invisible;
            progress.SetProgress(0);
            PopupHelper.ShowLoadingDialog(this, "Loading");

            // GetPoints runs off the UI thread so the loading dialog keeps drawing. It fills
            // vm.Scores and vm.HasException, which later steps read.
            await System.Threading.Tasks.Task.Run(() =>
                {
                    vm.GetPoints();
                });

            PopupHelper.DismissLoadingDialog(this);

            // Checked after the fetch, which can change the flag. An unsupported version logs out
            // and closes the screen before anything is displayed.
            if (!FenveTro.MVVM.SessionContext.IsAppVersionSupported)
            {
                this.TriggerLogout();
                this.Finish();
                return;
            }

            if (!FenveTro.MVVM.SessionContext.IsVersionAlreadyChecked)
                PopupHelper.ShowRecommendVersionDialog(this);

            //Check expectation
            if (vm.HasException && FenveTro.MVVM.SessionContext.HasExpectationFailed)
            {
                await vm.Logout();
                FenveTro.MVVM.SecurityContext.Clear();
                this.Finish();
                return;
            }

            this.RunOnUiThread(() => 
            {
                // Falls back to the nickname when the name is null or empty.
                txtUsername.Text = !string.IsNullOrEmpty(FenveTro.MVVM.SecurityContext.Name) ? FenveTro.MVVM.SecurityContext.Name : FenveTro.MVVM.SecurityContext.Nickname;
                DisplayUI();
            });

            // Deep links are handled only after the scores are loaded, and each handled link
            // finishes this screen.
            if (FenveTro.MVVM.SessionContext.DeepLinkingMessageContent != null)
            {
                ProcessDeepLinking();
            }
        }

        /// <summary>
        /// Every handler attached in OnResume is removed here, so a pause/resume cycle never leaves
        /// two copies of a handler. A new EventHandler over the same method compares equal, so the
        /// removal finds the original delegate.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            if (btnStats != null)
                btnStats.Click -= new EventHandler(btnStats_Click);

            if (btnMsr != null)
                btnMsr.Click -= new EventHandler(btnMsr_Click);

            if (btnProgPic != null)
                btnProgPic.Click -= new EventHandler(btnProgPic_Click);

            if (btnAchi != null)
                btnAchi.Click -= new EventHandler(btnAchi_Click);

            if (btnLeaderboard != null)
                btnLeaderboard.Click -= new EventHandler(BtnLeaderboard_Click);

            // btnViewMeasurements shares btnMsr_Click with btnMsr.
            if (btnViewMeasurements != null)
                btnViewMeasurements.Click -= new EventHandler(btnMsr_Click);

            if (btnInfo != null)
                btnInfo.Click -= new EventHandler(btnInfo_Click);

            // Unsubscribed while paused so a background refresh cannot redraw an inactive screen.
            ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;
            System.GC.Collect();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Repeated here because OnResume also runs when the user returns from another
            // activity, not only after OnCreate.
            if (!FenveTro.MVVM.SessionContext.IsAppVersionSupported)
            {
                this.TriggerLogout();
                this.Finish();
                return;
            }

            if (!FenveTro.MVVM.SessionContext.IsVersionAlreadyChecked)
                PopupHelper.ShowRecommendVersionDialog(this);

            // The five main buttons are subscribed as a group, guarded by one null check on
            // btnStats.
            if (btnStats != null)
            {
                btnStats.Click += btnStats_Click;
                btnMsr.Click += btnMsr_Click;
                btnProgPic.Click += btnProgPic_Click;
                btnAchi.Click += btnAchi_Click;
                btnLeaderboard.Click += BtnLeaderboard_Click;
            }

            btnViewMeasurements.Click += btnMsr_Click;
            btnInfo.Click += btnInfo_Click;

            // AnimateScorecard is set by ValueAnimator_AnimationEnd before it opens the
            // claim-prize popup. On return, the reward ring is replayed against the next reward
            // target instead of the newly earned amount, and the flag is cleared so this happens
            // once. The vm.Scores checks cover the case where GetPoints has not finished yet.
            if (Session.AnimateScorecard)
            {
                if (vm.Scores != null)
                    AnimateTextView(0, (int)vm.Scores.TotalPoints, txtRewardNum);

                if (txtRewardLimit != null && vm.Scores != null)
                    txtRewardLimit.Text = "/ " + vm.Scores.NextRewardPoint.ToString("N0") + "\nPOINTS";

                if (progress != null && vm.Scores != null)
                    progress.SetMax((int)vm.Scores.NextRewardPoint);

                Session.AnimateScorecard = false;
            }

            // GoToRedeem is cleared before the prizes command runs, so a later resume does not
            // repeat the redirect.
            if (Session.GoToRedeem)
            {
                Session.GoToRedeem = false;
                //triggers redeem prize stuff
                vm.ShowPrizesBaseCommand.Execute(null);
                this.Finish();
            }
            ErrorHandling.Refresh += ErrorHandling_RefreshAsync;
        }


        /// <summary>
        /// Releases image drawables, then unhooks and disposes each animator that was created.
        /// Animators never started are still null and are skipped.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            imgRecord.SetImageDrawable(null);

            if (imgDallas != null)
            {
                imgDallas.SetImageDrawable(null);
            }

            if(valueAnimator != null)
            { 
                valueAnimator.AnimationEnd -= ValueAnimator_AnimationEnd;
                valueAnimator.Update -= ValueAnimator_Update;
                valueAnimator.Dispose();
            }

            if (valueAnimatorRankProgress != null)
            {
                valueAnimatorRankProgress.AnimationEnd -= ValueAnimatorRankProgress_AnimationEnd;
                valueAnimatorRankProgress.Update -= ValueAnimatorRankProgress_Update;
                valueAnimatorRankProgress.Dispose();
            }

            if (valueAnimatorRankTxt != null)
            {
                valueAnimatorRankTxt.AnimationEnd -= ValueAnimatorRankTxt_AnimationEnd;
                valueAnimatorRankTxt.Update -= ValueAnimatorRankTxt_Update;
                valueAnimatorRankTxt.Dispose();
            } 
            
            if (valueForCal != null)
            {
                // valueForCal and valueForCon share ValueAnimatorRest_AnimationEnd, so it is
                // removed from each animator separately.
                valueForCal.AnimationEnd -= ValueAnimatorRest_AnimationEnd;
                valueForCal.Update -= ValueAnimatorCal_Update;
                valueForCal.Dispose();
            }

            if (valueForCon != null)
            {
                valueForCon.AnimationEnd -= ValueAnimatorRest_AnimationEnd;
                valueForCon.Update -= ValueAnimatorCon_Update;
                valueForCon.Dispose();
            }
        }

        /// <summary>
        /// Raised through ErrorHandling.Refresh while the screen is resumed. It refetches on a
        /// worker thread and redraws everything through DisplayUI, restarting the animations from
        /// zero.
        /// </summary>
        async void ErrorHandling_RefreshAsync(object sender, bool e)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                vm.GetPoints();
            });

            DisplayUI();
        }

        void btnInfo_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("ScorecardInfoBtn");
            StartActivity(typeof(InfoPopupView));
        }

        /// <summary>
        /// Runs vm.ShowScorecard and closes this activity, like the other navigation buttons.
        /// </summary>
        void btnAchi_Click(object sender, EventArgs e)
        {
            vm.ShowScorecard.Execute(null);
            this.Finish();
        }

        void btnMsr_Click(object sender, EventArgs e)
        {
            vm.ShowMeasureCommand.Execute(null);
            this.Finish();
        }

        void btnStats_Click(object sender, EventArgs e)
        {
            vm.ShowStatsCommand.Execute(null);
            this.Finish();
        }

        void btnProgPic_Click(object sender, EventArgs e)
        {
            vm.ShowProgressPicsCommand.Execute(null);
            this.Finish();
        }
        void BtnLeaderboard_Click(object sender, EventArgs e)
        {
            vm.ShowLeaderboardCommand.Execute(null);
            this.Finish();
        }

        /// <summary>
        /// Marshals to the UI thread itself, so callers on any thread can use it. Every branch
        /// after the exception check dereferences vm.Scores, so it relies on GetPoints having set
        /// Scores whenever HasException is false.
        /// </summary>
        void DisplayUI()
        {
            RunOnUiThread(() =>
            {
                if (this.vm.HasException)
                {
                    ErrorHandling.ShowErrorMessage("ScoreCard", this);
                    return;
                }
                
                // The calories ring's maximum equals the calories burned, so a positive value
                // always ends with a full ring.
                caloriesProgress.SetMax(vm.Scores.CaloriesBurned);

                // Texts are reset to zero before the animations start, so a refresh never briefly
                // shows the old values.
                txtRewardNum.Text = "0";
                txtPercent.Text = "0%";
                txtCalories.Text = "0";

                rootLayout.Visibility = ViewStates.Visible;

                // Newly earned points take priority: the ring counts up to the new amount with
                // that amount as maximum, so it fills completely. At the end,
                // ValueAnimator_AnimationEnd opens the claim popup. Otherwise the ring shows
                // progress toward the next reward: for example, TotalPoints 750 with
                // NextRewardPoint 1000 ends at three quarters full.
                if(vm.Scores.NewEarnedRewardPoint > 0)
                {
                    AnimateTextView(0, (int)vm.Scores.NewEarnedRewardPoint, txtRewardNum);
                    txtRewardLimit.Text = "/" + vm.Scores.NewEarnedRewardPoint.ToString("N0") + "\nPOINTS";
                    progress.SetMax((int)vm.Scores.NewEarnedRewardPoint);
                }
                else
                {
                    AnimateTextView(0, (int)vm.Scores.TotalPoints, txtRewardNum);
                    txtRewardLimit.Text = "/" + vm.Scores.NextRewardPoint.ToString("N0") + "\nPOINTS";
                    progress.SetMax((int)vm.Scores.NextRewardPoint);
                }
          
                // The rank section is updated only for a positive rank. Otherwise its texts and
                // ring keep whatever the layout or an earlier run left there.
                if (vm.Scores.UserRank > 0)
                {
                    AnimateTextViewRankProgress(0, vm.Scores.RankPercentage, txtIntime);
                    // The rank text counts down from the size of the ranked list to the user's
                    // rank. For example, it goes from 40 to 3, so a better rank takes longer to
                    // settle.
                    AnimateTextViewRankTxt(vm.Scores.RankListCount, vm.Scores.UserRank, txtIntime);

                    txtGroupRankOrdinal.Text = vm.GetRankOrdinal(vm.Scores.UserRank);
                    txtGroupName.Text = "YOUR RANK";
                   
                    txtIntime.Text = vm.Scores.UserRank.ToString();
                    
                    counterZone = vm.Scores.RankPercentage;
                }

                AnimateTextForCal(0, vm.Scores.CaloriesBurned, txtCalories);
                AnimateTextForCon(0, vm.Scores.Consistency, txtPercent);
            });
        }


        /// <summary>
        /// All three Animate methods follow one pattern: a two-second integer animation from
        /// initialValue to finalValue. Which view changes is decided by the Update handler attached
        /// here, which writes txtRewardNum and progress.
        /// </summary>
        private void AnimateTextView(int initialValue, int finalValue, TextView textview)
        {
            valueAnimator = ValueAnimator.OfInt(initialValue, finalValue);
            valueAnimator.SetDuration(2000);
            valueAnimator.AnimationEnd += ValueAnimator_AnimationEnd;
            valueAnimator.Update += ValueAnimator_Update;
            valueAnimator.Start();
        }

        /// <summary>
        /// Drives the rank ring through ValueAnimatorRankProgress_Update.
        /// </summary>
        private void AnimateTextViewRankProgress(int initialValue, int finalValue, TextView textview)
        {
            valueAnimatorRankProgress = ValueAnimator.OfInt(initialValue, finalValue);
            valueAnimatorRankProgress.SetDuration(2000);
            valueAnimatorRankProgress.AnimationEnd += ValueAnimatorRankProgress_AnimationEnd;
            valueAnimatorRankProgress.Update += ValueAnimatorRankProgress_Update;
            valueAnimatorRankProgress.Start();
        }

        /// <summary>
        /// Drives the rank number text through ValueAnimatorRankTxt_Update.
        /// </summary>
        private void AnimateTextViewRankTxt(int initialValue, int finalValue, TextView textview)
        {
            valueAnimatorRankTxt = ValueAnimator.OfInt(initialValue, finalValue);
            valueAnimatorRankTxt.SetDuration(2000);
            valueAnimatorRankTxt.AnimationEnd += ValueAnimatorRankTxt_AnimationEnd;
            valueAnimatorRankTxt.Update += ValueAnimatorRankTxt_Update;
            valueAnimatorRankTxt.Start();
        }

        /// <summary>
        /// One shared Random provides the irregular step sizes in the timer callbacks below.
        /// </summary>
        Random randomNumber = new Random();
      
        /// <summary>
        /// Timer callback for reward points. Each tick shows the current counter and then adds a
        /// random 1 to 99 (Next's upper bound is exclusive). Once the counter reaches TotalPoints,
        /// it shows the exact total, because the last step can overshoot, and disposes timerPoints.
        /// </summary>
        void OnRun(object state)
        {
            if (counterPoints < (int)vm.Scores.TotalPoints)
            {
                RunOnUiThread(() =>
                {
                    txtRewardNum.Text = counterPoints.ToString("n0");
                    progress.SetProgress(counterPoints);
                });
                counterPoints += randomNumber.Next(1, 100);
            }
            else
            {
                RunOnUiThread(() =>
                {
                    txtRewardNum.Text = vm.Scores.TotalPoints.ToString("n0");
                    progress.SetProgress((int)vm.Scores.TotalPoints);
                });

                if (timerPoints != null)
                {
                    timerPoints.Dispose();
                    timerPoints = null;
                }

            }
        }  
        
        /// <summary>
        /// Counts downward: while counterZone is above UserRank, it shows the counter and subtracts
        /// 1 to 9. It stops without writing the final rank, so the last shown value can be up to 9
        /// above it.
        /// </summary>
        void OnZone(object state)
        {
            if (counterZone > vm.Scores.UserRank)
            {
                RunOnUiThread(() =>
                {
                    txtIntime.Text = (counterZone).ToString("N0");
                });
                counterZone -= randomNumber.Next(1, 10);
            }
            else
            {
                if (timerInzone != null)
                {
                    timerInzone.Dispose();
                    timerInzone = null;
                }

            }
        }

        /// <summary>
        /// Steps by 1 or 2 toward CaloriesBurned. When the target is zero or reached, it writes the
        /// exact value, and sets the ring only for a positive target.
        /// </summary>
        void OnCalories(object state)
        {
            if (counterCalories < vm.Scores.CaloriesBurned && vm.Scores.CaloriesBurned > 0)
            {
                RunOnUiThread(() =>
                {
                    txtCalories.Text = (counterCalories).ToString("N0");
                    caloriesProgress.SetProgress(counterCalories);
                });
               counterCalories += randomNumber.Next(1,3);
            }
            else
            {
                RunOnUiThread(() =>
                {
                    if (vm.Scores.CaloriesBurned > 0)
                    {
                        caloriesProgress.SetProgress(vm.Scores.CaloriesBurned);
                    }
                    txtCalories.Text = (vm.Scores.CaloriesBurned).ToString("N0");
                });
                if (timerCalories != null)
                {
                    timerCalories.Dispose();
                    timerCalories = null;
                }

            }
        }  
        
        /// <summary>
        /// Steps by 1 or 2 toward Consistency, then writes the exact percentage text. It does not
        /// set the ring in the final branch.
        /// </summary>
        void OnConsistency(object state)
        {
            if (counterConsis < vm.Scores.Consistency)
            {
                RunOnUiThread(() =>
                {
                    txtPercent.Text = (counterConsis).ToString("N0") + "%";
                    consistencyProgress.SetProgress(counterConsis);
                });
                counterConsis += randomNumber.Next(1, 3);
            }
            else
            {
                RunOnUiThread(() =>
                {
                    txtPercent.Text = vm.Scores.Consistency.ToString() + "%";
                });
                if (timerConsistency != null)
                {
                    timerConsistency.Dispose();
                    timerConsistency = null;
                }

            }
        }

        /// <summary>
        /// Drives the consistency text and ring through ValueAnimatorCon_Update.
        /// ValueAnimatorRest_AnimationEnd sets their final state.
        /// </summary>
        private void AnimateTextForCon(int initialValue, int finalValue, TextView textview)
        {
            valueForCon = ValueAnimator.OfInt(initialValue, finalValue);
            valueForCon.SetDuration(2000);
            valueForCon.AnimationEnd += ValueAnimatorRest_AnimationEnd;
            valueForCon.Update += ValueAnimatorCon_Update;
            valueForCon.Start();
        }

        /// <summary>
        /// Drives the calories text and ring through ValueAnimatorCal_Update, with the same shared
        /// end handler.
        /// </summary>
        private void AnimateTextForCal(int initialValue, int finalValue, TextView textview)
        {
            valueForCal = ValueAnimator.OfInt(initialValue, finalValue);
            valueForCal.SetDuration(2000);
            valueForCal.AnimationEnd += ValueAnimatorRest_AnimationEnd;
            valueForCal.Update += ValueAnimatorCal_Update;
            valueForCal.Start();
        }

        /// <summary>
        /// The text shows the raw animated value, but the ring is capped at 100. For example, a
        /// consistency of 120 reads "120%" while the ring stops full.
        /// </summary>
        private void ValueAnimatorCon_Update(object sender, AnimatorUpdateEventArgs e)
        {
            txtPercent.Text = e.Animation.GetAnimatedValue("").ToString() +  "%";
            var value = (int)e.Animation.GetAnimatedValue("");
            if(value > 100)
            {
                value = 100;
            }

            consistencyProgress.SetProgress(value);

        }

        private void ValueAnimatorCal_Update(object sender, AnimatorUpdateEventArgs e)
        {
            // The invariant culture gives comma grouping, for example 12345 becomes "12,345",
            // whatever the device locale.
            txtCalories.Text = string.Format(CultureInfo.InvariantCulture, "{0:n0}", (int)e.Animation.GetAnimatedValue(""));
            caloriesProgress.SetProgress((int)e.Animation.GetAnimatedValue(""));

        }

        /// <summary>
        /// Shared end handler for the consistency and calories animators, so it runs twice per
        /// DisplayUI. It resets both rings to their final values each time. The second check
        /// overrides the first for consistency above 100, so the ring never receives more than 100.
        /// A zero or missing value leaves that ring unchanged.
        /// </summary>
        private void ValueAnimatorRest_AnimationEnd(object sender, EventArgs e)
        {
            if (vm.Scores != null && vm.Scores.Consistency > 0)
            {
                consistencyProgress.SetProgress(vm.Scores.Consistency);
            }

            if (vm.Scores != null && vm.Scores.Consistency > 100)
            {
                consistencyProgress.SetProgress(100);
            }

            if (vm.Scores != null && vm.Scores.CaloriesBurned > 0)
            {
                caloriesProgress.SetProgress(vm.Scores.CaloriesBurned);
            }
        }

        private void ValueAnimatorRankTxt_Update(object sender, AnimatorUpdateEventArgs e)
        {
            // Same invariant-culture grouping as the calories text.
            txtIntime.Text = string.Format(CultureInfo.InvariantCulture, "{0:n0}", (int)e.Animation.GetAnimatedValue(""));
        }

        private void ValueAnimatorRankTxt_AnimationEnd(object sender, EventArgs e)
        {
            // Sets the exact rank once the count-down ends. N0 here follows the current culture,
            // unlike the invariant format used during the animation.
            txtIntime.Text = vm.Scores.UserRank.ToString("N0");
        }

        private void ValueAnimatorRankProgress_AnimationEnd(object sender, EventArgs e)
        {
            // A missing score or a non-positive percentage leaves the rank ring empty.
            if (vm.Scores != null && vm.Scores.RankPercentage > 0)
            {
                intimeProgress.SetProgress(vm.Scores.RankPercentage);
            }
            else
            {
                intimeProgress.SetProgress(0);
            }
        }

        private void ValueAnimatorRankProgress_Update(object sender, AnimatorUpdateEventArgs e)
        {
            intimeProgress.SetProgress((int)e.Animation.GetAnimatedValue(""));
        }


        private void ValueAnimator_AnimationEnd(object sender, EventArgs e)
        {
            // NewEarnedRewardPoint is zeroed before the popup opens, so a later DisplayUI shows
            // total points instead of replaying the claim. Setting AnimateScorecard makes OnResume
            // replay the total against the next reward target when the popup closes.
            if (vm.Scores != null && vm.Scores.NewEarnedRewardPoint > 0)
            {
                vm.Scores.NewEarnedRewardPoint = 0;
                Session.AnimateScorecard = true;
                StartActivity(typeof(ClaimPrizePopupView));
            }
        }

        private void ValueAnimator_Update(object sender, AnimatorUpdateEventArgs e)
        {
            txtRewardNum.Text = string.Format(CultureInfo.InvariantCulture, "{0:n0}", (int)e.Animation.GetAnimatedValue(""));
            progress.SetProgress((int)e.Animation.GetAnimatedValue(""));
        }

        /// <summary>
        /// Processes the deep linking message
        /// </summary>       
        private void ProcessDeepLinking()
        {
            // A link without a subsection is consumed and ignored.
            if (SessionContext.DeepLinkingMessageContent.Subsection == null)
            {
                SessionContext.DeepLinkingMessageContent = null;
                return;
            }

            // Matching is case-insensitive through ToLower. Each recognised subsection clears the
            // stored link before navigating, so it is not processed again. Unknown values are
            // cleared without navigating.
            switch (SessionContext.DeepLinkingMessageContent.Subsection.ToLower())
            {
                case "measurements":
                    SessionContext.DeepLinkingMessageContent = null;
                    vm.ShowMeasureCommand.Execute(null);                    
                    this.Finish();
                    break;
                case "progresspictures":
                    SessionContext.DeepLinkingMessageContent = null;
                    vm.ShowProgressPicsCommand.Execute(null);                    
                    this.Finish();
                    break;
                case "logs":
                    SessionContext.DeepLinkingMessageContent = null;
                    vm.ShowStatsCommand.Execute(null);                    
                    this.Finish();
                    break;
                case "leaderboard":
                    CheckLeaderboardDeepLink();
                    break;
                default:
                    SessionContext.DeepLinkingMessageContent = null;
                    break;
            }
        }

        private void CheckLeaderboardDeepLink()
        {
            // Keeps the stored link only when ContentDetail is "redeemprize" in any letter case,
            // and clears it otherwise. In either case it opens the leaderboard and closes this
            // screen.
            if (SessionContext.DeepLinkingMessageContent.ContentDetail == null || !SessionContext.DeepLinkingMessageContent.ContentDetail.ToLower().Equals("redeemprize"))
            {
                SessionContext.DeepLinkingMessageContent = null;
            }
            vm.ShowLeaderboardCommand.Execute(null);
            this.Finish();
        }
    }

}
