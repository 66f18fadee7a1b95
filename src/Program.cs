/*
 * Main awaits one scan cycle through a TaskCompletionSource that the scan result handler
 * completes, prints the rows of the scan table, then connects, writes the hex arguments and
 * disconnects. It returns 0, or 1 when no device is listed or Connect answers anything but 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BLE_COMM
{
    /// <summary>
    /// BLE_COMM [mac] [hex byte ...]: scans once, lists the DELTA- devices, connects to the given
    /// MAC (else the first listed device), sends the bytes and disconnects.
    /// </summary>
    static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var ble = new Class_BLE();
            var scanned = new TaskCompletionSource<int>();
            ble.OnScanResult += (sender, e) =>
            {
                // The first result ends the scan loop and releases the await below; TrySetResult
                // ignores any later cycle.
                ble.MainScanLoop = false;
                scanned.TrySetResult(e.ScanResults.Count);
            };
            ble.Scan();
            int count = await scanned.Task;
            // Capping by the table's first dimension keeps a larger result count from indexing
            // past the rows.
            for (int i = 0; i < count && i < ble.ScanArray.GetLength(0); i++)
                System.Console.WriteLine(ble.ScanArray[i, 0] + "\t" + ble.ScanArray[i, 1] + "\t" + ble.ScanArray[i, 2] + "\t" + ble.ScanArray[i, 3]);

            // Row 0's MAC column stays null when nothing was listed.
            string mac = args.Length > 0 ? args[0] : ble.ScanArray[0, 1];
            if (mac == null)
            {
                System.Console.WriteLine("No DELTA- device found");
                return 1;
            }
            int code = await ble.Connect(mac);
            System.Console.WriteLine("Connect " + mac + ": " + code);
            if (code != 0)
            {
                System.Console.WriteLine("Connect failed");
                return 1;
            }

            // Each argument after the MAC is parsed as hex, so "A2" gives 0xA2; a non-hex argument
            // throws FormatException.
            byte[] data = args.Skip(1).Select(b => Convert.ToByte(b, 16)).ToArray();
            ble.CMD_TX(data, data.Length);
            await Task.Delay(500);
            System.Console.WriteLine("Disconnect: " + await ble.DisconnectDeviceAsync(ble.Device));
            return 0;
        }
    }
}
