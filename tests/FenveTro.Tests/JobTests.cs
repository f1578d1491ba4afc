/*
 * Each test drives an AppDevice with command strings such as tap, type, item, dialog, link, drag
 * and wait, then reads its screen dump and checks the server's Store for what was saved. Most
 * tests start from a logged-in subscriber through the AppTest helpers. Others start the server
 * first so they can change the Store's data before the device logs in. The jobs covered are
 * measurements, a prize claim, program days, a preview, a gift sign-up, workout categories, adding
 * workouts to a program and a favourite.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveTro.Tests
{
    /// <summary>Jobs that run through the core and the server: prize wheel, measurements, shipping, program days, previews, gifts, categories, favourites.</summary>
    public class JobTests : AppTest
    {
        /// <summary>
        /// The whole sign-up flow as one command list for Send, with only the email varying: intro
        /// page, names and phone, email with matching password, marketing consent, birth date, two
        /// measurement pickers, a measurement of 150, gender and referral source.
        /// </summary>
        private static string[] SignUp(string email) => new[]
        {
            "item introPager 3", "tap introPageButton2",
            "type etFirstName Gina", "type etLastName Ford", "type etNickName Gee", "type etPhoneNumber 5551234567", "tap btnContinue",
            "type signup_step2_email_edittext " + email, "type signup_step2_password_edittext Str0ngPass!",
            "type signup_step2_passwordconfirm_edittext Str0ngPass!", "tap signup_step2_continue_button", "tap btnYesMarketingEmail",
            "type datePicker 1990-03-07", "dialog positive", "tap signup_birth_continue_button",
            "tap tvMeasurement0", "item number_picker_0 5", "item number_picker_1 7", "dialog positive", "tap btnContinue",
            "type et_measurement 150", "tap btn_continue", "tap llGenderFemale",
            "tap rlReferralSources", "item picker 2", "dialog positive", "tap btncontinue",
        };

        [Fact]
        public void FirstBloodSugarAndPressureValuesSaveAndBothPressureGraphsHavePoints()
        {
            // Item 4 of the measurement menu is the blood sugar page.
            using var device = TrackerDevice();
            device.Send("tap btnMeasurement", "item listViewMenuList 4", "tap btnUpdateBefore", "type etBeforeEdit 120\\n");
            var sugar = device.Screen();
            Assert.Contains("#etBeforeEdit \"120\"", sugar);
            Assert.DoesNotContain("crash", sugar);

            // Each update button is tapped again after its value is typed. Moving to item 0 and
            // back to 3 reopens the pressure page before its two graphs are read.
            device.Send("item listViewMenuList 3", "tap btnUpdateSyst", "type etSystEdit 121", "tap btnUpdateSyst",
                "tap btnUpdateDias", "type etDiasEdit 81", "tap btnUpdateDias", "item listViewMenuList 0", "item listViewMenuList 3");
            var pressure = device.Screen();
            Assert.Contains("#graphView \"plot: series=1 points=1", pressure);
            Assert.Contains("#graphView2 \"plot: series=1 points=1", pressure);
            var anna = Store.FindByEmail("anna@example.com");
            // Measurement types 4, 2 and 3 are paired in order with the typed values 120, 121 and
            // 81. Last takes the newest measurement of each type, so any earlier ones of the same
            // type do not affect the check. The leading 120.0 makes the expected array double[].
            Assert.Equal(new[] { 120.0, 121, 81 }, new[] { 4, 2, 3 }.Select(t => anna.Measurements.Last(m => m.MeasurementTypeId == t).Value));
        }

        [Fact]
        public void TheNextClaimShowsTheSavedState()
        {
            using var device = TrackerDevice();
            // The first claim saves the form with state item 1. The test then returns to the
            // leaderboard and opens the same prize again, so the second form must come from the
            // saved shipping details.
            device.Send("tap btnLeaderboard", "tap btnRedeem", "item lvPrizes 0", "tap btnRedeem", "type txtName Anna Berg", "type txtAd1 1 Main St",
                "type txtCity Springfield", "type txtZip 12345", "item spinnerState 1", "tap btnSubmit", "tap btnBackToLeader",
                "tap btnRedeem", "item lvPrizes 0", "tap btnRedeem");
            var form = device.Screen();
            // Removing carriage returns lets the multi-line snippet match either line ending. The
            // indentation is the dump's nesting under the spinner.
            Assert.Contains("#spinnerState [items=2]\n                MvxListItemView\n                  TextView \"Texas\"", form.Replace("\r", ""));
            Assert.Equal("Texas", Store.FindByEmail("anna@example.com").Shipping.StateName);
        }

        [Fact]
        public void TheDashboardsNextWorkoutIsTheOneMyProgramShowsForToday()
        {
            // The server starts before the device so the user's program can be edited in the Store
            // before login.
            StartServer();
            var today = DateTime.UtcNow.Date;
            var anna = Store.FindByEmail("anna@example.com");
            // A start seven days back puts today in the program's second week, which is Week 1
            // because weeks count from 0.
            anna.ProgramStartedOn = today.AddDays(-7);
            var week2 = Store.UserProgram(anna).Where(p => p.Week == 1).ToList();
            var chair = week2.First(p => p.VideoId == 2);
            // Day is the weekday number with Sunday as 0. Moving the chair workout to today and
            // completing every other entry on that day leaves it as today's only open workout.
            chair.Day = (int)today.DayOfWeek;
            foreach (var p in week2.Where(p => p != chair && p.Day == chair.Day)) p.IsCompleted = true;
            using var device = StartDevice();
            LogIn(device, "anna@example.com", "Passw0rd!");
            Assert.Contains("#tvOverlayText \"CHAIR STRENGTH\"", device.Screen());

            device.Send("item LlSideMenu 1", "tap btnOK");
            var lines = device.Screen().Split('\n');
            // The row marked OrangeLineBKD is today. The first textView2 at or after it is that
            // row's title. If no row matched, FindIndex gives -1, and Skip(-1) skips nothing.
            var todayRow = Array.FindIndex(lines, l => l.Contains("OrangeLineBKD"));
            Assert.Contains("#textView2 \"Chair Strength\"", lines.Skip(todayRow).First(l => l.Contains("#textView2")));
        }

        [Fact]
        public void PreviewPlaysOnTheSelectionScreen()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 1", "tap btnOK", "tap btnProgramSelection");
            Assert.Contains("#btnPreviewProgram \"PREVIEW\"", device.Screen());
            device.Send("tap btnPreviewProgram");
            Assert.StartsWith("activity: VideoPlayer", device.Screen());
        }

        [Fact]
        public void GiftSignUpChoosesItsProgramAndShowsItsMessageOnce()
        {
            // No helper logs in here: the device goes through sign-up as a new user.
            StartServer();
            using var device = StartDevice();
            device.Send(SignUp("gift@example.com"));
            Assert.Contains("fragment: SignUpProgramView", device.Screen());
            // Picking row 1 of the program list brings up the gift dialog. The Store then records
            // ProgramId 2 for this user.
            device.Send("item rvPrograms 1");
            Assert.Contains("dialog: Congratulations! | Someone gave you a 365-day subscription", device.Screen());
            // A visit to My Program and a return to the dashboard check that the message is not
            // shown a second time.
            device.Send("dialog positive", "item LlSideMenu 1", "tap btnOK", "item LlSideMenu 0");
            var dashboard = device.Screen();
            Assert.StartsWith("activity: DashboardView", dashboard);
            Assert.DoesNotContain("Congratulations!", dashboard);
            Assert.Equal(2, Store.FindByEmail("gift@example.com").ProgramId);
        }

        [Fact]
        public void EditReordersTheWorkoutCategoriesAndTurnsOneOffAndTheListFollows()
        {
            using var device = LoggedInDevice();
            device.Send("link https://fenvetronow/workouts", "tap btnEdit");
            Assert.StartsWith("activity: PopupCategoryView", device.Screen());
            // Beginner is dragged two rows down, below Strength; Guides is turned off.
            device.Send("drag myCategoryItemsPreferenceTextView 0 0 300", "tap myProgramListCheckBox 3", "tap btnSave");
            var list = device.Screen();
            Assert.StartsWith("activity: WorkoutsView", list);
            // Only TextViews at exactly twelve spaces of indentation are matched, which are the
            // category headers. The ^ and $ anchors, with Multiline, keep out deeper nested text.
            var categories = Regex.Matches(list, "^            TextView \"(.*)\"$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "Flexibility", "Strength", "Beginner" }, categories);
            // Turned-off categories are kept per section, here under the "workout" key.
            Assert.Contains("Guides", Store.FindByEmail("anna@example.com").TagsOff["workout"]);
        }

        [Fact]
        public void AWorkoutIsAddedToMyProgramFromItsDetails()
        {
            using var device = LoggedInDevice();
            // The next workout and the first in WORKOUTS follow the day of the week.
            var next = Regex.Match(device.Screen(), "#tvOverlayText \"([^\"]+)\"").Groups[1].Value;
            // From the dashboard's next-workout tile: the added row shows the workout's length.
            device.Send("tap ibShowDetail", "tap img_addtomyprogram", "tap btnAddOnDay 6");
            var popup = device.Screen();
            Assert.StartsWith("activity: MyProgramPopupView", popup);
            Assert.Contains("#tvWeekName \"WEEK 1\"", popup);
            Assert.DoesNotContain("\"0:00\"", popup);
            // Then from WORKOUTS, above the dashboard: one pop-up, so SAVE goes back to the details.
            device.Send("tap btnSave", "tap btnClose", "item LlSideMenu 2", "tap ivVideoThumbnail", "tap img_addtomyprogram", "tap btnAddOnDay 6", "tap btnSave");
            var details = device.Screen();
            Assert.StartsWith("activity: VideosDetailView", details);
            // The detail title is read back so the Store check can find the video that was
            // actually opened.
            var picked = Regex.Match(details, "#tvVideoDetailsTitle \"(.*)\"").Groups[1].Value;
            // Week 0 is the first week and day 6 is Saturday, the day both adds chose with
            // btnAddOnDay 6.
            var saturday = Store.UserProgram(Store.FindByEmail("anna@example.com")).Where(v => v.Week == 0 && v.Day == 6).Select(v => v.VideoId).ToList();
            // The screen shows titles in upper case, so Store titles are upper-cased before
            // comparing. First throws if no title matches.
            Assert.Contains(Store.Videos.First(v => v.Title.ToUpperInvariant() == next).Id, saturday);
            Assert.Contains(Store.Videos.First(v => v.Title.ToUpperInvariant() == picked).Id, saturday);
        }

        [Fact]
        public void AWorkoutsFavouriteIsKeptAfterReopening()
        {
            using var device = LoggedInDevice();
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail");
            Assert.Contains("#btnFavorite [image=ic_dislike_textual]", device.Screen());
            // The pause comes before the Store is read for the new favourite.
            device.Send("tap btnFavorite", "wait 500");
            Assert.Contains("#btnFavorite [image=ic_like_textual]", device.Screen());
            Assert.Contains(1, Store.FindByEmail("anna@example.com").FavoriteVideos);
            // Closing the details and opening them again from the list shows that the liked icon
            // is restored from saved state.
            device.Send("tap btnClose", "tap ivVideoThumbnail");
            Assert.Contains("#btnFavorite [image=ic_like_textual]", device.Screen());
        }
    }
}
