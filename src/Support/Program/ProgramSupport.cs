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
    /// A list whose rows the user moves: MoveItem walks the row from one place to another one
    /// step at a time, so the adapter (IDraggableListAdapter) swaps each pair as a drag would.
    /// </summary>
    public class DraggableListView : ListView
    {
        public DraggableListView(Context context) : base(context) { }
        public DraggableListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public DraggableListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public void MoveItem(int from, int to)
        {
            if (!(Adapter is IDraggableListAdapter adapter) || from == to) return;
            int step = to > from ? 1 : -1;
            for (int i = from; i != to; i += step)
            {
                adapter.mMobileCellPosition = i;
                adapter.SwapItems(i, i + step);
            }
        }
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
