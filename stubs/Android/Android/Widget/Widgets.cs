// Stand-in for Mono.Android (Android.Widget: ImageView, ProgressBar, adapter views, adapters, Toast).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Drawable Drawable { get; private set; }
        public virtual void SetImageResource(int resId) => Drawable = resId == 0 ? null : Drawable.FromResource(resId);
        public virtual void SetImageDrawable(Drawable drawable) => Drawable = drawable;
        public virtual void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(Resources, bm);
        public virtual void SetImageURI(Android.Net.Uri uri) => Drawable = uri == null ? null : new BitmapDrawable(uri.ToString());
        ScaleType scaleType = ScaleType.FitCenter;
        public ScaleType GetScaleType() => scaleType;
        public void SetScaleType(ScaleType scaleType) => this.scaleType = scaleType;
        bool adjustViewBounds;
        public void SetAdjustViewBounds(bool adjustViewBounds) => this.adjustViewBounds = adjustViewBounds;
        public enum ScaleType { Matrix = 0, FitXy = 1, FitStart = 2, FitCenter = 3, FitEnd = 4, Center = 5, CenterCrop = 6, CenterInside = 7 }
        public void SetColorFilter(Color color) { }
        public void ClearColorFilter() { }
        internal override void ApplyAttributes(IDictionary<string, string> a)
        {
            if (a.TryGetValue("src", out var s)) { var id = ResourceTable.Resolve(s); if (id != 0) Drawable = Drawable.FromResource(id); }
        }
        internal override string DumpImage => Drawable?.Describe();
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        /// <summary>
        /// Progress is stored as given, while Android clamps it to the range from Min to Max.
        /// </summary>
        public virtual int Progress { get; set; }
        public virtual int Max { get; set; } = 100;
        public virtual int Min { get; set; }
        public bool Indeterminate { get; set; }
        public void SetProgress(int progress, bool animate) => Progress = progress;
    }

    public interface IListAdapter : IAdapter { }
    public interface ISpinnerAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        readonly List<DataSetObserver> observers = new List<DataSetObserver>();
        protected BaseAdapter() { }
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual void NotifyDataSetChanged() { foreach (var o in observers.ToList()) o.OnChanged(); }
        public void NotifyDataSetInvalidated() { foreach (var o in observers.ToList()) o.OnInvalidated(); }
        /// <summary>
        /// A duplicate registration is ignored and unregistering an unknown observer does nothing,
        /// whereas Android throws IllegalStateException for both; the notify methods above go in
        /// registration order over a copy, while Android walks its observers from last to first.
        /// </summary>
        public void RegisterDataSetObserver(DataSetObserver observer) { if (!observers.Contains(observer)) observers.Add(observer); }
        public void UnregisterDataSetObserver(DataSetObserver observer) => observers.Remove(observer);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => null;
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        internal abstract IAdapter RawAdapter { get; }
        public int Count => RawAdapter?.Count ?? 0;
        public int SelectedItemPosition { get; private set; } = -1;
        public Java.Lang.Object GetItemAtPosition(int position) => RawAdapter?.GetItem(position);
        public virtual void SetSelection(int position)
        {
            SelectedItemPosition = position;
            RaiseItemSelected(position);
        }
        internal void Select(int position) => SelectedItemPosition = position;
        internal void RaiseItemSelected(int position) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, ItemViewAt(position), position, RawAdapter?.GetItemId(position) ?? position));
        internal virtual void OnDataChanged() { }

        public virtual bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        internal bool ClickItem(int position)
        {
            if (position < 0 || position >= Count) throw new ArgumentOutOfRangeException(nameof(position), "no item " + position + " (items=" + Count + ")");
            return PerformItemClick(ItemViewAt(position), position, RawAdapter.GetItemId(position));
        }

        // Item views are made from the adapter when the list is shown, and again after the data changes.
        readonly List<View> itemViews = new List<View>();
        bool dirty = true;
        Observer observer;
        internal void AdapterChanged(IAdapter old, IAdapter now)
        {
            if (observer == null) observer = new Observer(this);
            old?.UnregisterDataSetObserver(observer);
            now?.RegisterDataSetObserver(observer);
            dirty = true;
        }
        internal View ItemViewAt(int position) { Materialize(); return position >= 0 && position < itemViews.Count ? itemViews[position] : null; }
        /// <summary>
        /// Unlike Android, which inflates only the rows that fit on screen and recycles them while
        /// scrolling, every item up to Host.MaxListItems gets a view here, with the view that stood
        /// at the same index passed back as convertView.
        /// </summary>
        void Materialize()
        {
            if (!dirty) return;
            dirty = false;
            var old = itemViews.ToList();
            foreach (var v in old) if (v.ParentGroup == this) RemoveView(v);
            itemViews.Clear();
            var a = RawAdapter;
            int n = Math.Min(a?.Count ?? 0, Host.MaxListItems);
            // Rows stand one under the other, a row whose height is not fixed taking a list row's usual 48dp.
            int top = 0, rowHeight = (int)(48 * Resources.DisplayMetrics.Density);
            for (int i = 0; i < n; i++)
            {
                var v = a.GetView(i, i < old.Count ? old[i] : null, this);
                if (v == null) continue;
                if (v.ParentGroup != null && v.ParentGroup != this) (v.ParentGroup).RemoveView(v);
                if (v.ParentGroup == null) AddView(v);
                int h = v.Height > 0 ? v.Height : rowHeight;
                v.Layout(0, top, Width, top + h);
                top += h;
                itemViews.Add(v);
            }
        }
        public const int InvalidPosition = -1;
        /// <summary>
        /// Only y is compared against each row's Top and Bottom and x is not checked, unlike
        /// Android, which tests the point against each child's full frame.
        /// </summary>
        public int PointToPosition(int x, int y) { Materialize(); return itemViews.FindIndex(v => y >= v.Top && y < v.Bottom); }
        internal override IEnumerable<View> ShownChildren() { Materialize(); return itemViews.ToList(); }
        internal override View Find(Func<View, bool> match) { Materialize(); return base.Find(match); }
        internal override int? DumpItems => Count;
        internal override bool PerformItem(int position) => ClickItem(position);

        sealed class Observer : DataSetObserver
        {
            readonly AdapterView view;
            public Observer(AdapterView view) { this.view = view; }
            public override void OnChanged() { view.dirty = true; view.OnDataChanged(); }
            public override void OnInvalidated() { view.dirty = true; view.OnDataChanged(); }
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { }
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        T adapter;
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public virtual T Adapter { get => adapter; set { var old = adapter; adapter = value; AdapterChanged(old, value); } }
        internal override IAdapter RawAdapter => Adapter;
    }

    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool ScrollingCacheEnabled { get; set; } = true;
        // Nothing scrolls here, so these are never raised.
        public event EventHandler<ScrollEventArgs> Scroll;
        public event EventHandler<ScrollStateChangedEventArgs> ScrollStateChanged;
        public class ScrollEventArgs : EventArgs { }
        public class ScrollStateChangedEventArgs : EventArgs { }
    }

    // Typing into it sets the query and raises QueryTextChange, as each keystroke does on Android.
    public class SearchView : LinearLayout
    {
        public SearchView(Context context) : base(context) { }
        public SearchView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public string Query { get; private set; } = "";
        public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
        internal override bool SetTypedText(string text)
        {
            Query = text ?? "";
            QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(true, Query));
            return true;
        }
        internal override string DumpText => Query;
        public class QueryTextChangeEventArgs : EventArgs
        {
            public QueryTextChangeEventArgs(bool handled, string newText) { Handled = handled; NewText = newText; }
            public bool Handled { get; set; }
            public string NewText { get; }
        }
    }

    public class ExpandableListView : ListView
    {
        public ExpandableListView(Context context) : base(context) { }
        public ExpandableListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// defStyleAttr is dropped and the two-argument base is used, unlike Android, which applies
        /// the given style attribute.
        /// </summary>
        public ListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        /// <summary>
        /// Unlike Android, where this sets a row's checked state for the choice mode and raises no
        /// selection event, checking a row here selects it through SetSelection, which raises
        /// ItemSelected, and unchecking does nothing.
        /// </summary>
        public void SetItemChecked(int position, bool value) { if (value) SetSelection(position); }
        public int DividerHeight { get; set; }
    }

    /// <summary>
    /// Items are laid out like list rows, one below the other, since AdapterView places each view
    /// under the last, whereas Android's GridView arranges them in columns.
    /// </summary>
    public class GridView : AbsListView
    {
        public GridView(Context context) : base(context) { }
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Spinner : AdapterView<ISpinnerAdapter>
    {
        public Spinner(Context context) : base(context) { }
        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
        int notified = -1;
        bool posted;
        internal override bool PerformItem(int position) { if (position < 0 || position >= Count) throw new ArgumentOutOfRangeException(nameof(position)); SetSelection(position); return true; }
        internal override IEnumerable<View> ShownChildren() { var v = SelectedItemPosition >= 0 ? ItemViewAt(SelectedItemPosition) : null; return v == null ? Enumerable.Empty<View>() : new[] { v }; }
        public override ISpinnerAdapter Adapter { get => base.Adapter; set { base.Adapter = value; OnDataChanged(); } }
        // As on Android, the listener hears about a new selection at the next layout pass, once.
        public override void SetSelection(int position)
        {
            Select(position < Count ? position : -1);
            if (posted) return;
            posted = true;
            MainLoop.Instance.Enqueue(() =>
            {
                posted = false;
                if (SelectedItemPosition == notified) return;
                notified = SelectedItemPosition;
                if (notified >= 0) RaiseItemSelected(notified);
            });
        }
        internal override void OnDataChanged()
        {
            if (Count > 0 && (SelectedItemPosition < 0 || SelectedItemPosition >= Count)) SetSelection(0);
            else if (Count == 0) { Select(-1); notified = -1; }
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        public Toast(Context context) { Context = context; }
        public Context Context { get; }
        public ToastLength Duration { get; set; }
        public View View { get; set; }
        public string Text { get; private set; }
        public void SetText(string text) => Text = text;
        /// <summary>
        /// Gravity and offsets are ignored here, unlike Android, where they set where the toast
        /// appears.
        /// </summary>
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context) { Text = text ?? "", Duration = duration };
        public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, context.Resources.GetString(resId), duration);
        /// <summary>
        /// Show hands the toast to Host.RecordToast instead of displaying it as Android does, and
        /// Cancel below does nothing.
        /// </summary>
        public void Show() => Host.RecordToast(this);
        public void Cancel() { }
    }
}

namespace Android.Database
{
    public abstract class DataSetObserver : Java.Lang.Object
    {
        public virtual void OnChanged() { }
        public virtual void OnInvalidated() { }
    }
}

namespace Android.StandIn
{
    // Android.Widget.IAdapter, kept out of Android.Widget: the app names Plugin.BLE's IAdapter in files that also use Android.Widget, and never Android's.
    public interface IAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent);
        void RegisterDataSetObserver(Android.Database.DataSetObserver observer);
        void UnregisterDataSetObserver(Android.Database.DataSetObserver observer);
    }
}
