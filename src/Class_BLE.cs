/*
 * Scans for Bluetooth LE devices and exchanges bytes with one of them over GATT using the WinRT
 * Bluetooth APIs. Scan runs a DeviceWatcher on a background task and restarts it in cycles until
 * MainScanLoop is cleared. The Added and Updated handlers keep matching devices in ScanResults and
 * mirror them, row by row, in the fixed ScanArray table. Connect opens a device by MAC, takes the
 * FFF0 service, uses FFF1 for writes and subscribes to notifications on FFF4. CMD_TX writes
 * through FFF1, and each notification lands in RxBytes/RxLen and is raised through OnRev.
 * DisConnect and DisconnectDeviceAsync release the service and device handles and clear the fields
 * Connect set.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography;




namespace BLE_COMM
{
    class Class_BLE
    {
        

        /// <summary>
        /// Holds the ScanResults list object itself, not a snapshot, so handlers see later
        /// additions and the Clear done when the scan loop ends.
        /// </summary>
        public class BleScanResultEventArgs : EventArgs
        {
            public List<ScanResult> ScanResults;

            public BleScanResultEventArgs(List<ScanResult> scanResults)
            {
                ScanResults = scanResults;
            }
        }

        /// <summary>
        /// Wraps the payload of one FFF4 notification.
        /// </summary>
        public class BleEventArgs : EventArgs
        {
            public byte[] Data { get; set; }

            public BleEventArgs(byte[] data)
            {
                this.Data = data;
            }
        }

        public class ScanResult
        {
            /// <summary>
            /// 名称
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// MAC地址
            /// </summary>
            public string Mac { get; set; }
            /// <summary>
            /// ID
            /// </summary>
            public string ID { get; set; }
            /// <summary>
            /// RSSI
            /// </summary>
            public string RSSI { get; set; }
            public bool Connected { get; set; }

            /// <summary>
            /// The ID is split on '-' and the part after it becomes both Mac and ID. An ID of the
            /// form Connect builds, "BluetoothLE#BluetoothLE" + adapter address + "-" + device MAC,
            /// yields the device MAC. Any other number of '-' pieces leaves Mac and ID empty. A
            /// null or empty name is replaced by a fixed placeholder.
            /// </summary>
            public ScanResult(string name, string id, string rssi, bool connect)
            {
                this.Name = name;
                if (string.IsNullOrEmpty(this.Name))
                    this.Name = "未知";
                string[] myID = id.Split('-');
                if (myID.Length == 2)
                    this.Mac = myID[1];
                else
                    this.Mac = "";
                this.ID = Mac;
                this.RSSI = rssi;
                this.Connected = connect;
            }

            public override string ToString()
            {
                // Tab-separated name, MAC and RSSI, for one line of a list.
                return Name + "\t" + Mac + "\t" + RSSI;
            }
        }


        /// <summary>
        /// Filled by DeviceWatcher_Added on watcher callbacks and cleared by the scan task once
        /// MainScanLoop ends, so readers may see it change underneath them.
        /// </summary>
        public List<ScanResult> ScanResults = new List<ScanResult>();
        /// <summary>
        /// Keeps one scan window open; Stop clears it to end that window early.
        /// </summary>
        public bool ScanFlag = false;
        /// <summary>
        /// Keeps the outer scan loop running; once it is false, the loop exits after the current
        /// window and ScanResults is cleared.
        /// </summary>
        public bool MainScanLoop = false;
        public event BleRev OnRev;
        public event BleScanResult OnScanResult;
        public delegate void BleRev(object sender, BleEventArgs e);
        public delegate void BleScanResult(object sender, BleScanResultEventArgs e);

        public string strScanItem = "";
        

        private DeviceWatcher deviceWatcher;
        /// <summary>
        /// Characteristics result from the last FFF0 service Connect inspected.
        /// </summary>
        public GattCharacteristicsResult GCA;
        /// <summary>
        /// Latest notification payload; each notification replaces the array rather than appending
        /// to it.
        /// </summary>
        public byte[] RxBytes;
        public int ScanArray_Count = 0;
        /// <summary>
        /// Rows line up by index with ScanResults: row i describes ScanResults[i]. Columns are
        /// name, ID (MAC), RSSI and connected, all as text.
        /// </summary>
        public string[,] ScanArray = new string[50, 4];

       

        

        private string Mac { get; set; }

        private string ServiceID { get; set; }
        private string WriteID { get; set; }
        private string ReadID { get; set; }
        public BluetoothLEDevice Device { get; set; }
        public GattDeviceService Service { get; set; }

        private GattCharacteristic Characteristic_Write = null;
        private GattCharacteristic Characteristic_Read = null;

        public int RxLen = 0;

        /// <summary>
        /// DeviceWatcher_Added reads IsConnected and SignalStrength with Single, which throws
        /// unless each key appears exactly once in a device's property set.
        /// </summary>
        private string[] requestedProperties = { "System.Devices.GlyphIcon", "System.Devices.Aep.Category", "System.Devices.Aep.ContainerId",
                                                            "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.IsPaired", "System.Devices.Aep.IsPresent",
                                                            "System.Devices.Aep.ProtocolId", "System.Devices.Aep.Bluetooth.Le.IsConnectable",
                                                            "System.Devices.Aep.SignalStrength", "System.Devices.Aep.Bluetooth.LastSeenTime",
                                                            "System.Devices.Aep.Bluetooth.Le.IsConnectable" };

        /// <summary>
        /// AQS filter on association-endpoint protocol id; the watcher reports only endpoints that
        /// match it.
        /// </summary>
        private string aqsAllBluetoothLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";



        /// <summary>
        /// Drops the characteristic references first, then disposes the service and the device. The
        /// null checks let it run when nothing is connected, and it always returns true.
        /// </summary>
        public bool DisConnect()
        {
            Characteristic_Write = null;
            Characteristic_Read = null;
            if (Service != null)
            {
                Service.Dispose();
            }
            Service = null;
            if (Device != null)
            {
                Device.Dispose();
            }
            Device = null;
            return true;
        }

        /// <summary>
        /// Detaches Device, disposes each GATT service of the given device and then the device
        /// itself, and finally calls DisConnect. A null device or a failing GATT call lands in the
        /// inner catch, so the method returns false instead of throwing.
        /// </summary>
        public async Task<bool> DisconnectDeviceAsync(BluetoothLEDevice device)
        {
            try
            {
                

                var v = Device;
                Device = null;
                // The old Device is disposed here only when it is a different object; the passed
                // device must stay alive for GetGattServicesAsync below.
                if (v != null && v != device)
                {
                    v.Dispose();
                }

                bool ok = true;
                try
                {
                    var result = await device.GetGattServicesAsync();
                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        var services = result.Services;
                        foreach (var service in services)
                        {
                            //Disconnect here
                            service.Dispose();
                        }
                    }
                    device.Dispose();
                  
                    System.Console.WriteLine("Disconnect 1");
                }
                catch (Exception ex)
                {
                    ok = false;
                }
                // Runs on failure too, so Service and the characteristic fields always end up
                // cleared.
                DisConnect();

                System.Console.WriteLine("Disconnect 2");
				return ok;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns 0 at once; all scanning happens on the started task, and results arrive through
        /// the watcher events.
        /// </summary>
        public int Scan()
        {
            int timeOut = 5;
            this.OnScanResult += Lb_OnScanResult;
            deviceWatcher = DeviceInformation.CreateWatcher(aqsAllBluetoothLEDevices, requestedProperties, DeviceInformationKind.AssociationEndpoint);

            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;
            // Must be set before the task starts, otherwise the loop exits at once and clears
            // ScanResults.
            MainScanLoop = true;

            //start the watch
            Task.Factory.StartNew(() =>
            {
                while (MainScanLoop)
                {
                    // Each cycle waits 1 s, then keeps the watcher running for at most timeOut
                    // seconds, checking ScanFlag every 50 ms. For example, TickCount 10000 gives
                    // endTime 15000.
                    System.Threading.Thread.Sleep(1000);
                    deviceWatcher.Start();
                    ScanFlag = true;
                    Int64 endTime = Environment.TickCount + (timeOut * 1000);
                    while (ScanFlag)
                    {
                        System.Threading.Thread.Sleep(50);
                        if (Environment.TickCount > endTime)
                            break;
                    }
                    // Stopping raises the Stopped event, which hands ScanResults to OnScanResult
                    // once per cycle.
                    deviceWatcher.Stop();
                }
                ScanResults.Clear();
            });

            return 0;
        }

        /// <summary>
        /// Return codes: -1 means no adapter, -2 means the device was not found and -6 means any
        /// exception. A result of 0 does not mean FFF1 or FFF4 was found, because it is also
        /// returned when no matching service or characteristic exists.
        /// </summary>
        public async Task<int> Connect(string mac)
        {
            try
            {
                this.Mac = mac.ToLower();

                var Adapter = await BluetoothAdapter.GetDefaultAsync();
                if (Adapter == null)
                    return -1;
                // BluetoothAddress is a 48-bit value in a 64-bit field. Reversing the
                // little-endian bytes puts two zero bytes first, and bytes 2 to 7 give the
                // address, so 0xAABBCCDDEEFF becomes "aa:bb:cc:dd:ee:ff".
                byte[] bytes = BitConverter.GetBytes(Adapter.BluetoothAddress);
                Array.Reverse(bytes);
                string sAddr = BitConverter.ToString(bytes, 2, 6).Replace('-', ':').ToLower();

                string deviceId = "BluetoothLE#BluetoothLE" + sAddr + "-" + this.Mac;
                this.Device = await BluetoothLEDevice.FromIdAsync(deviceId);                //用掃到的MAC產生藍牙實體

                
                if (Device == null)
                    return -2;
                var result = await Device.GetGattServicesAsync();                          //掃描BLE實體所有的Service

                if (result.Status == GattCommunicationStatus.Success)
                {
                    var services = result.Services;
                    foreach (var service in services)
                    {
                        // ToString("N") gives 32 hex digits without hyphens, and characters 4 to 7
                        // are the 16-bit short UUID of a Bluetooth base UUID. For example,
                        // 0000fff0-0000-1000-8000-00805f9b34fb gives "FFF0".
                        System.Console.WriteLine("Service UUID:" + service.Uuid.ToString("N").Substring(4, 4).ToUpper());
                        if (service.Uuid.ToString("N").Substring(4, 4).ToUpper() == "FFF0")             //確認是不是設備期待的Server
                        {
                            // If several services match FFF0, the last one wins for Service, and
                            // the characteristics of each are scanned.
                            Service = service;
                            GCA = await service.GetCharacteristicsAsync();                //取出service中所有的"特徵",特徵就是好比觀察裝置能幹嘛,有哪些功能(Read,Write...使用哪個UUID來實現)
                            if (GCA.Status == GattCommunicationStatus.Success)
                            {
                                var characteristics = GCA.Characteristics;                //特徵存下來
                                foreach (var characteristic in characteristics)           //檢查此裝置有什麼特徵
                                {
                                    System.Console.WriteLine("   UUID: " + characteristic.Uuid.ToString("N").Substring(4, 4).ToUpper() +
                                                            "(" + characteristic.CharacteristicProperties + ")");
                                    if (characteristic.Uuid.ToString("N").Substring(4, 4).ToUpper() == "FFF1")//若是UUID包含fff1表示為管理指令
                                    {
                                        var property = characteristic.CharacteristicProperties;   //檢查fff1特徵賦予的特性是否有寫入功能
                                        // Only the Write property is accepted; an FFF1 that offers
                                        // only write-without-response leaves Characteristic_Write
                                        // null.
                                        if (property.HasFlag(GattCharacteristicProperties.Write))
                                        {
                                            Characteristic_Write = characteristic;                //若有則fff1就作為有回應的寫入使用
                                            System.Console.WriteLine("      \"Write\" properity found");
                                        }
                                    }
                                    if (characteristic.Uuid.ToString("N").Substring(4, 4).ToUpper() == "FFF4")
                                    {
                                        var property = characteristic.CharacteristicProperties;   //檢查FFF4是否有notify功能,有的話設定為讀取(BLE裝置通知接收資料)
                                        if (property.HasFlag(GattCharacteristicProperties.Notify))
                                        {
                                            System.Console.WriteLine("Notify property found");
                                            // Enabling notifications writes the client
                                            // configuration descriptor; the read characteristic
                                            // and handlers are attached only when that write
                                            // succeeds.
                                            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                            if (status == GattCommunicationStatus.Success)
                                            {
                                                Characteristic_Read = characteristic;
                                                characteristic.ValueChanged += Characteristic_ValueChanged;   //有資料時會call method;
                                                // Lb_OnRev logs each payload as hex once OnRev
                                                // fires.
                                                this.OnRev += Lb_OnRev;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return 0;
            }
            catch
            {
                return -6;
            }
        }
        /// <summary>
        /// Copies the first len bytes of src, so len must not exceed src.Length. Because the method
        /// is async void, the caller cannot await it or see whether the write succeeded; failures
        /// are only logged.
        /// </summary>
        public async void CMD_TX(byte[] src, int len)
        {
            byte[] lwdata = new byte[len];                  //皆有取書裝置的寫入特徵來Write
            for (int i = 0; i < len; i++)                   //建立整為的資料傳送byte陣列
                lwdata[i] = src[i];
            var writer = new DataWriter();                  //產生資料寫入器
            writer.WriteBytes(lwdata);                      //寫入資料到class
            // With no write characteristic from Connect, the data is dropped without any message.
            if (Characteristic_Write != null)               //有紀錄的特徵才能寫入
            {
                GattCommunicationStatus STATUS;
                try
                {
                    STATUS = await Characteristic_Write.WriteValueAsync(writer.DetachBuffer()); //把class內容傳送出去抓回來所有傳送的結果
                }
                catch
                {
                    // Any exception from the write is treated like an unreachable device, so it
                    // ends in the same log line as a failed status.
                    STATUS = GattCommunicationStatus.Unreachable;   // the device has gone out of range
                }
                if (STATUS == GattCommunicationStatus.Success)
                {
                }
                else
                {
                    System.Console.WriteLine("Tx Error");
                }
            }
        }

        /// <summary>
        /// Copies the notification buffer into a new array, updates RxBytes and RxLen, and raises
        /// OnRev with that array on the thread that raised ValueChanged.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out RxBytes);
            RxLen = RxBytes.Length;
            this.OnRev?.Invoke(this, new BleEventArgs(RxBytes));

           
        }

        /// <summary>
        /// The sender passed on is the watcher, not this object.
        /// </summary>
        private void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            this.OnScanResult?.Invoke(sender, new BleScanResultEventArgs(this.ScanResults));
        }

        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {

        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {

        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // An update carries only the properties that changed; one without SignalStrength is
            // skipped.
            var strengthkv = args.Properties.SingleOrDefault(d => d.Key == "System.Devices.Aep.SignalStrength");
            // When the key is absent, SingleOrDefault returns a default pair whose Value is null,
            // which the check below catches.
            var rssi = strengthkv.Value;
            if (rssi == null)
                return;
            string ID = "";
            string[] myID = args.Id.Split('-');
            if (myID.Length == 2)
                ID = myID[1];
            // Only ScanArray's RSSI column is refreshed; the RSSI in ScanResults keeps its first
            // value. The loop stops at the smaller of the list count and the 50 table rows.
            for (int i = 0; i < ScanResults.Count && i < ScanArray.GetLength(0); i++)
            {
                if (ID == ScanResults[i].ID)
                {
                    ScanArray[i, 2] = rssi.ToString();
                    break;
                }
            }
        }

        /// <summary>
        /// Ignores unnamed endpoints and those weaker than -80 (for example, -85 is dropped and -80
        /// kept). A device whose MAC is already listed only updates its connected column, and a new
        /// device is added only when its name starts with "DELTA-" in any letter case.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            if (string.IsNullOrEmpty(args.Name))
                return;

            // Throws if IsConnected is missing or its value is null, and that exception ends this
            // callback.
            bool connected = (bool)args.Properties.Single(p => p.Key == "System.Devices.Aep.IsConnected").Value;
            var strengthkv = args.Properties.Single(d => d.Key == "System.Devices.Aep.SignalStrength");
            var rssi = strengthkv.Value;
            if (rssi == null)
            {
                return;
            }

            int signalStrength = int.Parse(rssi.ToString());
            if (signalStrength < (-80))
            {
                return;
            }

            

            if (!Find(args.Id))
            {
                if (ScanResults.Count > 0)
                {
                    // Matches on the MAC part of the endpoint ID. For a MAC already listed, the
                    // connected text of each ScanArray row with that MAC is refreshed, and the
                    // method returns without adding a duplicate.
                    var t = args.Id.Split('-');
                    if (t.Length == 2)
                    {
                        for (int i = 0; i < ScanResults.Count; i++)
                        {
                            if (t[1] == ScanResults[i].ID)
                            {
                                for (int j = 0; j < ScanArray.GetLength(0); j++)
                                {
                                    if (t[1] == ScanArray[j, 1])
                                        ScanArray[j, 3] = connected.ToString();
                                }
                                return;
                            }
                        }
                    }
                }

                if (args.Name.ToUpper().StartsWith("DELTA-"))
                {
                    ScanResults.Add(new ScanResult(args.Name, args.Id, rssi.ToString(), connected));
                    if (ScanResults.Count > 0 && ScanResults.Count <= ScanArray.GetLength(0))
                    {
                        // ScanArray has 50 rows, so a 51st listed device is kept in ScanResults
                        // only. The columns are 0 name, 1 ID, 2 RSSI and 3 connected as text.
                        ScanArray[ScanResults.Count - 1, 0] = ScanResults[ScanResults.Count-1].Name;
                        ScanArray[ScanResults.Count - 1, 1] = ScanResults[ScanResults.Count - 1].ID;
                        ScanArray[ScanResults.Count - 1, 2] = ScanResults[ScanResults.Count - 1].RSSI;
                        ScanArray[ScanResults.Count - 1, 3] = ScanResults[ScanResults.Count - 1].Connected.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// True only when exactly one listed entry has this ID; zero or two or more matches give
        /// false.
        /// </summary>
        private bool Find(string id)
        {
            var query = this.ScanResults.Where(a => a.ID == id);

            if (query == null) return false;

            return query.Count() == 1;
        }

        #region 辅助方法
        /// <summary>
        ///  byte[]转16进制字符串
        /// </summary>
        private string ByteToHex(byte[] b, bool space = true)
        {
            // A null array gives an empty string. For example, {0x0A, 0xFF} gives "0A FF " with a
            // trailing space, or "0AFF" when space is false.
            if (b == null)
                return "";

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < b.Length; i++)
            {
                builder.Append(b[i].ToString("X2") + (space ? " " : ""));
            }
            return builder.ToString();
        }
        #endregion

        /// <summary>
        /// Only ends the current scan window; the outer loop starts the watcher again after 1 s
        /// unless MainScanLoop is false.
        /// </summary>
        public void Stop()
        {
            ScanFlag = false;
        }


        /// <summary>
        /// Attached by Scan so that OnScanResult has at least one handler; it does nothing.
        /// </summary>
        public void Lb_OnScanResult(object sender, BleScanResultEventArgs e)
        {
        }


        /// <summary>
        /// Sets RxBytes and RxLen again and logs the payload as hex; for example, {0x01, 0xA0}
        /// prints "BLE Rx2:01 A0 ".
        /// </summary>
        public void Lb_OnRev(object sender, BleEventArgs e)
        {
            RxBytes = e.Data;
            RxLen = RxBytes.Length;
            string s = "";
            for (int i = 0; i < RxBytes.Length; i++)
            {
                s += RxBytes[i].ToString("X2") + " ";
            }
            System.Console.WriteLine("BLE Rx2:" + s);
        }
    }
}
