/*
 * Binds one row of a weekly workout program list. Update stores the item and works out today's
 * week of the program and weekday from the creation date. It then fills the labels and picks the
 * bar and progress images from that position and the item's completion value. The helper methods
 * read the fields Update sets first, so they only hold once that calculation has run. Locked,
 * passed and completed states are also written to the cell as view tags.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using Xamarin.Essentials;

namespace FenveTro.Android.Adapters
{
    public class MyProgramListViewHolder : Java.Lang.Object
    {
        public View cell;
        public TextView txtWeekId;
        public TextView txtOrdinal;
        public TextView textView1;
        public TextView textView2;
        public FrameLayout frameLayout1;
        public ImageView imageView1;
        public ImageView imageView2;
        public ImageView imageView3;
        public ImageView ivDrag;
        public Button btnDetails;
        private ProgramListVideoModel programListVideoModel;
        private DateTime programStartedOn;
        private int currentWeekNumber;
        private int currentDayInWeek;
        private bool isPassed;
        public static bool Completed;

        public MyProgramListViewHolder(View cell)
        {
            this.cell = cell;
            txtWeekId = cell.FindViewById<TextView>(Resource.Id.txtWeekId);
            txtOrdinal = cell.FindViewById<TextView>(Resource.Id.txtOrdinal); ;
            textView1 = cell.FindViewById<TextView>(Resource.Id.textView1);
            textView2 = cell.FindViewById<TextView>(Resource.Id.textView2);
            frameLayout1 = cell.FindViewById<FrameLayout>(Resource.Id.frameLayout1);
            imageView1 = cell.FindViewById<ImageView>(Resource.Id.imageView1);
            imageView2 = cell.FindViewById<ImageView>(Resource.Id.imageView2);
            imageView3 = cell.FindViewById<ImageView>(Resource.Id.imageView3);
            btnDetails = cell.FindViewById<Button>(Resource.Id.btnDetails);
            ivDrag = cell.FindViewById<ImageView>(Resource.Id.ivDrag);
        }

        public void Update(ProgramListVideoModel item)
        {

            programListVideoModel = item;
            programStartedOn = item.ProgramCreatedOn;
            DateTime now = DateTime.Now;
            // Weeks run Sunday to Saturday. Example: the program started on a Wednesday (DayOfWeek
            // 3) and today is five days later. diffInDays is 5 and weekdaySum is 8, so
            // currentDayInWeek is 1 (Monday). The week number is 0 + 1, then rises to 2 because
            // the sum went past Saturday.
            int diffInDays = (now.Date - programStartedOn.Date).Days;
            int weekdaySum = diffInDays % 7 + (int)programStartedOn.DayOfWeek;
            currentDayInWeek = weekdaySum % 7;
            currentWeekNumber = (int)(diffInDays / 7) + 1;
            if (weekdaySum > 6)
            {
                currentWeekNumber++;
            }

            // This must follow the week calculation, because IsDayPassed compares against the
            // values just computed.
            isPassed = IsDayPassed(item.Day, item.WeekNumber, currentWeekNumber, currentDayInWeek);

            txtWeekId.Text = item.WeekId.ToString();
            txtOrdinal.Text = item.Ordinal.ToString();
            textView1.Text = CalculateDayOfWeek(item.Day);
            textView2.Text = item.VideoName;
            frameLayout1.Visibility = item.Ordinal > 0 ? ViewStates.Gone : ViewStates.Visible;
            imageView1.SetImageBitmap(GetBarBackground(item));
            imageView2.SetImageBitmap(GetBarBackground(item));
            imageView3.SetImageBitmap(GetProgressPicBitmap(item));
            imageView3.Visibility = IsProgPicVisible(item) ? ViewStates.Visible : ViewStates.Gone;

            // This overwrites the isLocked tag that IsDayPassed just set, so the final lock state
            // depends only on whether the item has a video.
            cell.SetTag(Resource.Id.isLocked, !item.VideoId.HasValue);
            cell.SetTag(Resource.Id.isPassed, isPassed);
            // Removing the handler before adding it stops a recycled holder from stacking
            // duplicate click handlers. On TV no handler is attached and the drag handle is
            // hidden.
            if (DeviceInfo.Idiom != DeviceIdiom.TV)
            {
                btnDetails.Click -= BtnDetails_Click;
                btnDetails.Click += BtnDetails_Click;
            }
            else
            {
                ivDrag.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Orange marks today's row in the current week. Otherwise grey is used when IsCompleted is
        /// -1 and blue for any other value, each with a locked variant when the day has passed and
        /// the item is being edited.
        /// </summary>
        private Bitmap GetBarBackground(ProgramListVideoModel vidModel)
        {
            if (IsCurrentDay(vidModel.Day, DateTime.Now) && vidModel.WeekNumber == currentWeekNumber)
            {
                return Session.OrangeLine;
            }

            if (vidModel.IsCompleted == -1)
            {
                if (isPassed && vidModel.IsEditing)
                {
                    return Session.GreyLargeLocked;
                }
                return Session.GreyLarge;
            }

            if (isPassed && vidModel.IsEditing)
            {
                return Session.BlueLargeLocked;
            }
            return Session.BlueLarge;


        }

        private bool IsCurrentDay(int dayOfWeek, DateTime now)
        {
            // Uses DayOfWeek numbering, where Sunday is 0 and Saturday is 6.
            return (int)now.DayOfWeek == dayOfWeek;
        }

        /// <summary>
        /// Besides choosing the image, this records on the cell whether the item counts as
        /// completed. Values 1 and 2 do; weekly guides and every other value do not.
        /// </summary>
        private Bitmap GetProgressPicBitmap(ProgramListVideoModel vidModel)
        {
            if (vidModel.IsWeeklyGuide)
            {
                cell.SetTag(Resource.Id.isCompleted, false);
                return null;
            }

            if (vidModel.IsCompleted == 1)
            {
                cell.SetTag(Resource.Id.isCompleted, true);
                return Session.PartiallyCompleted;
            }

            if (vidModel.IsCompleted == 2)
            {
                cell.SetTag(Resource.Id.isCompleted, true);
                return Session.Completed;
            }

            cell.SetTag(Resource.Id.isCompleted, false);
            return Session.Missed;
        }

        /// <summary>
        /// The image is hidden for weekly guides, for IsCompleted -1, and for first-week days
        /// before the weekday the program started. A day that has not passed shows it only if it is
        /// today and IsCompleted is not 0; any passed day shows it.
        /// </summary>
        private bool IsProgPicVisible(ProgramListVideoModel vidModel)
        {

            if (vidModel == null || vidModel.IsWeeklyGuide || vidModel.IsCompleted == -1)
            {
                return false;
            }


            if (currentWeekNumber == 1 && (int)programStartedOn.DayOfWeek > vidModel.Day)
            {
                return false;
            }

            if (!isPassed)
            {
                if (vidModel.Day == currentDayInWeek && vidModel.IsCompleted != 0)
                {
                    return true;
                }
                return false;
            }

            return true;

        }

        private void BtnDetails_Click(object sender, EventArgs e)
        {
            ShowWorkoutDetail(programListVideoModel);
        }

        public static void ShowWorkoutDetail(ProgramListVideoModel item)
        {
            // Weekly guides go through a new WorkoutsViewModel, with -1 as the selected id when
            // the item has no video; other items run their own detail command.
            if (item.IsWeeklyGuide)
            {
                var alertVM = new WorkoutsViewModel()
                {
                    SelectedVideoId = item.VideoId ?? -1,
                };
                alertVM.ShowWeeklyGuideDetail.Execute(null);
            }
            else
            {
                item.ShowWorkoutDetail.Execute(null);
            }
        }

        private string CalculateDayOfWeek(int day)
        {
            // Maps DayOfWeek numbers to one-letter labels, so Sunday and Saturday both give S, and
            // Tuesday and Thursday both give T. Values outside 0 to 6 give an empty string.
            string res = "";
            switch (day)
            {
                case 0:
                case 6:
                    res = "S";
                    break;
                case 1:
                    res = "M";
                    break;
                case 2:
                case 4:
                    res = "T";
                    break;
                case 3:
                    res = "W";
                    break;
                case 5:
                    res = "F";
                    break;
                default:
                    break;
            }
            return res;
        }

        private bool IsDayPassed(int day, int weekNumber, int currentWeekNumber, int currentDayInWeek)
        {
            // A day has passed when its week is earlier, or when it is in the same week on an
            // earlier weekday; today itself has not passed.
            bool result = (weekNumber < currentWeekNumber || (weekNumber == currentWeekNumber && day < currentDayInWeek));
            cell.SetTag(Resource.Id.isLocked, result);
            cell.SetTag(Resource.Id.isPassed, result);
            return result;
        }



    }
}
