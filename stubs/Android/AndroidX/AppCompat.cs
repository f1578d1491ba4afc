// Stand-in for AndroidX.AppCompat and AndroidX.Core (AppCompatActivity, AppCompatDialog, AlertDialog, ContextCompat, ActivityCompat, NotificationCompat, HtmlCompat, Insets).
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
        public AppCompatActivity() { }
        protected AppCompatActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class AppCompatDialog : Dialog
    {
        public AppCompatDialog(Context context) : base(context) { }
        public AppCompatDialog(Context context, int theme) : base(context, theme) { }
    }

    public class AlertDialog : AppCompatDialog
    {
        internal readonly AlertController Controller;
        protected AlertDialog(Context context) : base(context) { Controller = new AlertController(this); }
        public void SetMessage(string message) => Controller.Message = message;
        public Button GetButton(int whichButton) => Controller.GetButton(whichButton);
        internal override string Title => Controller.Title;
        internal override void DumpHeader(System.Collections.Generic.List<string> lines) => Controller.DumpHeader(lines);
        internal override bool Click(string which) => Controller.Click(which);
        internal override View DumpRoot => Window.FindViewById(Android.Resource.Id.Custom);

        public class Builder : Java.Lang.Object
        {
            readonly AlertSpec spec = new AlertSpec();
            public Builder(Context context) { spec.Context = context; }
            /// <summary>
            /// The theme id is ignored in this stub; AndroidX applies it to the dialog it builds.
            /// </summary>
            public Builder(Context context, int themeResId) : this(context) { }
            public Context Context => spec.Context;
            public Builder SetTitle(string title) { spec.Title = title; return this; }
            public Builder SetMessage(string message) { spec.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { spec.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { spec.Positive = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { spec.Negative = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { spec.Neutral = (text, handler); return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { spec.Items = items; spec.ItemHandler = handler; return this; }
            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) { spec.Items = items; spec.ItemHandler = handler; spec.Checked = checkedItem; return this; }
            public Builder SetView(View view) { spec.View = view; return this; }
            public Builder SetView(int layoutResId) { spec.LayoutId = layoutResId; return this; }
            public AlertDialog Create() { var d = new AlertDialog(spec.Context); d.Controller.Apply(spec); return d; }
            public AlertDialog Show() { var d = Create(); d.Show(); return d; }
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);
        /// <summary>
        /// Always reports Granted in this stub, unlike AndroidX, which returns whether the
        /// permission is actually granted to the context.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void FinishAffinity(Android.App.Activity activity) => activity.FinishAffinity();
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) => activity.RequestPermissions(permissions, requestCode);
        /// <summary>
        /// Always false in this stub; AndroidX can return true after the user has denied the
        /// permission before.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity activity, string permission) => false;
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Every setter here ignores its argument and Build gives an empty Notification, unlike
            /// AndroidX, where the builder's settings are carried into the built notification.
            /// </summary>
            public Builder(Context context, string channelId) { }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string title) => this;
            public Builder SetContentText(string text) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetVisibility(int visibility) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetProgress(int max, int progress, bool indeterminate) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetSound(Android.Net.Uri sound) => this;
            public Builder AddAction(Action action) => this;
            public Notification Build() => new Notification();
        }

        public class Action : Java.Lang.Object
        {
            Action() { }
            public class Builder : Java.Lang.Object
            {
                public Builder(int icon, string title, PendingIntent intent) { }
                public Action Build() => new Action();
            }
        }
    }
}

namespace AndroidX.Core.App
{
    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        NotificationManagerCompat() { }
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();
        /// <summary>
        /// Does nothing in this stub; NotificationManagerCompat posts the notification to the
        /// system.
        /// </summary>
        public void Notify(int id, Notification notification) { }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class SwitchCompat : CompoundButton
    {
        public SwitchCompat(Context context) : base(context) { }
        public SwitchCompat(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace AndroidX.Core.Text
{
    public static class HtmlCompat
    {
        public const int FromHtmlModeLegacy = 0;
        // Keeps the text, drops the markup (nothing is styled here).
        public static Android.Text.ISpanned FromHtml(string source, int flags)
        {
            var s = System.Text.RegularExpressions.Regex.Replace(source ?? "", @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
            return new Android.Text.SpannedString(System.Net.WebUtility.HtmlDecode(s));
        }
    }
}

namespace AndroidX.Core.Graphics
{
    // The app only names it in a using alias.
    public sealed class Insets : Java.Lang.Object { Insets() { } }
}

namespace AndroidX.Core.Widget
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class CoreWidgetNamespace { }
}
