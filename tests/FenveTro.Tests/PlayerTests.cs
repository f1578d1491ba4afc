using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveTro.Tests
{
    public class PlayerTests : AppTest
    {
        private AppDevice WorkoutDetails(params string[] environment)
        {
            StartServer();
            var device = StartDevice("1.0.0", environment);
            LogIn(device, "anna@example.com", "Passw0rd!");
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail");
            return device;
        }

        [Fact]
        public void WorkoutPausesResumesAndEndsWithThePairedMonitorsHeartRateInTheSummary()
        {
            using var device = WorkoutDetails("FENVETRO_BLE_DEVICES=Pulse=130");
            device.Send("wait 10500", "item lvDevice 0", "wait 1500", "tap btnStartSession", "dialog negative", "wait 9000",
                "tap simpleExoPlayerView", "tap exo_pause");
            var paused = device.Screen();
            Assert.Contains("#exo_duration \"25:00\"", paused);
            Assert.Contains("#btnComplete \"COMPLETE\"", paused);
            Assert.Contains("#imageButton1", paused);

            device.Send("tap imageButton1");
            var playing = device.Screen();
            Assert.Contains("#exo_pause", playing);
            Assert.DoesNotContain("#btnComplete", playing);

            device.Send("item exo_progress 1497000", "wait 4000");
            Assert.StartsWith("activity: RateWorkoutView", device.Screen());
            device.Send("tap rate_workout_button3", "wait 8000");
            var summary = device.Screen();
            Assert.Contains("#txtAvgHr \"130\"", summary);
            Assert.Contains("#txtInZone \"100%\"", summary);
        }

        [Fact]
        public void DownloadedWorkoutLandsInTheDataFolderAndTheDatabase()
        {
            using var device = WorkoutDetails();
            device.Send("tap ibDownload", "dialog positive");
            // The app's download limit is checked against the size of this machine's disk.
            if (device.Screen().Contains("application limit"))
            {
                device.Send("dialog positive");
            }
            device.Send("wait 1000", "tap btnClose", "tap ivVideoThumbnail");
            Assert.Contains("#btnRemoveWorkout \"REMOVE DOWNLOAD\"", device.Screen());
            var files = Directory.GetFiles(Path.Combine(DataDir, "files")).Select(Path.GetExtension).OrderBy(e => e);
            Assert.Equal(new[] { ".jpg", ".mp4", ".mp4" }, files);

            // Offline, the list holds the download alone, and it plays from its file.
            device.Send("tap btnClose", "network off", "item LlSideMenu 0", "item LlSideMenu 2");
            var offline = device.Screen();
            Assert.Contains("TextView \"Downloaded\"", offline);
            Assert.Single(Regex.Matches(offline, "#ivVideoThumbnail"));
            device.Send("tap ivVideoThumbnail", "tap btnStartSession", "dialog negative", "wait 2000", "tap simpleExoPlayerView");
            Assert.Contains("#exo_duration \"25:00\"", device.Screen());
        }

        [Fact]
        public void WorkoutCastToAReceiverIsPausedAndSoughtThereAndComesBackWhenCastingStops()
        {
            using var device = WorkoutDetails("FENVETRO_CAST_DEVICES=Living Room TV");
            device.Send("tap btnStartSession", "dialog negative", "wait 2000", "tap media_route_button");
            Assert.Contains("items: Living Room TV", device.Screen());

            device.Send("dialog 0", "item exo_progress 600000", "tap exo_play");
            var paused = device.Screen();
            Assert.Contains("#rlMediaController", paused);
            Assert.DoesNotContain("#simpleExoPlayerView", paused);
            Assert.Contains("#btnComplete \"COMPLETE\"", paused);

            device.Send("tap media_route_button", "dialog positive");
            var local = device.Screen();
            Assert.Contains("#simpleExoPlayerView", local);
            Assert.Contains("#exo_position \"10:", local);
        }
    }
}
