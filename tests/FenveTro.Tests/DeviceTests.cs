/*
 * Covers what needs the device to act like a phone: which screen and dialog sit on top, deep links
 * and pushes, dragging views, going home mid-workout, network loss, camera pictures and a message
 * pushed by the server. Most tests also check what the server's store recorded.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveTro.Tests
{
    /// <summary>Jobs that need the device to do what a phone does: dialogs per activity, launch order, touch, home, network, push.</summary>
    public class DeviceTests : AppTest
    {

        [Fact]
        public void AfterSignUpTheProgramSelectionsSelectChangesTheProgram()
        {
            StartServer();
            using var device = StartDevice();
            device.Send(AccountTests.SignUpToReferral);
            // The program list may or may not follow the referral step. When it does, its first
            // program is picked so the script reaches the same screen either way.
            device.Send("tap btncontinue");
            if (device.Screen().Contains("#rvPrograms")) device.Send("item rvPrograms 0");
            device.Send("tap textView20");
            // The dashboard's loading dialog stays with the dashboard, under the selection screen.
            var selection = device.Screen();
            Assert.StartsWith("activity: ProgramSelectionView", selection);
            Assert.DoesNotContain("dialog:", selection);

            device.Send("tap btnSelectProgram 1");
            Assert.Contains("toast: Program changed.", device.Screen());
            // Choosing index 1 is expected to store program id 2 for the new account.
            Assert.Equal(2, Store.FindByEmail("carla@example.com").ProgramId);
        }

        [Fact]
        public void LiveDeepLinkWhileLoggedInOpensTheLiveWorkout()
        {
            using var device = LoggedInDevice();
            device.Send("link https://fenvetronow/workouts/live/1");
            var live = device.Screen();
            Assert.StartsWith("activity: LiveWorkoutDetailsView", live);
            Assert.Contains("#tvSessionTitle \"LIVE STRETCH\"", live);
        }

        [Fact]
        public void PrivacyPolicyAndBackKeepTheTypedEmail()
        {
            StartServer();
            using var device = StartDevice();
            // Eight commands stop with the email typed. Opening the privacy text and leaving with
            // Done must keep the field filled.
            device.Send(AccountTests.SignUpToReferral.Take(8).ToArray());
            device.Send("tap signup_privary_policy_text");
            Assert.Contains("fragment: SignUpPrivacyAndTermsView", device.Screen());
            device.Send("tap btnDone");
            Assert.Contains("#signup_step2_email_edittext \"carla@example.com\"", device.Screen());
        }

        [Fact]
        public void PainSliderDraggedSetsTheRatingTheServerStores()
        {
            using var device = TrackerDevice();
            // Dragging the slider in the measurement menu's third entry must show 4, and the last
            // stored measurement must also be 4.
            device.Send("tap btnMeasurement", "item listViewMenuList 2", "drag btnSlider 0 690");
            Assert.Contains("#btnSlider \"4\"", device.Screen());
            Assert.Equal(4, Store.FindByEmail("anna@example.com").Measurements.Last().Value);
        }

        [Fact]
        public void DraggingAWorkoutOntoTheNextDayOfAnEditableWeekSavesIt()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 1", "tap btnOK");
            // Week 2's rows are the 8th to 14th: a workout followed by a rest day moves one row (48dp) down.
            var rows = Regex.Matches(device.Screen(), "#textView2 \"(.*)\"").Select(m => m.Groups[1].Value).ToList();
            // Range(7, 6) tries rows 7 to 12, so row i + 1 stays inside week 2 (at most 13). The
            // first workout row followed by a rest day is chosen.
            int row = Enumerable.Range(7, 6).First(i => !IsRestDay(rows[i]) && IsRestDay(rows[i + 1]));
            device.Send("drag textView2 " + row + " 0 144");

            var moved = Regex.Matches(device.Screen(), "#textView2 \"(.*)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.True(IsRestDay(moved[row]));
            // The search starts at row 7, so the title's first match from week 2 on must lie below
            // its old row.
            Assert.True(moved.IndexOf(rows[row], 7) > row);
            var anna = Store.FindByEmail("anna@example.com");
            var video = Store.Videos.First(v => v.Title == rows[row]);
            // The second week is stored as Week 1. Day is the one-based position of the row below
            // the old one, so for row 9 the expected Day is 3.
            Assert.Contains(Store.UserProgram(anna), v => v.Week == 1 && v.VideoId == video.Id && v.Day == row - 7 + 1);
        }

        private static bool IsRestDay(string name) => name.ToUpperInvariant() == "DAY OFF";

        [Fact]
        public void TheSecondWeeksEditOpensThatWeek()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 1", "tap btnOK", "tap btnOpenWeek 1");
            var week = device.Screen();
            Assert.StartsWith("activity: WorkoutsWeekPopupView", week);
            Assert.Contains("#textTitle \"WEEK 2\"", week);
        }

        [Fact]
        public void HomeDuringAVideoWorkoutShowsCompleteOnReturn()
        {
            using var device = LoggedInDevice();
            // COMPLETE is hidden while the session plays. After going home and coming back, the
            // session view must show it.
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail", "tap btnStartSession", "dialog positive");
            Assert.DoesNotContain("#btnComplete", device.Screen());
            device.Send("home");
            var back = device.Screen();
            Assert.StartsWith("activity: WorkoutSessionView", back);
            Assert.Contains("#btnComplete \"COMPLETE\"", back);
        }

        [Fact]
        public void NetworkOffListsOnlyDownloadedWorkouts()
        {
            using var device = LoggedInDevice();
            // Offline, the list must be empty because nothing was downloaded, Edit must be
            // disabled and an error dialog shown. Reopening the list online must fill it.
            device.Send("network off", "item LlSideMenu 2");
            var offline = device.Screen();
            Assert.Contains("#btnEdit [disabled]", offline);
            Assert.Contains("#list [items=0]", offline);
            Assert.Contains("dialog: Workouts | Unable to load workouts.", offline);

            device.Send("dialog positive", "network on", "item LlSideMenu 2");
            Assert.DoesNotContain("#list [items=0]", device.Screen());
        }

        [Fact]
        public void APushWithADeepLinkOpensThatDdpTvVideo()
        {
            using var device = LoggedInDevice();
            device.Send("push https://fenvetronow/ddptv/2");
            var video = device.Screen();
            Assert.StartsWith("activity: DdptvDetailsView", video);
            Assert.Contains("#tvDetailsTitle \"HILL WALK\"", video);
        }

        [Fact]
        public void ACameraPictureIsSavedWithTheProfile()
        {
            using var device = LoggedInDevice();
            // The camera hands over a 40 by 30 picture, and the profile image must show a bitmap
            // of that size. After saving, the store must hold the file's exact bytes.
            device.Send("item LlSideMenu 8", "tap btnProfileHome", "tap imgProfilePicture", "camera " + Picture("me.png", 40, 30), "tap btnTakePhoto");
            Assert.Contains("#imgProfilePicture [image=bitmap40x30]", device.Screen());
            device.Send("tap btnSave", "wait 1000");
            Assert.Contains("toast: Profile saved successfully.", device.Screen());
            Assert.Equal(File.ReadAllBytes(Path.Combine(DataDir, "me.png")), Store.FindByEmail("anna@example.com").ProfilePicture);
        }

        [Fact]
        public void OnePointsMessageAfterAFreshLogInShowsOnePopUp()
        {
            using var device = LoggedInDevice();
            Assert.StartsWith("activity: DashboardView", device.Screen());
            using var http = new HttpClient { BaseAddress = new System.Uri(Url) };
            // A second login goes straight to the server's API, and its bearer token authorizes
            // the pairing call. The device already on the dashboard must then show the +100 points
            // toast exactly once.
            var login = http.PostAsJsonAsync("api/account/login", new { Email = "anna@example.com", Password = "Passw0rd!" }).Result;
            var token = JsonDocument.Parse(login.Content.ReadAsStringAsync().Result).RootElement.GetProperty("Token").GetString();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            Assert.True(http.PostAsync("api/workouts/hrmpairing", null).Result.IsSuccessStatusCode);

            device.Send("wait 500");
            Assert.Single(Regex.Matches(device.Screen(), "toast: \\+100 POINTS"));
        }
    }
}
