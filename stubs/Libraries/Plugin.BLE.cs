// Stand-in for Plugin.BLE (not the program): no radio; a scan finds only the devices a test adds through BleTestDevices, and a connected heart-rate monitor sends its bpm about once a second while the app is subscribed (and what a test pushes). Events arrive on the main looper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly IBluetoothLE current = new BleImplementation();
        public static IBluetoothLE Current => current;
    }

    class BleImplementation : IBluetoothLE
    {
        public IAdapter Adapter { get; } = new TestAdapter();
    }

    // Test hook (not part of the plugin): the devices in radio range and how long a scan lasts.
    // A device process takes them from env FENVETRO_BLE_DEVICES ("Name[=bpm],..."): each sends its bpm every second while the app is subscribed.
    public static class BleTestDevices
    {
        internal static readonly List<TestDevice> InRange = new List<TestDevice>();

        static BleTestDevices()
        {
            foreach (var entry in (Environment.GetEnvironmentVariable("FENVETRO_BLE_DEVICES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = entry.Split('=');
                Add(parts[0]).Bpm = parts.Length > 1 && int.TryParse(parts[1], out var bpm) ? bpm : 0;
            }
        }
        public static int ScanTimeoutMs { get; set; } = 10000;
        public static TestDevice Add(string name, string address = null)
        {
            var d = new TestDevice(name, address ?? "00:11:22:33:44:" + (InRange.Count + 0x10).ToString("X2"));
            lock (InRange) InRange.Add(d);
            return d;
        }

        public static void Reset()
        {
            lock (InRange) InRange.Clear();
            ((TestAdapter)CrossBluetoothLE.Current.Adapter).Clear();
        }

        // Takes a device out of range: a connected one is lost.
        public static void Remove(TestDevice device)
        {
            lock (InRange) InRange.Remove(device);
            ((TestAdapter)CrossBluetoothLE.Current.Adapter).Lose(device);
        }

        internal static void OnMain(Action a, long delayMs = 0)
        {
            var loop = Android.StandIn.MainLoop.Instance;
            if (loop != null) loop.Enqueue(a, delayMs); else if (delayMs == 0) a();
        }
    }

    public sealed class TestDevice : IDevice
    {
        internal TestDevice(string name, string address)
        {
            Name = name; Address = address;
            Id = new Guid(0, 0, 0, new byte[] { 0, 0 }.Concat(address.Split(':').Select(h => Convert.ToByte(h, 16))).Take(8).ToArray());
            HeartRate = new HeartRateService(this);
        }

        Android.Bluetooth.BluetoothDevice nativeDevice;
        public string Address { get; }
        public Guid Id { get; }
        public string Name { get; }
        /// <summary>
        /// Rssi is a fixed -60 unless a test sets it, whereas the plugin reports the signal
        /// strength measured when the device was seen.
        /// </summary>
        public int Rssi { get; set; } = -60;
        public object NativeDevice => nativeDevice ??= new Android.Bluetooth.BluetoothDevice(Name, Address);
        public DeviceState State { get; internal set; } = DeviceState.Disconnected;
        // When false, a connect attempt fails.
        public bool Connectable { get; set; } = true;
        internal HeartRateService HeartRate { get; }
        // Sent about once a second on the device's clock while the app is subscribed (0: none).
        public int Bpm { get; set; }

        /// <summary>
        /// cancellationToken is ignored here, and the heart-rate service is the only service
        /// listed.
        /// </summary>
        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<IService>>(new IService[] { HeartRate });
        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
            => Task.FromResult<IService>(id == HeartRate.Id ? HeartRate : null);

        // Sends one heart-rate measurement (8-bit format) to a subscribed app.
        public void PushHeartRate(int bpm) => HeartRate.Measurement.Push(new byte[] { 0, (byte)Math.Clamp(bpm, 0, 255) });
        public bool IsSendingUpdates => HeartRate.Measurement.Updating;
        public void Dispose() { }
        public override string ToString() => Name;
    }

    sealed class HeartRateService : IService
    {
        internal HeartRateService(IDevice device) { Device = device; Measurement = new TestCharacteristic(this); }
        public Guid Id { get; } = Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb");
        public string Name => "Heart Rate";
        public bool IsPrimary => true;
        public IDevice Device { get; }
        internal TestCharacteristic Measurement { get; }
        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IReadOnlyList<ICharacteristic>>(new ICharacteristic[] { Measurement });
        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) => Task.FromResult<ICharacteristic>(id == Measurement.Id ? Measurement : null);
        public void Dispose() { }
    }

    sealed class TestCharacteristic : ICharacteristic
    {
        internal TestCharacteristic(IService service) { Service = service; }
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public Guid Id { get; } = Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb");
        public string Uuid => "2a37";
        public string Name => "Heart Rate Measurement";
        public byte[] Value { get; private set; } = new byte[0];
        public IService Service { get; }
        internal bool Updating;
        int notifications;

        public Task StartUpdatesAsync()
        {
            if (((TestDevice)Service.Device).State != DeviceState.Connected) throw new CharacteristicReadException("device not connected");
            if (!Updating) Notify(++notifications);
            Updating = true;
            return Task.CompletedTask;
        }

        // A measurement at each second of the device's clock until the app unsubscribes or the device goes.
        void Notify(int run) => BleTestDevices.OnMain(() =>
        {
            var device = (TestDevice)Service.Device;
            if (run != notifications || !Updating || device.State != DeviceState.Connected) return;
            if (device.Bpm > 0) device.PushHeartRate(device.Bpm);
            Notify(run);
        }, 1000 - (Android.StandIn.MainLoop.Instance?.Now ?? 0) % 1000);
        public Task StopUpdatesAsync() { Updating = false; return Task.CompletedTask; }

        internal void Push(byte[] value)
        {
            BleTestDevices.OnMain(() =>
            {
                if (!Updating || ((TestDevice)Service.Device).State != DeviceState.Connected) return;
                Value = value;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            });
        }
    }

    sealed class TestAdapter : IAdapter
    {
        readonly List<IDevice> discovered = new List<IDevice>(), connected = new List<IDevice>();
        CancellationTokenSource scan;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered, DeviceConnected, DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler ScanTimeoutElapsed;

        public bool IsScanning => scan != null;
        public int ScanTimeout { get => BleTestDevices.ScanTimeoutMs; set => BleTestDevices.ScanTimeoutMs = value; }
        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;
        public IReadOnlyList<IDevice> DiscoveredDevices { get { lock (discovered) return discovered.ToList(); } }
        public IReadOnlyList<IDevice> ConnectedDevices { get { lock (connected) return connected.ToList(); } }

        /// <summary>
        /// serviceUuids, allowDuplicatesKey and ScanMode are ignored here. Every in-range device
        /// that passes deviceFilter is reported once per scan, whereas the plugin hands the UUIDs
        /// to the radio as a scan filter.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            if (scan != null) return;
            var cts = scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (discovered) discovered.Clear();
            List<TestDevice> inRange;
            lock (BleTestDevices.InRange) inRange = BleTestDevices.InRange.ToList();
            foreach (var d in inRange.Where(d => deviceFilter == null || deviceFilter(d)))
            {
                lock (discovered) discovered.Add(d);
                var args = new DeviceEventArgs { Device = d };
                BleTestDevices.OnMain(() => DeviceDiscovered?.Invoke(this, args));
            }
            try { await Task.Delay(BleTestDevices.ScanTimeoutMs, cts.Token); }
            catch (TaskCanceledException) { }
            if (scan != cts) return;
            scan = null;
            if (!cts.IsCancellationRequested) BleTestDevices.OnMain(() => ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty));
        }

        public Task StopScanningForDevicesAsync()
        {
            var s = scan; scan = null;
            s?.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// connectParameters are ignored and the returned task is already complete, whereas the
        /// plugin's task finishes only when the radio reports the connection.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!(device is TestDevice d) || !d.Connectable || !InRange(d))
            {
                if (device is TestDevice t) t.State = DeviceState.Disconnected;
                return Task.FromException(new DeviceConnectionException(device?.Id ?? Guid.Empty, device?.Name, "Could not connect"));
            }
            if (d.State == DeviceState.Connected) return Task.CompletedTask;
            d.State = DeviceState.Connected;
            lock (connected) connected.Add(d);
            var args = new DeviceEventArgs { Device = d };
            BleTestDevices.OnMain(() => DeviceConnected?.Invoke(this, args));
            return Task.CompletedTask;
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            TestDevice d;
            lock (BleTestDevices.InRange) d = BleTestDevices.InRange.FirstOrDefault(x => x.Id == deviceGuid);
            if (d == null) throw new DeviceConnectionException(deviceGuid, null, "Device not found");
            await ConnectToDeviceAsync(d, connectParameters, cancellationToken);
            return d;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (device is TestDevice d && Drop(d))
            {
                var args = new DeviceEventArgs { Device = d };
                BleTestDevices.OnMain(() => DeviceDisconnected?.Invoke(this, args));
            }
            return Task.CompletedTask;
        }

        static bool InRange(TestDevice d) { lock (BleTestDevices.InRange) return BleTestDevices.InRange.Contains(d); }

        bool Drop(TestDevice d)
        {
            d.State = DeviceState.Disconnected;
            d.HeartRate.Measurement.Updating = false;
            lock (connected) return connected.Remove(d);
        }

        internal void Lose(TestDevice d)
        {
            lock (discovered) discovered.Remove(d);
            if (!Drop(d)) return;
            var args = new DeviceErrorEventArgs { Device = d, ErrorMessage = "Connection lost" };
            BleTestDevices.OnMain(() => DeviceConnectionLost?.Invoke(this, args));
        }

        internal void Clear()
        {
            StopScanningForDevicesAsync();
            foreach (var d in ConnectedDevices.OfType<TestDevice>()) Drop(d);
            lock (discovered) discovered.Clear();
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connecting, Connected, Limited }
    public enum ScanMode { Passive, LowPower, Balanced, LowLatency }

    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false) { AutoConnect = autoConnect; ForceBleTransport = forceBleTransport; }
        public bool AutoConnect { get; }
        public bool ForceBleTransport { get; }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        event EventHandler ScanTimeoutElapsed;
        bool IsScanning { get; }
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        IReadOnlyList<IDevice> DiscoveredDevices { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        object NativeDevice { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService : IDisposable
    {
        Guid Id { get; }
        string Name { get; }
        bool IsPrimary { get; }
        IDevice Device { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        string Uuid { get; }
        string Name { get; }
        byte[] Value { get; }
        IService Service { get; }
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) { Characteristic = characteristic; }
        public ICharacteristic Characteristic { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message) { DeviceId = deviceId; DeviceName = deviceName; }
        public Guid DeviceId { get; }
        public string DeviceName { get; }
    }

    public class CharacteristicReadException : Exception
    {
        public CharacteristicReadException(string message) : base(message) { }
    }
}
