// Stand-in for MvvmCross.Platforms.Android (Core: setup, setup singleton, application; Presenters; view factory).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Core;
using MvvmCross.Platforms.Android.Binding.Target;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Android.Core
{
    public abstract class MvxAndroidSetup : MvxSetup
    {
        public Context ApplicationContext { get; internal set; }

        protected virtual IEnumerable<Assembly> AndroidViewAssemblies => new[] { GetType().Assembly, typeof(MvxAndroidSetup).Assembly }.Distinct();
        public override IEnumerable<Assembly> GetViewAssemblies() => AndroidViewAssemblies;

        protected virtual IMvxAndroidViewPresenter CreateViewPresenter() => new MvxAndroidViewPresenter(AndroidViewAssemblies);

        protected override void InitializePlatformServices()
        {
            var presenter = CreateViewPresenter();
            if (!Mvx.IoCProvider.CanResolve<IMvxViewPresenter>()) Mvx.IoCProvider.RegisterSingleton<IMvxViewPresenter>(presenter);
            Mvx.IoCProvider.RegisterSingleton<IMvxAndroidViewPresenter>(presenter);
        }

        protected override void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
        {
            base.FillTargetFactories(registry);
            AndroidTargetBindings.Register(registry);
        }
    }

    public class MvxAndroidSetupSingleton
    {
        static MvxAndroidSetupSingleton instance;
        readonly Context context;
        MvxAndroidSetup setup;

        MvxAndroidSetupSingleton(Context context) { this.context = context; }

        public static MvxAndroidSetupSingleton EnsureSingletonAvailable(Context applicationContext)
            => instance ?? (instance = new MvxAndroidSetupSingleton(applicationContext));

        public MvxAndroidSetup Setup => setup;

        public void EnsureInitialized()
        {
            if (setup != null && setup.State != MvxSetupState.Uninitialized) return;
            if (setup == null)
            {
                var appAssembly = global::Android.App.Application.Current?.GetType().Assembly ?? Host.AppAssembly;
                var type = appAssembly.GetTypes().FirstOrDefault(t => typeof(MvxAndroidSetup).IsAssignableFrom(t) && !t.IsAbstract)
                    ?? throw new MvvmCross.Exceptions.MvxException("no class deriving MvxAndroidSetup in " + appAssembly.GetName().Name);
                setup = (MvxAndroidSetup)Activator.CreateInstance(type);
                setup.ApplicationContext = context?.ApplicationContext ?? context;
            }
            setup.Initialize();
        }
    }
}

namespace MvvmCross.Platforms.Android.Views
{
    public abstract class MvxAndroidApplication : global::Android.App.Application
    {
        protected MvxAndroidApplication() { }
        protected MvxAndroidApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace MvvmCross.Platforms.Android.Presenters
{
    public interface IMvxAndroidViewPresenter : IMvxViewPresenter { }

    public class MvxAndroidViewPresenter : IMvxAndroidViewPresenter
    {
        internal const string LaunchKey = "MvxLaunchData";
        static readonly Dictionary<string, MvxViewModelRequest> requests = new Dictionary<string, MvxViewModelRequest>();
        readonly List<Assembly> viewAssemblies;

        public MvxAndroidViewPresenter(IEnumerable<Assembly> androidViewAssemblies) { viewAssemblies = androidViewAssemblies.ToList(); }

        protected Activity CurrentActivity => ActivityStack.Top;
        protected IEnumerable<Assembly> AndroidViewAssemblies => viewAssemblies;

        internal static MvxViewModelRequest TakeRequest(Intent intent)
        {
            var key = intent?.GetStringExtra(LaunchKey);
            if (key == null) return null;
            lock (requests) { if (requests.TryGetValue(key, out var r)) { requests.Remove(key); return r; } }
            return null;
        }

        /// <summary>
        /// Finds the view only by name among non-abstract Activity types (FirstViewModel gives
        /// FirstView, Settings gives SettingsView) and throws when none matches, so fragments and
        /// presentation attributes play no part, unlike MvvmCross, whose presenter also shows
        /// fragments by attribute.
        /// </summary>
        protected virtual Type FindViewType(Type viewModelType)
        {
            var name = viewModelType.Name.EndsWith("ViewModel") ? viewModelType.Name.Substring(0, viewModelType.Name.Length - 5) : viewModelType.Name + "View";
            return viewAssemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name && typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract)
                ?? throw new MvvmCross.Exceptions.MvxException("no view " + name + " for " + viewModelType.Name);
        }

        public virtual Task<bool> Show(MvxViewModelRequest request)
        {
            var viewType = FindViewType(request.ViewModelType);
            // The request stays in this process's static dictionary under a random key that goes
            // in the extra, and TakeRequest removes it once read; MvvmCross instead writes the
            // serialized request into the MvxLaunchData extra, so here it cannot outlive the
            // process.
            var key = Guid.NewGuid().ToString("N");
            lock (requests) requests[key] = request;
            var from = CurrentActivity;
            var intent = new Intent(from ?? global::Android.App.Application.Context, viewType);
            intent.PutExtra(LaunchKey, key);
            if (from == null) intent.AddFlags(ActivityFlags.NewTask);
            (from ?? global::Android.App.Application.Context).StartActivity(intent);
            return Task.FromResult(true);
        }

        public virtual Task<bool> Close(IMvxViewModel viewModel)
        {
            var activity = ActivityStack.Stack.LastOrDefault(a => (a as MvvmCross.Views.IMvxView)?.ViewModel == viewModel);
            if (activity == null) return Task.FromResult(false);
            activity.Finish();
            return Task.FromResult(true);
        }
    }
}

namespace MvvmCross.Platforms.Android.Binding.Binders
{
    public interface IMvxAndroidViewFactory
    {
        View CreateView(View parent, string name, Context context, IAttributeSet attrs);
    }

    public class MvxAndroidViewFactory : IMvxAndroidViewFactory
    {
        public virtual View CreateView(View parent, string name, Context context, IAttributeSet attrs)
        {
            var type = Inflater.FindType(name);
            return type == null ? null : (View)Activator.CreateInstance(type, context, attrs);
        }
    }
}
