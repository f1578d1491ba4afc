/*
 * Runs the device program as a child process and talks to it over its standard streams. Commands
 * are written one per line, and a screen request reads the dump back up to its ending blank line.
 * Disposing asks the program to quit and kills it if it does not exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FenveTro.Tests
{
    /// <summary>The device (stubs/Device) run as its own process, as the README's start command runs it.</summary>
    public sealed class AppDevice : IDisposable
    {
        private readonly Process process;

        /// <summary>environment: the device's settings, NAME=value (FENVETRO_BLE_DEVICES, FENVETRO_CAST_DEVICES, FENVETRO_SCREEN).</summary>
        public AppDevice(string dataDir, string server, string appVersion = "1.0.0", params string[] environment)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FenveTro.Device.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.Environment["FENVETRO_DATA_DIR"] = dataDir;
            info.Environment["FENVETRO_SERVER"] = server;
            info.Environment["FENVETRO_APP_VERSION"] = appVersion;
            foreach (var setting in environment)
            {
                // The split is at the first '=' only. For example,
                // "FENVETRO_BLE_DEVICES=Pulse=130" sets FENVETRO_BLE_DEVICES to "Pulse=130". A
                // setting with no '=' throws.
                var parts = setting.Split('=', 2);
                info.Environment[parts[0]] = parts[1];
            }
            process = Process.Start(info);
            // Standard error is read in the background and discarded, so the child cannot stall on
            // a full pipe.
            process.BeginErrorReadLine();
        }

        public void Send(params string[] commands)
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
        }

        /// <summary>Sends `screen` and returns the dump, up to its closing blank line.</summary>
        public string Screen()
        {
            Send("screen");
            var text = new StringBuilder();
            string line;
            // Reading stops at an empty line or at end of stream, so a device that has exited
            // yields whatever was read.
            while ((line = process.StandardOutput.ReadLine()) != null && line.Length > 0)
            {
                text.AppendLine(line);
            }
            return text.ToString();
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                // The device gets ten seconds to exit; after that, or if sending fails, its whole
                // process tree is killed.
                if (!process.WaitForExit(10000)) process.Kill(true);
            }
            catch (Exception)
            {
                process.Kill(true);
            }
            process.Dispose();
        }
    }
}
