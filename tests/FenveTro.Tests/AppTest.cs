using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FenveTro.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace FenveTro.Tests
{
    /// <summary>
    /// A fresh data folder for the app and the server replacement on a free loopback port, seeded
    /// from its data file; the device is started against them.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly string DataDir = Directory.CreateTempSubdirectory("fenvetro-").FullName;
        protected readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        private WebApplication server;

        protected Store Store => server.Services.GetRequiredService<Store>();

        /// <summary>The rate-the-app prompt waits for more dashboard visits than a test makes, unless a test sets it.</summary>
        protected void StartServer()
        {
            server = ServerHost.Start(Url, Path.Combine(AppContext.BaseDirectory, "data.json"));
            Store.Rate.VisitsBeforeAsking = 1000;
        }

        protected static void LogIn(AppDevice device, string email, string password) =>
            device.Send("tap backToLogin", "type et_login_email " + email, "type et_login_password " + password, "tap btn_login_login");

        /// <summary>The server started and a subscriber logged in on a first launch (the device given those settings).</summary>
        protected AppDevice LoggedInDevice(params string[] environment)
        {
            StartServer();
            var device = StartDevice("1.0.0", environment);
            LogIn(device, "anna@example.com", "Passw0rd!");
            return device;
        }

        /// <summary>The tracker, which opens on the scorecard, after the pop-up of a prize level passed since the last visit.</summary>
        protected static string Scorecard(AppDevice device)
        {
            device.Send("item LlSideMenu 3");
            if (device.Screen().StartsWith("activity: ClaimPrizePopupView")) device.Send("tap buttonClose");
            return device.Screen();
        }

        /// <summary>A subscriber logged in on the scorecard.</summary>
        protected AppDevice TrackerDevice()
        {
            var device = LoggedInDevice();
            Scorecard(device);
            return device;
        }

        protected AppDevice StartDevice(string appVersion = "1.0.0", params string[] environment) => new AppDevice(DataDir, Url, appVersion, environment);

        /// <summary>A picture file of that size (a PNG's signature and header) for the gallery or the camera to hand over.</summary>
        protected string Picture(string name, byte width, byte height)
        {
            var path = Path.Combine(DataDir, name);
            File.WriteAllBytes(path, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, width, 0, 0, 0, height });
            return path;
        }

        /// <summary>As a new install: the next start is a first launch.</summary>
        protected void ClearAppData()
        {
            Directory.Delete(DataDir, true);
            Directory.CreateDirectory(DataDir);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            server?.StopAsync().GetAwaiter().GetResult();
            Directory.Delete(DataDir, true);
        }
    }
}
