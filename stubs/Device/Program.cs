// The device (not the program): does Android's part of starting the app on the stand-in (creates the
// [Application] class, starts the MainLauncher activity), then reads one command a line from stdin.
using System;
using System.IO;
using Android.StandIn;

namespace FenveTro.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var dataDir = Environment.GetEnvironmentVariable("FENVETRO_DATA_DIR");
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "data");
            }
            Directory.CreateDirectory(dataDir);
            // What the app itself prints goes to stderr; stdout carries only the device's answers.
            var output = Console.Out;
            Console.SetOut(Console.Error);
            Host.Boot(typeof(FenveTro.Android.Setup).Assembly, Path.GetFullPath(dataDir));
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                try
                {
                    switch (parts[0])
                    {
                        case "screen": output.WriteLine(Host.Screen().TrimEnd()); output.WriteLine(); break;
                        case "tap": Host.Tap(parts[1], parts.Length > 2 ? int.Parse(parts[2]) : 0); break;
                        case "type": Host.Type(parts[1], parts.Length > 2 ? parts[2] : string.Empty); break;
                        case "item": Host.Item(parts[1], int.Parse(parts[2])); break;
                        case "dialog": Host.Dialog(parts[1]); break;
                        case "back": Host.Back(); break;
                        case "link": Host.Link(parts[1]); break;
                        case "wait": Host.Wait(int.Parse(parts[1])); break;
                        case "picture": Host.PickPicture(parts[1]); break;
                        case "camera": Host.CameraPicture(parts[1]); break;
                        case "drag":
                            {
                                // drag ID [N] DX DY
                                var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                Host.Drag(a[1], a.Length > 4 ? int.Parse(a[2]) : 0, Number(a[a.Length - 2]), Number(a[a.Length - 1]));
                                break;
                            }
                        case "swipe":
                            {
                                // swipe X1 Y1 X2 Y2 [MS]
                                var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                Host.Swipe(Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4]), a.Length > 5 ? int.Parse(a[5]) : 100);
                                break;
                            }
                        case "home": Host.Home(parts.Length > 1 ? int.Parse(parts[1]) : 0); break;
                        case "network": Host.Network(parts[1] == "on"); break;
                        case "push": Host.Act(() => { if (!UrbanAirship.AirshipTestPush.Open(parts[1])) output.WriteLine("no push: notifications are off"); }); break;
                        case "sensor": Host.RaiseSensor(Enum.Parse<global::Android.Hardware.SensorType>(parts[1]), Array.ConvertAll((parts.Length > 2 ? parts[2] : "0").Split(' ', StringSplitOptions.RemoveEmptyEntries), v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture))); break;
                        case "quit": return 0;
                        default: output.WriteLine("unknown command: " + parts[0]); break;
                    }
                }
                catch (Exception ex)
                {
                    output.WriteLine("error: " + ex.Message);
                }
                output.Flush();
            }
            return 0;
        }

        static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }
}
