// Stand-in for AndroidX.Fragment (Fragment, FragmentManager, transactions, DialogFragment, FragmentActivity) on the stand-in's main loop.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager fragments;
        public FragmentActivity() { }
        protected FragmentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public FragmentManager SupportFragmentManager => fragments ?? (fragments = new FragmentManager(this, null));
        internal override void DispatchFragments(ActivityState state) => fragments?.DispatchState(state);
        public override void OnBackPressed()
        {
            if (fragments != null && fragments.PopBackStackImmediate()) return;
            base.OnBackPressed();
        }
        internal override void DumpFragments(List<string> lines, Func<View, bool> isShown) => fragments?.Dump(lines, isShown);
    }

    public class Fragment : Java.Lang.Object
    {
        internal FragmentManager Manager;
        internal int ContainerId;
        internal string TagName;
        internal ActivityState State = ActivityState.New;
        internal bool Added, Detached, Hidden;
        // The typed text of its views with ids, kept while the view is gone (back stack, detach), as Android saves view state.
        internal Dictionary<int, string> SavedText;
        FragmentManager children;
        bool userVisibleHint = true;

        public Fragment() { }
        protected Fragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public FragmentActivity Activity => Manager?.Activity;
        public Context Context => Manager?.Activity;
        public View View { get; internal set; }
        public Bundle Arguments { get; set; }
        public string Tag => TagName;
        public int Id => ContainerId;
        public bool IsAdded => Added && Manager != null;
        public bool IsHidden => Hidden;
        public bool IsDetached => Detached;
        public bool IsResumed => State == ActivityState.Resumed;
        public bool IsVisible => IsAdded && !Hidden && View != null && View.IsShown;
        public bool IsRemoving { get; internal set; }
        public Fragment ParentFragment => Manager?.Parent;
        public FragmentManager FragmentManager => Manager;
        public FragmentManager ParentFragmentManager => Manager;
        public FragmentManager ChildFragmentManager => children ?? (children = new FragmentManager(Manager?.Activity, this));
        internal FragmentManager ChildrenOrNull => children;
        public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.Content.Res.Resources.App;
        public LayoutInflater LayoutInflater => new LayoutInflater(Context);
        public virtual bool UserVisibleHint { get => userVisibleHint; set => userVisibleHint = value; }
        public bool RetainInstance { get; set; }
        public FragmentActivity RequireActivity() => Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + GetType().Name + " not attached to an activity.");
        public Context RequireContext() => RequireActivity();
        public string GetString(int resId) => Resources.GetString(resId);

        public virtual void OnAttach(Context context) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnDetach() { }
        public virtual void OnHiddenChanged(bool hidden) { }
        public virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }
        public void StartActivity(Intent intent) => RequireActivity().StartActivity(intent);
        public void StartActivityForResult(Intent intent, int requestCode) => RequireActivity().StartActivityForResult(intent, requestCode);

        internal virtual void AfterViewCreated() { }
        internal virtual void OnStartDialog() { }
        internal virtual void OnStopDialog() { }
        internal virtual void OnDestroyViewDialog() { }
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly FragmentActivity Activity;
        internal readonly Fragment Parent;
        readonly List<Fragment> added = new List<Fragment>();
        readonly List<List<Op>> backStack = new List<List<Op>>();
        readonly List<string> backStackNames = new List<string>();
        public const int PopBackStackInclusive = 1;
        readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
        ActivityState hostState = ActivityState.Created;

        internal FragmentManager(FragmentActivity activity, Fragment parent)
        {
            Activity = activity;
            Parent = parent;
            if (activity != null) hostState = parent?.State ?? (activity.State == ActivityState.New ? ActivityState.Created : activity.State);
        }

        internal enum Cmd { Add, Remove, Hide, Show, Attach, Detach }
        internal sealed class Op { public Cmd Cmd; public Fragment Fragment; public int Container; public string Tag; }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public IList<Fragment> Fragments => added.ToList();
        public int BackStackEntryCount => backStack.Count;
        public Fragment FindFragmentById(int id) => added.LastOrDefault(f => f.ContainerId == id);
        public Fragment FindFragmentByTag(string tag) => added.LastOrDefault(f => f.TagName == tag)
            ?? backStack.SelectMany(r => r).Select(o => o.Fragment).LastOrDefault(f => f.TagName == tag && f.Manager == this && f.State != ActivityState.Destroyed);
        public void PopBackStack() => MainLoop.Instance.Enqueue(() => PopBackStackImmediate());
        public bool ExecutePendingTransactions()
        {
            bool any = false;
            while (pending.Count > 0) { var t = pending[0]; pending.RemoveAt(0); Execute(t); any = true; }
            return any;
        }

        public bool PopBackStackImmediate(string name, int flags)
        {
            ExecutePendingTransactions();
            int keep = backStack.Count - 1;
            if (name != null) { keep = backStackNames.LastIndexOf(name); if (keep < 0) return false; }
            if ((flags & PopBackStackInclusive) != 0) keep = name == null ? 0 : keep; else if (name != null) keep++;
            if (keep < 0 || keep >= backStack.Count) return false;
            while (backStack.Count > keep) PopBackStackImmediate();
            return true;
        }

        public bool PopBackStackImmediate()
        {
            ExecutePendingTransactions();
            if (backStack.Count == 0) return false;
            var record = backStack[backStack.Count - 1];
            backStack.RemoveAt(backStack.Count - 1);
            backStackNames.RemoveAt(backStackNames.Count - 1);
            foreach (var op in record.AsEnumerable().Reverse())
            {
                switch (op.Cmd)
                {
                    case Cmd.Add: Remove(op.Fragment, false); break;
                    case Cmd.Remove: Add(op.Fragment, op.Container, op.Tag); break;
                    case Cmd.Hide: SetHidden(op.Fragment, false); break;
                    case Cmd.Show: SetHidden(op.Fragment, true); break;
                    case Cmd.Attach: Detach(op.Fragment); break;
                    case Cmd.Detach: AttachBack(op.Fragment); break;
                }
            }
            return true;
        }

        internal void Enqueue(FragmentTransaction t)
        {
            pending.Add(t);
            MainLoop.Instance.Enqueue(() => ExecutePendingTransactions());
        }

        internal void Execute(FragmentTransaction t)
        {
            pending.Remove(t);
            var record = new List<Op>();
            foreach (var op in t.Ops)
            {
                if (op.Cmd == Cmd.Add && op.Tag == "\0replace")
                {
                    foreach (var old in added.Where(f => f.ContainerId == op.Container).ToList())
                    {
                        record.Add(new Op { Cmd = Cmd.Remove, Fragment = old, Container = old.ContainerId, Tag = old.TagName });
                        Remove(old, t.BackStack);
                    }
                    op.Tag = op.Fragment.TagName;
                }
                if (op.Tag == "\0replace") op.Tag = null;
                switch (op.Cmd)
                {
                    case Cmd.Add: Add(op.Fragment, op.Container, op.Tag); break;
                    case Cmd.Remove: op.Container = op.Fragment.ContainerId; op.Tag = op.Fragment.TagName; Remove(op.Fragment, t.BackStack); break;
                    case Cmd.Hide: SetHidden(op.Fragment, true); break;
                    case Cmd.Show: SetHidden(op.Fragment, false); break;
                    case Cmd.Detach: Detach(op.Fragment); break;
                    case Cmd.Attach: AttachBack(op.Fragment); break;
                }
                record.Add(op);
            }
            if (t.BackStack) { backStack.Add(record); backStackNames.Add(t.BackStackName); }
        }

        void Add(Fragment f, int container, string tag)
        {
            if (added.Contains(f)) return;
            f.Manager = this;
            f.ContainerId = container;
            if (tag != null) f.TagName = tag;
            f.Added = true;
            f.Detached = false;
            f.IsRemoving = false;
            added.Add(f);
            MoveTo(f, hostState);
        }

        void Remove(Fragment f, bool keep)
        {
            added.Remove(f);
            f.Added = false;
            f.IsRemoving = true;
            MoveTo(f, keep ? ActivityState.Stopped : ActivityState.Destroyed);
            if (keep) DestroyView(f);
        }

        void Detach(Fragment f) { f.Detached = true; MoveTo(f, ActivityState.Stopped); DestroyView(f); }
        void AttachBack(Fragment f) { f.Detached = false; if (!added.Contains(f)) added.Add(f); MoveTo(f, hostState); }

        void SetHidden(Fragment f, bool hidden)
        {
            if (f.Hidden == hidden) return;
            f.Hidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            f.OnHiddenChanged(hidden);
        }

        internal void DispatchState(ActivityState state)
        {
            hostState = state;
            foreach (var f in added.ToList()) if (!f.Detached) MoveTo(f, state);
        }

        static int Rank(ActivityState s) => s == ActivityState.New ? 0 : s == ActivityState.Created || s == ActivityState.Stopped ? 1 : s == ActivityState.Started || s == ActivityState.Paused ? 2 : s == ActivityState.Resumed ? 3 : -1;

        void MoveTo(Fragment f, ActivityState target)
        {
            int want = f.Detached && target != ActivityState.Destroyed ? Math.Min(1, Rank(target)) : Rank(target);
            if (Rank(f.State) < 1 && want >= 1)
            {
                f.OnAttach(Activity);
                f.State = ActivityState.Created;
                // OnCreate receives the fragment's Arguments as its saved state in this stub;
                // AndroidX passes the saved instance state, which is null on a first creation.
                f.OnCreate(f.Arguments);
            }
            if (Rank(f.State) >= 1 && want >= 1 && f.View == null && !f.Detached) CreateView(f);
            if (Rank(f.State) < 2 && want >= 2) { f.State = ActivityState.Started; f.OnStart(); f.OnStartDialog(); f.ChildrenOrNull?.DispatchState(ActivityState.Started); }
            if (Rank(f.State) < 3 && want >= 3) { f.State = ActivityState.Resumed; f.OnResume(); f.ChildrenOrNull?.DispatchState(ActivityState.Resumed); }
            if (Rank(f.State) == 3 && want < 3) { f.ChildrenOrNull?.DispatchState(ActivityState.Paused); f.State = ActivityState.Paused; f.OnPause(); }
            if (Rank(f.State) == 2 && want < 2) { f.ChildrenOrNull?.DispatchState(ActivityState.Stopped); f.State = ActivityState.Stopped; f.OnStop(); f.OnStopDialog(); }
            if (Rank(f.State) == 1 && want < 1)
            {
                DestroyView(f);
                f.ChildrenOrNull?.DispatchState(ActivityState.Destroyed);
                f.State = ActivityState.Destroyed;
                f.OnDestroy();
                f.OnDetach();
                f.Manager = null;
            }
        }

        View HostView(int id) => id == 0 ? null : Parent != null ? Parent.View?.FindViewById(id) : Activity?.FindViewById(id);

        void CreateView(Fragment f)
        {
            var container = HostView(f.ContainerId) as ViewGroup;
            // With a container id that matches no view, this stub skips creating the view;
            // AndroidX throws IllegalArgumentException instead.
            if (f.ContainerId != 0 && container == null && !(f is DialogFragment)) return;
            var view = f.OnCreateView(new LayoutInflater(Activity), container, null);
            f.View = view;
            if (view != null)
            {
                if (container != null && view.ParentGroup == null) container.AddView(view);
                if (f.Hidden) view.Visibility = ViewStates.Gone;
                f.OnViewCreated(view, null);
            }
            f.OnActivityCreated(null);
            if (view != null && f.SavedText != null)
                foreach (var kv in f.SavedText) if (view.FindViewById(kv.Key) is Android.Widget.EditText e) e.Text = kv.Value;
            f.SavedText = null;
            f.AfterViewCreated();
        }

        void DestroyView(Fragment f)
        {
            if (f.View == null && !(f is DialogFragment)) return;
            f.OnDestroyViewDialog();
            if (f.View != null) { f.SavedText = new Dictionary<int, string>(); SaveText(f.View, f.SavedText); }
            f.OnDestroyView();
            f.View?.ParentGroup?.RemoveView(f.View);
            f.View = null;
        }

        static void SaveText(View v, Dictionary<int, string> into)
        {
            if (v is Android.Widget.EditText e && e.Id != -1) into[e.Id] = e.Text;
            if (v is ViewGroup g) foreach (var c in g.Children) SaveText(c, into);
        }

        internal void Dump(List<string> lines, Func<View, bool> isShown, int depth = 0)
        {
            foreach (var f in added.Where(f => !f.Detached && !f.Hidden && (f.View == null ? f is DialogFragment : isShown(f.View) || f is DialogFragment)))
            {
                lines.Add(new string(' ', depth * 2) + "fragment: " + f.GetType().Name + (f.TagName != null && !f.TagName.StartsWith("android:") ? " (" + f.TagName + ")" : ""));
                f.ChildrenOrNull?.Dump(lines, isShown, depth + 1);
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        internal readonly List<FragmentManager.Op> Ops = new List<FragmentManager.Op>();
        internal bool BackStack;
        internal string BackStackName;
        bool committed;
        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        FragmentTransaction Op(FragmentManager.Cmd cmd, Fragment f, int container = 0, string tag = null) { Ops.Add(new FragmentManager.Op { Cmd = cmd, Fragment = f, Container = container, Tag = tag }); return this; }
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(FragmentManager.Cmd.Add, fragment, containerViewId);
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Op(FragmentManager.Cmd.Add, fragment, containerViewId, tag);
        public FragmentTransaction Add(Fragment fragment, string tag) => Op(FragmentManager.Cmd.Add, fragment, 0, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Replace(containerViewId, fragment, null);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
        {
            if (tag != null) fragment.TagName = tag;
            return Op(FragmentManager.Cmd.Add, fragment, containerViewId, "\0replace");
        }
        public FragmentTransaction Remove(Fragment fragment) => Op(FragmentManager.Cmd.Remove, fragment);
        public FragmentTransaction Hide(Fragment fragment) => Op(FragmentManager.Cmd.Hide, fragment);
        public FragmentTransaction Show(Fragment fragment) => Op(FragmentManager.Cmd.Show, fragment);
        public FragmentTransaction Detach(Fragment fragment) => Op(FragmentManager.Cmd.Detach, fragment);
        public FragmentTransaction Attach(Fragment fragment) => Op(FragmentManager.Cmd.Attach, fragment);
        public FragmentTransaction AddToBackStack(string name) { BackStack = true; BackStackName = name; return this; }
        /// <summary>
        /// Animations and transitions are ignored by this stub; AndroidX runs them when the
        /// transaction executes.
        /// </summary>
        public FragmentTransaction SetCustomAnimations(int enter, int exit) => this;
        public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit) => this;
        public FragmentTransaction SetTransition(int transit) => this;
        /// <summary>
        /// Returns 0 in every case; AndroidX returns the back stack entry id after AddToBackStack
        /// and a negative number otherwise, and throws if the state has already been saved, which
        /// this stub does not check.
        /// </summary>
        public int Commit() { Check(); manager.Enqueue(this); return 0; }
        public int CommitAllowingStateLoss() => Commit();
        /// <summary>
        /// This stub runs and records a transaction added to the back stack; AndroidX throws
        /// IllegalStateException when CommitNow follows AddToBackStack.
        /// </summary>
        public void CommitNow() { Check(); manager.Execute(this); }
        public void CommitNowAllowingStateLoss() => CommitNow();
        void Check() { if (committed) throw new Java.Lang.IllegalStateException("commit already called"); committed = true; }
    }

    public class DialogFragment : Fragment
    {
        Dialog dialog;
        bool dismissed;
        public DialogFragment() { }
        protected DialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public Dialog Dialog => dialog;
        public bool Cancelable { get; set; } = true;
        public bool ShowsDialog { get; set; } = true;
        /// <summary>
        /// Style and theme are ignored in this stub.
        /// </summary>
        public void SetStyle(int style, int theme) { }
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(RequireActivity());
        public virtual void Show(FragmentManager manager, string tag) { dismissed = false; manager.BeginTransaction().Add(this, tag).Commit(); }
        public virtual int Show(FragmentTransaction transaction, string tag) { dismissed = false; return transaction.Add(this, tag).Commit(); }
        public virtual void Dismiss() => DismissInternal();
        public virtual void DismissAllowingStateLoss() => DismissInternal();
        public virtual void OnCancel(IDialogInterface dialog) { }
        public virtual void OnDismiss(IDialogInterface dialog) { if (!dismissed) DismissInternal(); }
        void DismissInternal()
        {
            if (dismissed) return;
            dismissed = true;
            dialog?.Dismiss();
            if (Manager != null) Manager.BeginTransaction().Remove(this).CommitAllowingStateLoss();
        }
        internal override void AfterViewCreated()
        {
            if (!ShowsDialog) return;
            dialog = OnCreateDialog(null);
            dialog.Label = GetType().Name;
            if (View != null) dialog.SetContentView(View);
            dialog.SetCancelable(Cancelable);
            dialog.CancelEvent += (s, e) => OnCancel(dialog);
            dialog.DismissEvent += (s, e) => OnDismiss(dialog);
        }
        internal override void OnStartDialog() => dialog?.Show();
        /// <summary>
        /// Does nothing here, so the dialog stays shown while the fragment is stopped; AndroidX
        /// hides it when the fragment stops.
        /// </summary>
        internal override void OnStopDialog() { }
        internal override void OnDestroyViewDialog() { if (dialog != null) { dismissed = true; dialog.Dismiss(); dialog = null; } }
    }
}
