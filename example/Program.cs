/*
 * Runs the SDK once against a hub address and a server URL from the command line, printing each
 * call's status and message. The terminal web service and the notice receiver share that server,
 * with the receiver at the path mq under it. The calls run in this order: hub queries first, then
 * one instance opens, presses and closes a key while its status events are printed, then the
 * terminal list, then platform Init, login and query, and Clean last.
 */
using System;
using USBShareSDKFAQG;

namespace Example
{
    /// <summary>
    /// Uses the SDK against a hub and a server: Example.exe HUB_ADDRESS SERVER_URL
    /// </summary>
    class Program
    {
        static void Print(string what, Result result)
        {
            Console.WriteLine("{0}: Status={1} Message={2}", what, result.Status, result.Message);
        }

        static void Main(string[] args)
        {
            string hub = args[0];
            string server = args[1].TrimEnd('/') + "/";
            USBServer.WebHost = server;
            USBInterface.MQServerHost = server + "mq";

            Console.WriteLine("Initial: " + USBInterface.Initial());
            Console.WriteLine("DllVersion: " + USBInterface.DllVersion());
            Print("IsOnlineByHost", USBInterface.IsOnlineByHost(hub));
            Result devices = USBApi4.interface_list_exported_devices(hub);
            Print("Exported devices", devices);
            Console.WriteLine(devices.dynamicVal);

            // Reported early: it returns at once and posts on a thread of its own.
            USBServer.SetTerminalOnLine("T2", hub, 1);

            USBInterface usb = new USBInterface();
            usb.OnUsbStatusEvent += (host, busid, status) => Console.WriteLine("Status event: {0} {1} {2}", host, busid, status);
            Print("OpenUKey", usb.OpenUKey("u1", hub, 1));
            // Passes the host and bus id that the instance holds after OpenUKey, so the press goes
            // to the key just opened.
            Print("ClickKey2", usb.ClickKey2(usb.Host, usb.BusID));
            Print("CloseUKey", usb.CloseUKey());

            Result terminals = USBServer.QueryTerminalList();
            Print("QueryTerminalList", terminals);
            Console.WriteLine(terminals.dynamicVal);

            PlatformApi.Init("{\"host\":\"" + server.TrimEnd('/') + "\",\"user_key\":\"demo-key\",\"user_password\":\"demo-secret\"}");
            Print("Login", PlatformApi.Login("alice", "alice-pw"));
            Print("QueryList", PlatformApi.QueryList("", hub, "", "u1"));

            USBInterface.Clean();
        }
    }
}
