/*
 * Backs an Android list of workout entries and always puts a "WORKOUT SUMMARY" row with Id 0 ahead
 * of any supplied entries. GetView reuses rows through a view holder kept in the view's Tag. It
 * highlights the row at the static SelectedItem, choosing the background by IsPhoneLayout.
 * RemoveItem drops an entry, refreshes the list and moves the selection to a neighbouring row.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Views;
using FenveTro.MVVM.Models;
using Java.Lang;

namespace FenveTro.Android.Adapters
{
    public class WorkoutStatsListAdapter : BaseAdapter<WorkoutEntryModel>
    {
        private readonly List<WorkoutEntryModel> workouts;
        private readonly LayoutInflater inflater;
        /// <summary>
        /// Static, so every instance of this adapter shares one selection; it is a row position
        /// that counts the summary row as position 0.
        /// </summary>
        public static int SelectedItem { get; set; }
        public static bool IsPhoneLayout { get; set; }

        public WorkoutStatsListAdapter(Context context, List<WorkoutEntryModel> model)
        {
            // The summary row always sits at position 0, so supplied entries start at position 1;
            // a null model leaves only this row.
            workouts = new List<WorkoutEntryModel>()
            {
                new WorkoutEntryModel
                {
                    Id = 0,
                    Name = "WORKOUT SUMMARY",
                }
            };
            if (model != null) workouts.AddRange(model);
            inflater = (LayoutInflater)context.GetSystemService("layout_inflater");
        }

        public override int Count => workouts.Count;

        public override Object GetItem(int position)
        {
            // Returns the entry's Id rather than the entry itself; use the indexer to get the
            // model.
            return workouts[position].Id;
        }

        public override long GetItemId(int position)
        {
            return workouts[position].Id;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            StatsListViewHolder viewHolder;
            View view;
            // Inflates and builds a holder only when there is no recycled row; otherwise the
            // holder stored in Tag is reused.
            if (convertView == null)
            {
                view = inflater.Inflate(Resource.Layout.list_item_graph_stats, parent, false);
                viewHolder = new StatsListViewHolder(view.FindViewById<TextView>(Resource.Id.tvName), view.FindViewById<TextView>(Resource.Id.tvDate));
                view.Tag = viewHolder;
            }
            else
            {
                view = convertView;
                viewHolder = (StatsListViewHolder)view.Tag;
            }

            var item = workouts[position];
            viewHolder.Update(item.Name, item.FormattedCompletedOn, item.Id);

            if (position == SelectedItem)
            {
                if (!IsPhoneLayout)
                {
                    view.SetBackgroundResource(Resource.Drawable.listviewselection_background);
                }
                else
                {
                    view.SetBackgroundResource(Resource.Drawable.selectedworkoutitem);
                }
                viewHolder.TextView.SetTextColor(Color.Black);
            }
            else
            {
                viewHolder.TextView.SetTextColor(Color.White);
                // Disposes the old background before it is replaced with transparent.
                if (view.Background != null) view.Background.Dispose();
                view.SetBackgroundResource(global::Android.Resource.Color.Transparent);
            }
            return view;
        }

        public override WorkoutEntryModel this[int position] => workouts[position];

        public bool RemoveItem(int workoutPosition)
        {
            workouts.RemoveAt(workoutPosition);
            NotifyDataSetChanged();
            // With 4 rows, removing position 3 leaves Count 3, so the selection moves to 2, the
            // new last row; removing position 1 keeps the selection at 1, now the following entry.
            if (workoutPosition == workouts.Count) SelectedItem = workouts.Count - 1;
            else SelectedItem = workoutPosition;
            // Returns true while any row beyond the summary row remains.
            if (workouts.Count > 1) return true;
            return false;
        }
    }
}
