/*
 * Wraps a BLE device for binding, reading Id, name, signal strength and connection state live from
 * it. Update can swap in a new device, but it re-announces only IsConnected and Rssi, so bindings
 * see other values only when they re-read them.
 */
using System;

using MvvmCross.ViewModels;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace BT.ViewModels
{
    public class DeviceViewModels: MvxNotifyPropertyChanged
    {
        public IDevice Device { get; private set; }

        public Guid Id => Device.Id;

        public bool IsConnected => Device.State == DeviceState.Connected;

        public int Rssi => Device.Rssi;

        public string Name => Device.Name;

        public DeviceViewModels(IDevice device)
        {
            Device = device;
        }

        public void Update(IDevice newDevice = null)
        {
            if(newDevice != null)
            {
                Device = newDevice;
            }

            RaisePropertyChanged("IsConnected");
            RaisePropertyChanged("Rssi");
        }
    }
}
