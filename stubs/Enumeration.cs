// Stand-in for the Windows Bluetooth LE API and the devices in the air (Windows.Devices.Enumeration):
// a device watcher that reports the peripherals of the devices file and their RSSI readings.
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint
    }

    public class DeviceInformation
    {
        public string Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        internal DeviceInformation(string id, string name, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Name = name;
            Properties = properties;
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher();
        }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }
    }

    public class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        /// <summary>
        /// Adds each peripheral with its first RSSI reading (null where it has none), then
        /// updates it with each further reading; a reading of "_" is an update that only says
        /// whether it is connected. A stopped watcher can be started again.
        /// </summary>
        public void Start()
        {
            List<Peripheral> peripherals = Air.Current.Peripherals;
            foreach (Peripheral peripheral in peripherals)
            {
                Added?.Invoke(this, new DeviceInformation(peripheral.Id, peripheral.Name, new Dictionary<string, object>
                {
                    { "System.Devices.Aep.IsConnected", peripheral.Connected },
                    { "System.Devices.Aep.SignalStrength", peripheral.Readings.Count > 0 ? peripheral.Readings[0] : null }
                }));
            }
            foreach (Peripheral peripheral in peripherals)
            {
                foreach (int? rssi in peripheral.Readings.Skip(1))
                {
                    var properties = rssi == null
                        ? new Dictionary<string, object> { { "System.Devices.Aep.IsConnected", peripheral.Connected } }
                        : new Dictionary<string, object> { { "System.Devices.Aep.SignalStrength", rssi } };
                    Updated?.Invoke(this, new DeviceInformationUpdate(peripheral.Id, properties));
                }
            }
        }

        public void Stop()
        {
            Stopped?.Invoke(this, null);
        }
    }
}
