using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The points store: the prizes and the user's redeemable points.</summary>
    public class PrizesViewModel : BaseViewModel
    {
        PrizesResult prResult;

        public PrizesResult PrResult { get => prResult; set => SetProperty(ref prResult, value); }

        /// <summary>Loads the prizes (GET api/prizes). Blocks.</summary>
        public void GetPrizes()
        {
            var result = Call<PrizesResult>(HttpMethod.Get, "api/prizes");
            if (result != null)
            {
                PrResult = result;
                SessionContext.AvailablePoints = result.RedeemablePts;
            }
        }

        public IMvxCommand<PrizeModel> ShowPrizeDetailsCommand => new MvxCommand<PrizeModel>(prize =>
        {
            if (prize != null)
                NavigationService.Navigate<PrizeDetailsViewModel, int>(prize.Id);
        });
    }

    /// <summary>One prize: its sizes and stock, the user's points, the stock notification.</summary>
    public class PrizeDetailsViewModel : BaseViewModel, IMvxViewModel<int>
    {
        PrizeModel selectedPrize;
        int availablePoints;

        public int PrizeId { get; set; }
        public void Prepare(int parameter) => PrizeId = parameter;

        public PrizeModel SelectedPrize { get => selectedPrize; set { SetProperty(ref selectedPrize, value); RaisePropertyChanged(nameof(Sizes)); } }
        public int AvailablePoints { get => availablePoints; set { SetProperty(ref availablePoints, value); RaisePropertyChanged(nameof(FormattedAvailablePoints)); } }
        public string FormattedAvailablePoints => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N0}", AvailablePoints);

        public List<string> Sizes => SelectedPrize?.Sizes ?? new List<string>();
        public bool IsOneSize => Sizes.Count <= 1;
        public string OneSize => Sizes.FirstOrDefault() ?? string.Empty;

        /// <summary>Loads the prize and the user's points (GET api/prizes/{id}); SelectedPrize stays null when it fails. Blocks.</summary>
        public void GetPrizeDetails()
        {
            var result = Call<PrizeDetailsResult>(HttpMethod.Get, "api/prizes/" + PrizeId);
            if (result?.Prize != null)
            {
                AvailablePoints = result.AvailablePoints;
                SelectedPrize = result.Prize;
            }
        }

        /// <summary>Asks to be told when the chosen size is back in stock (POST api/prizes/{id}/notify). Blocks.</summary>
        public bool SendPrizeStockNotification()
        {
            var size = SelectedPrize?.PrizeSize ?? string.Empty;
            Submit(HttpMethod.Post, "api/prizes/" + PrizeId + "/notify", new NotifyListModel { PrizeSize = size, IsNotify = true }, out var status);
            SessionContext.HasExpectationFailed = status == 401;
            if (HasException) return false;
            var entry = SelectedPrize.NotifyList?.FirstOrDefault(n => string.Equals(n.PrizeSize, size, StringComparison.OrdinalIgnoreCase));
            if (entry != null) entry.IsNotify = true;
            else SelectedPrize.NotifyList?.Add(new NotifyListModel { PrizeSize = size, IsNotify = true });
            return true;
        }

        public IMvxCommand<PrizeModel> ShowShippingInfoCommand => new MvxCommand<PrizeModel>(prize =>
            NavigationService.Navigate<ShippingInfoViewModel, PrizeModel>(prize ?? SelectedPrize));
    }

    /// <summary>The address a prize is sent to, and the claim itself.</summary>
    public class ShippingInfoViewModel : BaseViewModel, IMvxViewModel<PrizeModel>
    {
        ShippingInfoModel shippingInfo = new ShippingInfoModel();
        List<Country> countries = new List<Country>();
        List<State> states = new List<State>();
        List<State> filteredStates = new List<State>();
        string errorText;

        public void Prepare(PrizeModel parameter) => SelectedPrize = parameter;

        public PrizeModel SelectedPrize { get; set; }
        public ShippingInfoModel ShippingInfo { get => shippingInfo; set => SetProperty(ref shippingInfo, value); }
        public List<Country> Countries { get => countries; set => SetProperty(ref countries, value); }
        public List<State> States { get => states; set => SetProperty(ref states, value); }
        public List<State> FilteredStates { get => filteredStates; set => SetProperty(ref filteredStates, value); }
        public string SelectedCountry { get; set; }
        public bool IsZipRequired { get; set; }
        public bool IsOutOfStock { get; private set; }
        public string ErrorText { get => errorText; set => SetProperty(ref errorText, value); }

        /// <summary>Loads the countries and the address last used (GET api/prizes/countries, api/prizes/shipping).</summary>
        public async Task<bool> GetCountriesAsync()
        {
            var list = await Task.Run(() => Call<List<Country>>(HttpMethod.Get, "api/prizes/countries"));
            if (list == null) return false;
            var saved = await Task.Run(() => Call<ShippingInfoModel>(HttpMethod.Get, "api/prizes/shipping"));
            if (saved != null) ShippingInfo = saved;
            HasException = false;
            var first = list.FirstOrDefault(c => c.Key == ShippingInfo.CountryId) ?? list.FirstOrDefault();
            if (first != null)
            {
                // The saved country comes first, so the spinner opens on it.
                Countries = new[] { first }.Concat(list.Where(c => c != first)).ToList();
                ShippingInfo.CountryId = first.Key;
                SelectedCountry = first.Name;
                IsZipRequired = first.RequireZip;
            }
            return true;
        }

        /// <summary>Loads the states of every country (GET api/prizes/states); FilteredStates: those of the selected country.</summary>
        public async Task<bool> GetStatesAsync()
        {
            var list = await Task.Run(() => Call<List<State>>(HttpMethod.Get, "api/prizes/states"));
            if (list == null) return false;
            var saved = list.FirstOrDefault(s => s.Value?.CountryId == ShippingInfo.CountryId && string.Equals(s.Value.Name, ShippingInfo.StateName, StringComparison.OrdinalIgnoreCase));
            // The saved state comes first, also when the view filters the states by country again.
            States = saved == null ? list : new[] { saved }.Concat(list.Where(s => s != saved)).ToList();
            FilteredStates = States.Where(s => s.Value?.CountryId == ShippingInfo.CountryId).ToList();
            if (FilteredStates.Count > 0 && saved == null) ShippingInfo.StateName = FilteredStates[0].Value.Name;
            return true;
        }

        /// <summary>Name, address, city, country (and the zip where the country needs one) are required.</summary>
        public bool ValidateFields()
        {
            var s = ShippingInfo ?? (ShippingInfo = new ShippingInfoModel());
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(s.Fullname)) missing.Add("name");
            if (string.IsNullOrWhiteSpace(s.Address1)) missing.Add("address");
            if (string.IsNullOrWhiteSpace(s.City)) missing.Add("city");
            if (IsZipRequired && string.IsNullOrWhiteSpace(s.Zip)) missing.Add("zip code");
            if (s.CountryId == 0) missing.Add("country");
            ErrorText = missing.Count == 0 ? null : "Please enter your " + string.Join(", ", missing) + ".";
            return missing.Count == 0;
        }

        /// <summary>
        /// Claims SelectedPrize (POST api/prizes/claim): the server spends the points and keeps the
        /// address. HasException with ErrorText when refused; IsOutOfStock when the size ran out. Blocks.
        /// </summary>
        public void SubmitShippingInfo()
        {
            IsOutOfStock = false;
            if (SelectedPrize == null)
            {
                HasException = true;
                ErrorText = ServerErrorText;
                return;
            }
            try
            {
                var request = new ClaimPrizeRequest { PrizeId = SelectedPrize.Id, PrizeSize = SelectedPrize.PrizeSize, ShippingInfo = ShippingInfo };
                var reply = ApiClient.Send<ClaimPrizeAnswer>(HttpMethod.Post, "api/prizes/claim", request);
                SessionContext.HasExpectationFailed = reply.Status == 401;
                if (reply.Body?.IsOutOfStock == true)
                {
                    IsOutOfStock = true;
                    HasException = false;
                    return;
                }
                HasException = !reply.Ok;
                ErrorText = reply.Ok ? null : reply.Body?.Reason ?? ServerErrorText;
                if (reply.Ok && reply.Body != null) SessionContext.AvailablePoints = reply.Body.RedeemablePoints;
            }
            catch (Exception)
            {
                HasException = true;
                ErrorText = ConnectionErrorText;
            }
        }
    }

    /// <summary>Everyone's points ranked, the organization's apart, and the user's own.</summary>
    public class LeaderboardViewModel : BaseViewModel
    {
        LeaderboardResult lbResult;

        public LeaderboardResult LbResult { get => lbResult; set => SetProperty(ref lbResult, value); }

        // The user's name, as the scorecard shows it.
        public string Name => !string.IsNullOrEmpty(SecurityContext.Name) ? SecurityContext.Name : SecurityContext.Nickname;

        /// <summary>Loads the leaderboard (GET api/leaderboard). Blocks.</summary>
        public void GetLeaderboard()
        {
            var result = Call<LeaderboardResult>(HttpMethod.Get, "api/leaderboard");
            if (result != null)
            {
                SecurityContext.OrganizationName = result.OrganizationName;
                LbResult = result;
            }
        }
    }

    /// <summary>The pop-up that says a prize can be claimed; its buttons are handled by the view.</summary>
    public class ClaimPrizePopupViewModel : BaseViewModel { }

    /// <summary>The prize wheel after a logged workout: opening it draws the spin on the server (PrizeWheel.Spin), which the view reads from SessionContext.</summary>
    public class PrizeWheelViewModel : BaseViewModel
    {
        public override void Prepare() => PrizeWheel.Spin(!SessionContext.WithoutHRM);
    }
}
