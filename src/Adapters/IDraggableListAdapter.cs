/*
 * Contract for list adapters that track a moving cell position and swap items.
 */
using System.Linq;

namespace FenveTro.Android.Adapters
{
    public interface IDraggableListAdapter
    {
        int mMobileCellPosition { get; set; }
        void SwapItems(int from, int to);
    }
}
