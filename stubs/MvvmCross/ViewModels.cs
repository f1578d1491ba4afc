// Stands in for MvvmCross.ViewModels (view models, requests, application, loader). Not the program.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.ViewModels
{
    public interface IMvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        Task RaisePropertyChanged(string whichProperty);
    }

    public abstract class MvxNotifyPropertyChanged : IMvxNotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _raiseOnUi = true;

        public bool ShouldAlwaysRaiseInpcOnUserInterfaceThread() => _raiseOnUi;
        public void ShouldAlwaysRaiseInpcOnUserInterfaceThread(bool value) => _raiseOnUi = value;

        public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            // If the lambda's body is not a member access, this gives an empty name, which
            // listeners read as every property changed. MvvmCross throws an ArgumentException for
            // such an expression.
            var body = property.Body as MemberExpression ?? (property.Body as UnaryExpression)?.Operand as MemberExpression;
            return RaisePropertyChanged(body?.Member.Name ?? string.Empty);
        }

        public virtual Task RaisePropertyChanged([CallerMemberName] string whichProperty = "")
            => RaisePropertyChanged(new PropertyChangedEventArgs(whichProperty));

        public virtual Task RaiseAllPropertiesChanged() => RaisePropertyChanged(new PropertyChangedEventArgs(string.Empty));

        public virtual Task RaisePropertyChanged(PropertyChangedEventArgs changedArgs)
        {
            void Raise() => PropertyChanged?.Invoke(this, changedArgs);
            var d = MvxMainThreadDispatcher.Current;
            if (_raiseOnUi && d != null) return d.ExecuteOnMainThreadAsync(Raise);
            Raise();
            return Task.CompletedTask;
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public interface IMvxViewModel
    {
        void ViewCreated();
        void ViewAppearing();
        void ViewAppeared();
        void ViewDisappearing();
        void ViewDisappeared();
        void ViewDestroy(bool viewFinishing = true);
        void Start();
        void Prepare();
        Task Initialize();
    }

    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
        void Prepare(TParameter parameter);
    }

    public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
    {
        public virtual void ViewCreated() { }
        public virtual void ViewAppearing() { }
        public virtual void ViewAppeared() { }
        public virtual void ViewDisappearing() { }
        public virtual void ViewDisappeared() { }
        public virtual void ViewDestroy(bool viewFinishing = true) { }
        public virtual void Start() { }
        public virtual void Prepare() { }
        public virtual Task Initialize() => Task.CompletedTask;
    }

    public abstract class MvxViewModel<TParameter> : MvxViewModel, IMvxViewModel<TParameter>
    {
        public abstract void Prepare(TParameter parameter);
    }

    public class MvxViewModelRequest
    {
        public MvxViewModelRequest() { }
        public MvxViewModelRequest(Type viewModelType) { ViewModelType = viewModelType; }
        public Type ViewModelType { get; set; }
        public IDictionary<string, string> ParameterValues { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> PresentationValues { get; set; } = new Dictionary<string, string>();
    }

    public class MvxViewModelRequest<TViewModel> : MvxViewModelRequest where TViewModel : IMvxViewModel
    {
        public MvxViewModelRequest() : base(typeof(TViewModel)) { }
    }

    public class MvxViewModelInstanceRequest : MvxViewModelRequest
    {
        public MvxViewModelInstanceRequest(Type viewModelType) : base(viewModelType) { }
        public MvxViewModelInstanceRequest(IMvxViewModel viewModelInstance) : base(viewModelInstance.GetType())
        {
            ViewModelInstance = viewModelInstance;
        }
        public IMvxViewModel ViewModelInstance { get; set; }
    }

    public interface IMvxApplication
    {
        void Initialize();
    }

    public abstract class MvxApplication : IMvxApplication
    {
        public virtual void Initialize() { }
    }

    public interface IMvxViewModelLoader
    {
        IMvxViewModel LoadViewModel(MvxViewModelRequest request);
        IMvxViewModel LoadViewModel<TParameter>(MvxViewModelRequest request, TParameter param);
    }

    /// <summary>Builds a view model by IoC (or takes the request's instance) and runs Init, Start, Prepare, Initialize.</summary>
    public class MvxViewModelLoader : IMvxViewModelLoader
    {
        public IMvxViewModel LoadViewModel(MvxViewModelRequest request) => Load(request, vm => vm.Prepare());

        public IMvxViewModel LoadViewModel<TParameter>(MvxViewModelRequest request, TParameter param)
            => Load(request, vm => { vm.Prepare(); (vm as IMvxViewModel<TParameter>)?.Prepare(param); });

        private IMvxViewModel Load(MvxViewModelRequest request, Action<IMvxViewModel> prepare)
        {
            var vm = (request as MvxViewModelInstanceRequest)?.ViewModelInstance
                     ?? (IMvxViewModel)Mvx.IoCProvider.IoCConstruct(request.ViewModelType);
            CallInit(vm, request.ParameterValues);
            vm.Start();
            prepare(vm);
            InitializeTasks.AddOrUpdate(vm, StartInitialize(vm));
            return vm;
        }

        /// <summary>The Initialize() task of each loaded view model (never faults).</summary>
        public static readonly ConditionalWeakTable<IMvxViewModel, Task> InitializeTasks = new ConditionalWeakTable<IMvxViewModel, Task>();

        private static async Task StartInitialize(IMvxViewModel vm)
        {
            try { await vm.Initialize(); }
            catch (Exception ex) { Console.Error.WriteLine("mvx: " + vm.GetType().Name + ".Initialize failed: " + ex); }
        }

        /// <summary>MvvmCross's old-style Init: public Init methods, parameters filled by name from the values.</summary>
        public static void CallInit(object vm, IDictionary<string, string> values)
        {
            values = values ?? new Dictionary<string, string>();
            foreach (var m in vm.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == "Init"))
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                if (ps.Length == 1 && !IsSimple(ps[0].ParameterType))
                {
                    var obj = Activator.CreateInstance(ps[0].ParameterType);
                    foreach (var p in ps[0].ParameterType.GetProperties().Where(p => p.CanWrite))
                        if (values.TryGetValue(p.Name, out var s)) p.SetValue(obj, Read(s, p.PropertyType));
                    args[0] = obj;
                }
                else
                {
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (values.TryGetValue(ps[i].Name, out var s)) args[i] = Read(s, ps[i].ParameterType);
                        else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                        else args[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                    }
                }
                m.Invoke(vm, args);
            }
        }

        private static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);
        }

        private static object Read(string s, Type t)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (u != null) { if (string.IsNullOrEmpty(s)) return null; t = u; }
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(Guid)) return Guid.Parse(s);
            return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
