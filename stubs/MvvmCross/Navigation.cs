// Stands in for MvvmCross.Navigation and MvvmCross.Presenters (navigation service, view presenter). Not the program.
using System;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.ViewModels;

namespace MvvmCross.Presenters
{
    public interface IMvxViewPresenter
    {
        Task<bool> Show(MvxViewModelRequest request);
        Task<bool> Close(IMvxViewModel viewModel);
    }
}

namespace MvvmCross.Navigation
{
    using MvvmCross.Presenters;

    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel;
        Task<bool> Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : IMvxViewModel<TParameter>;
        Task<bool> Navigate(Type viewModelType);
        Task<bool> Navigate<TParameter>(Type viewModelType, TParameter param);
        Task<bool> Navigate(IMvxViewModel viewModel);
        Task<bool> Navigate<TParameter>(IMvxViewModel<TParameter> viewModel, TParameter param);
        Task<bool> Close(IMvxViewModel viewModel);
    }

    /// <summary>Builds the view model (IoC, Init, Start, Prepare, Initialize) and asks the presenter to show it.</summary>
    public class MvxNavigationService : IMvxNavigationService
    {
        protected IMvxViewModelLoader Loader =>
            Mvx.IoCProvider.TryResolve<IMvxViewModelLoader>(out var l) ? l : new MvxViewModelLoader();

        public Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel => Navigate(typeof(TViewModel));

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : IMvxViewModel<TParameter>
            => Navigate(typeof(TViewModel), param);

        public Task<bool> Navigate(Type viewModelType)
        {
            var request = new MvxViewModelInstanceRequest(viewModelType);
            request.ViewModelInstance = Loader.LoadViewModel(request);
            return Show(request);
        }

        public Task<bool> Navigate<TParameter>(Type viewModelType, TParameter param)
        {
            var request = new MvxViewModelInstanceRequest(viewModelType);
            request.ViewModelInstance = Loader.LoadViewModel(request, param);
            return Show(request);
        }

        public Task<bool> Navigate(IMvxViewModel viewModel)
        {
            var request = new MvxViewModelInstanceRequest(viewModel);
            Loader.LoadViewModel(request);
            return Show(request);
        }

        public Task<bool> Navigate<TParameter>(IMvxViewModel<TParameter> viewModel, TParameter param)
        {
            var request = new MvxViewModelInstanceRequest(viewModel);
            Loader.LoadViewModel(request, param);
            return Show(request);
        }

        public async Task<bool> Close(IMvxViewModel viewModel)
        {
            var presenter = Mvx.IoCProvider.Resolve<IMvxViewPresenter>();
            var result = false;
            await OnMain(async () => result = await presenter.Close(viewModel));
            return result;
        }

        protected virtual async Task<bool> Show(MvxViewModelInstanceRequest request)
        {
            var presenter = Mvx.IoCProvider.Resolve<IMvxViewPresenter>();
            var shown = false;
            await OnMain(async () => shown = await presenter.Show(request));
            if (MvxViewModelLoader.InitializeTasks.TryGetValue(request.ViewModelInstance, out var init))
                await init;
            return shown;
        }

        private static Task OnMain(Func<Task> action)
        {
            var d = MvxMainThreadDispatcher.Current;
            return d == null ? action() : d.ExecuteOnMainThreadAsync(action, false);
        }
    }
}
