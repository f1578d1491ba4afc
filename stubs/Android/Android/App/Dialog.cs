// Stand-in for Mono.Android (Android.App.Dialog, AlertDialog) and Android.Resource: dialogs build a small view tree and are recorded for the screen dump.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        readonly Window window;
        public Dialog(Context context) { Context = context; window = new Window(context); }
        /// <summary>
        /// The theme id is dropped in this stub, unlike Android, which styles the dialog with it.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context) { }

        public Context Context { get; }
        public Window Window => window;
        public bool IsShowing { get; private set; }
        internal bool Cancelable { get; private set; } = true;
        internal virtual string Title => title;
        string title;
        public void SetTitle(string value) => title = value;
        public event EventHandler DismissEvent;
        public event EventHandler CancelEvent;
        public event EventHandler ShowEvent;

        /// <summary>
        /// The inflated layout is added after any earlier content in this stub, while Android's
        /// setContentView replaces what the dialog showed before.
        /// </summary>
        public virtual void SetContentView(int layoutResID) => window.Content.AddView(Inflater.Inflate(Context, layoutResID, window.Content, false, null));
        public virtual void SetContentView(View view) => window.SetContent(view, null);
        public virtual void SetContentView(View view, ViewGroup.LayoutParams @params) => window.SetContent(view, @params);
        public View FindViewById(int id) => window.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public void SetCancelable(bool flag) => Cancelable = flag;
        /// <summary>
        /// Ignored in this stub; Android uses the flag to cancel the dialog on a touch outside it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        bool created;

        public virtual void Show()
        {
            if (Context is Activity a && a.IsDestroyed) throw new WindowManagerBadTokenException("Unable to add window -- token is not valid; is your activity running?");
            if (IsShowing) return;
            if (!created) { created = true; OnCreate(null); }
            IsShowing = true;
            Host.DialogShown(this);
            // ShowEvent runs inside Show in this stub, and DismissEvent inside Dismiss, while
            // Android posts its show and dismiss callbacks to the dialog's handler to run later.
            ShowEvent?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Host.DialogGone(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Cancel()
        {
            if (!IsShowing) return;
            CancelEvent?.Invoke(this, EventArgs.Empty);
            Dismiss();
        }

        internal void Leak() { IsShowing = false; Host.DialogGone(this); }
        internal string Label;
        internal virtual void DumpHeader(List<string> lines) => lines.Add("dialog: " + (string.IsNullOrEmpty(Title) ? Label ?? "" : Title) + " |  | ");
        internal virtual bool Click(string which) => false;
        internal virtual View DumpRoot => window.Content;
    }

    public class AlertDialog : Dialog
    {
        internal readonly AlertController Controller;
        protected AlertDialog(Context context) : base(context) { Controller = new AlertController(this); }
        /// <summary>
        /// As with Dialog, the theme id is not used in this stub.
        /// </summary>
        protected AlertDialog(Context context, int themeResId) : this(context) { }
        public void SetMessage(string message) => Controller.Message = message;
        public Button GetButton(int whichButton) => Controller.GetButton(whichButton);
        internal override string Title => Controller.Title;
        internal override void DumpHeader(List<string> lines) => Controller.DumpHeader(lines);
        internal override bool Click(string which) => Controller.Click(which);
        internal override View DumpRoot => Window.FindViewById(Android.Resource.Id.Custom);

        public class Builder : Java.Lang.Object
        {
            readonly AlertSpec spec = new AlertSpec();
            public Builder(Context context) { spec.Context = context; }
            public Builder(Context context, int themeResId) : this(context) { }
            public Context Context => spec.Context;
            public Builder SetTitle(string title) { spec.Title = title; return this; }
            public Builder SetTitle(int titleId) { spec.Title = spec.Context.GetString(titleId); return this; }
            public Builder SetMessage(string message) { spec.Message = message; return this; }
            public Builder SetMessage(int messageId) { spec.Message = spec.Context.GetString(messageId); return this; }
            public Builder SetCancelable(bool cancelable) { spec.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { spec.Positive = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { spec.Negative = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { spec.Neutral = (text, handler); return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { spec.Items = items; spec.ItemHandler = handler; return this; }
            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) { spec.Items = items; spec.ItemHandler = handler; spec.Checked = checkedItem; return this; }
            public Builder SetView(View view) { spec.View = view; return this; }
            public Builder SetView(int layoutResId) { spec.LayoutId = layoutResId; return this; }
            /// <summary>
            /// No icon is set in this stub, unlike Android, which shows it beside the title.
            /// </summary>
            public Builder SetIcon(int iconId) => this;
            public AlertDialog Create() { var d = new AlertDialog(spec.Context); d.Controller.Apply(spec); return d; }
            public AlertDialog Show() { var d = Create(); d.Show(); return d; }
        }
    }

    public class WindowManagerBadTokenException : Java.Lang.RuntimeException
    {
        public WindowManagerBadTokenException(string message) : base(message) { }
    }

    internal sealed class AlertSpec
    {
        public Context Context;
        public string Title, Message;
        public bool Cancelable = true;
        public (string Text, EventHandler<DialogClickEventArgs> Handler) Positive, Negative, Neutral;
        public string[] Items;
        public EventHandler<DialogClickEventArgs> ItemHandler;
        public int Checked = -2;
        public View View;
        public int LayoutId;
    }

    // Builds the alert's view tree (title, message, custom view, items, buttons) the way AlertController does.
    internal sealed class AlertController
    {
        public const int Positive = -1, Negative = -2, Neutral = -3, AlertTitleId = 0x01020400;
        readonly Dialog dialog;
        readonly TextView title, message;
        readonly LinearLayout root;
        readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
        ListView list;
        public AlertController(Dialog dialog)
        {
            this.dialog = dialog;
            var c = dialog.Context;
            root = new LinearLayout(c) { Orientation = Orientation.Vertical };
            title = new TextView(c) { Id = AlertTitleId, Visibility = ViewStates.Gone };
            message = new TextView(c) { Id = Android.Resource.Id.Message, Visibility = ViewStates.Gone };
            root.AddView(title);
            root.AddView(message);
            dialog.Window.SetContent(root, null);
        }
        public string Title { get => title.Text; set { title.Text = value; title.Visibility = string.IsNullOrEmpty(value) ? ViewStates.Gone : ViewStates.Visible; } }
        public string Message { get => message.Text; set { message.Text = value; message.Visibility = string.IsNullOrEmpty(value) ? ViewStates.Gone : ViewStates.Visible; } }

        public void Apply(AlertSpec s)
        {
            Title = s.Title;
            Message = s.Message;
            dialog.SetCancelable(s.Cancelable);
            var custom = s.View ?? (s.LayoutId != 0 ? Inflater.Inflate(s.Context, s.LayoutId, null, false, null) : null);
            if (custom != null) { var frame = new FrameLayout(s.Context) { Id = Android.Resource.Id.Custom }; frame.AddView(custom); root.AddView(frame); }
            if (s.Items != null)
            {
                list = new ListView(s.Context) { Adapter = new StringAdapter(s.Items) };
                var handler = s.ItemHandler;
                bool single = s.Checked != -2;
                if (single && s.Checked >= 0) list.SetItemChecked(s.Checked, true);
                list.ItemClick += (o, e) => { if (single) list.SetItemChecked(e.Position, true); handler?.Invoke(dialog, new DialogClickEventArgs(e.Position)); if (!single) dialog.Dismiss(); };
                root.AddView(list);
            }
            var bar = new LinearLayout(s.Context);
            AddButton(bar, Positive, Android.Resource.Id.Button1, s.Positive);
            AddButton(bar, Negative, Android.Resource.Id.Button2, s.Negative);
            AddButton(bar, Neutral, Android.Resource.Id.Button3, s.Neutral);
            root.AddView(bar);
        }

        void AddButton(LinearLayout bar, int which, int id, (string Text, EventHandler<DialogClickEventArgs> Handler) b)
        {
            // A button given no text is never created in this stub, so GetButton returns null for
            // it, whereas a shown Android dialog keeps a hidden button.
            if (string.IsNullOrEmpty(b.Text)) return;
            var button = new Button(dialog.Context) { Id = id, Text = b.Text };
            button.Click += (o, e) => { b.Handler?.Invoke(dialog, new DialogClickEventArgs(which)); dialog.Dismiss(); };
            buttons[which] = button;
            bar.AddView(button);
        }

        public Button GetButton(int which) => buttons.TryGetValue(which, out var b) ? b : null;

        public bool Click(string which)
        {
            if (list != null && int.TryParse(which, out var item)) return list.PerformItem(item);
            int w = which == "positive" ? Positive : which == "negative" ? Negative : which == "neutral" ? Neutral : 0;
            var b = GetButton(w);
            if (b == null || !b.IsShown) return false;
            b.PerformClick();
            return true;
        }

        public void DumpHeader(List<string> lines)
        {
            var parts = new List<string>();
            foreach (var kv in new[] { ("positive", Positive), ("negative", Negative), ("neutral", Neutral) })
                if (buttons.TryGetValue(kv.Item2, out var b) && b.IsShown) parts.Add(kv.Item1 + "=" + b.Text);
            lines.Add("dialog: " + (Title ?? "") + " | " + (Message ?? "").Replace("\n", "\\n") + " | " + string.Join(", ", parts));
            if (list != null) lines.Add("  items: " + string.Join("; ", (list.Adapter as StringAdapter).Items).Replace("\n", "\\n"));
        }
    }

    internal sealed class StringAdapter : BaseAdapter
    {
        public readonly string[] Items;
        public StringAdapter(string[] items) { Items = items; }
        public override int Count => Items.Length;
        public override Java.Lang.Object GetItem(int position) => Items[position];
        public override long GetItemId(int position) => position;
        public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(parent.Context) { Text = Items[position] };
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002, Message = 0x0102000b, Button1 = 0x01020019, Button2 = 0x0102001a, Button3 = 0x0102001b, Custom = 0x0102002b;
        }
        public static class Drawable
        {
            public const int StarBigOn = 0x0108001d;
        }
        public static class Color
        {
            public const int Black = 0x0106000c, Transparent = 0x0106000d, BackgroundDark = 0x0106000e, HoloRedDark = 0x01060016;
        }
    }
}
