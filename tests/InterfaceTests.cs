/*
 * Exercises USBInterface and USBApi4 against a hub described by a text file. The constructor
 * writes HubLines to a new temporary file, points the INTERFACE4_HUB environment variable at it
 * and expects Initial to return 0; Dispose calls Clean. Device reads one device's record back from
 * QueryList, so tests can check fields such as instid, shared, presses and resets after a call.
 * The variable and these static calls are process-wide, so the tests depend on the assembly-wide
 * attribute in UtilsTests that turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace USBShareSDKFAQG.Tests
{
    /// <summary>
    /// Jobs 1 to 8 and 10, through the interface4 stand-in with a hub file of each test's own.
    /// </summary>
    public class InterfaceTests : IDisposable
    {
        public const string Host = "127.0.0.1";
        /// <summary>
        /// As the tests read it, each line holds a host, a key number, a bus id, then vid and pid
        /// in hex. A line starting with # is skipped, and text after # is ignored. The usb3 word
        /// keeps the third device out of interface_list_exported_devices but not out of
        /// interface_list_exported_devices2.
        /// </summary>
        public const string HubLines =
            "# test hub\n" +
            "127.0.0.1 1 1-1.1.2.1.5 1ea8 d00c\n" +
            "127.0.0.1 2 1-1.1.2.1.6 163c 5489 # second key\n" +
            "127.0.0.1 17 1-1.1.2.2.5 0781 5581 usb3\n";

        internal static void StartHub(string lines)
        {
            // Each call makes a fresh file, so counters such as presses and instid start from the
            // file's content in every test.
            Environment.SetEnvironmentVariable("INTERFACE4_HUB", UtilsTests.TempFile(lines));
            Assert.Equal(0, USBInterface.Initial());
        }

        public InterfaceTests()
        {
            StartHub(HubLines);
        }

        public void Dispose()
        {
            USBInterface.Clean();
        }

        /// <summary>
        /// Returns null when no device has that bus id. The result is dynamic, so fields like
        /// instid are resolved at run time, and a missing field throws only when it is read.
        /// </summary>
        static dynamic Device(string busid)
        {
            Result list = USBInterface.QueryList(Host);
            Assert.Equal(Result.OK, list.Status);
            foreach (dynamic device in list.dynamicVal.devices)
            {
                if ((string)device.busid == busid)
                    return device;
            }
            return null;
        }

        [Fact]
        public void InitialVersionAndClean()
        {
            Assert.Contains("interface4", USBInterface.DllVersion());
            USBInterface.Clean();
            // After Clean, Initial is expected to give -1 for a hub file that does not exist.
            // Dispose still calls Clean afterwards.
            Environment.SetEnvironmentVariable("INTERFACE4_HUB", Path.Combine(Path.GetTempPath(), "no-such-hub.txt"));
            Assert.Equal(-1, USBInterface.Initial());
        }

        [Fact]
        public void ListsSharedDevices()
        {
            Result list = USBInterface.QueryList(Host);
            Assert.Equal(Result.OK, list.Status);
            Assert.Equal(3, list.dynamicVal.devices.Count);
            // The message carries the raw listing, so a per-device field such as presses appears
            // in it.
            Assert.Contains("\"presses\"", list.Message);

            Result exported = USBApi4.interface_list_exported_devices(Host);
            Assert.Equal(Result.OK, exported.Status);
            // Only the two devices without usb3 are expected, in file order.
            Assert.Equal(new[] { "1-1.1.2.1.5", "1-1.1.2.1.6" }, ((Newtonsoft.Json.Linq.JArray)exported.dynamicVal.devices).Select(d => (string)d["busid"]));
            Result withUsb3 = USBApi4.interface_list_exported_devices2(Host);
            Assert.Equal(3, withUsb3.dynamicVal.devices.Count);
            // 7848 is 0x1ea8, the first line's vid column read as hex.
            Assert.Equal(7848, (int)withUsb3.dynamicVal.devices[0].vid);
        }

        [Fact]
        public void ListingAnUnknownOrEmptyHostFails()
        {
            Assert.Equal("无效的地址", USBInterface.QueryList("").Message);
            Result unknown = USBInterface.QueryList("127.0.0.9");
            Assert.Equal(Result.ERROR, unknown.Status);
            Assert.Null(unknown.dynamicVal);
            Assert.Equal(Result.ERROR, USBApi4.interface_list_exported_devices("127.0.0.9").Status);
        }

        [Fact]
        public void TellsWhetherHubIsOnline()
        {
            Assert.Equal("设备在线", USBInterface.IsOnlineByHost(Host).Message);
            Assert.Equal(Result.OK, USBInterface.IsOnlineByHost2(Host).Status);
            Assert.Equal("设备在线", USBInterface.IsOnlineByHost2(Host).Message);

            Assert.Equal("设备不在线", USBInterface.IsOnlineByHost("127.0.0.9").Message);
            Assert.Equal(Result.ERROR, USBInterface.IsOnlineByHost("127.0.0.9").Status);
            Assert.Equal(Result.ERROR, USBInterface.IsOnlineByHost2("127.0.0.9").Status);
            Assert.Equal("无效的地址", USBInterface.IsOnlineByHost("").Message);
            Assert.Equal("无效的地址", USBInterface.IsOnlineByHost2(null).Message);
        }

        [Fact]
        public void OpensKeyByNumberWithStatusEventsThenCloses()
        {
            USBInterface usb = new USBInterface();
            ManualResetEvent ended = new ManualResetEvent(false);
            string events = "";
            // Collects events as "host busid status;" and releases the wait once a status 1 event
            // arrives.
            usb.OnUsbStatusEvent += (host, busid, status) =>
            {
                events += string.Format("{0} {1} {2};", host, busid, status);
                if (status == 1)
                    ended.Set();
            };

            Result open = usb.OpenUKey("user1", Host, 1);
            Assert.Equal(Result.OK, open.Status);
            // PID 53260 is 0xd00c and VID 7848 is 0x1ea8, taken from the first hub line, which key
            // number 1 selects.
            Assert.StartsWith("已加载设备(未找到设备),PID=53260,VID=7848", open.Message);
            Assert.Equal("53260", open.Data["PID"]);
            Assert.Equal("7848", open.Data["VID"]);
            Assert.Equal(usb.InsID, (int)Device("1-1.1.2.1.5").instid);
            // Checked without waiting, so the status 2 event is expected to have arrived by the
            // time OpenUKey returns.
            Assert.Equal("127.0.0.1 1-1.1.2.1.5 2;", events);

            Assert.Equal("释放成功", usb.CloseUKey().Message);
            // The status 1 event after closing may come later, so the test waits up to 5 seconds
            // for it.
            Assert.True(ended.WaitOne(5000));
            Assert.Equal("127.0.0.1 1-1.1.2.1.5 2;127.0.0.1 1-1.1.2.1.5 1;", events);
            Assert.Equal(0, (int)Device("1-1.1.2.1.5").instid);
        }

        [Fact]
        public void OpenRejectsBadNumberAndAddress()
        {
            USBInterface usb = new USBInterface();
            // Key numbers 0 and 97 are both refused, and so is an empty bus id in the string
            // overload.
            Assert.Equal("无效的编号", usb.OpenUKey("user1", Host, 0).Message);
            Assert.Equal("无效的编号", usb.OpenUKey(Host, 97).Message);
            Assert.Equal("无效的编号", usb.OpenUKey(Host, "").Message);
            Result empty = usb.OpenUKey("", 1);
            Assert.Equal(Result.ERROR, empty.Status);
            Assert.Equal("无效的地址", empty.Message);
        }

        [Fact]
        public void SecondOpenOnSameInstanceIsRefusedWhileAttached()
        {
            USBInterface usb = new USBInterface();
            Assert.Equal(Result.OK, usb.OpenUKey(Host, "1-1.1.2.1.6").Status);
            // One instance holds one key at a time, so a second open is refused until CloseUKey.
            Assert.Equal("已有设备加载", usb.OpenUKey(Host, "1-1.1.2.1.5").Message);
            Assert.Equal(Result.OK, usb.CloseUKey().Status);
        }

        [Fact]
        public void AttachThatFailsAtOnceIsReported()
        {
            USBInterface usb = new USBInterface();
            // "9-9.9" is not in the hub file, so the attach fails at once instead of later through
            // an event.
            Result result = usb.OpenUKey(Host, "9-9.9");
            Assert.Equal(Result.ERROR, result.Status);
            Assert.Equal("加载设备出错", result.Message);
        }

        [Fact]
        public void CloseReleasesKeyOpenedByNumber()
        {
            USBInterface usb = new USBInterface();
            Assert.Equal(Result.OK, usb.OpenUKey(Host, 2).Status);
            Assert.Equal(usb.InsID, (int)Device("1-1.1.2.1.6").instid);
            Result close = usb.CloseUKey();
            Assert.Equal(Result.OK, close.Status);
            // Closing clears the instance's BusID and sets the device's instid back to 0.
            Assert.Equal("", usb.BusID);
            Assert.Equal(0, (int)Device("1-1.1.2.1.6").instid);
        }

        [Fact]
        public void CloseWithNothingAttachedFails()
        {
            Result close = new USBInterface().CloseUKey();
            Assert.Equal(Result.ERROR, close.Status);
            Assert.StartsWith("释放失败", close.Message);
        }

        [Fact]
        public void StopsSharingDevice()
        {
            // After CloseUSBRemote the device's shared field is 0, it leaves the exported list,
            // and opening it by number 1 fails.
            Assert.Equal(Result.OK, USBInterface.CloseUSBRemote(Host, "1-1.1.2.1.5").Status);
            Assert.Equal(0, (int)Device("1-1.1.2.1.5").shared);
            Assert.Single(USBApi4.interface_list_exported_devices(Host).dynamicVal.devices);
            Assert.Equal("加载设备出错", new USBInterface().OpenUKey(Host, 1).Message);

            Assert.Equal(Result.ERROR, USBApi4.interface_unattach_device(Host, "9-9.9").Status);
            Assert.Equal("无效的IP地址", USBInterface.CloseUSBRemote("", "1-1.1.2.1.5").Message);
            Assert.Equal("无效的busid", USBInterface.CloseUSBRemote(Host, "").Message);
        }

        [Fact]
        public void PressesKeyButton()
        {
            USBInterface usb = new USBInterface();
            Assert.Equal("按键成功", usb.ClickKey2(Host, "1-1.1.2.1.6").Message);
            // Each successful press adds one to the device's presses count.
            Assert.Equal(1, (int)Device("1-1.1.2.1.6").presses);
            Assert.Equal("按键失败", usb.ClickKey2(Host, "9-9.9").Message);
            Assert.Equal("按键失败", usb.ClickKey2("127.0.0.9", "1-1.1.2.1.6").Message);
        }

        [Fact]
        public void ResetsHubPort()
        {
            USBInterface usb = new USBInterface();
            // Resets go by key number: 17 is the usb3 line, and 5 matches no line.
            Assert.Equal("重置成功", usb.ResetUSB(Host, 17).Message);
            Assert.Equal(1, (int)Device("1-1.1.2.2.5").resets);
            Assert.Equal("重置失败", usb.ResetUSB(Host, 5).Message);
            Assert.Equal(Result.ERROR, usb.ResetUSB("127.0.0.9", 17).Status);
        }

        [Fact]
        public void TellsLocalAddresses()
        {
            // Takes this machine's first IPv4 address. The test needs at least one, since First
            // throws otherwise.
            IPAddress local = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            Assert.True(USBInterface.IsLocalIP(local.ToString()));
            Assert.False(USBInterface.IsLocalIP("256.0.0.1"));

            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            // Formats the MAC as dash-separated uppercase hex pairs. The assertions expect
            // surrounding spaces to be trimmed, lower case to match and null to give false.
            string mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            Assert.True(USBInterface.IsLocalMacAddress(" " + mac + " "));
            Assert.True(USBInterface.IsLocalMacAddress(mac.ToLower()));
            Assert.False(USBInterface.IsLocalMacAddress(null));
        }
    }
}
