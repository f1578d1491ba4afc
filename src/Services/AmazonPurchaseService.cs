using FenveTro.MVVM.ViewModels;

namespace FenveTro.Android.Services
{
    /// <summary>
    /// The Amazon store's purchasing under the name the screens import; PurchasingService holds it.
    /// </summary>
    public class AmazonPurchaseService : PurchasingService
    {
        public AmazonPurchaseService(BaseViewModel viewModel) : base(viewModel)
        {
        }
    }
}
