// Stand-in for AndroidX.ViewPager (ViewPager, PagerAdapter) and FragmentPagerAdapter: pages are made around the current one, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace AndroidX.ViewPager.Widget
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        internal ViewPager Pager;
        public abstract int Count { get; }
        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException("Required method instantiateItem was not overridden");
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => throw new NotSupportedException("Required method destroyItem was not overridden");
        public virtual void StartUpdate(ViewGroup container) { }
        public virtual void FinishUpdate(ViewGroup container) { }
        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }
        public virtual void NotifyDataSetChanged() => Pager?.DataChanged();
    }

    public class ViewPager : ViewGroup
    {
        PagerAdapter adapter;
        int current;
        readonly Dictionary<int, Java.Lang.Object> items = new Dictionary<int, Java.Lang.Object>();

        public ViewPager(Context context) : base(context) { }
        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<PageSelectedEventArgs> PageSelected;
        /// <summary>
        /// Values below 1 are kept as they are here, so 0 or a negative limit shrinks the window of
        /// kept pages; Android's ViewPager raises any limit below 1 to 1.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = 1;

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter != null) { adapter.StartUpdate(this); foreach (var kv in items.ToList()) adapter.DestroyItem(this, kv.Key, kv.Value); adapter.FinishUpdate(this); adapter.Pager = null; }
                items.Clear();
                adapter = value;
                current = 0;
                if (adapter != null) { adapter.Pager = this; MainLoop.Instance.Enqueue(Populate); }
            }
        }

        public int CurrentItem { get => current; set => SetCurrentItem(value, true); }

        /// <summary>
        /// smoothScroll is ignored here and the page changes at once, whereas Android's ViewPager
        /// animates the scroll when it is true.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (adapter == null || adapter.Count == 0) return;
            item = Math.Max(0, Math.Min(item, adapter.Count - 1));
            bool changed = item != current;
            current = item;
            Populate();
            if (changed) PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
        }

        /// <summary>
        /// Every page already made is kept and only the window around the clamped index is filled.
        /// Android instead asks the adapter for each page's new position with getItemPosition and
        /// rebuilds the pages that report none.
        /// </summary>
        internal void DataChanged()
        {
            if (adapter == null) return;
            current = Math.Max(0, Math.Min(current, adapter.Count - 1));
            Populate();
        }

        void Populate()
        {
            if (adapter == null) return;
            int count = adapter.Count;
            adapter.StartUpdate(this);
            int from = Math.Max(0, current - OffscreenPageLimit), to = Math.Min(count - 1, current + OffscreenPageLimit);
            foreach (var kv in items.Where(kv => kv.Key < from || kv.Key > to).ToList()) { adapter.DestroyItem(this, kv.Key, kv.Value); items.Remove(kv.Key); }
            for (int p = from; p <= to; p++) if (!items.ContainsKey(p)) items[p] = adapter.InstantiateItem(this, p);
            if (items.TryGetValue(current, out var primary)) adapter.SetPrimaryItem(this, current, primary);
            adapter.FinishUpdate(this);
        }

        internal override IEnumerable<View> ShownChildren()
        {
            if (adapter == null || !items.TryGetValue(current, out var page)) return Enumerable.Empty<View>();
            return Children.Where(v => adapter.IsViewFromObject(v, page)).ToList();
        }
        internal override int? DumpItems => adapter?.Count ?? 0;
        internal override bool PerformItem(int position)
        {
            if (adapter == null || position < 0 || position >= adapter.Count) throw new ArgumentOutOfRangeException(nameof(position), "no page " + position);
            SetCurrentItem(position, true);
            return true;
        }

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position) { Position = position; }
            public int Position { get; }
        }
    }
}

namespace AndroidX.Fragment.App
{
    using AndroidX.ViewPager.Widget;

    public abstract class FragmentPagerAdapter : PagerAdapter
    {
        readonly FragmentManager manager;
        FragmentTransaction transaction;
        Fragment primary;

        protected FragmentPagerAdapter(FragmentManager fm) { manager = fm; }
        /// <summary>
        /// behavior is ignored, so the current page is always marked with UserVisibleHint. In
        /// AndroidX, the resume-only-current behavior limits the other fragments' lifecycle
        /// instead.
        /// </summary>
        protected FragmentPagerAdapter(FragmentManager fm, int behavior) { manager = fm; }

        public abstract Fragment GetItem(int position);
        public virtual long GetItemId(int position) => position;

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            transaction = transaction ?? manager.BeginTransaction();
            var name = "android:switcher:" + container.Id + ":" + GetItemId(position);
            var fragment = manager.FindFragmentByTag(name);
            if (fragment != null) transaction.Attach(fragment);
            else { fragment = GetItem(position); transaction.Add(container.Id, fragment, name); }
            if (fragment != primary) fragment.UserVisibleHint = false;
            return fragment;
        }

        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            transaction = transaction ?? manager.BeginTransaction();
            transaction.Detach((Fragment)@object);
            if (@object == primary) primary = null;
        }

        public override void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            var fragment = (Fragment)@object;
            if (fragment == primary) return;
            if (primary != null) primary.UserVisibleHint = false;
            fragment.UserVisibleHint = true;
            primary = fragment;
        }

        public override void FinishUpdate(ViewGroup container)
        {
            var t = transaction;
            transaction = null;
            t?.CommitNowAllowingStateLoss();
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object @object) => ((Fragment)@object).View == view;
    }
}
