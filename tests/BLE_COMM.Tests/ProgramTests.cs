/*
 * Runs Main end to end against one DELTA device and one HR-7 device, capturing the console.
 * Console.Out is restored in finally so a failing Main does not leave later output going to the
 * StringWriter. The checks cover the listed row, HR-7 staying out, connect code 0, the bytes 01 A2
 * echoed back and the disconnect result.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BLE_COMM.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task Start_lists_the_DELTA_devices_connects_to_the_given_mac_sends_and_disconnects()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                "adapter 00:1a:7d:da:71:13",
                "c8:0f:10:22:33:44|HR-7|false|-50|180D:2A37=Notify",
                "d4:36:39:6f:aa:02|DELTA-1002|false|-70|FFF0:FFF1=Write,FFF4=Notify"
            });
            Windows.Devices.Bluetooth.Air.Load(path);
            var output = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                Assert.Equal(0, await Program.Main(new[] { "d4:36:39:6f:aa:02", "01", "A2" }));
            }
            finally
            {
                System.Console.SetOut(console);
            }
            string printed = output.ToString();
            Assert.Contains("DELTA-1002\td4:36:39:6f:aa:02\t-70\tFalse", printed);
            Assert.DoesNotContain("HR-7", printed);
            Assert.Contains("Connect d4:36:39:6f:aa:02: 0", printed);
            Assert.Contains("BLE Rx2:01 A2", printed);
            Assert.Contains("Disconnect: True", printed);
        }
    }
}
