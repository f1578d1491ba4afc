// Stands in for MvvmCross value converters (MvvmCross.Converters, MvvmCross.Binding.Converters) and the Visibility plugin. Not the program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace MvvmCross.Converters
{
    public static class MvxBindingConstant
    {
        public static readonly object DoNothing = new object();
        public static readonly object UnsetValue = new object();
    }

    public interface IMvxValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class MvxValueConverter : IMvxValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) => MvxBindingConstant.UnsetValue;
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => MvxBindingConstant.UnsetValue;
    }

    public abstract class MvxValueConverter<TFrom> : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try { return Convert((TFrom)value, targetType, parameter, culture); }
            catch (InvalidCastException) { return MvxBindingConstant.UnsetValue; }
            catch (NullReferenceException) when (value == null) { return MvxBindingConstant.UnsetValue; }
        }

        protected virtual object Convert(TFrom value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public abstract class MvxValueConverter<TFrom, TTo> : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try { return Convert((TFrom)value, targetType, parameter, culture); }
            catch (InvalidCastException) { return MvxBindingConstant.UnsetValue; }
            catch (NullReferenceException) when (value == null) { return MvxBindingConstant.UnsetValue; }
        }

        protected virtual TTo Convert(TFrom value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try { return ConvertBack((TTo)value, targetType, parameter, culture); }
            catch (InvalidCastException) { return MvxBindingConstant.UnsetValue; }
            catch (NullReferenceException) when (value == null) { return MvxBindingConstant.UnsetValue; }
        }

        protected virtual TFrom ConvertBack(TTo value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public interface IMvxValueConverterLookup
    {
        IMvxValueConverter Find(string converterName);
    }

    public interface IMvxValueConverterRegistry
    {
        void AddOrOverwrite(string name, IMvxValueConverter converter);
    }

    public class MvxValueConverterRegistry : IMvxValueConverterRegistry, IMvxValueConverterLookup
    {
        private readonly Dictionary<string, IMvxValueConverter> _converters = new Dictionary<string, IMvxValueConverter>();

        public void AddOrOverwrite(string name, IMvxValueConverter converter) { lock (_converters) _converters[name] = converter; }

        public IMvxValueConverter Find(string converterName)
        {
            if (string.IsNullOrEmpty(converterName)) return null;
            lock (_converters) { _converters.TryGetValue(converterName, out var c); return c; }
        }

        /// <summary>Registers each concrete IMvxValueConverter with a public parameterless constructor under its class name less "ValueConverter"/"Converter".</summary>
        public void Fill(IEnumerable<Assembly> assemblies)
        {
            foreach (var assembly in assemblies.Where(a => a != null).Distinct())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || t.IsGenericTypeDefinition || !typeof(IMvxValueConverter).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null)
                        continue;
                    AddOrOverwrite(ConverterName(t), (IMvxValueConverter)Activator.CreateInstance(t));
                }
            }
        }

        public static string ConverterName(Type t)
        {
            var name = t.Name;
            if (name.EndsWith("ValueConverter", StringComparison.Ordinal)) return name.Substring(0, name.Length - "ValueConverter".Length);
            if (name.EndsWith("Converter", StringComparison.Ordinal)) return name.Substring(0, name.Length - "Converter".Length);
            return name;
        }
    }
}

namespace MvvmCross.Binding.Converters
{
    using MvvmCross.Converters;

    /// <summary>Wraps a bound ICommand so that it executes with the binding's CommandParameter.</summary>
    public class MvxCommandParameterValueConverter : MvxValueConverter<ICommand, ICommand>
    {
        protected override ICommand Convert(ICommand value, Type targetType, object parameter, CultureInfo culture)
            => value == null ? null : new MvxWrappingCommand(value, parameter);
    }

    public class MvxWrappingCommand : ICommand
    {
        private readonly ICommand _wrapped;
        private readonly object _parameter;

        public MvxWrappingCommand(ICommand wrapped, object commandParameterOverride)
        {
            _wrapped = wrapped;
            _parameter = commandParameterOverride;
        }

        public event EventHandler CanExecuteChanged
        {
            add { _wrapped.CanExecuteChanged += value; }
            remove { _wrapped.CanExecuteChanged -= value; }
        }

        public bool CanExecute(object parameter) => _wrapped.CanExecute(_parameter);
        public void Execute(object parameter) => _wrapped.Execute(_parameter);
    }
}

namespace MvvmCross.UI
{
    public enum MvxVisibility { Visible, Collapsed, Hidden }
}

namespace MvvmCross.Plugin.Visibility
{
    using MvvmCross.Converters;
    using MvvmCross.UI;

    public abstract class MvxBaseVisibilityValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value, parameter, culture);

        protected abstract MvxVisibility Convert(object value, object parameter, CultureInfo culture);

        protected static bool IsATrueValue(object value, object parameter, bool defaultValue)
        {
            if (value == null) return defaultValue;
            if (value is bool b) return b;
            if (value is int i) return parameter == null ? i > 0 : i > int.Parse(parameter.ToString(), CultureInfo.InvariantCulture);
            if (value is double d) return d > 0;
            if (value is string s) return !string.IsNullOrWhiteSpace(s);
            if (value is ICollection c) return c.Count > 0;
            return true;
        }
    }

    public class MvxVisibilityValueConverter : MvxBaseVisibilityValueConverter
    {
        protected override MvxVisibility Convert(object value, object parameter, CultureInfo culture)
            => IsATrueValue(value, parameter, false) ? MvxVisibility.Visible : MvxVisibility.Collapsed;
    }

    public class MvxInvertedVisibilityValueConverter : MvxBaseVisibilityValueConverter
    {
        protected override MvxVisibility Convert(object value, object parameter, CultureInfo culture)
            => IsATrueValue(value, parameter, false) ? MvxVisibility.Collapsed : MvxVisibility.Visible;
    }
}
