using System.Management;

namespace USBShareSDKFAQG.Utils
{
    /// <summary>
    /// Looks up local USB devices through WMI (Win32_PnPEntity).
    /// </summary>
    public class UsbBaseWMI
    {
        /// <summary>
        /// True when a Plug and Play device with this VID and PID is present. Any failure,
        /// including a platform without WMI, gives false.
        /// </summary>
        public static bool hasDevice(int pid, int vid)
        {
            try
            {
                string id = string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity"))
                {
                    foreach (ManagementObject entity in searcher.Get())
                    {
                        string deviceId = entity["PNPDeviceID"] as string;
                        if (deviceId != null && deviceId.ToUpper().Contains(id))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
