/*
 * Fills the measurements menu from a layout, keeping each row's views in a holder stored in the
 * row's Tag so recycled rows skip the lookups. The icon comes from the images array, and the name
 * is added only when a names array was given.
 */
using Android.App;
using Android.Views;
using Android.Widget;

namespace FenveTro.Android.Adapters
{
    /// <summary>
    /// The measurements menu (weight, measurements, injuries, blood pressure, blood sugar, A1C):
    /// an icon per row and, on large screens, its name. SelectedItem is the row last chosen.
    /// </summary>
    public class MeasurementsMenuAdapter : BaseAdapter
    {
        /// <summary>
        /// Static and shared by every instance: the row at this index is marked Selected each time
        /// it is drawn.
        /// </summary>
        public static int SelectedItem { get; set; }

        readonly Activity context;
        readonly int[] images;
        readonly string[] names;

        /// <summary>
        /// Without names the rows show icons only, and the text view is never looked up.
        /// </summary>
        public MeasurementsMenuAdapter(Activity context, int[] images, string[] names = null)
        {
            this.context = context;
            this.images = images;
            this.names = names;
        }

        /// <summary>
        /// The number of rows comes from images, so names, when given, must be at least as long.
        /// </summary>
        public override int Count => images.Length;

        public override Java.Lang.Object GetItem(int position) => null;

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var row = convertView;
            MeasurementsMenuViewHolder holder;
            // Only a new row is inflated. A recycled row gets its holder back from Tag.
            if (row == null)
            {
                row = context.LayoutInflater.Inflate(Resource.Layout.item_measurements_menu, parent, false);
                holder = new MeasurementsMenuViewHolder(names == null ? null : row.FindViewById<TextView>(Resource.Id.txtMeasurementsMenu), row.FindViewById<ImageView>(Resource.Id.imgMeasurementsMenu));
                row.Tag = holder;
            }
            else
            {
                holder = (MeasurementsMenuViewHolder)row.Tag;
            }
            holder.ImageView?.SetImageResource(images[position]);
            if (names != null) holder.Update(names[position], images[position]);
            // The selection is reset on every bind, so a recycled row never keeps another row's
            // selected state.
            row.Selected = position == SelectedItem;
            return row;
        }
    }
}
