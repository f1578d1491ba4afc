// Stands in for MvvmCross's binding engine (Swiss/Tibet parsing, source paths, full bindings, binding context). Not the program.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using MvvmCross.Base;
using MvvmCross.Binding.Bindings;
using MvvmCross.Binding.Bindings.Target;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Binding.Converters;
using MvvmCross.Converters;

namespace MvvmCross.Binding.Bindings
{
    public interface IMvxUpdateableBinding : IDisposable
    {
        object DataContext { get; set; }
    }

    /// <summary>A source: a property path on the data context, a literal, or a converter applied to sources.</summary>
    public class MvxSourceDescription
    {
        public string Path;
        public bool IsLiteral;
        public object Literal;
        public string Converter;
        public MvxSourceDescription Inner;
        public MvxSourceDescription Parameter;
        public override string ToString() => IsLiteral ? "'" + Literal + "'" : Converter != null ? Converter + "(" + Inner + (Parameter != null ? ", " + Parameter : "") + ")" : Path;
    }

    public class MvxBindingDescription
    {
        public string TargetName { get; set; }
        public MvxSourceDescription Source { get; set; }
        public MvxBindingMode Mode { get; set; }
        public bool HasFallback { get; set; }
        public object FallbackValue { get; set; }
        public override string ToString() => TargetName + " " + Source + (Mode != MvxBindingMode.Default ? ", Mode=" + Mode : "");
    }

    /// <summary>Parses MvxBind text: Swiss ("Text Email, Converter=X, ConverterParameter='p', FallbackValue=1, Mode=TwoWay, CommandParameter=3")
    /// and simple Tibet converter calls ("Visibility Visibility(Count, 2)"; a path as second argument binds the parameter).</summary>
    public class MvxBindingParser
    {
        private string _s;
        private int _i;

        public static IList<MvxBindingDescription> Parse(string text)
        {
            var p = new MvxBindingParser { _s = text ?? string.Empty };
            var list = new List<MvxBindingDescription>();
            while (true)
            {
                p.Ws();
                if (p.End) break;
                if (p.Peek == ';') { p._i++; continue; }
                list.Add(p.Entry());
                p.Ws();
                if (!p.End && p.Peek != ';') throw p.Error("';' expected");
            }
            return list;
        }

        private bool End => _i >= _s.Length;
        private char Peek => _s[_i];
        private void Ws() { while (!End && char.IsWhiteSpace(Peek)) _i++; }
        private FormatException Error(string what) => new FormatException("MvxBind parse error at " + _i + " (" + what + ") in: " + _s);

        private string Ident()
        {
            var start = _i;
            while (!End && (char.IsLetterOrDigit(Peek) || Peek == '_' || Peek == '.' || Peek == '[' || Peek == ']')) _i++;
            return _s.Substring(start, _i - start);
        }

        private MvxBindingDescription Entry()
        {
            var d = new MvxBindingDescription { TargetName = Ident() };
            if (d.TargetName.Length == 0) throw Error("target name expected");
            Ws();
            d.Source = End || Peek == ',' || Peek == ';' ? new MvxSourceDescription { Path = "" } : Expr();
            string converter = null;
            object commandParameter = null;
            MvxSourceDescription parameter = null;
            var hasCommandParameter = false;
            while (true)
            {
                Ws();
                if (End || Peek != ',') break;
                _i++;
                Ws();
                var key = Ident();
                Ws();
                if (End || Peek != '=') throw Error("'=' expected after " + key);
                _i++;
                Ws();
                switch (key)
                {
                    case "Converter": converter = Ident(); break;
                    case "ConverterParameter": parameter = new MvxSourceDescription { IsLiteral = true, Literal = Value() }; break;
                    case "FallbackValue": d.HasFallback = true; d.FallbackValue = Value(); break;
                    case "Mode": d.Mode = (MvxBindingMode)Enum.Parse(typeof(MvxBindingMode), Ident(), true); break;
                    case "CommandParameter": hasCommandParameter = true; commandParameter = Value(); break;
                    case "Path": case "SourcePath": d.Source = new MvxSourceDescription { Path = Ident() }; break;
                    default: Value(); break;
                }
            }
            if (converter != null)
                d.Source = new MvxSourceDescription { Converter = converter, Inner = d.Source, Parameter = parameter };
            if (hasCommandParameter)
                d.Source = new MvxSourceDescription { Converter = "CommandParameter", Inner = d.Source, Parameter = new MvxSourceDescription { IsLiteral = true, Literal = commandParameter } };
            return d;
        }

        /// <summary>
        /// This stub's Tibet support stops at a converter call with one source and an optional
        /// second argument. MvvmCross's Tibet parser also accepts operators such as + or == and
        /// value combiners that take more arguments. In text such as "Text A + B" or "Text
        /// Format('{0}', A, B)", this parser throws a FormatException. MvxBindingEngine.Bind then
        /// binds nothing from that whole MvxBind text.
        /// </summary>
        private MvxSourceDescription Expr()
        {
            Ws();
            if (End) throw Error("source expected");
            var c = Peek;
            if (c == '\'' || c == '"' || char.IsDigit(c) || c == '-')
                return new MvxSourceDescription { IsLiteral = true, Literal = Value() };
            var name = Ident();
            Ws();
            if (!End && Peek == '(')
            {
                _i++;
                var call = new MvxSourceDescription { Converter = name };
                Ws();
                call.Inner = !End && Peek == ')' ? new MvxSourceDescription { Path = "" } : Expr();
                Ws();
                if (!End && Peek == ',') { _i++; call.Parameter = Expr(); Ws(); }
                if (End || Peek != ')') throw Error("')' expected");
                _i++;
                return call;
            }
            if (name == "true" || name == "false") return new MvxSourceDescription { IsLiteral = true, Literal = name == "true" };
            if (name == "null") return new MvxSourceDescription { IsLiteral = true };
            if (name.Length == 0) throw Error("source expected");
            return new MvxSourceDescription { Path = name == "." ? "" : name };
        }

        /// <summary>A literal: quoted string, number (long/double), true/false/null, or a bare word taken as string.</summary>
        private object Value()
        {
            Ws();
            if (End) return null;
            var q = Peek;
            if (q == '\'' || q == '"')
            {
                _i++;
                var sb = new StringBuilder();
                while (!End && Peek != q)
                {
                    if (Peek == '\\' && _i + 1 < _s.Length) _i++;
                    sb.Append(Peek);
                    _i++;
                }
                if (End) throw Error("unterminated string");
                _i++;
                return sb.ToString();
            }
            var start = _i;
            while (!End && Peek != ',' && Peek != ';' && Peek != ')') _i++;
            var word = _s.Substring(start, _i - start).Trim();
            if (word == "null") return null;
            if (word == "true" || word == "false") return word == "true";
            if (long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var dbl)) return dbl;
            return word;
        }
    }

    internal abstract class SourceNode : IDisposable
    {
        public event Action Changed;
        protected void OnChanged() => Changed?.Invoke();
        public abstract object GetValue();
        public virtual bool TrySetValue(object value) => false;
        public virtual void Dispose() { }

        public static SourceNode Create(MvxSourceDescription d, object dataContext, IMvxValueConverterLookup converters, Type targetType)
        {
            if (d.IsLiteral) return new LiteralNode(d.Literal);
            if (d.Converter == null) return new PathNode(dataContext, d.Path);
            var converter = converters?.Find(d.Converter);
            if (converter == null) Console.Error.WriteLine("MvxBind: converter '" + d.Converter + "' not found");
            var inner = Create(d.Inner, dataContext, converters, typeof(object));
            var param = d.Parameter == null ? null : Create(d.Parameter, dataContext, converters, typeof(object));
            return new ConverterNode(converter, inner, param, targetType);
        }
    }

    internal sealed class LiteralNode : SourceNode
    {
        private readonly object _value;
        public LiteralNode(object value) { _value = value; }
        public override object GetValue() => _value;
    }

    internal sealed class ConverterNode : SourceNode
    {
        private readonly IMvxValueConverter _converter;
        private readonly SourceNode _inner, _param;
        private readonly Type _targetType;

        public ConverterNode(IMvxValueConverter converter, SourceNode inner, SourceNode param, Type targetType)
        {
            _converter = converter; _inner = inner; _param = param; _targetType = targetType;
            _inner.Changed += OnChanged;
            if (_param != null) _param.Changed += OnChanged;
        }

        private object Param()
        {
            var p = _param?.GetValue();
            return p == MvxBindingConstant.UnsetValue ? null : p;
        }

        public override object GetValue()
        {
            var v = _inner.GetValue();
            if (_converter == null || v == MvxBindingConstant.UnsetValue || v == MvxBindingConstant.DoNothing) return v;
            try { return _converter.Convert(v, _targetType, Param(), CultureInfo.CurrentUICulture); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MvxBind: problem in converter " + _converter.GetType().Name + ": " + ex.Message);
                return MvxBindingConstant.UnsetValue;
            }
        }

        public override bool TrySetValue(object value)
        {
            if (_converter == null) return _inner.TrySetValue(value);
            object back;
            try { back = _converter.ConvertBack(value, typeof(object), Param(), CultureInfo.CurrentUICulture); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MvxBind: problem in ConvertBack of " + _converter.GetType().Name + ": " + ex.Message);
                return false;
            }
            if (back == MvxBindingConstant.UnsetValue || back == MvxBindingConstant.DoNothing) return false;
            return _inner.TrySetValue(back);
        }

        public override void Dispose() { _inner.Dispose(); _param?.Dispose(); }
    }

    /// <summary>A dotted property path; listens to INotifyPropertyChanged on each object along it.</summary>
    internal sealed class PathNode : SourceNode
    {
        private readonly object _root;
        private readonly string[] _parts;
        private readonly List<INotifyPropertyChanged> _hooked = new List<INotifyPropertyChanged>();
        // The path part each hooked object owns (objects without change notice are skipped).
        private readonly List<int> _hookedPart = new List<int>();

        public PathNode(object root, string path)
        {
            _root = root;
            _parts = string.IsNullOrEmpty(path) ? new string[0] : path.Split('.');
            Hook();
        }

        private void Hook()
        {
            Unhook();
            var o = _root;
            for (int i = 0; i < _parts.Length && o != null; i++)
            {
                if (o is INotifyPropertyChanged npc) { npc.PropertyChanged += OnPropertyChanged; _hooked.Add(npc); _hookedPart.Add(i); }
                var p = MvxValueHelper.FindProperty(o.GetType(), _parts[i]);
                if (p == null || i == _parts.Length - 1) break;
                o = p.GetValue(o);
            }
        }

        private void Unhook()
        {
            foreach (var n in _hooked) n.PropertyChanged -= OnPropertyChanged;
            _hooked.Clear();
            _hookedPart.Clear();
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hooked = _hooked.IndexOf(sender as INotifyPropertyChanged);
            if (hooked < 0) return;
            var idx = _hookedPart[hooked];
            if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != _parts[idx]) return;
            if (idx < _parts.Length - 1) Hook();
            OnChanged();
        }

        private object Walk(int count, out bool ok)
        {
            ok = true;
            var o = _root;
            for (int i = 0; i < count; i++)
            {
                if (o == null) { ok = false; return null; }
                var p = MvxValueHelper.FindProperty(o.GetType(), _parts[i]);
                if (p == null || !p.CanRead) { ok = false; return null; }
                o = p.GetValue(o);
            }
            return o;
        }

        public override object GetValue()
        {
            var v = Walk(_parts.Length, out var ok);
            return ok ? v : MvxBindingConstant.UnsetValue;
        }

        public override bool TrySetValue(object value)
        {
            if (_parts.Length == 0) return false;
            var owner = Walk(_parts.Length - 1, out var ok);
            if (!ok || owner == null) return false;
            var p = MvxValueHelper.FindProperty(owner.GetType(), _parts[_parts.Length - 1]);
            if (p == null || !p.CanWrite) return false;
            p.SetValue(owner, MvxValueHelper.MakeSafeValue(value, p.PropertyType));
            return true;
        }

        public override void Dispose() => Unhook();
    }

    /// <summary>One target binding and its source on the current DataContext; source-to-target updates run on the
    /// SynchronizationContext captured when the binding was made.</summary>
    public class MvxFullBinding : IMvxUpdateableBinding
    {
        private readonly MvxBindingDescription _description;
        private readonly IMvxValueConverterLookup _converters;
        private readonly SynchronizationContext _context;
        private IMvxTargetBinding _target;
        private readonly MvxBindingMode _mode;
        private SourceNode _source;
        private object _dataContext;
        private bool _updatingSource;
        private bool _disposed;

        public MvxFullBinding(object target, MvxBindingDescription description, object dataContext,
            IMvxTargetBindingFactoryRegistry registry, IMvxValueConverterLookup converters)
        {
            _description = description;
            _converters = converters;
            _context = SynchronizationContext.Current;
            if (registry == null || !registry.TryCreateBinding(target, description.TargetName, out _target))
            {
                Console.Error.WriteLine("MvxBind: no target binding '" + description.TargetName + "' on " + target?.GetType().Name);
                return;
            }
            _mode = description.Mode != MvxBindingMode.Default ? description.Mode
                : _target.DefaultMode == MvxBindingMode.Default ? MvxBindingMode.OneWay : _target.DefaultMode;
            if (_mode == MvxBindingMode.TwoWay || _mode == MvxBindingMode.OneWayToSource)
            {
                _target.SubscribeToEvents();
                _target.ValueChanged += OnTargetChanged;
            }
            DataContext = dataContext;
        }

        public MvxBindingDescription Description => _description;
        public IMvxTargetBinding TargetBinding => _target;

        public object DataContext
        {
            get => _dataContext;
            set
            {
                _dataContext = value;
                if (_target == null || _disposed) return;
                _source?.Dispose();
                _source = SourceNode.Create(_description.Source, value, _converters, _target.TargetType);
                if (_mode == MvxBindingMode.OneWay || _mode == MvxBindingMode.TwoWay) _source.Changed += OnSourceChanged;
                if (_mode != MvxBindingMode.OneWayToSource) UpdateTarget(_source);
            }
        }

        private void OnSourceChanged()
        {
            var source = _source;
            if (_updatingSource) return;
            if (_context != null && SynchronizationContext.Current != _context) _context.Post(_ => UpdateTarget(source), null);
            else UpdateTarget(source);
        }

        private void UpdateTarget(SourceNode source)
        {
            if (_disposed || source != _source) return;
            object v;
            try { v = source.GetValue(); }
            catch (Exception ex) { Console.Error.WriteLine("MvxBind: reading " + _description + " failed: " + ex.Message); v = MvxBindingConstant.UnsetValue; }
            if (v == MvxBindingConstant.DoNothing) return;
            if (v == MvxBindingConstant.UnsetValue)
                v = _description.HasFallback ? _description.FallbackValue : MvxValueHelper.MakeSafeValue(null, _target.TargetType);
            try { _target.SetValue(v); }
            catch (Exception ex) { Console.Error.WriteLine("MvxBind: setting " + _description + " failed: " + ex); }
        }

        private void OnTargetChanged(object sender, MvxTargetChangedEventArgs e)
        {
            if (_source == null || _disposed) return;
            _updatingSource = true;
            try { _source.TrySetValue(e.Value); }
            catch (Exception ex) { Console.Error.WriteLine("MvxBind: updating source of " + _description + " failed: " + ex); }
            finally { _updatingSource = false; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _source?.Dispose();
            if (_target != null) { _target.ValueChanged -= OnTargetChanged; _target.Dispose(); }
        }
    }

    /// <summary>All bindings of one MvxBind text; setting DataContext rebinds their sources.</summary>
    public class MvxCompositeBinding : IMvxUpdateableBinding
    {
        public MvxCompositeBinding(IList<MvxFullBinding> bindings, object dataContext) { Bindings = bindings; _dataContext = dataContext; }
        public IList<MvxFullBinding> Bindings { get; }
        private object _dataContext;

        public object DataContext
        {
            get => _dataContext;
            set { _dataContext = value; foreach (var b in Bindings) b.DataContext = value; }
        }

        public void Dispose() { foreach (var b in Bindings) b.Dispose(); }
    }
}

namespace MvvmCross.Binding
{
    public static class MvxBindingEngine
    {
        public static IList<MvxBindingDescription> Parse(string bindText) => MvxBindingParser.Parse(bindText);

        /// <summary>Binds target to dataContext by MvxBind text. Registry and converters come from IoC.</summary>
        public static MvxCompositeBinding Bind(object target, object dataContext, string bindText)
        {
            Mvx.IoCProvider.TryResolve<IMvxTargetBindingFactoryRegistry>(out var registry);
            Mvx.IoCProvider.TryResolve<IMvxValueConverterLookup>(out var converters);
            IList<MvxBindingDescription> descriptions;
            try { descriptions = Parse(bindText); }
            catch (FormatException ex) { Console.Error.WriteLine(ex.Message); descriptions = new List<MvxBindingDescription>(); }
            var list = descriptions.Select(d => new MvxFullBinding(target, d, dataContext, registry ?? new MvxTargetBindingFactoryRegistry(), converters)).ToList();
            return new MvxCompositeBinding(list, dataContext);
        }
    }
}

namespace MvvmCross.Binding.BindingContext
{
    public interface IMvxBindingContext : IMvxDataConsumer
    {
        event EventHandler DataContextChanged;
        IMvxUpdateableBinding Bind(object target, string bindText);
        void RegisterBinding(object target, IMvxUpdateableBinding binding);
        void ClearBindings(object target);
        void ClearAllBindings();
    }

    public interface IMvxBindingContextOwner
    {
        IMvxBindingContext BindingContext { get; set; }
    }

    /// <summary>Holds the bindings of a view (tree); a new DataContext is passed to all of them.</summary>
    public class MvxBindingContext : IMvxBindingContext
    {
        private readonly List<KeyValuePair<object, IMvxUpdateableBinding>> _bindings = new List<KeyValuePair<object, IMvxUpdateableBinding>>();
        private object _dataContext;

        public MvxBindingContext() { }
        public MvxBindingContext(object dataContext) { _dataContext = dataContext; }

        public event EventHandler DataContextChanged;

        public object DataContext
        {
            get => _dataContext;
            set
            {
                if (ReferenceEquals(_dataContext, value)) return;
                _dataContext = value;
                foreach (var b in _bindings.ToList()) b.Value.DataContext = value;
                DataContextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IMvxUpdateableBinding Bind(object target, string bindText)
        {
            var b = MvxBindingEngine.Bind(target, _dataContext, bindText);
            RegisterBinding(target, b);
            return b;
        }

        public void RegisterBinding(object target, IMvxUpdateableBinding binding) => _bindings.Add(new KeyValuePair<object, IMvxUpdateableBinding>(target, binding));

        public void ClearBindings(object target)
        {
            foreach (var b in _bindings.Where(b => ReferenceEquals(b.Key, target)).ToList()) { b.Value.Dispose(); _bindings.Remove(b); }
        }

        public void ClearAllBindings()
        {
            foreach (var b in _bindings) b.Value.Dispose();
            _bindings.Clear();
        }
    }
}
