/*
 * Each test exercises one section of the app through AppDevice commands, checking the screen dump
 * and then, where data is saved, the Store. The sections are the dashboard with deep links, the
 * rate prompt, messages, DDP TV and nutrition, preferences and subscription, My Program's week
 * pop-up, the live tile and a prize claim. Some tests change the Store before the device starts or
 * between commands, so the server's data shapes what the app shows next.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveTro.Tests
{
    public class SectionTests : AppTest
    {
        [Fact]
        public void DashboardShowsTheProgramTilesAndDeepLinksOpenTheirSection()
        {
            // Program days are weekdays (Sunday = 0): a program starting on the coming Sunday (or today, a Sunday) is next up on its first day.
            StartServer();
            var today = System.DateTime.UtcNow.Date;
            // (7 - weekday) % 7 gives the days to the next Sunday. On a Wednesday (3) it gives 4.
            // On a Sunday (0) it gives 7 % 7 = 0, which is today.
            Store.FindByEmail("anna@example.com").ProgramStartedOn = today.AddDays((7 - (int)today.DayOfWeek) % 7);
            using var device = StartDevice();
            LogIn(device, "anna@example.com", "Passw0rd!");
            var dashboard = device.Screen();
            Assert.StartsWith("activity: DashboardView", dashboard);
            Assert.Contains("#tvOverlayText \"MORNING STRETCH\"", dashboard);
            Assert.Contains("#tvScorePoints \"225\"", dashboard);

            device.Send("link https://fenvetronow/ddptv");
            Assert.StartsWith("activity: DdptvView", device.Screen());

            // An id that is not a number opens the section's list, and a section the app does not
            // know leaves later screens open.
            device.Send("link https://fenvetronow/ddptv/abc");
            Assert.StartsWith("activity: DdptvView", device.Screen());
            // Opening My Program from the side menu after the unknown link shows the app still
            // takes navigation.
            device.Send("link https://fenvetronow/foo", "item LlSideMenu 1");
            Assert.StartsWith("activity: MyProgramView", device.Screen());
        }

        [Fact]
        public void RatePromptAsksOnDashboardAndKeepsTheAnswer()
        {
            StartServer();
            // This is set after StartServer, which sets 1000, so the first dashboard visit after
            // login asks.
            Store.Rate.VisitsBeforeAsking = 1;
            using var device = StartDevice();
            LogIn(device, "anna@example.com", "Passw0rd!");
            Assert.Contains("dialog: Do You Love Our App?", device.Screen());
            // After a positive first answer a second dialog appears. A neutral answer to it closes
            // the prompt, and RateStates, keyed by user id, keeps Selection 4.
            device.Send("dialog positive", "dialog neutral");
            Assert.DoesNotContain("dialog:", device.Screen());
            Assert.Equal(4, Store.RateStates[Store.FindByEmail("anna@example.com").Id].Selection);
        }

        [Fact]
        public void MessagesShowTheUnreadCountOpenAndDelete()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 7");
            var list = device.Screen();
            Assert.Contains("#messageList [items=3]", list);
            // The count 2 is the unread total among the three messages. Opening one leaves 1.
            Assert.Contains("TextView \"2\"", list);

            device.Send("item messageList 1");
            var opened = device.Screen();
            Assert.Contains("#tvSubject \"New recipes\"", opened);
            Assert.Contains("TextView \"1\"", opened);

            // Deleting needs the confirmation tap. The message stays in Store.Messages flagged
            // IsDeleted, and Single throws unless exactly one has that subject.
            device.Send("tap btnDeleteMsg", "tap btnYesPoup");
            Assert.Contains("#messageList [items=2]", device.Screen());
            Assert.True(Store.Messages.Single(m => m.Subject == "New recipes").IsDeleted);
        }

        [Fact]
        public void DdpTvAndNutritionListsOpenTheirDetails()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 6");
            Assert.Contains("#tvVideoTitle \"SLOW START\"", device.Screen());
            device.Send("tap ivVideoThumbnail");
            var details = device.Screen();
            Assert.StartsWith("activity: DdptvDetailsView", details);
            Assert.Contains("#tvDetailsTitle \"SLOW START\"", details);

            // A download whose thumbnail the media host lacks is not kept as downloaded.
            Store.DdpTv.Single(v => v.Id == 1).ImageUrl = "/media/img/missing.jpg";
            // Two dialogs are confirmed to start the download, and the wait gives it time to
            // finish. Reopening the details then shows qa_add, the not-downloaded icon.
            device.Send("back", "tap ivVideoThumbnail", "tap ibDownload", "dialog positive", "dialog positive", "wait 3000", "back", "tap ivVideoThumbnail");
            Assert.Contains("#ibDownload [image=qa_add]", device.Screen());

            device.Send("link https://fenvetronow/nutritions", "tap ivNutritionThumbnail");
            var recipe = device.Screen();
            Assert.StartsWith("activity: NutritionDetailsView", recipe);
            Assert.Contains("#tvTitle \"OAT PORRIDGE\"", recipe);
        }

        [Fact]
        public void PreferencesAreSavedAndSubscriptionShowsTheStatusFromDates()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 8");
            // The match includes the quoted label, so the later Contains compares the exact limit
            // text.
            var limit = Regex.Match(device.Screen(), "#txtStorage1 \"[^\"]*\"").Value;
            // A tap on the download limit's slider, with no drag, keeps the saved limit.
            device.Send("tap btnSlider", "item LlSideMenu 0", "item LlSideMenu 8");
            Assert.Contains(limit, device.Screen());

            // Ticking cbMetric and saving must set IsHeightMetric on the user.
            device.Send("tap btnPreferencesHome", "tap cbMetric", "tap btnSave");
            Assert.Contains("toast: Preferences saved.", device.Screen());
            Assert.True(Store.FindByEmail("anna@example.com").IsHeightMetric);

            device.Send("tap llSubscriptionButton");
            var subscription = device.Screen();
            Assert.Contains("#txtStatus \"Active\"", subscription);
            Assert.Contains("#txtRenew \"Renews on 12/31/2099\"", subscription);
        }

        [Fact]
        public void MyProgramShowsItsWeeksAndEditOpensTheWeekPopup()
        {
            using var device = LoggedInDevice();
            device.Send("item LlSideMenu 1", "tap btnOK");
            var program = device.Screen();
            Assert.StartsWith("activity: MyProgramView", program);
            Assert.Contains("#lblWeekNumber \"WEEK 1\"", program);
            Assert.Contains("#textView2 \"Morning Stretch\"", program);

            device.Send("tap btnOpenWeek");
            var week = device.Screen();
            Assert.StartsWith("activity: WorkoutsWeekPopupView", week);
            // The week pop-up lists seven rows, one for each weekday.
            Assert.Contains("#listView1 [items=7]", week);

            // + on Saturday, pick CORE BASICS: its row shows its length, after SAVE and reopening too.
            device.Send("tap btnAdd 6", "item workouts 1");
            // \s+ spans the line break and indentation between the title and its length in the
            // dump.
            Assert.Matches("\"CORE BASICS\"\\s+TextView \"30:00\"", device.Screen());
            device.Send("tap btn_save", "tap btnOpenWeek");
            Assert.Matches("\"CORE BASICS\"\\s+TextView \"30:00\"", device.Screen());
        }

        [Fact]
        public void LiveTileOpensTheLiveWorkoutDetails()
        {
            // The environment variable gives the device one heart-rate monitor to find. The
            // 10.5-second wait leaves room for the scan before the screen is read.
            using var device = LoggedInDevice("FENVETRO_BLE_DEVICES=Pulse=130");
            device.Send("tap ivLiveThumbnail", "wait 10500");
            var live = device.Screen();
            Assert.StartsWith("activity: LiveWorkoutDetailsView", live);
            Assert.Contains("#tvSessionTitle \"LIVE STRETCH\"", live);
            // On a phone, before the event starts, the scan still finds the monitor.
            Assert.Contains("#lvDevice [items=1]", live);
        }

        [Fact]
        public void ClaimingAPrizeNeedsTheShippingAddressAndSpendsThePoints()
        {
            using var device = LoggedInDevice();
            // buttonClose is tapped without the check Scorecard makes, so this flow needs the
            // prize pop-up to appear on the first scorecard visit.
            device.Send("item LlSideMenu 3", "tap buttonClose", "tap btnLeaderboard", "tap btnRedeem", "item lvPrizes 1");
            Assert.Contains("#txtPrize \"TEAM T-SHIRT\"", device.Screen());

            // The first address line is left empty, so submitting must be refused with a toast
            // before anything is saved.
            device.Send("tap btnRedeem", "type txtName Anna Berg", "type txtCity Springfield", "type txtZip 12345", "tap btnSubmit");
            Assert.Contains("toast: Please enter your address.", device.Screen());
            device.Send("type txtAd1 1 Main St", "tap btnSubmit");
            Assert.Contains("#successLayout", device.Screen());
            // After the T-shirt claim, 25 redeemable points are left.
            Assert.Equal(25, Store.RedeemablePoints(Store.FindByEmail("anna@example.com")));
        }
    }
}
