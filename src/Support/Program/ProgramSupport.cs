using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM.Models;

namespace FenveTro.Android.Adapters
{
    /// <summary>
    /// A list whose rows the user moves: a long press on a row picks it up, and as the finger
    /// passes over the next row up or down the adapter (IDraggableListAdapter) swaps the two.
    /// Rows of passed days (MyProgramListViewHolder's tags) neither move nor take a row.
    /// </summary>
    public class DraggableListView : ListView
    {
        const int LongPressMs = 500;
        int downPosition = InvalidPosition, pressCount;
        float downY;
        bool dragging;

        public DraggableListView(Context context) : base(context) { }
        public DraggableListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public DraggableListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public override bool OnTouchEvent(MotionEvent e)
        {
            var adapter = Adapter as IDraggableListAdapter;
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    downY = e.GetY();
                    downPosition = PointToPosition((int)e.GetX(), (int)downY);
                    if (adapter == null || !Movable(downPosition) || IsTagged(GetChildAt(downPosition), Resource.Id.isLocked)) return false;
                    int press = ++pressCount;
                    PostDelayed(() =>
                    {
                        if (press != pressCount) return;
                        dragging = true;
                        adapter.mMobileCellPosition = downPosition;
                    }, LongPressMs);
                    return true;
                case MotionEventActions.Move:
                    if (!dragging)
                    {
                        // A finger that moves before the long press scrolls rather than drags.
                        if (Math.Abs(e.GetY() - downY) > 8 * Resources.DisplayMetrics.Density) pressCount++;
                        return true;
                    }
                    int over = PointToPosition((int)e.GetX(), (int)e.GetY());
                    int from = adapter.mMobileCellPosition;
                    if (over != InvalidPosition && over != from && from >= 0 && from < Count)
                    {
                        int to = from + Math.Sign(over - from);
                        if (Movable(to)) adapter.SwapItems(from, to);
                    }
                    return true;
                default:
                    pressCount++;
                    if (dragging && adapter != null) adapter.mMobileCellPosition = int.MinValue;
                    dragging = false;
                    return true;
            }
        }

        // A row of a day gone by stays where it is; a rest day (locked) takes a workout but is not picked up.
        bool Movable(int position)
        {
            var row = position == InvalidPosition ? null : GetChildAt(position);
            return row != null && !IsTagged(row, Resource.Id.isPassed);
        }

        static bool IsTagged(View row, int key) => row.GetTag(key) is Java.Lang.Object tag && (bool)tag;
    }
}

namespace FenveTro.Android.Support.Program
{
    /// <summary>The workouts to add in the week pop-up, by title; the row id is the video's id.</summary>
    public class DialogListAdapter : BaseAdapter
    {
        readonly Activity context;
        readonly VideoResult[] items;

        public DialogListAdapter(Activity context, IEnumerable<VideoResult> videos)
        {
            this.context = context;
            items = (videos ?? Enumerable.Empty<VideoResult>()).ToArray();
        }

        public override int Count => items.Length;
        public override Java.Lang.Object GetItem(int position) => items[position].Title;
        public override long GetItemId(int position) => items[position].Id;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var v = convertView ?? context.LayoutInflater.Inflate(Resource.Layout.spinner_item_white_text, parent, false);
            v.FindViewById<TextView>(Resource.Id.WorkoutItem).Text = items[position].Title?.ToUpperInvariant();
            return v;
        }
    }
}

namespace HorizontalListView
{
    /// <summary>The screen a horizontal list scrolled to.</summary>
    public class ScreenChangedEventArgs : EventArgs
    {
        public int Screen { get; set; }
    }
}

// Namespaces the week pop-up names in its usings; the calendar work itself is in BaseOActivity and CalendarHelper.
// (FenveTro.Android.Support.Calendar is left out: CalendarHelper, in FenveTro.Android.Support, uses Calendar as a type.)
namespace FenveTro.Android.Support.Extensions { static class ExtensionsNamespace { } }
namespace FenveTro.MVVM.Database.User { static class UserDatabaseNamespace { } }
namespace FenveTro.MVVM.Database.User.Models { static class UserDatabaseModelsNamespace { } }
namespace FenveTro.MVVM.ViewModels.Base { static class ViewModelsBaseNamespace { } }

namespace FenveTro.Android.Adapters
{
    /// <summary>Row holder of a drop-down list: the name, and the menu arrow hidden unless the list repeats (isInfinite).</summary>
    public class SpinnerItemsViewHolder : Java.Lang.Object
    {
        public TextView Text { get; }
        public ImageView Icon { get; }

        public SpinnerItemsViewHolder(TextView text, ImageView icon, bool isInfinite)
        {
            Text = text;
            Icon = icon;
            if (Icon != null) Icon.Visibility = isInfinite ? ViewStates.Visible : ViewStates.Gone;
            Text.SetTypeface(Session.FontDcc, global::Android.Graphics.TypefaceStyle.Normal);
        }

        public void Update(string name) => Text.Text = name;
    }
}
