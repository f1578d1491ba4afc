/*
 * Builds each side menu row in code from three parallel arrays that share one index: a normal
 * icon, a pressed icon and a title. A recycled row is emptied and filled again on every GetView
 * call.
 */
using Android.App;
using Android.Views;
using Android.Widget;

namespace FenveTro.Android.Adapters
{
    /// <summary>
    /// The side menu's rows: an icon and a title each. The row at SelectedMenu shows its pressed
    /// icon; SelectedMenu is shared by every screen's side menu.
    /// </summary>
    public class CustomAdapter : BaseAdapter
    {
        /// <summary>
        /// Static, so changing it affects the next drawing of every menu. A list shows the change
        /// only once its rows are drawn again.
        /// </summary>
        public static int SelectedMenu { get; set; }

        private readonly Activity context;
        private readonly int[] images;
        private readonly int[] imagesPressed;
        private readonly string[] titles;

        public CustomAdapter(Activity context, int[] images, int[] imagesPressed, string[] titles)
        {
            this.context = context;
            this.images = images;
            this.imagesPressed = imagesPressed;
            this.titles = titles;
        }

        /// <summary>
        /// The number of rows comes from titles, so both image arrays must be at least as long as
        /// titles.
        /// </summary>
        public override int Count => titles.Length;

        public override Java.Lang.Object GetItem(int position) => null;

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row is reused, and its old icon and title are removed before the new ones
            // are added.
            var row = convertView as LinearLayout ?? new LinearLayout(context) { Orientation = Orientation.Horizontal };
            row.RemoveAllViews();
            var icon = new ImageView(context);
            icon.SetImageResource(position == SelectedMenu ? imagesPressed[position] : images[position]);
            row.AddView(icon);
            row.AddView(new TextView(context) { Text = titles[position] });
            return row;
        }
    }
}
