/*
 * Lists the names of a fixed set of default workout programs. Each row is inflated from the
 * white-text spinner layout, and its SpinnerItemsViewHolder is cached in the view's Tag so
 * recycled views skip the FindViewById lookups.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM.Models;
using System.Collections.Generic;
using System.Linq;

namespace FenveTro.Android.Adapters
{
    public class ChangeProgramListAdapter : BaseAdapter
    {
        private readonly DefaultWorkoutProgramModel[] items;
        private readonly LayoutInflater inflater;

        public ChangeProgramListAdapter(Context context, List<DefaultWorkoutProgramModel> list)
        {
            // The list is copied into an array, so the adapter does not see later changes to the
            // caller's list.
            items = list.ToArray();
            inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            SpinnerItemsViewHolder holder;
            View v;
            if (convertView == null)//no view to re-use, create new
            {
                v = inflater.Inflate(Resource.Layout.spinner_item_white_text, null);
                holder = new SpinnerItemsViewHolder(v.FindViewById<TextView>(Resource.Id.WorkoutItem), v.FindViewById<ImageView>(Resource.Id.ivTvaMenu), isInfinite: false);
                v.Tag = holder;
            }
            else
            {
                v = convertView;
                holder = (SpinnerItemsViewHolder)v.Tag;
            }
            holder.Update(items[position].Name);
            return v;
        }

        public override int Count => items.Count();
        /// <summary>
        /// GetItem returns only the name, while GetItemId returns the model's Id.
        /// </summary>
        public override Java.Lang.Object GetItem(int position) => items[position].Name;
        public override long GetItemId(int position) => items[position].Id;
    }
}
