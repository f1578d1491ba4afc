/*
 * Configures the MvvmCross Android startup. The first-chance step registers platform services in
 * the IoC container as eagerly built singletons. The last-chance step maps the custom binding
 * names used in layouts to their binding classes. The presenter step builds the app's presenter
 * and also registers that same instance for shared resolution, and CreateApp supplies the core
 * application object.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Converters;
using MvvmCross.Plugin.Json;
using MvvmCross.Platforms.Android.Binding.Binders;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;

using Android.OS;
using Android.Views;
using FenveTro.MVVM;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.Database;
using FenveTro.Android.Bindings;
using FenveTro.Android.Support;
using FenveTro.MVVM.Models;

namespace FenveTro.Android
{
    public class Setup
        : MvxAndroidSetup
    {
        protected override void InitializeFirstChance()
        {
            //load android specific 1st chance initalization
            base.InitializeFirstChance();
            // RegisterType builds a new instance on each resolve, unlike the singleton
            // registrations below, which share one object.
            Mvx.IoCProvider.RegisterType<IMvxJsonConverter, MvxJsonConverter>();
            Mvx.IoCProvider.RegisterType<IMvxAndroidViewFactory, MvxAndroidViewFactory>();
            Mvx.IoCProvider.RegisterSingleton<IFileAccessService>(new FileAccessService());
            // The database service must be registered before PictureService is constructed below,
            // because the PictureService constructor resolves IDatabaseService immediately.
            Mvx.IoCProvider.RegisterSingleton<IDatabaseService>(new DatabaseService());
            Mvx.IoCProvider.RegisterSingleton<IImageLoadingService>(new ImageLoadingService());
            Mvx.IoCProvider.RegisterSingleton<IPictureService>(new PictureService());
            Mvx.IoCProvider.RegisterSingleton<IInAppBillingService<GooglePlayRequestModel>>(new InAppBillingService());
            // The analytics service needs the Android application context, which the setup base
            // class exposes.
            Mvx.IoCProvider.RegisterSingleton<IAnalyticsService>(new AnalyticsServiceAndroid(ApplicationContext));
        }

        protected override void InitializeLastChance()
        {
            base.InitializeLastChance();
            // Each registered name becomes a bindable property on any View in the layouts, and the
            // factory creates a new binding object for each bound view.
            var bindingFactory = Mvx.IoCProvider.Resolve<IMvxTargetBindingFactoryRegistry>();                
            bindingFactory.RegisterCustomBindingFactory<View>("ShowMe", (v) => new ViewScalingCustomBinding(v));
            bindingFactory.RegisterCustomBindingFactory<View>("BgColor", (v) => new BackgroundColorCustomBinding(v));
            bindingFactory.RegisterCustomBindingFactory<View>("ScaleMe", (v) => new ViewSizingCustomBinding(v));       
            bindingFactory.RegisterCustomBindingFactory<View>("CustomFont", (v) => new FontCustomBinding(v));
            bindingFactory.RegisterCustomBindingFactory<View>("CustomStateFont", (v) => new StateFontCustomBinding(v));            
            bindingFactory.RegisterCustomBindingFactory<View>("OtherCustomFont", (v) => new FontDincCustomBinding(v));            
			// The two zero arguments are passed to these resize bindings' constructors exactly as
			// given.
			bindingFactory.RegisterCustomBindingFactory<View>("ImageResize", (v) => new ImageResizeCustomBinding(v, 0, 0));
			bindingFactory.RegisterCustomBindingFactory<View>("InAppImageResize", (v) => new InAppImageResizeCustomBinding(v, 0, 0));
			bindingFactory.RegisterCustomBindingFactory<View>("ProfResize", (v) => new ProfResizeCustomBinding(v));
            bindingFactory.RegisterCustomBindingFactory<View>("PrizeResize", (v) => new PrizeResizeCustomBinding(v));
            bindingFactory.RegisterCustomBindingFactory<View>("PrizeDetailResize", (v) => new PrizeDetailResizeCustomBinding(v));
            bindingFactory.RegisterCustomBindingFactory<View>("ByteArrayToBitmap", (v) => new ByteArrayToBitmapCustomBinding(v, 0, 0));            
        }


        protected override IMvxAndroidViewPresenter CreateViewPresenter()
        {
            var presenter = new FenveTroViewPresenter(AndroidViewAssemblies);
            // Registering the same instance lets code that resolves IMvxViewPresenter reach the
            // presenter the framework actually uses.
            Mvx.IoCProvider.RegisterSingleton<IMvxViewPresenter>(presenter);
            return presenter;
        }

        protected override IMvxApplication CreateApp()
        {
            return new CoreApp();
        }
    }

}
