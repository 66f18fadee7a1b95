// Stand-in for the Windows Bluetooth LE API and the devices in the air (Windows.Devices.Bluetooth).
// This machine has no Windows Bluetooth stack, adapter or DELTA devices: the adapter and the
// peripherals in range are read from a devices file, see stubs/devices.txt and README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// The adapter and the peripherals in range, read from the file that BLE_COMM_DEVICES names,
    /// else from devices.txt beside the program. Tests may Load their own.
    /// </summary>
    public class Air
    {
        private static Air current;
        public string Adapter;
        public List<Peripheral> Peripherals = new List<Peripheral>();

        public static Air Current
        {
            get
            {
                if (current == null)
                    Load(Environment.GetEnvironmentVariable("BLE_COMM_DEVICES") ?? Path.Combine(AppContext.BaseDirectory, "devices.txt"));
                return current;
            }
        }

        /// <summary>
        /// Lines are "adapter &lt;address&gt;" or "mac|name|connected|RSSI readings|services";
        /// blank lines and lines starting with '#' are skipped.
        /// </summary>
        public static void Load(string path)
        {
            var air = new Air();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("adapter "))
                    air.Adapter = line.Substring(8).Trim().ToLower();
                else
                    air.Peripherals.Add(new Peripheral(line));
            }
            current = air;
        }
    }

    /// <summary>
    /// One device in the air. Services reads like "FFF0:FFF1=Write,FFF4=Notify;180F:2A19=Notify",
    /// properties joined by '+'. Readings are in dBm, "_" for a report without signal strength.
    /// Written keeps every value that a client wrote to it.
    /// </summary>
    public class Peripheral
    {
        public string Mac;
        public string Name;
        public bool Connected;
        public List<int?> Readings;
        public string Services;
        public List<byte[]> Written = new List<byte[]>();

        public Peripheral(string line)
        {
            string[] fields = line.Split('|');
            Mac = fields[0].Trim().ToLower();
            Name = fields[1].Trim();
            Connected = bool.Parse(fields[2].Trim());
            Readings = fields[3].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(r => r == "_" ? (int?)null : int.Parse(r)).ToList();
            Services = fields[4].Trim();
        }

        public string Id
        {
            get { return "BluetoothLE#BluetoothLE" + Air.Current.Adapter + "-" + Mac; }
        }
    }

    public class BluetoothAdapter
    {
        public ulong BluetoothAddress { get; private set; }

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            string address = Air.Current.Adapter;
            if (address == null)
                return Task.FromResult<BluetoothAdapter>(null);
            return Task.FromResult(new BluetoothAdapter { BluetoothAddress = Convert.ToUInt64(address.Replace(":", ""), 16) });
        }
    }

    /// <summary>
    /// A client's handle on one peripheral: GetGattServicesAsync connects, Dispose disconnects.
    /// </summary>
    public class BluetoothLEDevice : IDisposable
    {
        internal readonly Peripheral Peripheral;
        internal bool Connected;
        private List<GattDeviceService> services;

        private BluetoothLEDevice(Peripheral peripheral)
        {
            Peripheral = peripheral;
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            Peripheral peripheral = Air.Current.Peripherals.FirstOrDefault(p => p.Id == deviceId);
            return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(peripheral));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            Peripheral.Connected = Connected = true;
            if (services == null)
                services = Peripheral.Services.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => new GattDeviceService(this, s)).ToList();
            return Task.FromResult(new GattDeviceServicesResult(services));
        }

        public void Dispose()
        {
            Peripheral.Connected = Connected = false;
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
}
