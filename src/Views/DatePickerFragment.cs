/*
 * Shows an Android date picker dialog in one of two modes, chosen by the constructor. In
 * view-model mode, the picked date is written into a ProfileViewModel and, when loaded, its
 * UserProfile. In callback mode, the date goes to an ok action and cancellation to an optional
 * cancel action. OnCreateDialog seeds the dialog, OnDateSet routes the result and OnCancel reports
 * cancellation.
 */
using System;
using Android.App;
using Android.OS;
using AndroidX.Fragment.App;
using FenveTro.MVVM.ViewModels;
using Android.Text;
using FFImageLoading;
using Android.Content;
using Android.Graphics;

namespace FenveTro.Android.Views
{
    public class DatePickerFragment : AndroidX.Fragment.App.DialogFragment
    {
        readonly ProfileViewModel profileVM;

        string title;

        Action<DateTime> callbackOk;
        Action callbackCancel;

        public int YearValue { get; set; }
        public int MonthValue { get; set; }
        public int DayValue { get; set; }

        public DatePickerFragment(string title, Action<DateTime> callbackOk, Action callbackCancel = null)
        {
            this.title = title;

            this.callbackOk = callbackOk;
            this.callbackCancel = callbackCancel;
        }

        public DatePickerFragment(ProfileViewModel vm)
        {
            profileVM = vm;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            Java.Util.Calendar c = Java.Util.Calendar.Instance;

            // Without a loaded profile, the dialog opens on today's month and day in 1990.
            int year = 1990;
            int month = c.Get(Java.Util.CalendarField.Month);
            int day = c.Get(Java.Util.CalendarField.DayOfMonth);

            if(profileVM?.UserProfile != null)
            {
                year = profileVM.UserProfile.Birthdate.Year;
                // Birthdate.Month runs 1–12 but DatePickerDialog takes 0–11, so March (3) is
                // passed as 2.
                month = profileVM.UserProfile.Birthdate.Month - 1;
                day = profileVM.UserProfile.Birthdate.Day;
            }

            return new DatePickerDialog(Activity, OnDateSet, year, month, day);
        }

        void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            if (profileVM != null)
            {
                profileVM.Birthdate = e.Date;
                // UserProfile may not be loaded yet; then only the view model's birthdate is set.
                if (profileVM.UserProfile == null)
                    return;
                profileVM.UserProfile.Birthdate = profileVM.Birthdate;
                var month = profileVM.Birthdate.Month;
                var day = profileVM.Birthdate.Day;
                var year = profileVM.Birthdate.Year;

                // Builds an unpadded month/day/year string, e.g. 7/4/1990.
                profileVM.UserProfile.BirthDateStr = month.ToString() + "/" + day.ToString() + "/" + year.ToString();
            }
            else
            {
                // In callback mode only; the view-model constructor leaves both callbacks null.
                callbackOk?.Invoke(e.Date);
            }
        }

        public override void OnCancel(IDialogInterface dialog)
        {
            base.OnCancel(dialog);
            // Null in view-model mode, so cancelling there only closes the dialog.
            callbackCancel?.Invoke();
        }
    }
}
