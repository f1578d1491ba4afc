// Stands in for MvvmCross.Core's MvxSetup (the setup sequence every platform setup derives from). Not the program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MvvmCross.Base;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Binding.Converters;
using MvvmCross.Converters;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Json;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.Visibility;
using MvvmCross.ViewModels;

namespace MvvmCross.Core
{
    public enum MvxSetupState { Uninitialized, Initializing, Initialized }

    public abstract class MvxSetup
    {
        public MvxSetupState State { get; private set; }

        public IMvxApplication App { get; private set; }

        /// <summary>Runs the whole setup once: IoC defaults, first chance, app, platform (presenter), value converters,
        /// target bindings, last chance.</summary>
        public virtual void Initialize()
        {
            if (State != MvxSetupState.Uninitialized) return;
            State = MvxSetupState.Initializing;
            try
            {
                InitializeIoC();
                InitializeFirstChance();
                LoadPlugins();
                App = CreateApp();
                Mvx.IoCProvider.RegisterSingleton<IMvxApplication>(App);
                App?.Initialize();
                InitializePlatformServices();
                FillValueConverters(Mvx.IoCProvider.Resolve<IMvxValueConverterRegistry>());
                FillTargetFactories(Mvx.IoCProvider.Resolve<IMvxTargetBindingFactoryRegistry>());
                InitializeLastChance();
                State = MvxSetupState.Initialized;
            }
            catch
            {
                State = MvxSetupState.Uninitialized;
                throw;
            }
        }

        protected virtual void InitializeIoC()
        {
            var ioc = Mvx.IoCProvider;
            void Default<T>(Func<T> make) where T : class { if (!ioc.CanResolve<T>()) ioc.RegisterSingleton<T>(make()); }
            Default<IMvxMainThreadDispatcher>(() => new MvxMainThreadDispatcher(SynchronizationContext.Current));
            Default<IMvxMainThreadAsyncDispatcher>(() => (IMvxMainThreadAsyncDispatcher)ioc.Resolve<IMvxMainThreadDispatcher>());
            Default<IMvxMessenger>(() => new MvxMessenger());
            Default<IMvxViewModelLoader>(() => new MvxViewModelLoader());
            Default<IMvxNavigationService>(() => new MvxNavigationService());
            var converters = new MvxValueConverterRegistry();
            Default<IMvxValueConverterRegistry>(() => converters);
            Default<IMvxValueConverterLookup>(() => ioc.Resolve<IMvxValueConverterRegistry>() as IMvxValueConverterLookup ?? converters);
            Default<IMvxTargetBindingFactoryRegistry>(() => new MvxTargetBindingFactoryRegistry());
            if (!ioc.CanResolve<IMvxJsonConverter>()) ioc.RegisterType<IMvxJsonConverter, MvxJsonConverter>();
        }

        protected virtual void InitializeFirstChance() { }

        // Loads the plugins of the assemblies the app refers to (each class marked MvxPlugin).
        void LoadPlugins()
        {
            // This search covers only the assemblies that the view assemblies refer to directly
            // and that also refer to this MvvmCross assembly, and within them only public types.
            // MvvmCross instead searches every assembly loaded in the app domain that refers to
            // MvvmCross, and loads each plugin it finds through its plugin manager.
            var mvx = typeof(MvxSetup).Assembly.GetName().Name;
            var referenced = GetViewAssemblies().SelectMany(a => a.GetReferencedAssemblies()).Select(Assembly.Load)
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == mvx));
            foreach (var type in referenced.SelectMany(a => a.GetExportedTypes()).Where(t => t.GetCustomAttribute<MvvmCross.Plugin.MvxPluginAttribute>() != null))
                ((MvvmCross.Plugin.IMvxPlugin)Activator.CreateInstance(type)).Load();
        }

        protected abstract IMvxApplication CreateApp();

        /// <summary>The platform's hook: presenter, dispatcher, and so on.</summary>
        protected virtual void InitializePlatformServices() { }

        public virtual IEnumerable<Assembly> GetViewAssemblies() => new[] { GetType().Assembly };

        public virtual IEnumerable<Assembly> GetViewModelAssemblies() => App == null ? new Assembly[0] : new[] { App.GetType().Assembly };

        protected virtual IEnumerable<Assembly> ValueConverterAssemblies => GetViewModelAssemblies().Concat(GetViewAssemblies()).Distinct();

        protected virtual void FillValueConverters(IMvxValueConverterRegistry registry)
        {
            registry.AddOrOverwrite("CommandParameter", new MvxCommandParameterValueConverter());
            registry.AddOrOverwrite("Visibility", new MvxVisibilityValueConverter());
            registry.AddOrOverwrite("InvertedVisibility", new MvxInvertedVisibilityValueConverter());
            (registry as MvxValueConverterRegistry)?.Fill(ValueConverterAssemblies);
        }

        /// <summary>The platform registers its default target bindings here.</summary>
        protected virtual void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry) { }

        protected virtual void InitializeLastChance() { }
    }
}
