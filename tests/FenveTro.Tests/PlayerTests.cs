/*
 * Tests the video players. One workout is played to its end with a heart-rate monitor, through
 * rating and the prize wheel. A downloaded workout is played offline, and the workout, DDP TV,
 * nutrition and dashboard players are cast to a receiver and brought back. Environment settings
 * give the device a monitor, a receiver or a large screen. The casting tests share a helper that
 * casts, seeks the remote bar and pauses, then check where local playback picks up.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveTro.Tests
{
    public class PlayerTests : AppTest
    {
        /// <summary>
        /// Logs the subscriber in with these device settings and opens the first workout's details
        /// through the workouts deep link.
        /// </summary>
        private AppDevice WorkoutDetails(params string[] environment)
        {
            var device = LoggedInDevice(environment);
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail");
            return device;
        }

        [Fact]
        public void WorkoutPausesResumesAndPlayedToItsEndShowsTheMonitorsHeartRateAndOpensThePrizeWheel()
        {
            // The setting pairs the name Pulse with 130, which the summary is expected to show as
            // the average heart rate, with 100% in zone.
            using var device = LoggedInDevice("FENVETRO_BLE_DEVICES=Pulse=130");
            // A workout short enough to play to its end: the media host's 30-second clip.
            var video = Store.FindVideo(1);
            (video.Duration, video.VideoUrl, video.MobileVideoUrl) = (30, "/media/hls/program1-preview.m3u8", "/media/mp4/w1-preview.mp4");
            // The video is shortened in the store before the details screen loads it. The first
            // entry of the device list, the monitor, is chosen after a 10.5-second wait. The start
            // prompt is declined, and about four seconds play before the pause.
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail", "wait 10500", "item lvDevice 0", "wait 1500",
                "tap btnStartSession", "dialog negative", "wait 4000", "tap simpleExoPlayerView", "tap exo_pause");
            var paused = device.Screen();
            Assert.Contains("#exo_duration \"00:30\"", paused);
            Assert.Contains("#btnComplete \"COMPLETE\"", paused);
            Assert.Contains("#imageButton1", paused);

            device.Send("tap imageButton1");
            var playing = device.Screen();
            Assert.Contains("#exo_pause", playing);
            Assert.DoesNotContain("#btnComplete", playing);

            // Four seconds played before the pause, and 28 more make 32, past the 30-second clip's
            // end, so the rating screen opens.
            device.Send("wait 28000");
            Assert.StartsWith("activity: RateWorkoutView", device.Screen());
            device.Send("tap rate_workout_button3", "wait 3000");
            var summary = device.Screen();
            Assert.Contains("#txtAvgHr \"130\"", summary);
            Assert.Contains("#txtInZone \"100%\"", summary);

            // COMPLETE sends the session, which earns a spin of the prize wheel; its bonus reaches the scorecard.
            device.Send("tap btnComplete");
            Assert.StartsWith("activity: PrizeWheelView", device.Screen());
            // A downward swipe spins the wheel, and eight seconds let it settle before the prize
            // label is read.
            device.Send("swipe 300 400 300 1000", "wait 8000");
            var won = Regex.Match(device.Screen(), "#prizePointLabel \"(\\d+)\"");
            Assert.True(won.Success);
            device.Send("tap continue_button", "wait 1000");
            var scorecard = Scorecard(device);
            var anna = Store.FindByEmail("anna@example.com");
            Assert.Single(anna.Workouts, w => w.VideoId == 1 && w.AvgHeartRate == 130);
            // The points entry for the prize wheel must equal the label, and the scorecard must
            // show the store's redeemable total.
            Assert.Equal(int.Parse(won.Groups[1].Value), anna.Points.Last(p => p.Reason == "Prize wheel").Points);
            Assert.Contains("#txtReward \"" + Store.RedeemablePoints(anna) + "\"", scorecard);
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
            // The download must leave exactly one .jpg and two .mp4 files in the data folder's
            // files directory, compared after sorting by extension.
            var files = Directory.GetFiles(Path.Combine(DataDir, "files")).Select(Path.GetExtension).OrderBy(e => e);
            Assert.Equal(new[] { ".jpg", ".mp4", ".mp4" }, files);

            // Offline, the list holds the download alone, and it plays from its file.
            device.Send("tap btnClose", "network off", "item LlSideMenu 0", "item LlSideMenu 2");
            var offline = device.Screen();
            Assert.Contains("TextView \"Downloaded\"", offline);
            Assert.Single(Regex.Matches(offline, "#ivVideoThumbnail"));
            device.Send("tap ivVideoThumbnail", "tap btnStartSession", "dialog negative", "wait 2000", "tap simpleExoPlayerView");
            // Played from its file while offline, the workout shows its full 25:00 length.
            Assert.Contains("#exo_duration \"25:00\"", device.Screen());
        }

        /// <summary>Casts the playing video to the receiver, drags the remote seek bar to seekMs and pauses there; returns the screen.</summary>
        private static string CastSoughtAndPaused(AppDevice device, string routeButton, int seekMs)
        {
            // Lets playback start, opens the route chooser and picks its first receiver. It then
            // seeks the remote bar and taps play, which pauses on the receiver; for a seek of
            // 120000 the position reads 02:00.
            device.Send("wait 2000", "tap " + routeButton, "dialog 0", "wait 1000", "item exo_progress " + seekMs, "tap exo_play", "wait 2000");
            return device.Screen();
        }

        [Fact]
        public void WorkoutCastToAReceiverIsPausedAndSoughtThereAndComesBackWhenCastingStops()
        {
            using var device = WorkoutDetails("FENVETRO_CAST_DEVICES=Living Room TV");
            device.Send("tap btnStartSession", "dialog negative", "wait 2000", "tap media_route_button");
            // The receiver named in FENVETRO_CAST_DEVICES must be listed in the chooser.
            Assert.Contains("items: Living Room TV", device.Screen());

            // 600000 ms is ten minutes. While cast, the local player view gives way to the remote
            // controls, and COMPLETE shows.
            device.Send("dialog 0", "item exo_progress 600000", "tap exo_play");
            var paused = device.Screen();
            Assert.Contains("#rlMediaController", paused);
            Assert.DoesNotContain("#simpleExoPlayerView", paused);
            Assert.Contains("#btnComplete \"COMPLETE\"", paused);

            device.Send("tap media_route_button", "dialog positive");
            var local = device.Screen();
            Assert.Contains("#simpleExoPlayerView", local);
            // Stopping the cast resumes locally at the sought spot, so the position begins with
            // 10:.
            Assert.Contains("#exo_position \"10:", local);
        }

        [Fact]
        public void DdpTvCastShowsTheRemoteControlsThereAndPlaysOnLocallyWhenCastingStops()
        {
            using var device = LoggedInDevice("FENVETRO_CAST_DEVICES=Living Room TV");
            device.Send("link https://fenvetronow/ddptv/1", "wait 1000", "tap btnPlay");
            var paused = CastSoughtAndPaused(device, "mediaRouteButtonAndroidX", 300000);
            Assert.Contains("#rlMediaController", paused);
            Assert.DoesNotContain("#simpleExoPlayerView", paused);
            Assert.Contains("#exo_position \"05:00\"", paused);

            // The frame tap brings up the local controls. The check on "05:0" allows a few seconds
            // of play, and the pause button shows playback continues.
            device.Send("tap mediaRouteButtonAndroidX", "dialog positive", "tap BodyFrameLayout");
            var local = device.Screen();
            Assert.DoesNotContain("#rlMediaController", local);
            Assert.Contains("#simpleExoPlayerView", local);
            Assert.Contains("#exo_position \"05:0", local);
            Assert.Contains("#exo_pause", local);
        }

        [Fact]
        public void NutritionVideoCastShowsTheRemoteControlsThereAndPlaysOnLocallyWhenCastingStops()
        {
            using var device = LoggedInDevice("FENVETRO_CAST_DEVICES=Living Room TV");
            device.Send("link https://fenvetronow/nutritions/video/1", "wait 1000", "tap buttonContinue");
            var paused = CastSoughtAndPaused(device, "media_route_button", 120000);
            Assert.Contains("#rlMediaController", paused);
            Assert.DoesNotContain("#simpleExoPlayerView", paused);
            Assert.Contains("#exo_position \"02:00\"", paused);

            // As with DDP TV, local playback resumes near 02:00 and keeps playing.
            device.Send("tap media_route_button", "dialog positive", "tap frame");
            var local = device.Screen();
            Assert.Contains("#simpleExoPlayerView", local);
            Assert.Contains("#exo_position \"02:0", local);
            Assert.Contains("#exo_pause", local);
        }

        [Fact]
        public void FullScreenCastFromAPhonesDashboardTileComesBackPausedWhereTheReceiverStopped()
        {
            using var device = LoggedInDevice("FENVETRO_CAST_DEVICES=Living Room TV");
            // On a phone a tile's play opens the video full screen (VideoPlayer); the nutrition tile is the fourth.
            device.Send("wait 1000", "tap btnPlay 3");
            var paused = CastSoughtAndPaused(device, "media_route_button", 120000);
            Assert.StartsWith("activity: VideoPlayer", paused);
            Assert.Contains("#rlMediaController", paused);
            Assert.DoesNotContain("#exo_player_view", paused);
            Assert.Contains("#exo_position \"02:00\"", paused);

            // Full screen, the video returns locally still paused at exactly 02:00, with the play
            // button showing.
            device.Send("tap media_route_button", "dialog positive");
            var local = device.Screen();
            Assert.Contains("#exo_player_view", local);
            Assert.Contains("#exo_position \"02:00\"", local);
            Assert.Contains("#exo_play", local);
        }

        [Fact]
        public void TabletDashboardTileCastShowsTheRemoteControlsInTheTileAndPlaysOnThereWhenCastingStops()
        {
            // FENVETRO_SCREEN=Large makes the device a tablet, where the fourth tile (index 3)
            // plays inside the dashboard.
            using var device = LoggedInDevice("FENVETRO_CAST_DEVICES=Living Room TV", "FENVETRO_SCREEN=Large");
            device.Send("wait 1000", "tap btnPlay 3");
            var paused = CastSoughtAndPaused(device, "media_route_button 3", 120000);
            Assert.StartsWith("activity: DashboardView", paused);
            // While cast, only the fourth tile holds remote controls and the other three keep
            // their player views. After casting stops, all four have one.
            Assert.Single(Regex.Matches(paused, "#rlMediaController"));
            Assert.Equal(3, Regex.Matches(paused, "#simpleExoPlayerViewGetStarted").Count);
            Assert.Contains("#exo_position \"02:00\"", paused);

            device.Send("tap media_route_button 3", "dialog positive", "tap rlVidFrame 3");
            var local = device.Screen();
            Assert.DoesNotContain("#rlMediaController", local);
            Assert.Equal(4, Regex.Matches(local, "#simpleExoPlayerViewGetStarted").Count);
            Assert.Contains("#exo_position \"02:0", local);
            Assert.Contains("#exo_pause", local);
        }
    }
}
