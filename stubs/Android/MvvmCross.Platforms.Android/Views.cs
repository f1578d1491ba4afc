// Stand-in for MvvmCross.Platforms.Android.Views (MvxActivity, MvxFragment, MvxDialogFragment): views with a view model, a binding context and binding inflate.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Android.Views
{
    public interface IMvxAndroidView : IMvxView, IMvxBindingContextOwner { }

    internal static class ViewModelLocator
    {
        static readonly Dictionary<Type, Type> cache = new Dictionary<Type, Type>();

        // XView / XActivity / XFragment -> XViewModel, as MvvmCross's name convention does.
        static Type Find(Type viewType)
        {
            lock (cache)
            {
                if (cache.TryGetValue(viewType, out var t)) return t;
                var name = viewType.Name;
                foreach (var suffix in new[] { "View", "Activity", "Fragment" })
                    if (name.EndsWith(suffix) && name.Length > suffix.Length) { name = name.Substring(0, name.Length - suffix.Length); break; }
                name += "ViewModel";
                t = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
                    .FirstOrDefault(x => x.Name == name && typeof(IMvxViewModel).IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface);
                return cache[viewType] = t;
            }
        }

        public static IMvxViewModel Load(Type viewType, MvxViewModelRequest request)
        {
            if (request is MvxViewModelInstanceRequest ir && ir.ViewModelInstance != null) return ir.ViewModelInstance;
            if (request == null)
            {
                var type = Find(viewType);
                if (type == null) return null;
                request = new MvxViewModelRequest(type);
            }
            var loader = Mvx.IoCProvider.TryResolve<IMvxViewModelLoader>(out var l) ? l : new MvxViewModelLoader();
            return loader.LoadViewModel(request);
        }
    }

    public class MvxActivity : AppCompatActivity, IMvxAndroidView
    {
        IMvxViewModel viewModel;

        public MvxActivity() { BindingContext = new MvxAndroidBindingContext(this, null); }
        protected MvxActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { BindingContext = new MvxAndroidBindingContext(this, null); }

        public IMvxBindingContext BindingContext { get; set; }
        public object DataContext { get => BindingContext.DataContext; set => BindingContext.DataContext = value; }
        public IMvxViewModel ViewModel
        {
            get => viewModel;
            set { viewModel = value; DataContext = value; OnViewModelSet(); }
        }
        protected virtual void OnViewModelSet() { }

        protected override void OnCreate(Bundle bundle)
        {
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(ApplicationContext).EnsureInitialized();
            var request = MvxAndroidViewPresenter.TakeRequest(Intent);
            // The saved bundle plays no part in loading the view model here, whereas MvvmCross
            // hands saved state on to its view model loader.
            if (ViewModel == null) ViewModel = ViewModelLocator.Load(GetType(), request);
            base.OnCreate(bundle);
            ViewModel?.ViewCreated();
        }
        protected override void OnStart() { base.OnStart(); ViewModel?.ViewAppearing(); }
        protected override void OnResume() { base.OnResume(); ViewModel?.ViewAppeared(); }
        protected override void OnPause() { ViewModel?.ViewDisappearing(); base.OnPause(); }
        protected override void OnStop() { ViewModel?.ViewDisappeared(); base.OnStop(); }
        protected override void OnDestroy()
        {
            ViewModel?.ViewDestroy(IsFinishing);
            BindingContext?.ClearAllBindings();
            base.OnDestroy();
        }

        public override void SetContentView(int layoutResId) => SetContentView(this.BindingInflate(layoutResId, null));
    }
}

namespace MvvmCross.Platforms.Android.Views.Fragments
{
    public interface IMvxFragmentView : IMvxView, IMvxBindingContextOwner { }

    public class MvxFragment : AndroidX.Fragment.App.Fragment, IMvxFragmentView
    {
        IMvxViewModel viewModel;
        public MvxFragment() { BindingContext = new MvxAndroidBindingContext(() => Activity, null); }
        protected MvxFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { BindingContext = new MvxAndroidBindingContext(() => Activity, null); }

        public IMvxBindingContext BindingContext { get; set; }
        public object DataContext { get => BindingContext.DataContext; set => BindingContext.DataContext = value; }
        public IMvxViewModel ViewModel { get => viewModel; set { viewModel = value; DataContext = value; OnViewModelSet(); } }
        public virtual void OnViewModelSet() { }
        // Also an instance member here, as some fragments call it without importing the extension's namespace.
        public View BindingInflate(int resourceId, ViewGroup viewGroup) => ((IMvxAndroidBindingContext)BindingContext).BindingInflate(resourceId, viewGroup);

        public override void OnCreate(Bundle savedInstanceState)
        {
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(Activity?.ApplicationContext).EnsureInitialized();
            if (ViewModel == null) ViewModel = ViewModelLocator.Load(GetType(), null);
            base.OnCreate(savedInstanceState);
            ViewModel?.ViewCreated();
        }
        public override void OnStart() { base.OnStart(); ViewModel?.ViewAppearing(); }
        public override void OnResume() { base.OnResume(); ViewModel?.ViewAppeared(); }
        public override void OnPause() { ViewModel?.ViewDisappearing(); base.OnPause(); }
        public override void OnStop() { ViewModel?.ViewDisappeared(); base.OnStop(); }
        public override void OnDestroyView() { BindingContext?.ClearAllBindings(); base.OnDestroyView(); }
        public override void OnDestroy() { ViewModel?.ViewDestroy(IsRemoving); base.OnDestroy(); }
    }

    public class MvxDialogFragment : AndroidX.Fragment.App.DialogFragment, IMvxFragmentView
    {
        IMvxViewModel viewModel;
        public MvxDialogFragment() { BindingContext = new MvxAndroidBindingContext(() => Activity, null); }
        protected MvxDialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { BindingContext = new MvxAndroidBindingContext(() => Activity, null); }

        public IMvxBindingContext BindingContext { get; set; }
        public object DataContext { get => BindingContext.DataContext; set => BindingContext.DataContext = value; }
        public IMvxViewModel ViewModel { get => viewModel; set { viewModel = value; DataContext = value; OnViewModelSet(); } }
        public virtual void OnViewModelSet() { }

        public override void OnCreate(Bundle savedInstanceState)
        {
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(Activity?.ApplicationContext).EnsureInitialized();
            if (ViewModel == null) ViewModel = ViewModelLocator.Load(GetType(), null);
            base.OnCreate(savedInstanceState);
            ViewModel?.ViewCreated();
        }
        public override void OnDestroyView() { BindingContext?.ClearAllBindings(); base.OnDestroyView(); }
    }
}
