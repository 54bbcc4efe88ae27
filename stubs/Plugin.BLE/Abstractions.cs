// Stands in for Plugin.BLE: the types and members of Plugin.BLE that the app uses, with Plugin.BLE's names.
// CrossBluetoothLE.Current.Adapter is the simulated adapter over SimulatedRadio.Devices (see Simulation/).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        // A new one for each load of the devices: an app left running from an earlier run keeps its old adapter, which
        // hears nothing.
        public static IBluetoothLE Current { get; internal set; } = new Simulation.SimulatedBluetoothLE();
    }
}

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// Lacks Plugin.BLE's Limited state, so a device here is only ever disconnected, connecting or
    /// connected.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Holds three of Plugin.BLE's flags, at its values; the others, such as Read and Indicate, are
    /// missing, so no characteristic here reports them.
    /// </summary>
    [Flags]
    public enum CharacteristicPropertyType
    {
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public enum AdvertisementRecordType
    {
        Flags = 0x01,
        UuidsComplete16Bit = 0x03,
        CompleteLocalName = 0x09,
        TxPowerLevel = 0x0A,
        DeviceAddress = 0x1B,
        ManufacturerSpecificData = 0xFF
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; private set; }

        public byte[] Data { get; private set; }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum ScanMode
    {
        Passive,
        LowPower,
        Balanced,
        LowLatency
    }

    /// <summary>
    /// Only the adapter: Plugin.BLE's IBluetoothLE also reports whether the radio is available and
    /// on, which can't be asked here.
    /// </summary>
    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        bool IsScanning { get; }
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        Task StartScanningForDevicesAsync(bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        DeviceState State { get; }
        IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        byte[] Value { get; }
        CharacteristicPropertyType Properties { get; }
        bool CanWrite { get; }
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; set; }
    }
}
