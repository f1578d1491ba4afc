// Stand-in for MvvmCross.Platforms.Android.Binding.Views (MvxListView, MvxSpinner, MvxAdapter, MvxListItemView), AndroidX.RecyclerView and MvvmCross.DroidX.RecyclerView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;

namespace MvvmCross.Platforms.Android.Binding.Views
{
    internal static class MvxTemplates
    {
        public static int Read(IAttributeSet attrs, IDictionary<string, string> layoutAttributes)
        {
            var v = attrs?.GetAttributeValue(null, "MvxItemTemplate");
            if (v == null && layoutAttributes != null) layoutAttributes.TryGetValue("MvxItemTemplate", out v);
            return ResourceTable.Resolve(v);
        }

        public static IList Snapshot(IEnumerable source) => source == null ? new List<object>() : source.Cast<object>().ToList();

        // Calls back on the main loop whenever the bound collection changes.
        public static void Watch(IEnumerable oldSource, IEnumerable newSource, NotifyCollectionChangedEventHandler handler)
        {
            if (oldSource is INotifyCollectionChanged o) o.CollectionChanged -= handler;
            if (newSource is INotifyCollectionChanged n) n.CollectionChanged += handler;
        }

        public static void OnMain(Action a) { if (MainLoop.IsMainThread) a(); else MainLoop.Instance.Enqueue(a); }
    }

    public static class MvxAttributeHelpers
    {
        public static int ReadListItemTemplateId(this Context context, IAttributeSet attrs) => MvxTemplates.Read(attrs, null);
    }

    public class MvxListItemView : FrameLayout, IMvxBindingContextOwner
    {
        public MvxListItemView(Context context, int templateId, object dataContext) : base(context)
        {
            BindingContext = new MvxAndroidBindingContext(context, dataContext);
            if (templateId != 0) ((IMvxAndroidBindingContext)BindingContext).BindingInflate(templateId, this, true);
        }
        public IMvxBindingContext BindingContext { get; set; }
        public object DataContext { get => BindingContext.DataContext; set => BindingContext.DataContext = value; }
    }

    public class MvxAdapter : BaseAdapter
    {
        IEnumerable itemsSource;
        /// <summary>
        /// A copy of the source, taken when ItemsSource is set and on each CollectionChanged, so
        /// changes to a source without that event show only once ItemsSource is set again;
        /// MvvmCross's adapter reads ItemsSource itself for count and items.
        /// </summary>
        IList items = new List<object>();
        public MvxAdapter(Context context) { Context = context; }
        public Context Context { get; }
        public int ItemTemplateId { get; set; }
        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set { MvxTemplates.Watch(itemsSource, value, Changed); itemsSource = value; items = MvxTemplates.Snapshot(value); NotifyDataSetChanged(); }
        }
        void Changed(object sender, NotifyCollectionChangedEventArgs e) => MvxTemplates.OnMain(() => { items = MvxTemplates.Snapshot(itemsSource); NotifyDataSetChanged(); });
        public override int Count => items.Count;
        public object GetRawItem(int position) => position >= 0 && position < items.Count ? items[position] : null;
        /// <summary>
        /// Always null in this stub, unlike MvvmCross, which wraps the item in a Java container;
        /// callers here get the item from GetRawItem.
        /// </summary>
        public override Java.Lang.Object GetItem(int position) => null;
        public override long GetItemId(int position) => position;
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = GetRawItem(position);
            if (ItemTemplateId == 0) return new TextView(Context) { Text = item?.ToString() };
            if (convertView is MvxListItemView reuse) { reuse.DataContext = item; return reuse; }
            return new MvxListItemView(Context, ItemTemplateId, item);
        }
    }

    public class MvxListView : ListView
    {
        public MvxListView(Context context, IAttributeSet attrs) : this(context, attrs, new MvxAdapter(context)) { }
        public MvxListView(Context context, IAttributeSet attrs, MvxAdapter adapter) : base(context, attrs)
        {
            adapter.ItemTemplateId = MvxTemplates.Read(attrs, LayoutAttributes);
            Adapter = adapter;
            base.ItemClick += (s, e) => Run(ItemClick, e.Position);
            base.ItemLongClick += (s, e) => Run(ItemLongClick, e.Position);
        }
        public new MvxAdapter Adapter { get => base.Adapter as MvxAdapter; set => base.Adapter = value; }
        public IEnumerable ItemsSource { get => Adapter?.ItemsSource; set { if (Adapter != null) Adapter.ItemsSource = value; } }
        public int ItemTemplateId { get => Adapter?.ItemTemplateId ?? 0; set { if (Adapter != null) Adapter.ItemTemplateId = value; } }
        public new ICommand ItemClick { get; set; }
        public new ICommand ItemLongClick { get; set; }
        void Run(ICommand command, int position)
        {
            var item = Adapter?.GetRawItem(position);
            if (command != null && command.CanExecute(item)) command.Execute(item);
        }
    }

    public class MvxSpinner : Spinner
    {
        public MvxSpinner(Context context, IAttributeSet attrs) : this(context, attrs, new MvxAdapter(context)) { }
        public MvxSpinner(Context context, IAttributeSet attrs, MvxAdapter adapter) : base(context, attrs)
        {
            adapter.ItemTemplateId = MvxTemplates.Read(attrs, LayoutAttributes);
            Adapter = adapter;
            ItemSelected += (s, e) => { var item = Adapter?.GetRawItem(e.Position); if (HandleItemSelected != null && HandleItemSelected.CanExecute(item)) HandleItemSelected.Execute(item); };
        }
        public new MvxAdapter Adapter { get => base.Adapter as MvxAdapter; set => base.Adapter = value; }
        public IEnumerable ItemsSource { get => Adapter?.ItemsSource; set { if (Adapter != null) Adapter.ItemsSource = value; } }
        public int ItemTemplateId { get => Adapter?.ItemTemplateId ?? 0; set { if (Adapter != null) Adapter.ItemTemplateId = value; } }
        public ICommand HandleItemSelected { get; set; }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        public const int Horizontal = 0, Vertical = 1;
        Adapter adapter;
        readonly List<ViewHolder> holders = new List<ViewHolder>();
        bool dirty = true;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// defStyle is ignored here, unlike AndroidX, which applies that style.
        /// </summary>
        public RecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs) { }

        public Adapter GetAdapter() => adapter;
        public void SetAdapter(Adapter value) { adapter?.Views.Remove(this); adapter = value; value?.Views.Add(this); dirty = true; }
        public LayoutManager GetLayoutManager() => layoutManager;
        /// <summary>
        /// The layout manager is only stored; nothing in this stub lays items out by it, whereas
        /// AndroidX positions every item through it.
        /// </summary>
        public void SetLayoutManager(LayoutManager value) => layoutManager = value;
        LayoutManager layoutManager;

        internal void Invalidated() => dirty = true;
        /// <summary>
        /// Both scroll calls do nothing in this stub, unlike AndroidX, which scrolls the list.
        /// </summary>
        public void SmoothScrollToPosition(int position) { }
        public void ScrollToPosition(int position) { }
        internal ViewHolder HolderAt(int position) { Materialize(); return position >= 0 && position < holders.Count ? holders[position] : null; }
        /// <summary>
        /// Creates and binds a fresh holder and view for each item up to Host.MaxListItems, with no
        /// reuse, the first time children are read after a change; AndroidX makes holders only for
        /// items in view and recycles them while scrolling.
        /// </summary>
        void Materialize()
        {
            if (!dirty) return;
            dirty = false;
            foreach (var h in holders) RemoveView(h.ItemView);
            holders.Clear();
            if (adapter == null) return;
            int n = Math.Min(adapter.ItemCount, Host.MaxListItems);
            for (int i = 0; i < n; i++)
            {
                var h = adapter.OnCreateViewHolder(this, adapter.GetItemViewType(i));
                h.Position = i;
                adapter.OnBindViewHolder(h, i);
                if (h.ItemView.ParentGroup == null) AddView(h.ItemView);
                holders.Add(h);
            }
        }
        internal override IEnumerable<View> ShownChildren() { Materialize(); return holders.Select(h => h.ItemView).ToList(); }
        internal override View Find(Func<View, bool> match) { Materialize(); return base.Find(match); }
        internal override int? DumpItems => adapter?.ItemCount ?? 0;
        internal override bool PerformItem(int position)
        {
            var h = HolderAt(position) ?? throw new ArgumentOutOfRangeException(nameof(position), "no item " + position);
            return ClickItem(h, position);
        }
        // A touch on the item lands on its first view that takes clicks, else on the item itself.
        internal virtual bool ClickItem(ViewHolder holder, int position) => (holder.ItemView.Find(v => v.HasOnClickListeners) ?? holder.ItemView).PerformClick();

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView) { ItemView = itemView; }
            public View ItemView { get; }
            internal int Position = -1;
            public int AdapterPosition => Position;
            public int LayoutPosition => Position;
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Views = new List<RecyclerView>();
            public abstract int ItemCount { get; }
            public virtual int GetItemViewType(int position) => 0;
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public void NotifyDataSetChanged() { foreach (var v in Views) v.Invalidated(); }
        }

        public abstract class LayoutManager : Java.Lang.Object { }
    }

    public abstract class OrientationHelper : Java.Lang.Object { public const int Horizontal = 0, Vertical = 1; }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0, Vertical = 1;
        public LinearLayoutManager(Context context) { }
        /// <summary>
        /// reverseLayout is ignored here, unlike AndroidX, where true lays the items out from the
        /// end.
        /// </summary>
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; }
        public int Orientation { get; set; } = Vertical;
    }
}

namespace MvvmCross.DroidX.RecyclerView.ItemTemplates
{
    public interface IMvxTemplateSelector
    {
        int ItemTemplateId { get; set; }
        int GetItemViewType(object forItemObject);
        int GetItemLayoutId(int fromViewType);
    }

    public class MvxDefaultTemplateSelector : IMvxTemplateSelector
    {
        public MvxDefaultTemplateSelector() { }
        public MvxDefaultTemplateSelector(int itemTemplateId) { ItemTemplateId = itemTemplateId; }
        public int ItemTemplateId { get; set; }
        public int GetItemViewType(object forItemObject) => 0;
        public int GetItemLayoutId(int fromViewType) => ItemTemplateId;
    }
}

namespace MvvmCross.DroidX.RecyclerView.AttributeHelpers
{
    using Android.Content;
    using MvvmCross.DroidX.RecyclerView.ItemTemplates;

    public static class MvxRecyclerViewAttributeExtensions
    {
        /// <summary>
        /// context and attrs are ignored, so this stub always gives the default selector, whereas
        /// MvvmCross first looks for a selector type named by the MvxTemplateSelector layout
        /// attribute.
        /// </summary>
        public static IMvxTemplateSelector BuildItemTemplateSelector(Context context, IAttributeSet attrs, int itemTemplateId) => new MvxDefaultTemplateSelector(itemTemplateId);
    }
}

namespace MvvmCross.DroidX.RecyclerView
{
    using AndroidX.RecyclerView.Widget;
    using MvvmCross.Platforms.Android.Binding.Views;

    public interface IMvxRecyclerAdapter
    {
        IEnumerable ItemsSource { get; set; }
        ItemTemplates.IMvxTemplateSelector ItemTemplateSelector { get; set; }
        ICommand ItemClick { get; set; }
        ICommand ItemLongClick { get; set; }
    }

    public class MvxRecyclerAdapter : RecyclerView.Adapter, IMvxRecyclerAdapter
    {
        public ItemTemplates.IMvxTemplateSelector ItemTemplateSelector { get; set; } = new ItemTemplates.MvxDefaultTemplateSelector();
        IEnumerable itemsSource;
        IList items = new List<object>();
        public MvxRecyclerAdapter() { }
        public int ItemTemplateId { get => ItemTemplateSelector.ItemTemplateId; set => ItemTemplateSelector.ItemTemplateId = value; }
        public ICommand ItemClick { get; set; }
        /// <summary>
        /// Held and forwarded by MvxRecyclerView, but nothing in this stub runs it, whereas
        /// MvvmCross runs it on a long press of an item.
        /// </summary>
        public ICommand ItemLongClick { get; set; }
        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set { MvxTemplates.Watch(itemsSource, value, Changed); itemsSource = value; items = MvxTemplates.Snapshot(value); NotifyDataSetChanged(); }
        }
        void Changed(object sender, NotifyCollectionChangedEventArgs e) => MvxTemplates.OnMain(() => { items = MvxTemplates.Snapshot(itemsSource); NotifyDataSetChanged(); });
        public override int GetItemViewType(int position) => ItemTemplateSelector.GetItemViewType(GetItem(position));
        public object GetItem(int position) => position >= 0 && position < items.Count ? items[position] : null;
        public override int ItemCount => items.Count;
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) => new MvxRecyclerViewHolder(new MvxListItemView(parent.Context, ItemTemplateSelector.GetItemLayoutId(viewType), null));
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ((MvxListItemView)holder.ItemView).DataContext = GetItem(position);
            ((MvxRecyclerViewHolder)holder).Item = GetItem(position);
        }
        internal bool Click(int position)
        {
            var item = GetItem(position);
            if (ItemClick == null || !ItemClick.CanExecute(item)) return false;
            ItemClick.Execute(item);
            return true;
        }
    }

    public class MvxRecyclerViewHolder : RecyclerView.ViewHolder
    {
        public MvxRecyclerViewHolder(View itemView) : base(itemView) { }
        internal object Item;
    }

    public class MvxRecyclerView : RecyclerView
    {
        public MvxRecyclerView(Context context, IAttributeSet attrs) : this(context, attrs, 0, new MvxRecyclerAdapter()) { }
        public MvxRecyclerView(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs, defStyle, new MvxRecyclerAdapter()) { }
        protected MvxRecyclerView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(null) { }
        public MvxRecyclerView(Context context, IAttributeSet attrs, int defStyle, IMvxRecyclerAdapter adapter) : base(context, attrs, defStyle)
        {
            if (adapter == null) return;
            if (adapter.ItemTemplateSelector != null) adapter.ItemTemplateSelector.ItemTemplateId = MvxTemplates.Read(attrs, LayoutAttributes);
            Adapter = adapter;
        }
        public IMvxRecyclerAdapter Adapter { get => GetAdapter() as IMvxRecyclerAdapter; set => SetAdapter(value as RecyclerView.Adapter); }
        public IEnumerable ItemsSource { get => Adapter?.ItemsSource; set { if (Adapter != null) Adapter.ItemsSource = value; } }
        public int ItemTemplateId { get => Adapter?.ItemTemplateSelector?.ItemTemplateId ?? 0; set { if (Adapter?.ItemTemplateSelector != null) Adapter.ItemTemplateSelector.ItemTemplateId = value; } }
        public ICommand ItemClick { get => Adapter?.ItemClick; set { if (Adapter != null) Adapter.ItemClick = value; } }
        public ICommand ItemLongClick { get => Adapter?.ItemLongClick; set { if (Adapter != null) Adapter.ItemLongClick = value; } }
        internal override bool ClickItem(ViewHolder holder, int position) => (Adapter is MvxRecyclerAdapter a && a.Click(position)) | holder.ItemView.PerformClick();
    }
}
