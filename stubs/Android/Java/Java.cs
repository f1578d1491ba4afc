// Stand-in for Mono.Android (Java.Lang, Java.IO bindings): plain .NET objects, no JVM behind them.
using System;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; protected set; }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
        /// <summary>
        /// A type that does not match gives null here. Xamarin's JavaCast checks the Java type and
        /// throws InvalidCastException.
        /// </summary>
        public T JavaCast<T>() where T : class => this as T;
        public Class Class => new Class(GetType());

        // Xamarin converts .NET primitives to Java objects implicitly (Java.Lang.Integer, String, ...).
        internal virtual object Value => this;
        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(long value) => new Boxed(value);
        public static implicit operator Object(bool value) => new Boxed(value);
        public static implicit operator Object(double value) => new Boxed(value);
        public static implicit operator Object(string value) => value == null ? null : new Boxed(value);
        public static explicit operator int(Object value) => Convert.ToInt32(value.Value);
        public static explicit operator long(Object value) => Convert.ToInt64(value.Value);
        public static explicit operator bool(Object value) => (bool)value.Value;
        public static explicit operator double(Object value) => Convert.ToDouble(value.Value);
        public static explicit operator string(Object value) => value?.ToString();
    }

    // Like Xamarin's Java.Lang.Integer, String, ...: Convert.ToInt32(tag) and the like work on it.
    internal sealed class Boxed : Object, IConvertible
    {
        readonly object value;
        public Boxed(object value) { this.value = value; }
        internal override object Value => value;
        IConvertible V => (IConvertible)value;
        public TypeCode GetTypeCode() => V.GetTypeCode();
        public bool ToBoolean(IFormatProvider p) => V.ToBoolean(p);
        public byte ToByte(IFormatProvider p) => V.ToByte(p);
        public char ToChar(IFormatProvider p) => V.ToChar(p);
        public DateTime ToDateTime(IFormatProvider p) => V.ToDateTime(p);
        public decimal ToDecimal(IFormatProvider p) => V.ToDecimal(p);
        public double ToDouble(IFormatProvider p) => V.ToDouble(p);
        public short ToInt16(IFormatProvider p) => V.ToInt16(p);
        public int ToInt32(IFormatProvider p) => V.ToInt32(p);
        public long ToInt64(IFormatProvider p) => V.ToInt64(p);
        public sbyte ToSByte(IFormatProvider p) => V.ToSByte(p);
        public float ToSingle(IFormatProvider p) => V.ToSingle(p);
        public string ToString(IFormatProvider p) => V.ToString(p);
        public object ToType(Type t, IFormatProvider p) => V.ToType(t, p);
        public ushort ToUInt16(IFormatProvider p) => V.ToUInt16(p);
        public uint ToUInt32(IFormatProvider p) => V.ToUInt32(p);
        public ulong ToUInt64(IFormatProvider p) => V.ToUInt64(p);
        public override string ToString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed b ? Equals(b.value, value) : Equals(obj, value);
        public override int GetHashCode() => value.GetHashCode();
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException() { }
        public IllegalStateException(string message) : base(message) { }
    }

    public sealed class Class : Object
    {
        readonly Type type;
        internal Class(Type type) { this.type = type; }
        public string SimpleName => type.Name;
    }

    public interface IRunnable { void Run(); }
    public interface ICharSequence { }

    public class Runnable : Object, IRunnable
    {
        readonly Action action;
        public Runnable(Action action) { this.action = action; }
        public virtual void Run() => action?.Invoke();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public static readonly string Separator = "/";
        public File(string path) { Path = path; }
        public File(File parent, string child) { Path = System.IO.Path.Combine(parent.Path, child); }
        public File(string parent, string child) { Path = System.IO.Path.Combine(parent, child); }
        public string Path { get; }
        /// <summary>
        /// System.IO.Path.GetFullPath resolves "." and ".." segments. Java's getAbsolutePath leaves
        /// them in the path.
        /// </summary>
        public string AbsolutePath => Path.StartsWith("//") ? Path : System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public string Parent => System.IO.Path.GetDirectoryName(Path);
        public bool IsDirectory => System.IO.Directory.Exists(Path);
        public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        /// <summary>
        /// This returns true even when the directory already existed, and it throws on failure.
        /// Java's mkdirs returns false in both cases.
        /// </summary>
        public bool Mkdirs() { System.IO.Directory.CreateDirectory(Path); return true; }
        public bool Delete()
        {
            if (System.IO.File.Exists(Path)) { System.IO.File.Delete(Path); return true; }
            // System.IO.Directory.Delete throws on a directory that is not empty, where Java's
            // delete returns false.
            if (System.IO.Directory.Exists(Path)) { System.IO.Directory.Delete(Path); return true; }
            return false;
        }
        public long Length() => System.IO.File.Exists(Path) ? new System.IO.FileInfo(Path).Length : 0;
        public override string ToString() => Path;
    }

    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Net
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class JavaNetNamespace { }
}
