/*
 * Touches RecyclerView click, long-click and ItemsSource members with empty handlers so the linker
 * sees them used and keeps them for binding.
 */
namespace FenveTro.Android
{
    public class LinkerPleaseInclude
    {
        public void Include(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder viewHolder, MvvmCross.DroidX.RecyclerView.MvxRecyclerView recyclerView)
        {
            viewHolder.ItemView.Click += (sender, args) => { }; 
            viewHolder.ItemView.LongClick += (sender, args) => { };
            recyclerView.ItemsSource = null;
            recyclerView.Click += (sender, args) => { };
        }
    }
}
