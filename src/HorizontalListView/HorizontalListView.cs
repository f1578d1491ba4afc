/*
 * Handler signature for screen-change events, marked to be kept by the linker.
 */
namespace HorizontalListView
{
    [Android.Runtime.PreserveAttribute]
    public delegate void ScreenChangedEventHandler(object sender, ScreenChangedEventArgs e);
}
