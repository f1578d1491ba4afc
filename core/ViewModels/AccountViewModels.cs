using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Mappers;
using FenveTro.MVVM.Models;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.PictureChooser;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The sign-up: its texts and choices, the checks of the email, and the register call.</summary>
    public class RegisterViewModel : BaseViewModel
    {
        public RegisterBasicInfoModel RegisterBasicInfoModel { get; private set; }
        public string PrivacyPolicy => RegisterBasicInfoModel?.PrivacyPolicy;
        public string TermsConditions => RegisterBasicInfoModel?.TermsConditions;
        public List<ProgramListModel> ProgramList { get; private set; } = new List<ProgramListModel>();
        public bool HasUserGiftSubscription { get; private set; }

        /// <summary>The privacy policy, terms of use and referral sources (GET api/account/registerinfo); null without an answer.</summary>
        public async Task GetRegisterBasicData() =>
            RegisterBasicInfoModel = await Task.Run(() => Call<RegisterBasicInfoModel>(HttpMethod.Get, "api/account/registerinfo"));

        /// <summary>The address came with a partner deal: such users sign up on the web app (GET api/account/partnerdeal).</summary>
        public async Task<bool> IsGrouponUser(string email) =>
            (await Task.Run(() => Call<EmailAnswer>(HttpMethod.Get, "api/account/partnerdeal?email=" + Escape(email))))?.IsPartnerDeal == true;

        /// <summary>An account with this address exists already (GET api/account/emailexists).</summary>
        public async Task<bool> CheckEmailExistAsync(string email) =>
            (await Task.Run(() => Call<EmailAnswer>(HttpMethod.Get, "api/account/emailexists?email=" + Escape(email))))?.Exists == true;

        /// <summary>The programs offered at sign-up (GET api/program/signup).</summary>
        public async Task GetPrograms() =>
            ProgramList = await Task.Run(() => Call<List<ProgramListModel>>(HttpMethod.Get, "api/program/signup")) ?? new List<ProgramListModel>();

        /// <summary>Creates the account (POST api/account/register). Blocks; HasException and ErrorBaseText tell a failure.</summary>
        public void SendRegistrationInfo(RegisterModel model) =>
            ErrorBaseText = Submit(HttpMethod.Post, "api/account/register", RegisterMapper.ToRequest(model), out _) ?? string.Empty;

        /// <summary>Someone gave this address a subscription (GET api/account/giftsubscription). Blocks.</summary>
        public bool CheckUserPurchasedGiftSubscription(string email)
        {
            var answer = Call<EmailAnswer>(HttpMethod.Get, "api/account/giftsubscription?email=" + Escape(email));
            return HasUserGiftSubscription = SessionContext.HasUserGiftSubscription = answer?.HasGiftSubscription == true;
        }

        public void GetProductList(int mobileType) => GetProductListBase(mobileType);

        static string Escape(string email) => Uri.EscapeDataString(email?.Trim() ?? string.Empty);

        class EmailAnswer
        {
            public bool Exists { get; set; }
            public bool IsPartnerDeal { get; set; }
            public bool HasGiftSubscription { get; set; }
        }
    }

    public class ChangePasswordViewModel : BaseViewModel
    {
        public string UserPassword { get; set; }
        public string NewUserPassword { get; set; }
        public string NewPasswordConfirmation { get; set; }
        public bool IsSuccess { get; private set; }
        // The server refused the current password.
        public bool WrongPassword { get; private set; }

        /// <summary>Changes the password (POST api/account/changepassword). Blocks.</summary>
        public IMvxCommand ChangePassword => new MvxCommand(() =>
        {
            IsSuccess = WrongPassword = false;
            var problem = ValidationHelper.CheckPasswordStrength(NewUserPassword);
            if (problem != null)
            {
                ErrorBaseText = problem;
                return;
            }
            problem = Submit(HttpMethod.Post, "api/account/changepassword", new { OldPassword = UserPassword, NewPassword = NewUserPassword }, out var status);
            IsSuccess = problem == null;
            WrongPassword = status == 403;
            ErrorBaseText = problem ?? string.Empty;
        });

        public IMvxCommand ShowProfileCommand => new MvxCommand(() => NavigationService.Navigate<ProfileViewModel>());
    }

    /// <summary>The profile: loaded from and saved to the server (api/account/profile); its date picker sets the birthday.</summary>
    public class ProfileViewModel : BaseViewModel
    {
        UserProfileModel userProfile;
        FitnessLevelModel selectedFitnessLevel;

        public DateTime Birthdate { get; set; }

        public UserProfileModel UserProfile { get => userProfile; set => SetProperty(ref userProfile, value); }

        /// <summary>The fitness level picked in the spinner (bind its SelectedItem here); it becomes the profile's level.</summary>
        public FitnessLevelModel SelectedFitnessLevel
        {
            get => selectedFitnessLevel;
            set
            {
                SetProperty(ref selectedFitnessLevel, value);
                if (value != null && UserProfile != null)
                    UserProfile.FitnessLevelId = value.Id;
            }
        }

        public string FormattedBirthDate => UserProfile?.BirthDateStr ?? string.Empty;

        /// <summary>Loads the profile (GET api/account/profile). Blocks; HasException tells a failure.</summary>
        public void GetProfile()
        {
            var profile = Call<UserProfileModel>(HttpMethod.Get, "api/account/profile");
            if (profile == null)
                return;
            profile.FitnessLevels ??= new List<FitnessLevelModel>();
            profile.BirthDateStr = profile.Birthdate.Month + "/" + profile.Birthdate.Day + "/" + profile.Birthdate.Year;
            Birthdate = profile.Birthdate;
            SecurityContext.IsMeasurementMetric = profile.IsMeasurementMetric;
            SecurityContext.CurrentWeight = SecurityContext.Pounds(profile.Weight, profile.IsMeasurementMetric) ?? SecurityContext.CurrentWeight;
            UserProfile = profile;
            SelectedFitnessLevel = profile.FitnessLevels.FirstOrDefault(l => l.Id == profile.FitnessLevelId);
            RaisePropertyChanged(nameof(FormattedBirthDate));
        }

        /// <summary>Saves the profile (PUT api/account/profile); the signed-in user's name, gender, age and picture follow. Blocks.</summary>
        public void SaveProfile(UserProfileModel profile)
        {
            if (profile == null)
            {
                HasException = true;
                return;
            }
            var saved = Call<UserProfileModel>(HttpMethod.Put, "api/account/profile", new
            {
                profile.FirstName, profile.LastName, profile.Nickname, Birthdate = profile.Birthdate.Date, profile.Gender,
                profile.Height, profile.Weight, profile.FitnessLevelId, profile.ProfilePic
            });
            if (saved == null)
                return;
            var today = DateTime.Today;
            int age = today.Year - saved.Birthdate.Year - (saved.Birthdate.Date > today.AddYears(saved.Birthdate.Year - today.Year) ? 1 : 0);
            SecurityContext.Name = saved.FirstName + " " + saved.LastName;
            SecurityContext.Nickname = saved.Nickname;
            SecurityContext.Gender = (int?)saved.Gender;
            SecurityContext.Age = age;
            SecurityContext.CurrentWeight = SecurityContext.Pounds(saved.Weight, saved.IsMeasurementMetric) ?? SecurityContext.CurrentWeight;
            SecurityContext.ProfilePicture = saved.ProfilePic ?? SecurityContext.ProfilePicture;
            var userId = SecurityContext.UserId;
            var login = DBService.GetItem<Login>(x => x.UserId == userId && x.Token != null);
            if (login != null)
            {
                login.Name = SecurityContext.Name;
                login.Nickname = saved.Nickname;
                login.Gender = SecurityContext.Gender;
                login.Age = age;
                login.Weight = SecurityContext.CurrentWeight;
                DBService.InsertUpdateItem(login);
            }
        }

        /// <summary>
        /// A new picture from the camera (the picture chooser); as one from the gallery, it becomes the profile's and
        /// the signed-in user's picture, stored with the next save.
        /// </summary>
        public IMvxCommand TakePictureCommand => new MvxCommand(() =>
        {
            if (!Mvx.IoCProvider.TryResolve<IMvxPictureChooserTask>(out var camera)) return;
            camera.TakePicture(Constants.Defaults.ProfilePicturePixels, 90, stream =>
            {
                var picture = DownloadHelper.ReadFully(stream);
                SecurityContext.ProfilePictureBig = SecurityContext.ProfilePicture = picture;
                if (UserProfile != null) UserProfile.ProfilePic = picture;
                RaisePropertyChanged(nameof(UserProfile));
            }, () => { });
        });

        public IMvxCommand ShowChangePasswordCommand => new MvxCommand(() => NavigationService.Navigate<ChangePasswordViewModel>());
    }
}
