// Stands in for MvvmCross.Commands (MvxCommand, MvxAsyncCommand). Not the program.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmCross.Commands
{
    public interface IMvxCommand : ICommand
    {
        void RaiseCanExecuteChanged();
        void Execute();
        bool CanExecute();
    }

    public interface IMvxCommand<T> : IMvxCommand
    {
        void Execute(T parameter);
        bool CanExecute(T parameter);
    }

    public interface IMvxAsyncCommand : IMvxCommand
    {
        Task ExecuteAsync(object parameter = null);
        void Cancel();
        bool IsRunning { get; }
    }

    public interface IMvxAsyncCommand<T> : IMvxCommand<T>
    {
        Task ExecuteAsync(T parameter);
        void Cancel();
    }

    public abstract class MvxCommandBase
    {
        /// <summary>
        /// In this stub the event holds its handlers strongly, and RaiseCanExecuteChanged calls
        /// them on the calling thread; MvvmCross routes subscriptions through a command helper that
        /// keeps weak references by default, and it can raise the event on the UI thread.
        /// </summary>
        public event EventHandler CanExecuteChanged;
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        protected static T Cast<T>(object parameter)
        {
            if (parameter == null) return default(T);
            if (parameter is T t) return t;
            return (T)System.Convert.ChangeType(parameter, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
    }

    public class MvxCommand : MvxCommandBase, IMvxCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public MvxCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();
        public bool CanExecute() => CanExecute(null);
        public void Execute(object parameter) { if (CanExecute(parameter)) _execute(); }
        public void Execute() => Execute(null);
    }

    public class MvxCommand<T> : MvxCommandBase, IMvxCommand<T>
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public MvxCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Cast<T>(parameter));
        public bool CanExecute() => CanExecute(null);
        public bool CanExecute(T parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) { if (CanExecute(parameter)) _execute(Cast<T>(parameter)); }
        public void Execute() => Execute(null);
        public void Execute(T parameter) { if (CanExecute(parameter)) _execute(parameter); }
    }

    public abstract class MvxAsyncCommandBase : MvxCommandBase
    {
        private readonly bool _allowConcurrent;
        private int _running;
        private CancellationTokenSource _cts;

        protected MvxAsyncCommandBase(bool allowConcurrentExecutions) { _allowConcurrent = allowConcurrentExecutions; }

        public bool IsRunning => _running > 0;

        protected abstract bool CanExecuteImpl(object parameter);
        protected abstract Task ExecuteImpl(object parameter, CancellationToken token);

        public bool CanExecute(object parameter) => (_allowConcurrent || !IsRunning) && CanExecuteImpl(parameter);
        public bool CanExecute() => CanExecute(null);

        public void Cancel() => _cts?.Cancel();

        public void Execute(object parameter) => _ = Run(parameter, true);
        public void Execute() => Execute(null);

        public Task ExecuteAsync(object parameter = null) => Run(parameter, false);

        private async Task Run(object parameter, bool mask)
        {
            if (!CanExecute(parameter)) return;
            Interlocked.Increment(ref _running);
            if (_cts == null) _cts = new CancellationTokenSource();
            RaiseCanExecuteChanged();
            try { await ExecuteImpl(parameter, _cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (mask) { Console.Error.WriteLine("mvx: async command failed: " + ex); }
            finally
            {
                if (Interlocked.Decrement(ref _running) == 0) _cts = null;
                RaiseCanExecuteChanged();
            }
        }
    }

    public class MvxAsyncCommand : MvxAsyncCommandBase, IMvxAsyncCommand
    {
        private readonly Func<CancellationToken, Task> _execute;
        private readonly Func<bool> _canExecute;

        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null, bool allowConcurrentExecutions = false)
            : this(_ => execute(), canExecute, allowConcurrentExecutions) { }

        public MvxAsyncCommand(Func<CancellationToken, Task> execute, Func<bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        protected override bool CanExecuteImpl(object parameter) => _canExecute == null || _canExecute();
        protected override Task ExecuteImpl(object parameter, CancellationToken token) => _execute(token);
    }

    public class MvxAsyncCommand<T> : MvxAsyncCommandBase, IMvxAsyncCommand<T>
    {
        private readonly Func<T, CancellationToken, Task> _execute;
        private readonly Func<T, bool> _canExecute;

        public MvxAsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute = null, bool allowConcurrentExecutions = false)
            : this((p, _) => execute(p), canExecute, allowConcurrentExecutions) { }

        public MvxAsyncCommand(Func<T, CancellationToken, Task> execute, Func<T, bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        protected override bool CanExecuteImpl(object parameter) => _canExecute == null || _canExecute(Cast<T>(parameter));
        protected override Task ExecuteImpl(object parameter, CancellationToken token) => _execute(Cast<T>(parameter), token);

        public bool CanExecute(T parameter) => CanExecute((object)parameter);
        public void Execute(T parameter) => Execute((object)parameter);
        public Task ExecuteAsync(T parameter) => ExecuteAsync((object)parameter);
    }
}
