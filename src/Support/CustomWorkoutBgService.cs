/*
 * Runs a custom workout as an Android started service that keeps a one-second timer, reads heart
 * rate from a Bluetooth LE characteristic, and accumulates workout duration and calories. OnCreate
 * wires the adapter events and either starts a scan or passes the first already-connected device
 * to the connection handler. The scan-timeout and connection-lost handlers keep rescanning until
 * the selected device connects and its heart-rate characteristic is subscribed. Readings collect
 * in heartRateArray, whose average feeds both the calorie step on each timer tick and an
 * UpdateHrMessage. OnStartCommand handles start, stop, pause and resume and rebuilds the ongoing
 * notification, and OnDestroy publishes the final duration and calories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using AndroidX.Core.App;

using FenveTro.Android.Support;
using FenveTro.Android.Views;
using FenveTro.MVVM;
using FenveTro.MVVM.Constants;
using FenveTro.MVVM.Helpers;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;

using MvvmCross;
using MvvmCross.Plugin.Messenger;

using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;

namespace FenveTro.Android.Support
{
    [Service]
    public class CustomWorkoutBgService : Service
    {
        private IAdapter adapter;
        /// <summary>
        /// Holds every non-zero reading received since the service was created; nothing clears it,
        /// so each average covers the whole session.
        /// </summary>
        private readonly List<int> heartRateArray = new List<int>();
        /// <summary>
        /// Lower bound of the target heart-rate zone, from the user's settings or the default; it
        /// is used only as the logged value when a reading of 0 arrives.
        /// </summary>
        private int? targetLB;
        private bool isStarted = false;
        private ICharacteristic characteristic;
        private Timer timer;
        /// <summary>
        /// Elapsed seconds, incremented once per timer tick and overwritten by the "dur" extra when
        /// the start action runs.
        /// </summary>
        private int duration;
        private IMvxMessenger _messenger;
        /// <summary>
        /// Running calorie total, overwritten by the "cal" extra on start and then grown by one
        /// per-second amount on each tick.
        /// </summary>
        private double totalCaloriesBurned = 0;
        /// <summary>
        /// Selects which button BuildPauseAction adds; that method flips it each time a
        /// notification is built.
        /// </summary>
        private bool paused = false;

        /// <summary>
        /// Returning null makes this a start-only service that clients cannot bind to.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override async void OnCreate()
        {
            base.OnCreate();

            adapter = CrossBluetoothLE.Current.Adapter;
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            targetLB = SecurityContext.TargetHRZoneLB ?? Defaults.TargetZoneLB;

            // Fires immediately and then every second, so counting begins at creation; the start
            // action that follows overwrites both counters with its extras.
            timer = new Timer(ElapsedTimerTask, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
            // The handlers are attached before any scan begins so that a connection made by that
            // scan reaches Adapter_DeviceConnected.
            adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnected += Adapter_DeviceConnected;
            adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;

            // With no device connected a scan starts; otherwise the first connected device goes
            // straight through the same connection handler, so both paths end in the heart-rate
            // subscription.
            if (adapter.ConnectedDevices.Count == 0)
            {
                try
                {
                    await adapter.StartScanningForDevicesAsync();
                }
                catch (Exception ex)
                {
                    // A failed scan is only written to the console; the service keeps running, and
                    // the timer keeps counting with the weight-only estimate.
                    Console.Write(ex.Message);
                }
            }
            else
            {
                Adapter_DeviceConnected(this, new Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs { Device = adapter.ConnectedDevices.FirstOrDefault() });
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once per second. The average is truncated: readings 70 and
        /// 71 average 70.5, so 70 is passed. With no readings yet, null is passed and the
        /// weight-only estimate is used.
        /// </summary>
        private void ElapsedTimerTask(object state)
        {
            // Any exception from the calculation is caught and dropped so that it does not escape
            // the timer callback; duration has already been incremented, and the next tick runs as
            // usual.
            try
            {
                duration = duration + 1;
                if (heartRateArray != null && heartRateArray.Count > 0)
                {
                    CalculateCaloriesBurned((int)heartRateArray.Average());
                }
                else
                {
                    CalculateCaloriesBurned(null);
                }

            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Adds one second's worth of calories to totalCaloriesBurned, so Duration is 1 on each
        /// call. A null gender counts as 0, and any other value besides 0 or 1 matches no case, so
        /// that tick adds 0. A missing age or weight falls back to its default.
        /// </summary>
        private void CalculateCaloriesBurned(int? avgHr)
        {
            double totalBurnedPerSecond = 0;
            switch (SecurityContext.Gender ?? 0)
            {
                case 0:     //Male

                    // Without heart-rate data only weight is supplied, and the estimate formula is
                    // used instead of the heart-rate formula.
                    if (avgHr == null)
                    {
                        CaloriesBurnedParams calCalculationParamsMale = new CaloriesBurnedParams
                        {
                            Duration = 1,
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                        };
                        totalBurnedPerSecond = CalculationHelper.EstimatedCaloriesBurnedForMale(calCalculationParamsMale);
                    }
                    else
                    {
                        CaloriesBurnedParams calCalculationParamsMale = new CaloriesBurnedParams
                        {
                            Duration = 1,
                            AvgHeartRate = avgHr.Value,
                            Age = SecurityContext.Age ?? Defaults.DefaultAge,
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                        };
                        totalBurnedPerSecond = CalculationHelper.CaloriesBurnedForMale(calCalculationParamsMale);
                    }
                    break;

                case 1:     //Female
                    if (avgHr == null)
                    {
                        CaloriesBurnedParams calCalculationParamsFeMale = new CaloriesBurnedParams
                        {
                            Duration = 1,
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                        };
                        totalBurnedPerSecond = CalculationHelper.EstimatedCaloriesBurnedForFemale(calCalculationParamsFeMale);
                    }
                    else
                    {
                        CaloriesBurnedParams calCalculationParamsFeMale = new CaloriesBurnedParams
                        {
                            Duration = 1,
                            AvgHeartRate = avgHr.Value,
                            Age = SecurityContext.Age ?? Defaults.DefaultAge,
                            Weight = SecurityContext.CurrentWeight ?? Defaults.DefaultWeightInLbs
                        };
                        totalBurnedPerSecond = CalculationHelper.CaloriesBurnedForFemale(calCalculationParamsFeMale);
                    }
                    break;

            }
            totalCaloriesBurned = totalCaloriesBurned + totalBurnedPerSecond;
        }

        /// <summary>
        /// Builds the ongoing notification and moves the service to the foreground. Pause and
        /// resume call it again so that the button swaps between Pause and Resume.
        /// </summary>
        private void RegisterForegroundService()
        {
            // TimeSpan.Milliseconds is only the millisecond component, 0 to 999, and it serves as
            // the request code for all three pending intents of this notification.
            int notificationRequestCode = (DateTime.Now - DateTime.MinValue).Milliseconds;
            // On API 26 and later, the channel must exist before a notification can be posted to
            // it.
            InitChannels();
            var builder = new NotificationCompat.Builder(this, "CustomWorkoutChannel")
                .SetContentTitle("FLOWFIT NOW")
                .SetContentText("Custom Workout")
                .SetSmallIcon(Resource.Mipmap.ic_launcher)
                .SetContentIntent(BuildIntentToShowWorkoutActivity(notificationRequestCode))
                .SetOngoing(true)
                .AddAction(BuildPauseAction(notificationRequestCode))
                .AddAction(BuildStopServiceAction(notificationRequestCode));

            // The id 1000 passed to StartForeground is the same id that OnDestroy cancels.
            var notification = builder.Build();

            // Enlist this instance of the service as a foreground service
            StartForeground(1000, notification);
        }

        private void InitChannels()
        {
            //ref: https://docs.microsoft.com/en-us/xamarin/android/app-fundamentals/notifications/local-notifications-walkthrough
            // create the notification channel, but only on API 26+ because
            // the NotificationChannel class is new and not in the support library
            if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.O)
            {
                return;
            }

            var channel = new NotificationChannel("CustomWorkoutChannel", "FenveTro Custom Workout", NotificationImportance.Default);
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        private NotificationCompat.Action BuildStopServiceAction(int ms)
        {
            // The intent targets this service class, so tapping the action delivers "stop" to
            // OnStartCommand.
            var stopServiceIntent = new Intent(this, GetType());
            stopServiceIntent.SetAction("stop");
            var stopServicePendingIntent = PendingIntent.GetService(this, ms, stopServiceIntent, 0);

            NotificationCompat.Action.Builder builder = new NotificationCompat.Action.Builder(17301533, "Cancel Workout", stopServicePendingIntent);
            return builder.Build();
        }
        /// <summary>
        /// Trace: start builds with paused false, so Pause is shown and paused becomes true.
        /// Tapping Pause rebuilds with paused true, so Resume is shown and paused becomes false.
        /// Tapping Resume then shows Pause again.
        /// </summary>
        private NotificationCompat.Action BuildPauseAction(int ms)
        {
            if (!paused)
            {
                paused = true;
                var pauseServiceIntent = new Intent(this, GetType());
                pauseServiceIntent.SetAction("pause");
                var pauseServicePendingIntent = PendingIntent.GetService(this, ms, pauseServiceIntent, 0);

                NotificationCompat.Action.Builder builder = new NotificationCompat.Action.Builder(17301539, "Pause Workout", pauseServicePendingIntent);
                return builder.Build();
            }
            else
            {
                paused = false;
                var resumeServiceIntent = new Intent(this, GetType());
                resumeServiceIntent.SetAction("resume");
                var resumeServicePendingIntent = PendingIntent.GetService(this, ms, resumeServiceIntent, 0);

                NotificationCompat.Action.Builder builder = new NotificationCompat.Action.Builder(17301540, "Resume Workout", resumeServicePendingIntent);
                return builder.Build();
            }
        }
        /// <summary>
        /// Opens the workout session screen. ClearTop brings an existing instance in the task to
        /// the top, and UpdateCurrent replaces the extras of a matching pending intent.
        /// </summary>
        PendingIntent BuildIntentToShowWorkoutActivity(int ms)
        {
            var notificationIntent = new Intent(this, typeof(CustomWorkoutSessionView))
                .SetFlags(ActivityFlags.ClearTop)
                .PutExtra("stoptheservice", true);

            var pendingIntent = PendingIntent.GetActivity(this, ms, notificationIntent, PendingIntentFlags.UpdateCurrent);
            return pendingIntent;
        }

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            // A null intent or action, which a sticky restart by the system can deliver, is
            // ignored and the service stays sticky.
            if (intent?.Action == null)
            {
                return StartCommandResult.Sticky;
            }

            // isStarted keeps a repeated start from resetting the counters or rebuilding the
            // notification.
            if (intent.Action.Equals("start"))
            {
                // Check whether we're already started.  If we are, there's nothing to do here.
                if (isStarted)
                {
                    Log.Info("bgService", "OnStartCommand: The service is already running.");
                }
                else
                {
                    // The duration and calories carried in by the caller replace whatever the
                    // timer has counted since OnCreate.
                    duration = intent.GetIntExtra("dur", 0);
                    totalCaloriesBurned = intent.GetDoubleExtra("cal", 0);
                    RegisterForegroundService();
                    isStarted = true;
                }
            }
            else if (intent.Action.Equals("stop"))
            {
                // Create the close session message and send it:
                _messenger.Publish(new CloseSessionMessage(this, 1));
                // StopSelf leads to OnDestroy, which publishes the final duration and calories
                // after the close message.
                StopForeground(true);
                StopSelf();
            }
            else if (intent.Action.Equals("pause"))
            {
                // Disposing the timer freezes duration and calories; heart-rate readings still
                // arrive and are stored in the meantime.
                Session.ServicePaused = true;
                timer?.Dispose();
                timer = null;
                RegisterForegroundService();
            }
            else if (intent.Action.Equals("resume"))
            {
                Session.ServicePaused = false;
                // The new timer fires at once, so resuming counts one second immediately.
                timer = new Timer(ElapsedTimerTask, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
                RegisterForegroundService();
            }
            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Rescans until the device selected in app state is among the discovered devices, then
        /// connects to it by id; a successful connection raises DeviceConnected.
        /// </summary>
        private async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            try
            {
                if (adapter.DiscoveredDevices.Count == 0)
                {
                    await adapter.StartScanningForDevicesAsync();
                    return;
                }

                if (adapter.DiscoveredDevices.Contains(App.Current.State.SelectedDevice))
                {
                    await adapter.ConnectToKnownDeviceAsync(App.Current.State.SelectedDevice.Id);
                    return;
                }
                await adapter.StartScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }

        }
        /// <summary>
        /// Drops the lost link to the selected device and scans again, so the scan-timeout handler
        /// can reconnect.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
            try
            {
                await adapter.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
                await adapter.StartScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }

        }
        /// <summary>
        /// Stops any running scan, finds the service named "Heart Rate" on the device, stores it in
        /// app state, and subscribes to the characteristic. If no such service is found and app
        /// state holds none, nothing is subscribed and no readings arrive.
        /// </summary>
        private async void Adapter_DeviceConnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }

            if (adapter.ConnectedDevices.Count > 0)
            {
                try
                {
                    var services = await e.Device.GetServicesAsync();
                    foreach (var service in services)
                    {
                        if (service.Name == "Heart Rate")
                        {
                            App.Current.State.SelectedService = await e.Device.GetServiceAsync(service.Id);
                            break;
                        }
                    }

                    if (App.Current.State.SelectedService != null)
                    {
                        characteristic = await App.Current.State.SelectedService.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));
                        await characteristic.StartUpdatesAsync();
                        characteristic.ValueUpdated += Characteristic_ValueUpdated;
                    }
                }
                catch (Exception ex)
                {
                    Console.Write(ex.Message);
                }
            }
        }
        /// <summary>
        /// Takes the second byte of each update as the heart rate, 0 to 255, and requires at least
        /// two bytes. A zero reading stays out of heartRateArray so it does not lower the average;
        /// the target lower bound replaces it only in the log line.
        /// </summary>
        private void Characteristic_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            var bytes = e.Characteristic.Value;
            if (bytes.Length > 1)
            {
                var output = bytes[1].ToString();
                var heartRate = double.Parse(output);

                //just in case we have random 0 edge emcase
                if (heartRate > 0)
                {
                    heartRateArray.Add((int)heartRate);
                }
                else
                {
                    heartRate = targetLB.Value;
                }

                Console.WriteLine("----------------" + heartRate.ToString());
                // The averaged heart rate is published from the eighth reading on.
                if (heartRateArray.Count >= 8)
                {
                    var avgHR = (int)heartRateArray.Average();
                    _messenger.Publish(new UpdateHrMessage(this, avgHR));
                }
            }
        }
        /// <summary>
        /// Detaching the handlers stops the shared adapter from calling into this instance after it
        /// is destroyed.
        /// </summary>
        public override void OnDestroy()
        {
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            adapter.DeviceConnected -= Adapter_DeviceConnected;
            adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

            // The timer runs until the service goes, whether or not the workout was paused.
            timer?.Dispose();
            timer = null;

            if (characteristic != null)
            {
                characteristic.ValueUpdated -= Characteristic_ValueUpdated;
            }

            // create the duration update message and send it:
            _messenger.Publish(new UpdateDurationMessage(this, duration, totalCaloriesBurned));

            // Remove Notification on Service stoped.
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            // Cancels the notification posted under id 1000, in case it is still showing after
            // StopForeground.
            notificationManager.Cancel(1000);
            base.OnDestroy();
        }
    }
}
