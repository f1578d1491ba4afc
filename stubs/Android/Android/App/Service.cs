// Stand-in for Mono.Android (Android.App.Service, PendingIntent): a started service lives on the main looper.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.App
{
    public enum StartCommandResult { Sticky = 1 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    // StartService creates the service once (OnCreate) and hands it each start (OnStartCommand);
    // StopService or StopSelf destroys it (OnDestroy). All of it runs on the main looper, as on Android.
    public abstract class Service : ContextWrapper
    {
        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        int startId;
        protected Service() { }
        protected Service(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public override Context ApplicationContext => Application.Context;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnCreate() { }
        [return: GeneratedEnum]
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        /// <summary>
        /// Only a flag is set here, whereas Android also posts the notification while the service
        /// is in the foreground.
        /// </summary>
        public void StartForeground(int id, Notification notification) => IsForeground = true;
        public void StopForeground(bool removeNotification) => IsForeground = false;
        internal bool IsForeground;
        public void StopSelf() => MainLoop.Instance.Enqueue(() => Destroy(GetType()));

        internal static ComponentName Start(Intent intent)
        {
            var type = intent?.ComponentType;
            if (type == null || !typeof(Service).IsAssignableFrom(type)) return null;
            var copy = new Intent(intent);
            MainLoop.Instance.Enqueue(() =>
            {
                Service s;
                lock (running)
                    if (!running.TryGetValue(type, out s)) { s = (Service)Activator.CreateInstance(type); running[type] = s; s.created = false; }
                if (!s.created) { s.created = true; s.OnCreate(); }
                s.OnStartCommand(copy, 0, ++s.startId);
            });
            return new ComponentName(null, type);
        }
        bool created;

        internal static bool Stop(Intent intent)
        {
            var type = intent?.ComponentType;
            bool was;
            lock (running) was = type != null && running.ContainsKey(type);
            if (was) MainLoop.Instance.Enqueue(() => Destroy(type));
            return was;
        }

        static void Destroy(Type type)
        {
            Service s;
            lock (running) { if (!running.TryGetValue(type, out s)) return; running.Remove(type); }
            s.OnDestroy();
        }
    }

    [Flags] public enum PendingIntentFlags { UpdateCurrent = 134217728 }

    // Holds the intent it would start; nothing starts it here.
    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent) { Intent = intent; }
        internal Intent Intent { get; }
        /// <summary>
        /// Both factories ignore requestCode and flags and build a new object on each call, whereas
        /// Android reuses a matching one and UpdateCurrent replaces its extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
    }
}
