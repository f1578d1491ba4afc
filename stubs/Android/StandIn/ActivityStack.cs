// Stand-in runtime for Android's activity manager (not Android API): one task, launch modes, lifecycle order, results.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Android.StandIn
{
    internal static class ActivityStack
    {
        public static readonly List<Activity> Stack = new List<Activity>();
        public static Activity Top => Stack.LastOrDefault();
        static readonly Dictionary<Activity, Action> pendingResults = new Dictionary<Activity, Action>();
        // Launches asked for and not yet made: an activity that finishes while one is queued hands the screen to it, not to the one below.
        static int queuedLaunches;

        public static void Start(Intent intent, Activity from, int requestCode)
        {
            // An intent with no component type is not resolved here: it is recorded and answered
            // only when a result was asked for; Android would resolve it to a matching activity,
            // possibly of this app, or throw ActivityNotFoundException when none matches.
            if (intent.ComponentType == null) { Host.RecordExternal(intent); if (from != null && requestCode >= 0) ExternalResult(intent, from, requestCode); return; }
            System.Threading.Interlocked.Increment(ref queuedLaunches);
            MainLoop.Instance.Enqueue(() => { System.Threading.Interlocked.Decrement(ref queuedLaunches); Launch(intent, from, requestCode); });
        }

        // Another app's screen answers at once: a picture picker with the picture the device gave (Host.PickPicture), the camera
        // with its picture (Host.CameraPicture) written where the caller asked (MediaStore.ExtraOutput) or to a new file; else cancelled.
        static void ExternalResult(Intent intent, Activity from, int requestCode)
        {
            var picture = intent.Action == Intent.ActionPick || intent.Action == Intent.ActionGetContent ? Host.TakePickedPicture() : null;
            if (intent.Action == Android.Provider.MediaStore.ActionImageCapture && Host.TakeCameraPicture() is string shot)
            {
                var output = intent.GetExtraObject(Android.Provider.MediaStore.ExtraOutput) as Android.Net.Uri
                    ?? ContentResolver.Instance.Insert(Android.Provider.MediaStore.Images.Media.ExternalContentUri, null);
                System.IO.File.Copy(shot, output.Path, true);
                picture = output.Path;
            }
            var data = picture == null ? null : new Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(picture)) };
            MainLoop.Instance.Enqueue(() => from.PerformActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data));
        }

        public static void Finish(Activity a) => MainLoop.Instance.Enqueue(() => DoFinish(a));
        // The activity and those below it in the task, as they stand now; one started above it stays.
        public static void FinishAffinity(Activity a)
        {
            var below = Stack.Take(Stack.IndexOf(a) + 1).ToList();
            foreach (var x in below) x.MarkFinishing();
            MainLoop.Instance.Enqueue(() => { foreach (var x in Enumerable.Reverse(below)) Remove(x); });
        }
        public static void FinishStartedBy(Activity from, int requestCode) { foreach (var x in Stack.Where(x => x.ResultTo == from && x.RequestCode == requestCode).ToList()) x.Finish(); }

        static ActivityAttribute Attr(Type t) => t.GetCustomAttribute<ActivityAttribute>();

        static void Launch(Intent intent, Activity from, int requestCode)
        {
            if (Host.Verbose) Console.Error.WriteLine("launch " + intent.ComponentType.Name + " from " + from?.GetType().Name + " data " + intent.DataString);
            var type = intent.ComponentType;
            var mode = Attr(type)?.LaunchMode ?? LaunchMode.Multiple;
            bool clearTask = (intent.Flags & ActivityFlags.ClearTask) != 0 && (intent.Flags & ActivityFlags.NewTask) != 0;
            bool clearTop = (intent.Flags & ActivityFlags.ClearTop) != 0;
            bool singleTop = mode == LaunchMode.SingleTop || (intent.Flags & ActivityFlags.SingleTop) != 0;
            Activity existing = null;
            if (!clearTask)
            {
                // SingleInstance is handled like SingleTask inside the one task here; Android
                // would give such an activity a task of its own.
                if (mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance || clearTop) existing = Stack.LastOrDefault(x => x.GetType() == type && !x.IsFinishing);
                else if (singleTop && Top != null && Top.GetType() == type && !Top.IsFinishing) existing = Top;
            }
            if (existing != null)
            {
                foreach (var above in Stack.Skip(Stack.IndexOf(existing) + 1).Reverse().ToList()) Remove(above);
                if (mode != LaunchMode.Multiple || singleTop)
                {
                    bool wasResumed = existing.State == ActivityState.Resumed;
                    if (wasResumed) existing.PerformPause();
                    existing.PerformNewIntent(intent);
                    Bring(existing);
                    return;
                }
                Remove(existing);
            }

            var prev = Top;
            if (prev != null && prev.State == ActivityState.Resumed) prev.PerformPause();
            var a = (Activity)Activator.CreateInstance(type);
            a.Attach(Application.Current, intent);
            if (requestCode >= 0 && from != null) { a.ResultTo = from; a.RequestCode = requestCode; }
            Stack.Add(a);
            // PerformCreate always gets null here, so an activity launched by this runtime has no
            // saved state, whereas Android passes the saved bundle when it recreates an activity.
            a.PerformCreate(null);
            if (!a.IsFinishing) a.PerformStart();
            if (!a.IsFinishing) a.PerformResume();
            if (a.IsFinishing && a.State != ActivityState.Resumed)
            {
                Stack.Remove(a);
                if (a.State == ActivityState.Started) a.PerformStop();
                a.PerformDestroy();
                if (prev != null && Top == prev && queuedLaunches == 0) Bring(prev);
                return;
            }
            if (clearTask) foreach (var old in Stack.Where(x => x != a).Reverse().ToList()) Remove(old);
            else if (prev != null && Stack.Contains(prev) && prev.State == ActivityState.Paused)
            {
                prev.PerformStop();
                if (Attr(prev.GetType())?.NoHistory == true) Remove(prev);
            }
        }

        // The home key sends the app's screen to the background; the app's icon brings it back.
        public static void Home()
        {
            var a = Top;
            if (a?.State == ActivityState.Resumed) a.PerformPause();
            if (a?.State == ActivityState.Paused) a.PerformStop();
        }
        public static void Return() { if (Top != null) Bring(Top); }

        // Brings an activity in the stack back to resumed, delivering a pending result first.
        static void Bring(Activity a)
        {
            if (a.State == ActivityState.Stopped) { a.PerformRestart(); a.PerformStart(); }
            else if (a.State == ActivityState.Created) a.PerformStart();
            if (pendingResults.TryGetValue(a, out var deliver)) { pendingResults.Remove(a); deliver(); }
            if (a.State != ActivityState.Resumed) a.PerformResume();
        }

        // Removes an activity without resuming the one below.
        static void Remove(Activity a)
        {
            Stack.Remove(a);
            if (a.State == ActivityState.Resumed) a.PerformPause();
            if (a.State == ActivityState.Paused || a.State == ActivityState.Started) a.PerformStop();
            if (a.State != ActivityState.Destroyed) Destroy(a);
        }

        static void Destroy(Activity a)
        {
            a.PerformDestroy();
            foreach (var d in Host.OpenDialogs.Where(d => Host.Owner(d) == a).ToList()) d.Leak();
        }

        static void DoFinish(Activity a)
        {
            if (Host.Verbose) Console.Error.WriteLine("finish " + a.GetType().Name + " top " + Top?.GetType().Name);
            if (!Stack.Contains(a)) return;
            bool wasTop = Top == a;
            if (a.State == ActivityState.Resumed) a.PerformPause();
            Stack.Remove(a);
            if (a.ResultTo != null && a.RequestCode >= 0 && Stack.Contains(a.ResultTo))
            {
                var to = a.ResultTo; int code = a.RequestCode; var result = a.ResultCode; var data = a.ResultData;
                pendingResults[to] = () => to.PerformActivityResult(code, result, data);
            }
            if (wasTop && Top != null && queuedLaunches == 0) Bring(Top);
            if (a.State == ActivityState.Paused || a.State == ActivityState.Started) a.PerformStop();
            Destroy(a);
        }
    }
}
