// Stand-in for Mono.Android (Android.Widget.RadioGroup, DatePicker, Android.App.DatePickerDialog): pickers hold their values and raise their events.
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Widget
{
    public class RadioGroup : LinearLayout
    {
        bool settling;
        public RadioGroup(Context context) : base(context) { Orientation = Orientation.Vertical; }
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public int CheckedRadioButtonId { get; private set; } = -1;

        /// <summary>
        /// The button's Id is used as it stands, unlike Android, which gives a child radio button
        /// that has no id a generated one.
        /// </summary>
        public override void AddView(View child, int index, ViewGroup.LayoutParams lp)
        {
            base.AddView(child, index, lp);
            if (!(child is RadioButton rb)) return;
            if (rb.Checked) Settle(rb.Id);
            // This handler is never detached here, whereas Android drops its listener from a
            // button that leaves the group.
            rb.CheckedChange += (s, e) => { if (e.IsChecked && !settling) Settle(rb.Id); };
        }

        public void Check(int id)
        {
            if (id != -1 && id == CheckedRadioButtonId) return;
            if (id == -1) { ClearCheck(); return; }
            if (FindViewById(id) is RadioButton rb && !rb.Checked) rb.Checked = true; else Settle(id);
        }

        public void ClearCheck()
        {
            settling = true;
            try { for (int i = 0; i < ChildCount; i++) if (GetChildAt(i) is RadioButton r) r.Checked = false; }
            finally { settling = false; }
            if (CheckedRadioButtonId == -1) return;
            CheckedRadioButtonId = -1;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(-1));
        }

        void Settle(int id)
        {
            settling = true;
            try { for (int i = 0; i < ChildCount; i++) if (GetChildAt(i) is RadioButton r && r.Id != id) r.Checked = false; }
            finally { settling = false; }
            if (CheckedRadioButtonId == id) return;
            CheckedRadioButtonId = id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(id));
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }
            public int CheckedId { get; }
        }
    }

    // The device sets it with `type datePicker yyyy-MM-dd`; a test may call UpdateDate on the main loop.
    public class DatePicker : FrameLayout
    {
        DateTime date = DateTime.Today;
        public DatePicker(Context context) : base(context) { }
        public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<DateChangedEventArgs> DateChanged;
        public int Year => date.Year;
        public int Month => date.Month - 1;
        public int DayOfMonth => date.Day;
        public DateTime DateTime { get => date; set => UpdateDate(value.Year, value.Month - 1, value.Day); }
        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            var d = new DateTime(year, 1, 1).AddMonths(month).AddDays(dayOfMonth - 1);
            if (d == date) return;
            date = d;
            DateChanged?.Invoke(this, new DateChangedEventArgs(d.Year, d.Month - 1, d.Day));
        }
        internal override string DumpText => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        internal override bool SetTypedText(string text)
        {
            var d = DateTime.ParseExact(text.Trim(), new[] { "yyyy-MM-dd", "yyyy-M-d", "M/d/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
            UpdateDate(d.Year, d.Month - 1, d.Day);
            return true;
        }

        public class DateChangedEventArgs : EventArgs
        {
            public DateChangedEventArgs(int year, int monthOfYear, int dayOfMonth) { Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
        }
    }
}

namespace Android.App
{
    public class DatePickerDialog : AlertDialog
    {
        internal const int DatePickerId = 0x01020500;
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            DatePicker = new DatePicker(context) { Id = DatePickerId };
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
            // The button labels are fixed English text here, while Android takes them from its
            // localized system strings.
            Controller.Apply(new AlertSpec
            {
                Context = context,
                View = DatePicker,
                Positive = ("OK", (s, e) => callBack?.Invoke(this, new DateSetEventArgs(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth))),
                Negative = ("Cancel", (s, e) => Cancel()),
            });
        }
        public DatePicker DatePicker { get; }
        public void UpdateDate(int year, int month, int dayOfMonth) => DatePicker.UpdateDate(year, month, dayOfMonth);

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth) { View = view; Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
            public DatePicker View { get; }
            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, MonthOfYear + 1, DayOfMonth);
        }
    }
}
