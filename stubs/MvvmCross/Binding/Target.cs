// Stands in for MvvmCross target bindings (MvvmCross.Binding, .Bindings.Target, .Bindings.Target.Construction). Not the program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;

namespace MvvmCross.Binding
{
    public enum MvxBindingMode { Default, TwoWay, OneWay, OneTime, OneWayToSource }

    public class MvxTargetChangedEventArgs : EventArgs
    {
        public MvxTargetChangedEventArgs(object value) { Value = value; }
        public object Value { get; private set; }
    }
}

namespace MvvmCross.Binding.Bindings.Target
{
    public interface IMvxTargetBinding : IDisposable
    {
        Type TargetType { get; }
        MvxBindingMode DefaultMode { get; }
        void SetValue(object value);
        void SubscribeToEvents();
        event EventHandler<MvxTargetChangedEventArgs> ValueChanged;
    }

    public abstract class MvxTargetBinding : IMvxTargetBinding
    {
        private readonly WeakReference _target;

        protected MvxTargetBinding(object target) { _target = new WeakReference(target); }

        protected object Target => _target.Target;

        public abstract Type TargetType { get; }
        public virtual MvxBindingMode DefaultMode => MvxBindingMode.OneWay;
        public abstract void SetValue(object value);
        public virtual void SubscribeToEvents() { }

        public event EventHandler<MvxTargetChangedEventArgs> ValueChanged;

        protected virtual void FireValueChanged(object newValue) => ValueChanged?.Invoke(this, new MvxTargetChangedEventArgs(newValue));

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool isDisposing) { }
    }

    public abstract class MvxTargetBinding<TTarget, TValue> : MvxTargetBinding where TTarget : class
    {
        protected MvxTargetBinding(TTarget target) : base(target) { }
        protected new TTarget Target => base.Target as TTarget;
        public override Type TargetType => typeof(TValue);
        public sealed override void SetValue(object value) => SetValue((TValue)MvxValueHelper.MakeSafeValue(value, typeof(TValue)));
        protected abstract void SetValue(TValue value);
    }

    /// <summary>Converts the value to TargetType and calls SetValueImpl; target events raised meanwhile are ignored.</summary>
    public abstract class MvxConvertingTargetBinding : MvxTargetBinding
    {
        private bool _isUpdatingTarget;

        protected MvxConvertingTargetBinding(object target) : base(target) { }

        public override void SetValue(object value)
        {
            var target = Target;
            if (target == null) return;
            var safe = MvxValueHelper.MakeSafeValue(value, TargetType);
            if (ShouldSkipSetValueForViewSpecificReasons(target, safe)) return;
            _isUpdatingTarget = true;
            try { SetValueImpl(target, safe); }
            finally { _isUpdatingTarget = false; }
        }

        protected virtual bool ShouldSkipSetValueForViewSpecificReasons(object target, object value) => false;

        protected abstract void SetValueImpl(object target, object value);

        protected override void FireValueChanged(object newValue)
        {
            if (_isUpdatingTarget) return;
            base.FireValueChanged(newValue);
        }
    }

    /// <summary>Sets a property by reflection; two-way when the target has an event named &lt;Property&gt;Changed.</summary>
    public class MvxPropertyInfoTargetBinding : MvxConvertingTargetBinding
    {
        private readonly PropertyInfo _property;
        private EventInfo _changed;
        private Delegate _handler;

        public MvxPropertyInfoTargetBinding(object target, PropertyInfo property) : base(target) { _property = property; }

        public override Type TargetType => _property.PropertyType;

        public override MvxBindingMode DefaultMode =>
            _property.CanRead && Target != null && MvxValueHelper.FindEvent(Target.GetType(), _property.Name + "Changed") != null ? MvxBindingMode.TwoWay : MvxBindingMode.OneWay;

        protected override void SetValueImpl(object target, object value) => _property.SetValue(target, value);

        public override void SubscribeToEvents()
        {
            var target = Target;
            _changed = target == null ? null : MvxValueHelper.FindEvent(target.GetType(), _property.Name + "Changed");
            if (_changed == null || !_property.CanRead) return;
            _handler = MvxEventHelper.CreateHandler(_changed.EventHandlerType, () => FireValueChanged(_property.GetValue(Target)));
            _changed.AddEventHandler(target, _handler);
        }

        protected override void Dispose(bool isDisposing)
        {
            var target = Target;
            if (_handler != null && target != null) _changed.RemoveEventHandler(target, _handler);
            _handler = null;
        }
    }

    /// <summary>Executes the bound ICommand when the target raises the named event (CanExecute checked).</summary>
    public class MvxEventNameTargetBinding : MvxTargetBinding
    {
        private readonly EventInfo _event;
        private readonly Delegate _handler;
        private ICommand _command;

        public MvxEventNameTargetBinding(object target, EventInfo eventInfo) : base(target)
        {
            _event = eventInfo;
            _handler = MvxEventHelper.CreateHandler(eventInfo.EventHandlerType, OnEvent);
            _event.AddEventHandler(target, _handler);
        }

        public override Type TargetType => typeof(ICommand);

        public override void SetValue(object value) => _command = value as ICommand;

        private void OnEvent()
        {
            var c = _command;
            // This stub always passes null to CanExecute and Execute, dropping the event
            // arguments; MvvmCross's MvxEventNameTargetBinding by default passes the event
            // arguments as the command parameter.
            if (c != null && c.CanExecute(null)) c.Execute(null);
        }

        protected override void Dispose(bool isDisposing)
        {
            var target = Target;
            if (target != null) _event.RemoveEventHandler(target, _handler);
        }
    }

    public static class MvxEventHelper
    {
        /// <summary>Makes a delegate of the given event handler type that ignores its arguments and calls the action.</summary>
        public static Delegate CreateHandler(Type handlerType, Action action)
        {
            var invoke = handlerType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(action));
            if (invoke.ReturnType != typeof(void)) body = Expression.Block(body, Expression.Default(invoke.ReturnType));
            return Expression.Lambda(handlerType, body, ps).Compile();
        }
    }

    public static class MvxValueHelper
    {
        /// <summary>Public instance property by name, most derived first (no ambiguity with 'new' members).</summary>
        public static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
            }
            if (type.IsInterface)
                foreach (var i in type.GetInterfaces())
                {
                    var p = i.GetProperty(name);
                    if (p != null) return p;
                }
            return null;
        }

        public static EventInfo FindEvent(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var e = t.GetEvent(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (e != null) return e;
            }
            return null;
        }

        /// <summary>Converts a value to the target type as MvvmCross's MakeSafeValue does; unconvertible values pass through.</summary>
        public static object MakeSafeValue(object value, Type type)
        {
            if (type == null || type == typeof(object)) return value;
            var under = Nullable.GetUnderlyingType(type);
            if (value == null) return type.IsValueType && under == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return value.ToString();
            var t = under ?? type;
            try
            {
                if (t.IsEnum) return value is string s ? Enum.Parse(t, s, true) : Enum.ToObject(t, value);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(value, t, CultureInfo.CurrentCulture);
            }
            catch (Exception) { if (t.IsValueType) return Activator.CreateInstance(t); }
            return value;
        }
    }
}

namespace MvvmCross.Binding.Bindings.Target.Construction
{
    public interface IMvxTargetBindingFactoryRegistry
    {
        void RegisterCustomBindingFactory<TView>(string customName, Func<TView, IMvxTargetBinding> creator) where TView : class;
        bool TryCreateBinding(object target, string targetName, out IMvxTargetBinding binding);
    }

    /// <summary>Custom factories by (target type or a base type/interface, name); else a property, else an event, found by reflection.</summary>
    public class MvxTargetBindingFactoryRegistry : IMvxTargetBindingFactoryRegistry
    {
        private readonly Dictionary<(Type, string), Func<object, IMvxTargetBinding>> _custom = new Dictionary<(Type, string), Func<object, IMvxTargetBinding>>();

        public void RegisterCustomBindingFactory<TView>(string customName, Func<TView, IMvxTargetBinding> creator) where TView : class
        {
            lock (_custom) _custom[(typeof(TView), customName)] = o => creator((TView)o);
        }

        public bool TryCreateBinding(object target, string targetName, out IMvxTargetBinding binding)
        {
            binding = null;
            if (target == null) return false;
            var factory = FindCustom(target.GetType(), targetName);
            if (factory != null) { binding = factory(target); return binding != null; }
            var prop = MvxValueHelper.FindProperty(target.GetType(), targetName);
            if (prop != null && prop.CanWrite && prop.GetIndexParameters().Length == 0)
            {
                binding = new MvxPropertyInfoTargetBinding(target, prop);
                return true;
            }
            var evt = MvxValueHelper.FindEvent(target.GetType(), targetName);
            if (evt != null) { binding = new MvxEventNameTargetBinding(target, evt); return true; }
            return false;
        }

        private Func<object, IMvxTargetBinding> FindCustom(Type type, string name)
        {
            lock (_custom)
            {
                for (var t = type; t != null; t = t.BaseType)
                    if (_custom.TryGetValue((t, name), out var f)) return f;
                foreach (var i in type.GetInterfaces())
                    if (_custom.TryGetValue((i, name), out var f)) return f;
            }
            return null;
        }
    }
}
