// Stand-in for the Windows Bluetooth LE API and the devices in the air
// (Windows.Devices.Bluetooth.GenericAttributeProfile): the GATT services and characteristics of a
// peripheral in the devices file. The device answers each write by notifying the same bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError
    }

    [Flags]
    public enum GattCharacteristicProperties
    {
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; } = GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; }

        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; } = GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }

        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; }

        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }
    }

    public class GattDeviceService : IDisposable
    {
        internal readonly BluetoothLEDevice Device;
        internal readonly List<GattCharacteristic> Characteristics;

        public Guid Uuid { get; }

        /// <summary>
        /// spec reads like "FFF0:FFF1=Write,FFF4=Notify".
        /// </summary>
        internal GattDeviceService(BluetoothLEDevice device, string spec)
        {
            string[] parts = spec.Split(':');
            Device = device;
            Uuid = FromShortId(parts[0]);
            Characteristics = parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => new GattCharacteristic(this, c)).ToList();
        }

        /// <summary>
        /// A 16-bit short UUID on the Bluetooth base UUID, so "FFF0" gives
        /// 0000fff0-0000-1000-8000-00805f9b34fb.
        /// </summary>
        internal static Guid FromShortId(string id)
        {
            return Guid.Parse("0000" + id.Trim() + "-0000-1000-8000-00805f9b34fb");
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult(Characteristics));
        }

        /// <summary>
        /// A service holds no connection of its own: BluetoothLEDevice.Dispose ends it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        private readonly GattDeviceService service;
        private bool notifying;

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal GattCharacteristic(GattDeviceService service, string spec)
        {
            string[] parts = spec.Split('=');
            this.service = service;
            Uuid = GattDeviceService.FromShortId(parts[0]);
            CharacteristicProperties = Enum.Parse<GattCharacteristicProperties>(parts[1].Replace('+', ','));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            notifying = CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify);
            return Task.FromResult(notifying ? GattCommunicationStatus.Success : GattCommunicationStatus.ProtocolError);
        }

        /// <summary>
        /// The device keeps the value and notifies it back to the subscribers of the Notify
        /// characteristics of the same service, while their client is connected. A write to a
        /// device that has left the air fails.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            if (!Air.Current.Peripherals.Contains(service.Device.Peripheral))
                return Task.FromException<GattCommunicationStatus>(new InvalidOperationException("The device is out of range"));
            if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            service.Device.Peripheral.Written.Add(((ByteBuffer)value).Bytes);
            if (service.Device.Connected)
            {
                foreach (GattCharacteristic characteristic in service.Characteristics.Where(c => c.notifying))
                    characteristic.ValueChanged?.Invoke(characteristic, new GattValueChangedEventArgs(value));
            }
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
