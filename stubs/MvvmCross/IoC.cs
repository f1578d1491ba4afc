// Stands in for MvvmCross's IoC container (MvvmCross.Mvx, MvvmCross.IoC, MvvmCross.Exceptions). Not the program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MvvmCross.Exceptions
{
    public class MvxException : Exception
    {
        public MvxException(string message) : base(message) { }
        public MvxException(Exception inner, string message) : base(message, inner) { }
    }

    public class MvxIoCResolveException : MvxException
    {
        public MvxIoCResolveException(string message) : base(message) { }
    }
}

namespace MvvmCross.IoC
{
    using MvvmCross.Exceptions;

    public interface IMvxIoCProvider
    {
        bool CanResolve<T>() where T : class;
        bool CanResolve(Type type);
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        bool TryResolve<T>(out T resolved) where T : class;
        bool TryResolve(Type type, out object resolved);
        T IoCConstruct<T>() where T : class;
        object IoCConstruct(Type type);
        void RegisterType<TInterface, TToConstruct>() where TInterface : class where TToConstruct : class, TInterface;
        void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class;
        void RegisterType(Type tInterface, Type tConstruct);
        void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;
        void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class;
        void RegisterSingleton(Type tInterface, object theObject);
        void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
        void ConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
    }

    public class MvxIoCProvider : IMvxIoCProvider
    {
        private static MvxIoCProvider _instance;
        private static readonly object StaticLock = new object();

        public static IMvxIoCProvider Instance
        {
            // Reading Instance here builds a container on first use; in MvvmCross the provider is
            // null until Initialize has run.
            get { lock (StaticLock) { return _instance ?? (_instance = new MvxIoCProvider()); } }
        }

        /// <summary>Starts a fresh container (the host calls this to boot again in one process).</summary>
        public static IMvxIoCProvider Initialize()
        {
            // This stub always swaps in a new, empty container and drops every earlier
            // registration; MvvmCross's Initialize returns the existing provider when one is
            // already set.
            lock (StaticLock) { return _instance = new MvxIoCProvider(); }
        }

        private sealed class Entry
        {
            public Func<object> Factory;
            public bool Singleton;
            public object Instance;
            public bool Created;
        }

        private readonly Dictionary<Type, Entry> _entries = new Dictionary<Type, Entry>();
        private readonly object _lock = new object();

        private void Set(Type type, Entry e) { lock (_lock) { _entries[type] = e; } }

        private Entry Get(Type type) { lock (_lock) { _entries.TryGetValue(type, out var e); return e; } }

        public bool CanResolve<T>() where T : class => CanResolve(typeof(T));
        public bool CanResolve(Type type) => Get(type) != null;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (!TryResolve(type, out var o))
                throw new MvxIoCResolveException("Failed to resolve type " + type.FullName);
            return o;
        }

        public bool TryResolve<T>(out T resolved) where T : class
        {
            var ok = TryResolve(typeof(T), out var o);
            resolved = o as T;
            return ok;
        }

        public bool TryResolve(Type type, out object resolved)
        {
            resolved = null;
            var e = Get(type);
            if (e == null) return false;
            if (!e.Singleton) { resolved = e.Factory(); return true; }
            // This stub keeps no record of singletons being built, so it does not detect circular
            // references; MvvmCross by default reports them with MvxIoCResolveException.
            lock (e)
            {
                if (!e.Created) { e.Instance = e.Factory(); e.Created = true; }
                resolved = e.Instance;
            }
            return true;
        }

        public T IoCConstruct<T>() where T : class => (T)IoCConstruct(typeof(T));

        public object IoCConstruct(Type type)
        {
            var ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                .OrderByDescending(c => c.GetParameters().Length);
            foreach (var ctor in ctors)
            {
                var ps = ctor.GetParameters();
                var args = new object[ps.Length];
                var ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    if (TryResolve(ps[i].ParameterType, out var v)) args[i] = v;
                    else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                    else ok = false;
                }
                if (!ok) continue;
                try { return ctor.Invoke(args); }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw new MvxException(ex.InnerException, "Failed to construct " + type.FullName + ": " + ex.InnerException.Message);
                }
            }
            throw new MvxIoCResolveException("Failed to construct " + type.FullName + ": no constructor whose parameters resolve");
        }

        public void RegisterType<TInterface, TToConstruct>() where TInterface : class where TToConstruct : class, TInterface
            => RegisterType(typeof(TInterface), typeof(TToConstruct));

        public void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class
            => Set(typeof(TInterface), new Entry { Factory = () => constructor() });

        public void RegisterType(Type tInterface, Type tConstruct)
            => Set(tInterface, new Entry { Factory = () => IoCConstruct(tConstruct) });

        public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
            => RegisterSingleton(typeof(TInterface), theObject);

        public void RegisterSingleton(Type tInterface, object theObject)
            => Set(tInterface, new Entry { Singleton = true, Created = true, Instance = theObject });

        public void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class
            => Set(typeof(TInterface), new Entry { Singleton = true, Factory = () => theConstructor() });

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => Set(typeof(TInterface), new Entry { Singleton = true, Factory = () => IoCConstruct(typeof(TType)) });

        public void ConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => RegisterSingleton<TInterface>((TInterface)IoCConstruct(typeof(TType)));
    }
}

namespace MvvmCross
{
    using MvvmCross.IoC;

    public static class Mvx
    {
        public static IMvxIoCProvider IoCProvider => MvxIoCProvider.Instance;
    }
}
