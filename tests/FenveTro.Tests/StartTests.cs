/*
 * Checks what the app shows at start-up, depending on earlier launches, the server's version
 * record and whether the server answers. Each test that needs the server calls StartServer before
 * StartDevice, so the start-up check can read Store. Dumps are compared after removing carriage
 * returns wherever the expected text spans lines.
 */
using Xunit;

namespace FenveTro.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public void FirstLaunchShowsTheIntroCarouselAndLaterOnesTheLoginScreen()
        {
            StartServer();
            // The second device, started after this one is disposed, goes straight to LoginView.
            // The test relies on the first launch being remembered between devices in the same
            // test.
            using (var device = StartDevice())
            {
                var intro = device.Screen();
                Assert.StartsWith("activity: IntroCarouselView", intro);
                // Removing "\r" lets the "\n" in the expected text match the dump whatever its
                // line endings are. On the first page the first dot is selected and the second is
                // not.
                Assert.Contains("ImageView [image=pagerSelectedDot]\n    ImageView [image=pagerUnselectedDot]", intro.Replace("\r", ""));

                // Choosing page index 3 shows the last page, where the dot order is reversed and
                // the sign-up button appears.
                device.Send("item introPager 3");
                var last = device.Screen().Replace("\r", "");
                Assert.Contains("#introPageButton2 \"SIGN UP\"", last);
                Assert.Contains("ImageView [image=pagerUnselectedDot]\n    ImageView [image=pagerSelectedDot]", last);

                device.Send("tap backToLogin");
                var login = device.Screen();
                Assert.StartsWith("activity: LoginView", login);
                Assert.Contains("#login_title \"LOGIN\"", login);
                Assert.Contains("#btn_login_login \"LOG IN\" [disabled]", login);
                Assert.Contains("#tv_login_forgot_password", login);
                Assert.Contains("#tv_login_signup \"Sign up\"", login);
            }
            using (var device = StartDevice())
            {
                Assert.StartsWith("activity: LoginView", device.Screen());
            }
        }

        [Fact]
        public void MaintenanceFlagShowsTheMaintenanceScreen()
        {
            StartServer();
            // Set before the device starts, because start-up is when the flag is checked.
            Store.AppVersion.Maintenance = true;
            using var device = StartDevice();
            Assert.StartsWith("activity: MaintenanceView", device.Screen());
        }

        [Fact]
        public void UnsupportedVersionShowsItsDialogOnTheLoginScreen()
        {
            StartServer();
            // The device reports version 0.9.0; the dialog only shows once the login screen opens.
            using var device = StartDevice("0.9.0");
            device.Send("tap backToLogin");
            var screen = device.Screen();
            Assert.StartsWith("activity: LoginView", screen);
            Assert.Contains("dialog: Unsupported Version", screen);
        }

        [Fact]
        public void ServerDownShowsConnectionErrorAndTryAgainChecksAgain()
        {
            // No server is started, so the start-up check fails and the login screen shows the
            // connection dialog.
            using var device = StartDevice();
            device.Send("tap backToLogin");
            var screen = device.Screen();
            Assert.Contains("dialog: Connection Error", screen);
            Assert.Contains("positive=Try Again", screen);

            // The server comes up only after the dialog shows, so the positive button must check
            // again for the dialog to close.
            StartServer();
            device.Send("dialog positive");
            Assert.DoesNotContain("dialog:", device.Screen());
        }
    }
}
