/*
 * Holds a category row's text view and checkbox, plus optional up and down buttons, so an adapter
 * can reuse a row and refill it through Update.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace FenveTro.Android.Adapters
{
    public class CategoryListViewHolder : Java.Lang.Object
    {
        public CheckBox Check { get; set; }
        public TextView TextView { get; private set; }
        public View BtnUp { get; private set; }
        public View BtnDown { get; private set; }
        private static readonly Color blue = Color.ParseColor("#2ba9e0");
        public CategoryListViewHolder(TextView textView, CheckBox chk, View btnUp = null, View btnDown = null)
        {
            TextView = textView;
            Check = chk;
            BtnUp = btnUp;
            BtnDown = btnDown;
            // The font and blue colour are set once here, so Update only has to change the text
            // and the check state.
            TextView.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            TextView.SetTextColor(blue);
        }

        public void Update(string name, bool isActive)
        {
            TextView.Text = name;
            Check.Checked = isActive;
        }
    }
}
