// Stands in for MvvmCross.Base (main thread dispatcher, data consumer) and MvvmCross.Views. Not the program.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MvvmCross.Base
{
    public interface IMvxDataConsumer
    {
        object DataContext { get; set; }
    }

    public interface IMvxMainThreadDispatcher
    {
        bool RequestMainThreadAction(Action action, bool maskExceptions = true);
        bool IsOnMainThread { get; }
    }

    public interface IMvxMainThreadAsyncDispatcher
    {
        Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true);
        Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true);
    }

    /// <summary>Runs work on the main SynchronizationContext (inline when already on it).</summary>
    public class MvxMainThreadDispatcher : IMvxMainThreadDispatcher, IMvxMainThreadAsyncDispatcher
    {
        public SynchronizationContext MainContext { get; }

        public MvxMainThreadDispatcher(SynchronizationContext mainContext) { MainContext = mainContext; }

        public bool IsOnMainThread => MainContext == null || SynchronizationContext.Current == MainContext;

        public bool RequestMainThreadAction(Action action, bool maskExceptions = true)
        {
            if (IsOnMainThread) Run(action, maskExceptions);
            else MainContext.Post(_ => Run(action, maskExceptions), null);
            return true;
        }

        public Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true)
        {
            if (IsOnMainThread) { Run(action, maskExceptions); return Task.CompletedTask; }
            var tcs = new TaskCompletionSource<bool>();
            MainContext.Post(_ =>
            {
                try { action(); tcs.SetResult(true); }
                catch (Exception ex) { if (maskExceptions) { Log(ex); tcs.SetResult(false); } else tcs.SetException(ex); }
            }, null);
            return tcs.Task;
        }

        public async Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true)
        {
            Task inner = null;
            await ExecuteOnMainThreadAsync(() => { inner = action(); }, maskExceptions);
            if (inner == null) return;
            try { await inner; }
            catch (Exception ex) when (maskExceptions) { Log(ex); }
        }

        private static void Run(Action action, bool mask)
        {
            if (!mask) { action(); return; }
            try { action(); } catch (Exception ex) { Log(ex); }
        }

        private static void Log(Exception ex) => Console.Error.WriteLine("mvx: exception masked on main thread: " + ex);

        /// <summary>The registered dispatcher, or null before setup.</summary>
        public static MvxMainThreadDispatcher Current
        {
            get
            {
                Mvx.IoCProvider.TryResolve<IMvxMainThreadDispatcher>(out var d);
                return d as MvxMainThreadDispatcher;
            }
        }

        /// <summary>Runs the action on the main thread if a dispatcher is registered, else inline.</summary>
        public static void Invoke(Action action)
        {
            var d = Current;
            if (d == null) action(); else d.RequestMainThreadAction(action);
        }
    }
}

namespace MvvmCross.Views
{
    using MvvmCross.Base;
    using MvvmCross.ViewModels;

    public interface IMvxView : IMvxDataConsumer
    {
        IMvxViewModel ViewModel { get; set; }
    }
}
