// Stand-in runtime for Android's system services and broadcasts (not Android API).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.StandIn
{
    internal static class Services
    {
        static readonly Dictionary<string, Java.Lang.Object> shared = new Dictionary<string, Java.Lang.Object>();
        public static Java.Lang.Object Get(Context context, string name)
        {
            if (name == Context.LayoutInflaterService) return new Android.Views.LayoutInflater(context);
            lock (shared)
            {
                if (shared.TryGetValue(name, out var s)) return s;
                Java.Lang.Object made = null;
                // Names not listed here give null, although Android supplies many more services.
                switch (name)
                {
                    case Context.InputMethodService: made = new Android.Views.InputMethods.InputMethodManager(); break;
                    case Context.ConnectivityService: made = new Android.Net.ConnectivityManager(); break;
                    case Context.DownloadService: made = new Android.App.DownloadManager(); break;
                    case Context.UiModeService: made = new Android.App.UiModeManager(); break;
                    case Context.NotificationService: made = new Android.App.NotificationManager(); break;
                    case Context.AudioService: made = new Android.Media.AudioManager(); break;
                }
                if (made != null) shared[name] = made;
                return made;
            }
        }
    }

    internal static class Broadcasts
    {
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        static Intent Sticky(string action)
        {
            // Only the battery broadcast is sticky here, and it always reports a full charge at
            // level 100 of 100.
            if (action != Intent.ActionBatteryChanged) return null;
            var i = new Intent(action);
            i.PutExtra(Android.OS.BatteryManager.ExtraLevel, 100);
            i.PutExtra(Android.OS.BatteryManager.ExtraScale, 100);
            i.PutExtra(Android.OS.BatteryManager.ExtraStatus, (int)Android.OS.BatteryStatus.Full);
            return i;
        }

        public static Intent Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            if (receiver != null) lock (receivers) receivers.Add((receiver, filter, context));
            return filter.Actions.Select(Sticky).FirstOrDefault(i => i != null);
        }

        public static void Unregister(BroadcastReceiver receiver) { lock (receivers) receivers.RemoveAll(r => r.Receiver == receiver); }

        public static void Send(Context context, Intent intent)
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> list;
            // Receivers match on the action alone here; Android's IntentFilter also checks
            // categories and data.
            lock (receivers) list = receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
            foreach (var r in list) MainLoop.Instance.Enqueue(() => r.Receiver.OnReceive(r.Context, intent));
        }
    }
}
