using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xunit;

namespace FenveTro.Tests
{
    /// <summary>The Plugin.BLE stand-in: a scan finds only what the test puts in range; a monitor sends what the test pushes.</summary>
    public class BleStandInTests
    {
        [Fact]
        public async Task ScanFindsOnlyAddedMonitorsWhichSendPushedHeartRates()
        {
            BleTestDevices.Reset();
            BleTestDevices.ScanTimeoutMs = 100;
            var adapter = CrossBluetoothLE.Current.Adapter;
            await adapter.StartScanningForDevicesAsync();
            Assert.Empty(adapter.DiscoveredDevices);

            var monitor = BleTestDevices.Add("Polar H10");
            await adapter.StartScanningForDevicesAsync();
            var device = Assert.Single(adapter.DiscoveredDevices);
            Assert.Equal("Polar H10", ((global::Android.Bluetooth.BluetoothDevice)device.NativeDevice).Name);

            await adapter.ConnectToDeviceAsync(device, new ConnectParameters(false, true));
            var service = await device.GetServiceAsync(Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb"));
            var characteristic = await service.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));
            var rates = new List<int>();
            characteristic.ValueUpdated += (s, e) => rates.Add(e.Characteristic.Value[1]);
            await characteristic.StartUpdatesAsync();
            monitor.PushHeartRate(72);
            monitor.PushHeartRate(131);
            Assert.Equal(new[] { 72, 131 }, rates);

            string lost = null;
            adapter.DeviceConnectionLost += (s, e) => lost = e.Device.Name;
            BleTestDevices.Remove(monitor);
            Assert.Equal("Polar H10", lost);
            Assert.Equal(DeviceState.Disconnected, device.State);
            BleTestDevices.Reset();
        }
    }
}
