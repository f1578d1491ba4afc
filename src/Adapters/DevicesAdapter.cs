/*
 * Two small adapters that show one name per row in a plain TextView, reusing the recycled view
 * when it is one. DevicesAdapter lists Bluetooth devices, and CustomSpinnerAdapter lists cached
 * custom workout types.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Plugin.BLE.Abstractions.Contracts;

namespace FenveTro.Android.Adapters
{
    /// <summary>The heart rate monitors a scan found, one row a device, by name.</summary>
    public class DevicesAdapter : BaseAdapter<IDevice>
    {
        readonly Context context;

        public DevicesAdapter(Context context, List<IDevice> devices)
        {
            this.context = context;
            // The caller's list is kept by reference, not copied. A null list becomes an empty
            // one, so Count is 0.
            Items = devices ?? new List<IDevice>();
        }

        public List<IDevice> Items { get; }

        public override IDevice this[int position] => Items[position];
        public override int Count => Items.Count;
        public override long GetItemId(int position) => position;
        /// <summary>
        /// Returns the device's name, not the device; the this[] indexer gives the IDevice itself.
        /// </summary>
        public override Java.Lang.Object GetItem(int position) => Items[position].Name;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(context);
            view.Text = Items[position].Name;
            return view;
        }
    }

    /// <summary>The custom workout types on the summary; row 0 adds a new type. GetItem is the name, GetItemId the type's id.</summary>
    public class CustomSpinnerAdapter : BaseAdapter<MVVM.Database.WorkoutTypesCache>
    {
        readonly Context context;
        readonly List<MVVM.Database.WorkoutTypesCache> items;

        public CustomSpinnerAdapter(Context context, IEnumerable<MVVM.Database.WorkoutTypesCache> types)
        {
            this.context = context;
            // Copies the types into a new list, so later changes to the source are not seen. Null
            // gives an empty list.
            items = new List<MVVM.Database.WorkoutTypesCache>(types ?? new MVVM.Database.WorkoutTypesCache[0]);
        }

        public override MVVM.Database.WorkoutTypesCache this[int position] => items[position];
        public override int Count => items.Count;
        /// <summary>
        /// Returns the type's own Id rather than its position, so selection handlers receive the
        /// workout type id.
        /// </summary>
        public override long GetItemId(int position) => items[position].Id;
        public override Java.Lang.Object GetItem(int position) => items[position].Name;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(context);
            view.Text = items[position].Name;
            return view;
        }
    }
}
