/*
 * Opens a workout's details from the workouts list and checks the title, duration and a rescan
 * after the scan times out.
 */
using Xunit;

namespace FenveTro.Tests
{
    public class WorkoutTests : AppTest
    {
        [Fact]
        public void WorkoutDetailsOpenFromTheWorkoutsList()
        {
            using var device = LoggedInDevice();
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail");
            var details = device.Screen();
            Assert.StartsWith("activity: VideosDetailView", details);
            Assert.Contains("#tvVideoDetailsTitle \"MORNING STRETCH\"", details);
            Assert.Contains("#tvVideoDetailsSubTitle \"25:00\"", details);

            // With no monitor saved, RESCAN after the scan's timeout scans again.
            device.Send("wait 10500", "tap btnReScan");
            // A crash would show as a "crash:" line in the dump.
            Assert.DoesNotContain("crash:", device.Screen());
        }
    }
}
