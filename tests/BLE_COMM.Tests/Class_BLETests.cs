/*
 * Tests Class_BLE against devices files that each test loads through Air, which replaces the
 * shared static Air.Current, so tests must not run in parallel. Scan tests wait for ScanFlag, call
 * Stop and take the count that OnScanResult reported. Other tests start from a connected instance
 * and check what reached the peripheral.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLE_COMM.Tests
{
    public class Class_BLETests
    {
        private const string Mac = "d4:36:39:6f:aa:01";

        /// <summary>
        /// Loads the lines as the current air before constructing Class_BLE.
        /// </summary>
        private static Class_BLE Air(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Windows.Devices.Bluetooth.Air.Load(path);
            return new Class_BLE();
        }

        private static Class_BLE Connected()
        {
            // The 180A service comes before FFF0 and has its own Notify characteristic, and
            // Connect gets the MAC in upper case while the peripheral stores it in lower case.
            var ble = Air("adapter 00:1a:7d:da:71:13", Mac + "|DELTA-1001|false|-60|180A:2A29=Notify;FFF0:FFF1=Write,FFF4=Notify");
            Assert.Equal(0, ble.Connect(Mac.ToUpper()).Result);
            return ble;
        }

        private static int NextCycle(Class_BLE ble, BlockingCollection<int> results)
        {
            // ScanFlag must turn true within 5 s, and Stop must then make OnScanResult deliver a
            // count within 1 s.
            Assert.True(SpinWait.SpinUntil(() => ble.ScanFlag, 5000));
            ble.Stop();
            Assert.True(results.TryTake(out int count, 1000), "Stop() did not end the cycle");
            return count;
        }

        [Fact]
        public async Task Scan_lists_strong_DELTA_devices_once_and_refreshes_their_columns()
        {
            // Only aa:01 and aa:02 should be listed: aa:03 reads -81 dBm, aa:04 has another
            // prefix, aa:05 has no name and aa:06 has no signal strength. aa:01's later -55 must
            // replace its first -80, and aa:02 checks the prefix in lower case.
            var ble = Air("adapter 00:1a:7d:da:71:13",
                Mac + "|DELTA-1001|false|-80 _ -55|FFF0:FFF1=Write,FFF4=Notify",
                "d4:36:39:6f:aa:02|delta-1002|true|-60|FFF0:FFF1=Write,FFF4=Notify",
                "d4:36:39:6f:aa:03|DELTA-1003|false|-81|FFF0:FFF1=Write,FFF4=Notify",
                "d4:36:39:6f:aa:04|HR-7|false|-40|180D:2A37=Notify",
                "d4:36:39:6f:aa:05||false|-40|FFF0:FFF1=Write,FFF4=Notify",
                "d4:36:39:6f:aa:06|DELTA-1006|false||FFF0:FFF1=Write,FFF4=Notify");
            var results = new BlockingCollection<int>();
            ble.OnScanResult += (sender, e) => results.Add(e.ScanResults.Count);
            ble.Scan();
            try
            {
                Assert.Equal(2, NextCycle(ble, results));
                Assert.Equal(new[] { Mac, "d4:36:39:6f:aa:02" }, ble.ScanResults.Select(r => r.Mac));
                // Columns are name, MAC, RSSI and connected flag, all as strings.
                Assert.Equal(new[] { "DELTA-1001", Mac, "-55", "False" }, Row(ble, 0));
                Assert.Equal(new[] { "delta-1002", "d4:36:39:6f:aa:02", "-60", "True" }, Row(ble, 1));
                Assert.Null(ble.ScanArray[2, 0]);

                // Connecting marks the peripheral connected, so the next cycle's row 0 reads True
                // while the list stays at two.
                Assert.Equal(0, await ble.Connect(Mac));
                Assert.Equal(2, NextCycle(ble, results));
                Assert.Equal("True", ble.ScanArray[0, 3]);
                Assert.Null(ble.ScanArray[2, 0]);
            }
            finally
            {
                // Runs even when an assertion fails, so the scan loop does not keep running into
                // later tests.
                ble.MainScanLoop = false;
            }
        }

        private static string[] Row(Class_BLE ble, int row)
        {
            return Enumerable.Range(0, 4).Select(column => ble.ScanArray[row, column]).ToArray();
        }

        [Fact]
        public async Task Connect_answers_0_for_a_device_in_the_air_minus_2_for_an_absent_one_and_minus_1_without_adapter()
        {
            var ble = Connected();
            // -1 comes from a file with no adapter line, where GetDefaultAsync returns null.
            Assert.Equal(-2, await ble.Connect("11:22:33:44:55:66"));
            Assert.Equal(-1, await Air(Mac + "|DELTA-1001|false|-60|FFF0:FFF1=Write,FFF4=Notify").Connect(Mac));
        }

        [Fact]
        public void CMD_TX_writes_the_first_len_bytes_to_FFF1_and_survives_a_device_out_of_range()
        {
            var ble = Connected();
            // Only len bytes go out: 3 of the 4 give 01 A2 7F.
            ble.CMD_TX(new byte[] { 0x01, 0xA2, 0x7F, 0x55 }, 3);
            Assert.Equal(new[] { new byte[] { 0x01, 0xA2, 0x7F } }, Device().Written);

            // With the device gone, WriteValueAsync fails; the test passes only if CMD_TX does not
            // throw.
            Windows.Devices.Bluetooth.Air.Current.Peripherals.Clear();
            ble.CMD_TX(new byte[] { 0x02 }, 1);
        }

        [Fact]
        public void Notifications_reach_RxBytes_and_OnRev()
        {
            var ble = Connected();
            byte[] heard = null;
            ble.OnRev += (sender, e) => heard = e.Data;
            // The stub notifies each write back on its service's Notify characteristic, so the
            // sent bytes return here.
            ble.CMD_TX(new byte[] { 0x01, 0xA2 }, 2);
            Assert.Equal(new byte[] { 0x01, 0xA2 }, ble.RxBytes);
            Assert.Equal(2, ble.RxLen);
            Assert.Equal(new byte[] { 0x01, 0xA2 }, heard);
        }

        [Fact]
        public async Task After_disconnect_nothing_is_written()
        {
            var ble = Connected();
            Assert.True(ble.DisConnect());
            ble.CMD_TX(new byte[] { 0x01 }, 1);
            Assert.Empty(Device().Written);
            Assert.False(Device().Connected);
            // A null device answers false.
            Assert.False(await ble.DisconnectDeviceAsync(null));
        }

        private static Peripheral Device()
        {
            return Windows.Devices.Bluetooth.Air.Current.Peripherals.Single(p => p.Mac == Mac);
        }
    }
}
