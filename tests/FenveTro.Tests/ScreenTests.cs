/*
 * Drives a logged-in app device through single screens and checks the text dump from Screen() for
 * view ids, quoted texts and flags such as [disabled]. Each test gets a device from the AppTest
 * helpers and sends it string commands (link, tap, type, item, wait, back, picture). It then
 * asserts on the dump and often on Store, the server-side data the screens are filled from.
 * Several tests change Store either before logging in or before moving to another screen. Order
 * matters here: a change made after a screen has drawn is only checked after a later navigation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveTro.Tests
{
    /// <summary>Each screen shows the views its code looks up, filled from the server.</summary>
    public class ScreenTests : AppTest
    {
        /// <summary>
        /// Starts a fresh device and logs in with the given account. Tests call it after
        /// StartServer and their Store edits, so the first screen after login already reflects
        /// those edits.
        /// </summary>
        private AppDevice DeviceOf(string email, string password)
        {
            var device = StartDevice();
            LogIn(device, email, password);
            return device;
        }

        /// <summary>
        /// Counts the non-overlapping literal occurrences of part in text. Regex.Escape keeps
        /// brackets literal: unescaped, "[disabled]" would be a character class matching any single
        /// one of those letters.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void WorkoutSearchFindsByTitleAndClears()
        {
            using var device = LoggedInDevice();
            // The two characters backslash and n end the typed text. The tracker tests treat this
            // as the keyboard's action key, which submits the query.
            device.Send("link https://fenvetronow/workouts", "tap btnSearch", "type srchText chair\\n");
            var found = device.Screen();
            // The search results stand under the box, ahead of the workouts by tag.
            var results = found.Substring(0, found.IndexOf("#list "));
            // Slicing up to "#list " keeps the tag lists, which may also hold this workout, out of
            // the result checks. If "#list " is missing, IndexOf gives -1 and Substring throws, so
            // the test fails rather than checking the whole dump.
            Assert.Contains("#srchText \"chair\"", found);
            Assert.Contains("#tvVideoTitle \"CHAIR STRENGTH\"", results);
            Assert.DoesNotContain("MORNING STRETCH", results);

            // X closes the box and its results, and empties the search.
            device.Send("tap btnClearText");
            var cleared = device.Screen();
            Assert.DoesNotContain("#searchFrame", cleared);
            // Checked only above "#list ", because the workout can still show in its tag list.
            Assert.DoesNotContain("CHAIR STRENGTH", cleared.Substring(0, cleared.IndexOf("#list ")));
            device.Send("tap btnSearch");
            var reopened = device.Screen();
            // Reopening shows an empty box, proving the query was cleared and not just hidden.
            Assert.Contains("#srchText \"\"", reopened);
            Assert.DoesNotContain("CHAIR STRENGTH", reopened.Substring(0, reopened.IndexOf("#list ")));
        }

        [Fact]
        public void CustomWorkoutIsCompletedFromItsSummary()
        {
            using var device = LoggedInDevice();
            device.Send("link https://fenvetronow/workouts", "tap btnCustom");
            Assert.StartsWith("activity: CustomVideoDetailView", device.Screen());

            // The sequence starts the session, starts the video, waits 2.5 s, taps the same button
            // again, confirms completion, rates with the third button and waits for the summary.
            device.Send("tap btnStartSession", "tap btnStartVideo", "wait 2500", "tap btnStartVideo", "tap btnComplete", "tap btnYes",
                "tap rate_workout_button3", "wait 1500");
            var summary = device.Screen();
            Assert.StartsWith("activity: WorkoutSummaryView", summary);
            Assert.Contains("#btnComplete \"COMPLETE\"\n", summary);
            // Nothing is stored while the summary is open; only its COMPLETE button saves the
            // session.
            Assert.Empty(Store.WorkoutSessions);

            device.Send("tap btnComplete", "wait 1500");
            Assert.DoesNotContain("activity: WorkoutSummaryView", device.Screen());
            // Exactly one session is stored, so the first COMPLETE on the detail screen did not
            // store one too.
            Assert.Single(Store.WorkoutSessions);
        }

        [Fact]
        public void GraphShowsTheWeightAndBloodSugarGraphs()
        {
            using var device = TrackerDevice();
            device.Send("tap btnMeasurement");
            // The weight graph is not drawn until the graph button is tapped.
            Assert.DoesNotContain("#plotWeightMsr", device.Screen());
            device.Send("tap btnGraph");
            Assert.Contains("PlotView #plotWeightMsr", device.Screen());

            // The fifth menu entry switches to blood sugar; the graph button must be tapped again
            // there.
            device.Send("item listViewMenuList 4", "tap btnGraph");
            var sugar = device.Screen();
            Assert.Contains("PlotView #PlotView ", sugar);
            Assert.Contains("#btnUpdateBefore \"UPDATE\" [disabled]", sugar);
        }

        [Fact]
        public void FinishedProgramOpensItsProgramList()
        {
            StartServer();
            // Sixty days after the start date the user is sent to ChangeProgramView instead of the
            // dashboard. The program list stays collapsed until the dropdown is tapped.
            Store.FindByEmail("anna@example.com").ProgramStartedOn = DateTime.UtcNow.Date.AddDays(-60);
            using var device = DeviceOf("anna@example.com", "Passw0rd!");
            var finished = device.Screen();
            Assert.StartsWith("activity: ChangeProgramView", finished);
            Assert.DoesNotContain("#pgrmList", finished);

            device.Send("tap llDropdown");
            Assert.Contains("#pgrmList [items=", device.Screen());
        }

        [Fact]
        public void LiveTileShowsLiveNowOnlyOnceStarted()
        {
            using var device = LoggedInDevice();
            var before = device.Screen();
            Assert.Contains("#rlVideoTile", before);
            Assert.DoesNotContain("LIVE NOW", before);

            // The start time is moved into the past after the dashboard has drawn. Choosing the
            // first side menu entry draws the screen again so the new time is read.
            Store.LiveWorkouts.Single().EventStartTime = DateTime.UtcNow.AddMinutes(-5);
            device.Send("item LlSideMenu 0");
            var started = device.Screen();
            Assert.Contains("#tvTextView \"LIVE NOW\"", started);
            Assert.Contains("#ivLiveThumbnail", started);
            Assert.DoesNotContain("#rlVideoTile", started);
        }

        [Fact]
        public void LiveSessionPlaysAndIsLeft()
        {
            StartServer();
            // Set before login, so the first dashboard already has the live thumbnail to tap.
            Store.LiveWorkouts.Single().EventStartTime = DateTime.UtcNow.AddMinutes(-5);
            using var device = DeviceOf("anna@example.com", "Passw0rd!");
            device.Send("tap ivLiveThumbnail", "tap btnStartSession", "tap btnPlay");
            var playing = device.Screen();
            Assert.StartsWith("activity: LiveWorkoutSessionView", playing);
            Assert.Contains("#btnPlay [image=pauseRound]", playing);

            device.Send("wait 1200", "tap btnComplete", "tap btnEWMYes");
            var left = device.Screen();
            Assert.StartsWith("activity: DashboardView", left);
            Assert.DoesNotContain("crash:", left);
            // The session is stored before the dashboard loads: its score has the live class's points.
            Assert.Contains("#tvScorePoints \"" + Store.TotalPoints(Store.FindByEmail("anna@example.com")) + "\"", left);
        }

        [Fact]
        public void ExpiredUserSeesTheLockOnWorkouts()
        {
            StartServer();
            // The test relies on this seeded account being expired, which puts the expired text
            // and grey lock images on the workouts list.
            using var device = DeviceOf("ben@example.com", "Secret123!");
            device.Send("link https://fenvetronow/workouts");
            var workouts = device.Screen();
            Assert.StartsWith("activity: WorkoutsView", workouts);
            Assert.Contains("#TvExpired \"Your account has expired. Please update your subscription level.\"", workouts);
            Assert.Contains("[image=GrayBoxLockedBKD]", workouts);
        }

        [Fact]
        public void ProgressPictureIsUploadedAndDeleted()
        {
            using var device = TrackerDevice();
            var path = Picture("side.png", 64, 48);
            // The assertions rely on this reference showing the pictures added and removed through
            // the device.
            var anna = Store.FindByEmail("anna@example.com");
            device.Send("tap btnProgPic", "picture " + path, "tap btnUploadPicture", "wait 1500");
            Assert.Contains("ImageView #ivDeletePicture", device.Screen());
            Assert.Single(anna.ProgressPictures);

            // Deleting needs the OK confirmation, and the wait lets the server request finish
            // before Store is checked.
            device.Send("tap ivDeletePicture", "tap btnOk", "wait 1500");
            Assert.DoesNotContain("#ivDeletePicture", device.Screen());
            Assert.Empty(anna.ProgressPictures);
        }

        [Fact]
        public void NewsLinkShowsItsPageAndCloses()
        {
            using var device = LoggedInDevice();
            device.Send("tap ibNewsLink");
            var page = device.Screen();
            Assert.Contains("WebView #wvDash \"https://news.example.com/new-programs\"", page);
            // While the news page is open the web view replaces the holder, and closing it brings
            // the holder back.
            Assert.DoesNotContain("#rlHolder", page);

            device.Send("tap ibCloseWeb");
            var closed = device.Screen();
            Assert.DoesNotContain("#wvDash", closed);
            Assert.Contains("#rlHolder", closed);
        }

        [Fact]
        public void PastDaysOfTheWeekCannotBeChanged()
        {
            StartServer();
            // Nine days in, the program is in its second week, so the week view holds days that
            // have already passed.
            Store.FindByEmail("anna@example.com").ProgramStartedOn = DateTime.UtcNow.Date.AddDays(-9);
            using var device = DeviceOf("anna@example.com", "Passw0rd!");
            device.Send("item LlSideMenu 1", "tap btnOK", "tap btnOpenWeek");
            var week = device.Screen();
            Assert.StartsWith("activity: WorkoutsWeekPopupView", week);
            // The week starts on Sunday: the days before today have passed.
            var past = (int)DateTime.Now.DayOfWeek;
            // DayOfWeek is 0 for Sunday, up to 6 for Saturday. On a Wednesday (3), Sunday, Monday
            // and Tuesday give three disabled add buttons; on a Sunday there are none.
            Assert.Equal(past, Count(week, "#btnAdd [disabled]"));
            // Cuts the dump from the first list item to the second, which is Sunday's row. With
            // fewer than two items the length goes negative and Substring throws.
            var sunday = week.Substring(week.IndexOf("MvxListItemView"), week.IndexOf("MvxListItemView", week.IndexOf("MvxListItemView") + 1) - week.IndexOf("MvxListItemView"));
            Assert.Contains("MORNING STRETCH", sunday);
            // Sunday's workout can only be removed when Sunday is today, that is when past is 0.
            Assert.Equal(past > 0, sunday.Contains("#btnRemoveWorkout [disabled]"));
        }

        [Fact]
        public void StatsShowMemberSinceWorkoutsHoursAndPoints()
        {
            using var device = TrackerDevice();
            device.Send("tap btnStats");
            var stats = device.Screen();
            // The member-since date must have the form two digits, two digits, four digits.
            Assert.Matches("#txtMemSince \"\\d\\d/\\d\\d/\\d{4}\"", stats);
            Assert.Contains("#txtWork \"1\"", stats);
            Assert.Contains("#txtSumHr \"0.4\"", stats);
            // The \s+ gaps allow line breaks and indentation between views. Each value is tied to
            // its label by the order the views appear in.
            Assert.Matches("TextView \"POINTS\"\\s+TextView \"100\"\\s+TextView \"BONUS\"\\s+TextView \"50\"", stats);
        }

        [Fact]
        public void EachBodyPartShowsItsOwnNotes()
        {
            using var device = TrackerDevice();
            // The third menu entry is the notes list, where the seeded neck note shows.
            device.Send("tap btnMeasurement", "item listViewMenuList 2");
            Assert.Contains("Stiff neck after sleeping badly.", device.Screen());

            device.Send("tap btnHead");
            var head = device.Screen();
            // Head has no note, so the field shows its placeholder text instead of the neck note.
            Assert.Contains("#etCurrent \"Use the Add Note feature", head);
            Assert.DoesNotContain("Stiff neck", head);
            Assert.Contains("TextView \"HEAD\"", head);

            device.Send("tap btnNeck");
            var neck = device.Screen();
            Assert.Contains("Stiff neck after sleeping badly.", neck);
            Assert.Contains("TextView \"NECK\"", neck);

            // The part already chosen, tapped again, keeps its notes.
            device.Send("tap btnNeck");
            Assert.Contains("Stiff neck after sleeping badly.", device.Screen());
        }

        [Fact]
        public void RecipeWithoutVideoHidesPlayAndOneWithVideoPlays()
        {
            StartServer();
            using var device = DeviceOf("anna@example.com", "Passw0rd!");
            device.Send("link https://fenvetronow/nutritions", "tap ivNutritionThumbnail");
            var recipe = device.Screen();
            Assert.Contains("#tvTitle \"OAT PORRIDGE\"", recipe);
            Assert.DoesNotContain("#btnPlayNut", recipe);

            // The recipe gets a video URL here. Going back and reopening the recipe makes the
            // detail screen read it, so the play button appears.
            Store.Nutrition.Single(n => n.Title == "Oat Porridge").MobileVideoUrl = "https://media.example.com/mp4/n4.mp4";
            device.Send("back", "tap ivNutritionThumbnail", "tap btnPlayNut");
            Assert.StartsWith("activity: VideoPlayer", device.Screen());
        }

        [Fact]
        public void LeaderboardShowsTheUsersName()
        {
            using var device = TrackerDevice();
            device.Send("tap btnLeaderboard");
            Assert.Contains("#txName \"Anna Berg\"", device.Screen());
        }
    }
}
