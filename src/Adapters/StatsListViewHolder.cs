using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace FenveTro.Android.Adapters
{
    /// <summary>Row holder of the workout stats list: the workout's name and the day it was done (none for the summary row, Id 0).</summary>
    public class StatsListViewHolder : Java.Lang.Object
    {
        public TextView TextView { get; }
        public TextView DateView { get; }

        public StatsListViewHolder(TextView name, TextView date)
        {
            TextView = name;
            DateView = date;
            TextView.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
        }

        public void Update(string name, string completedOn, int id)
        {
            TextView.Text = name;
            if (DateView == null) return;
            DateView.Text = id == 0 ? "" : completedOn;
            DateView.Visibility = id == 0 ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
