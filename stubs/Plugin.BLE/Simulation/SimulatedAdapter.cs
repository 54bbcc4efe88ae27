// Stands in for Plugin.BLE's adapter: scanning hears the simulated devices' advertisements, connecting and
// disconnecting change their link state. Used through CrossBluetoothLE.Current.Adapter.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Simulation
{
    internal sealed class SimulatedBluetoothLE : IBluetoothLE
    {
        public IAdapter Adapter { get; } = new SimulatedAdapter();
    }

    internal sealed class SimulatedAdapter : IAdapter
    {
        private const int ScanTickMs = 50;
        private const int ConnectDelayMs = 200;
        private const int RetryMs = 100;

        private CancellationTokenSource _scan;

        /// <summary>
        /// This is the only adapter event here: Plugin.BLE's adapter also raises events for
        /// connecting, for disconnecting and for a lost connection, so here a dropped link shows
        /// only in the device's State.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        public bool IsScanning { get; private set; }

        public int ScanTimeout { get; set; } = 10000;

        public ScanMode ScanMode { get; set; } = ScanMode.Balanced;

        // Runs until ScanTimeout ms have passed, the token is cancelled or StopScanningForDevicesAsync is called.
        public async Task StartScanningForDevicesAsync(bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            CancellationTokenSource scan;
            lock (this)
            {
                if (IsScanning)
                {
                    return;
                }
                scan = _scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                IsScanning = true;
            }
            scan.CancelAfter(ScanTimeout);
            var heard = new HashSet<Guid>();
            try
            {
                while (!scan.IsCancellationRequested && CrossBluetoothLE.Current.Adapter == this)
                {
                    foreach (var device in SimulatedRadio.Devices)
                    {
                        if (device.Advertise(DateTime.UtcNow) && (allowDuplicatesKey || heard.Add(device.Id)))
                        {
                            try
                            {
                                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine($"DeviceDiscovered handler failed: {ex.Message}");
                            }
                        }
                    }
                    await Task.Delay(ScanTickMs, scan.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (this)
                {
                    if (_scan == scan)
                    {
                        IsScanning = false;
                        _scan = null;
                    }
                }
                scan.Dispose();
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            lock (this)
            {
                _scan?.Cancel();
                _scan = null;
                IsScanning = false;
            }
            return Task.CompletedTask;
        }

        // Connects after a short delay; a device that can't be connected (not connectable, power saving, gone from the
        // devices file) keeps the call waiting until the token ends it with TaskCanceledException.
        public async Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default)
        {
            var simulated = device as SimulatedDevice ?? throw new ArgumentException("Not a device of this adapter.", nameof(device));
            if (simulated.State == DeviceState.Connected)
            {
                return;
            }
            simulated.SetState(DeviceState.Connecting);
            try
            {
                await Task.Delay(ConnectDelayMs, cancellationToken);
                // Plugin.BLE can fail a connection with DeviceConnectionException; this loop never
                // fails that way, and ends only by connecting or by cancellation.
                while (!simulated.CanConnect)
                {
                    await Task.Delay(RetryMs, cancellationToken);
                }
                simulated.SetState(DeviceState.Connected);
            }
            catch (OperationCanceledException)
            {
                simulated.SetState(DeviceState.Disconnected);
                throw;
            }
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, CancellationToken cancellationToken = default)
        {
            SimulatedDevice device;
            while ((device = SimulatedRadio.Find(deviceGuid)) == null)
            {
                await Task.Delay(RetryMs, cancellationToken);
            }
            await ConnectToDeviceAsync(device, cancellationToken);
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            (device as SimulatedDevice)?.SetState(DeviceState.Disconnected);
            return Task.CompletedTask;
        }
    }
}
