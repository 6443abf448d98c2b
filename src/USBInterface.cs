/*
 * Wraps a native USB-sharing library (USBApi4) so that a remote USB device, named by host and bus
 * id, can be attached to this machine, detached, pressed, reset and checked for online and port
 * status, with each outcome reported as a Result. Slot numbers 1–96 are turned into bus ids
 * through a static table that Initial fills, so Initial must run before the slot-based OpenUKey
 * overloads. An instance remembers the host, bus id and native instance id of its last attach, and
 * CloseUKey relies on that state. Native calls that return text hand back a pointer, which is read
 * as ANSI, logged and then released through interface_freestring. Opens that succeed and close
 * attempts that reach the native call also send a signed HTTP notification on a background thread
 * when MQServerHost is set.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using USBShareSDKFAQG.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace USBShareSDKFAQG {
    public class USBInterface {
        /// <summary>
        /// Status values come from OpenUKey's worker thread: 2 is raised just before the native
        /// attach and 1 just after it. Handlers therefore run on that worker thread, not on the
        /// caller's.
        /// </summary>
        public delegate void UsbStatusEvent(string host, string busid, int status);

        /// <summary>
        /// This lock is static and starts signalled, so only one OpenUKey across all instances can
        /// be between taking a native instance id and finishing its attach wait at any time.
        /// </summary>
        static AutoResetEvent m_lock = new AutoResetEvent(true);
        /// <summary>
        /// The event and the thread live only for a single attach. While m_atachThread is non-null,
        /// OpenUKey refuses to start a second attach on this instance.
        /// </summary>
        private AutoResetEvent m_atachEvent = null;
        private Thread m_atachThread = null;

        private string m_host = "";
        private string m_busid = "";
        /// <summary>
        /// PID and VID of the attached device are reset to 0 when an open starts and when a close
        /// succeeds, and are set only once the native library reports both values as non-zero.
        /// </summary>
        private int m_pid = 0;
        private int m_vid = 0;
        /// <summary>
        /// Native instance id. OpenUKey replaces it with interface_get_free_instid, and the
        /// device-info poll and CloseUKey's detach both use it. Until the first open it is 1.
        /// </summary>
        private int m_insid = 1;

        //用于MQ的字段
        public static string MQServerHost = "";

        /// <summary>
        /// Static map from slot number (1–96) to bus id string. It is shared by all instances and
        /// filled once by Initial.
        /// </summary>
        private static Dictionary<int, string> m_busids = new Dictionary<int, string>();

        /// <summary>
        /// Static, so the user id from the most recent three-argument OpenUKey is the one every
        /// later MQ notification carries, whichever instance sends it.
        /// </summary>
        static string m_userId = "";
        /// <summary>
        /// USB状态变化事件
        /// </summary>
        public event UsbStatusEvent OnUsbStatusEvent;

        /// <summary>
        /// busid
        /// </summary>
        public string BusID { get { return m_busid; } }

        /// <summary>
        /// host
        /// </summary>
        public string Host { get { return m_host; } }

        /// <summary>
        /// insid
        /// </summary>
        public int InsID { get { return m_insid; } }

        /// <summary>
        /// 初始化
        /// </summary>
        public static int Initial() {
            // The log directory is set first so that every later DebugLog.Out writes under the
            // configured log folder.
            DebugLog.LogPath = ConfigObject.LogFilePath;
            // The Count check makes repeat calls safe: without it, a second Initial would throw
            // when Dictionary.Add meets a key that already exists.
            if (m_busids.Count == 0)
            {
                m_busids.Add(1,"1-1.1.2.1.5");
                m_busids.Add(2, "1-1.1.2.1.6");
                m_busids.Add(3, "1-1.1.2.1.7");
                m_busids.Add(4, "1-1.1.2.1.4");
                m_busids.Add(5, "1-1.1.2.1.3");
                m_busids.Add(6, "1-1.1.2.1.2.5");
                m_busids.Add(7, "1-1.1.2.1.2.6");
                m_busids.Add(8, "1-1.1.2.1.2.7");
                m_busids.Add(9, "1-1.1.2.1.2.4");
                m_busids.Add(10, "1-1.1.2.1.2.3");
                m_busids.Add(11, "1-1.1.2.1.2.2");
                m_busids.Add(12, "1-1.1.2.1.2.1");
                m_busids.Add(13, "1-1.1.2.1.1.4");
                m_busids.Add(14, "1-1.1.2.1.1.3");
                m_busids.Add(15, "1-1.1.2.1.1.2");
                m_busids.Add(16, "1-1.1.2.1.1.1");
                m_busids.Add(17, "1-1.1.2.2.5");
                m_busids.Add(18, "1-1.1.2.2.6");
                m_busids.Add(19, "1-1.1.2.2.7");
                m_busids.Add(20, "1-1.1.2.2.4");
                m_busids.Add(21, "1-1.1.2.2.3");
                m_busids.Add(22, "1-1.1.2.2.2.5");
                m_busids.Add(23, "1-1.1.2.2.2.6");
                m_busids.Add(24, "1-1.1.2.2.2.7");
                m_busids.Add(25, "1-1.1.2.2.2.4");
                m_busids.Add(26, "1-1.1.2.2.2.3");
                m_busids.Add(27, "1-1.1.2.2.2.2");
                m_busids.Add(28, "1-1.1.2.2.2.1");
                m_busids.Add(29, "1-1.1.2.2.1.4");
                m_busids.Add(30, "1-1.1.2.2.1.3");
                m_busids.Add(31, "1-1.1.2.2.1.2");
                m_busids.Add(32, "1-1.1.2.2.1.1");
                m_busids.Add(33, "1-1.1.2.3.5");
                m_busids.Add(34, "1-1.1.2.3.6");
                m_busids.Add(35, "1-1.1.2.3.7");
                m_busids.Add(36, "1-1.1.2.3.4");
                m_busids.Add(37, "1-1.1.2.3.3");
                m_busids.Add(38, "1-1.1.2.3.2.5");
                m_busids.Add(39, "1-1.1.2.3.2.6");
                m_busids.Add(40, "1-1.1.2.3.2.7");
                m_busids.Add(41, "1-1.1.2.3.2.4");
                m_busids.Add(42, "1-1.1.2.3.2.3");
                m_busids.Add(43, "1-1.1.2.3.2.2");
                m_busids.Add(44, "1-1.1.2.3.2.1");
                m_busids.Add(45, "1-1.1.2.3.1.4");
                m_busids.Add(46, "1-1.1.2.3.1.3");
                m_busids.Add(47, "1-1.1.2.3.1.2");
                m_busids.Add(48, "1-1.1.2.3.1.1");
                m_busids.Add(49, "1-1.1.2.4.5");
                m_busids.Add(50, "1-1.1.2.4.6");
                m_busids.Add(51, "1-1.1.2.4.7");
                m_busids.Add(52, "1-1.1.2.4.4");
                m_busids.Add(53, "1-1.1.2.4.3");
                m_busids.Add(54, "1-1.1.2.4.2.5");
                m_busids.Add(55, "1-1.1.2.4.2.6");
                m_busids.Add(56, "1-1.1.2.4.2.7");
                m_busids.Add(57, "1-1.1.2.4.2.4");
                m_busids.Add(58, "1-1.1.2.4.2.3");
                m_busids.Add(59, "1-1.1.2.4.2.2");
                m_busids.Add(60, "1-1.1.2.4.2.1");
                m_busids.Add(61, "1-1.1.2.4.1.4");
                m_busids.Add(62, "1-1.1.2.4.1.3");
                m_busids.Add(63, "1-1.1.2.4.1.2");
                m_busids.Add(64, "1-1.1.2.4.1.1");
                m_busids.Add(65, "1-1.1.2.5.5");
                m_busids.Add(66, "1-1.1.2.5.6");
                m_busids.Add(67, "1-1.1.2.5.7");
                m_busids.Add(68, "1-1.1.2.5.4");
                m_busids.Add(69, "1-1.1.2.5.3");
                m_busids.Add(70, "1-1.1.2.5.2.5");
                m_busids.Add(71, "1-1.1.2.5.2.6");
                m_busids.Add(72, "1-1.1.2.5.2.7");
                m_busids.Add(73, "1-1.1.2.5.2.4");
                m_busids.Add(74, "1-1.1.2.5.2.3");
                m_busids.Add(75, "1-1.1.2.5.2.2");
                m_busids.Add(76, "1-1.1.2.5.2.1");
                m_busids.Add(77, "1-1.1.2.5.1.4");
                m_busids.Add(78, "1-1.1.2.5.1.3");
                m_busids.Add(79, "1-1.1.2.5.1.2");
                m_busids.Add(80, "1-1.1.2.5.1.1");
                m_busids.Add(81, "1-1.1.2.6.5");
                m_busids.Add(82, "1-1.1.2.6.6");
                m_busids.Add(83, "1-1.1.2.6.7");
                m_busids.Add(84, "1-1.1.2.6.4");
                m_busids.Add(85, "1-1.1.2.6.3");
                m_busids.Add(86, "1-1.1.2.6.2.5");
                m_busids.Add(87, "1-1.1.2.6.2.6");
                m_busids.Add(88, "1-1.1.2.6.2.7");
                m_busids.Add(89, "1-1.1.2.6.2.4");
                m_busids.Add(90, "1-1.1.2.6.2.3");
                m_busids.Add(91, "1-1.1.2.6.2.2");
                m_busids.Add(92, "1-1.1.2.6.2.1");
                m_busids.Add(93, "1-1.1.2.6.1.4");
                m_busids.Add(94, "1-1.1.2.6.1.3");
                m_busids.Add(95, "1-1.1.2.6.1.2");
                m_busids.Add(96, "1-1.1.2.6.1.1");

            }
            // Returns the native library's init code unchanged, and it does so even when the table
            // was already filled.
            return USBApi4.interface_init();
        }

        /// <summary>
        /// 清理
        /// </summary>
        public static void Clean() {
            USBApi4.interface_clean();
        }

        /// <param name="index"></param>
        /// <returns></returns>
        private static string QueryBusID(int index) {
            // An unknown slot gives an empty string, which the OpenUKey overloads treat as an
            // invalid number.
            if (m_busids.ContainsKey(index)) {
                return m_busids[index];
            }
            return "";
        }
        /// <summary>
        /// Reverse lookup that returns the first slot whose bus id equals the argument, or -1. For
        /// example, "1-1.1.2.1.5" gives 1.
        /// </summary>
        private int QueryUsbIndex(string busid)
        {
            if (m_busids.ContainsValue(busid)) {
                foreach (var item in m_busids) {
                    if (item.Value.Equals(busid))
                        return item.Key;
                }
            }
            return -1;
        }

       

     

        /// <param name="pid"></param>
        /// <param name="vid"></param>
        /// <returns></returns>
        private string GetDeviceName(int pid, int vid) {
            // Returns a fixed label for three known PID/VID pairs and an empty string for any
            // other pair. Its only use is in the success message of OpenUKey.
            var name = "";
            if (pid == 0xD00C && vid == 0x1EA8) {
                name = "文鼎创";
            } else if (pid == 0x5489 && vid == 0x163C) {
                name = "握奇";
            } else if (pid == 0x70B && vid == 0x163C) {
                name = "招行";
            }
            return name;
        }

        /// <summary>
        /// 结束一个程序
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        private static int KillProcessByName(string processName) {
            return USBApi4.KillProcessByName(processName);
        }


        /// <summary>
        /// 查询dll版本
        /// </summary>
        public static string DllVersion() {
            // The native call writes into a 200-character buffer, and the text is returned as it
            // stands.
            StringBuilder version = new StringBuilder(200);
            USBApi4.interface_version(version);
            return version.ToString();
        }
        private static string PortStatus()
        {
            // The native call fills up to 128 characters. Each character is then turned into '0'
            // if it is NUL and '1' otherwise, so the result is a bit string of the same length as
            // the builder.
            StringBuilder status = new StringBuilder(128 + 1);
            USBApi4.interface_port_status(status, 128);
            string portBits = "";
            for (int i = 0; i < status.Length; i++)
            {
                if (status[i] == '\0')
                {
                    portBits += "0";
                }
                else
                {
                    portBits += "1";
                }
            }
            return portBits;
        }

        /// <summary>
        /// 加载指定Key对应的设备
        /// </summary>
        /// <param name="keyindex"></param>
        public Result OpenUKey(string userId, string devip, int keyindex) {
            Result ret = new Result();
            string busid = QueryBusID(keyindex);

            // The user id is stored before validation, so even a call that is rejected changes the
            // user id used by later notifications.
            m_userId = userId;
            // The range check and the table lookup are both needed. If Initial has not run, the
            // table is empty and every index fails here, even inside 1–96.
            if (keyindex < 1 || keyindex > 96 || string.IsNullOrEmpty(busid)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的编号";
                return ret;
            }
            ret = OpenUKey(devip, busid);
            // The notification carries the slot number as text, not the bus id.
            if(ret.Status== Result.OK)
                UploadMQ(devip, keyindex.ToString());//通知队列

            return ret;
        }

        /// <summary>
        /// 加载指定Key对应的设备
        /// </summary>
        /// <param name="keyindex"></param>
        public Result OpenUKey(string devip, int keyindex) {
            Result ret = new Result();
            string busid = QueryBusID(keyindex);

            // Same as the overload above except that m_userId is left alone, so notifications use
            // whatever user id was last stored.
            if (keyindex < 1 || keyindex > 96 || string.IsNullOrEmpty(busid)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的编号";
                return ret;
            }
            ret = OpenUKey(devip, busid);
            if (ret.Status == Result.OK)
                UploadMQ(devip, keyindex.ToString());//通知队列

            return ret;
        }

        /// <summary>
        /// 加载设备
        /// </summary>
        /// <param name="busid"></param>
        public Result OpenUKey(string devip, string busid) {
            // The instance state is overwritten before any validation. A rejected call therefore
            // still changes Host and BusID and clears PID/VID.
            m_pid = 0;
            m_vid = 0;

            m_host = devip;
            Result ret = new Result();
            m_busid = busid;
            int pid = 0;
            int vid = 0;
            StringBuilder devpath = new StringBuilder(255);

            DebugLog.Out("OpenUSB:host=" + devip + ",busid=" + busid);


            ret.Status = Result.ERROR;
            ret.Message = "";

            if (string.IsNullOrEmpty(devip)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的地址";
                return ret;
            }

            if (string.IsNullOrEmpty(busid)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的编号";
                return ret;
            }

            //没有加载完成，返回不允许关闭..
            if (m_atachThread != null) {
                ret.Status = Result.ERROR;
                ret.Message = "已有设备加载";
                return ret;
            }
            // The free instance id is taken under the static lock, so two instances attaching at
            // once cannot be handed the same id.
            m_insid = 0;
            m_lock.WaitOne();
            m_insid = USBApi4.interface_get_free_instid();
            m_atachEvent = new AutoResetEvent(false);
            // The worker raises status 2, waits 100 ms, runs the native attach, raises status 1
            // and signals m_atachEvent. Exceptions from the attach are logged and do not stop the
            // rest of those steps.
            m_atachThread = new Thread(() => {
                //执行加载
                IntPtr pret = IntPtr.Zero;
                int len = 0;

                if (OnUsbStatusEvent != null) {
                    OnUsbStatusEvent(devip, busid, 2);
                }
                string insid = m_insid.ToString();
               


                try {
                    Thread.Sleep(100);
                    USBApi4.interface_attach_device(devip, busid, insid, ref pret, ref len);

                    var retStr = Marshal.PtrToStringAnsi(pret);
                    DebugLog.Out("USBApi4.interface_attach_device:" + busid + retStr);
                    // The string pointer is released only after it has been copied into a managed
                    // string.
                    USBApi4.interface_freestring(pret);
                } catch (Exception et) {
                    DebugLog.Out("interface_attach_device Exception：" + et.Message);
                }

                if (OnUsbStatusEvent != null) {
                    OnUsbStatusEvent(devip, busid, 1);
                }
                try {
                    if (m_atachEvent != null) {
                        m_atachEvent.Set();
                    }

                } catch (SystemException e) {
                    DebugLog.Out("set AtachEvent Set Exception：" + e.Message);
                }
                // Clearing the field here is what lets a later OpenUKey on this instance start.
                m_atachThread = null;
            });
            m_atachThread.Start();//启动线程

            //这里等待线程退出最多2秒
            if (m_atachEvent.WaitOne(2000)) {
                ret.Status = Result.ERROR;
                ret.Message = "加载设备出错";
                DebugLog.Out("");
                m_lock.Set();
                m_atachEvent.Close();
                m_atachEvent = null;
                return ret;
            }
            m_lock.Set();
            if (m_atachEvent != null) {
                try {
                    lock (m_atachEvent) {
                        m_atachEvent.Close();
                        m_atachEvent = null;
                    }
                } catch (SystemException e) {
                    DebugLog.Out("set AtachEvent Close Exception：" + e.Message);
                }
            }
            // Polls device info up to 10 times, 200 ms apart (about 2 s in all), until the native
            // library reports both PID and VID as non-zero.
            for (int i = 0; i < 10; i++) {
                pid = 0;
                vid = 0;
                devpath = new StringBuilder(255);
                USBApi4.interface_device_info(m_insid, ref pid, ref vid, devpath);
                if (pid > 0 && vid > 0) {
                    m_pid = pid;
                    m_vid = vid;
                    break;
                }
                Thread.Sleep(200);
            }
            // The result is OK once the native side reports a PID/VID, even if the WMI check below
            // never finds the device. In that case only the message changes.
            if (pid > 0 && vid > 0) {
                ret.Status = Result.OK;
                ret.Message = string.Format("已加载设备,PID={0},VID={1},devpath={2}", pid, vid, devpath.ToString());
                for (int i = 0; i < 10; i++) {
                    // Up to 10 WMI checks, 300 ms apart. The loop stops at the first hit. A miss
                    // on every try leaves the "not found" message and adds about 3 s to the call.
                    if (UsbBaseWMI.hasDevice(pid, vid)) {
                        ret.Message = string.Format("加载设备成功,{0}{1} PID={2},VID={3},devpath={4}", m_insid, GetDeviceName(pid, vid), pid, vid, devpath.ToString());
                        break;
                    } else {
                        ret.Message = string.Format("已加载设备(未找到设备),PID={0},VID={1},devpath={2}", pid, vid, devpath.ToString());
                    }
                    Thread.Sleep(300);
                }
                // PID and VID are added to Data only on the OK path, as decimal strings.
                ret.Data.Add("PID", pid.ToString());
                ret.Data.Add("VID", vid.ToString());
            } else {
                ret.Status = Result.ERROR;
                ret.Message = "加载设备失败(没找到本地设备)";
            }
            DebugLog.Out("OpenUSB2 ret.Message=:" + ret.Message);
            return ret;
        }

        /// <summary>
        /// 卸载设备
        /// </summary>
        public Result CloseUKey() {
            DebugLog.Out("CloseUKey:" + m_host + "," + m_busid.ToString());

            Result ret = new Result();
            ret.Status = Result.ERROR;
            ret.Message = "";
            
            IntPtr pRe = IntPtr.Zero;
            int len=0;
            // Detaches by instance id, not by bus id, so it acts on whatever attach this instance
            // performed last.
            var nativeRet = USBApi4.interface_detach_port(m_insid.ToString(), ref pRe, ref len);
            var retstr = Marshal.PtrToStringAnsi(pRe);
            DebugLog.Out("USBApi4.interface_detach_port:" + m_busid+"    "+ retstr);
            USBApi4.interface_freestring(pRe);

         
            // A non-zero native return stops here without parsing the JSON reply. The reply text
            // is still put into the message.
            if (nativeRet != 0)
            {
                ret.Status = Result.ERROR;
                ret.Message = "释放失败：" + retstr;
                DebugLog.Out("释放失败：" + retstr);
                // A "-1" notification is sent on every path that reaches the native call, whether
                // the close succeeds or fails.
                UploadMQ(m_host, "-1");
                return ret;
            }
            // There is no catch in this method, so a reply that is not JSON, or that has no
            // numeric status field, throws out to the caller.
            dynamic json = JsonConvert.DeserializeObject(retstr);
            
            int code = json.status;

            // Only status 0 clears the bus id and PID/VID. m_host is kept either way.
            if (code == 0)
            {
                m_busid = "";
                m_pid = 0;
                m_vid = 0;
                ret.Status = Result.OK;
                ret.Message = "释放成功";
                DebugLog.Out("释放成功");
                // On success the 1-second pause comes before the notification, so the notification
                // is sent at least a second after the detach.
                Thread.Sleep(1000);
                UploadMQ(m_host, "-1");
            }
            else
            {
                ret.Status = Result.ERROR;
                ret.Message = "释放失败"+retstr;
                DebugLog.Out("释放失败2:retcode="+ code.ToString());
                UploadMQ(m_host, "-1");
            }
            return ret;
        }

        /// <summary>
        /// 释放USB设备
        /// </summary>
        /// <param name="busid">1-1</param>
        /// <returns></returns>
        public static Result CloseUSBRemote(string host, string busid) {
            Result ret = new Result();
            ret.Status = Result.OK;
            ret.Message = "释放成功";

            if (string.IsNullOrEmpty(host)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的IP地址";
                return ret;
            }

            if (string.IsNullOrEmpty(busid)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的busid";
                return ret;
            }

            // Whatever the native call returns replaces the default OK result, including its
            // status and message.
            ret = USBApi4.interface_unattach_device(host, busid);
            return ret;
        }

        /// <summary>
        /// USB按键
        /// </summary>
        /// <returns></returns>
        public Result ClickKey2(string host, string busid) {
            DebugLog.Out("ClickKey2:" + host + "," + busid);
            Result ret = new Result();
            ret.Status = Result.ERROR;
            ret.Message = "";
            IntPtr pRe = IntPtr.Zero;
            int len = 0;
            try {
                // Works on the host and bus id given as arguments, not on the instance's own
                // m_host and m_busid.
                int nativeRet = USBApi4.interface_epress_device(host, busid, ref pRe, ref len);
                string str = Marshal.PtrToStringAnsi(pRe);
                DebugLog.Out("USBApi4.interface_epress_device:" + str);
                USBApi4.interface_freestring(pRe);
              
                // The call counts as successful only when the native return is 0 and the JSON
                // status is also 0.
                if (nativeRet != 0)
                {
                    ret.Status = Result.ERROR;
                    ret.Message = "按键失败";
                    DebugLog.Out("按键失败2,code="+ nativeRet.ToString());
                    return ret;
                }
                // Any exception, including a reply that is not JSON, is logged and leaves the
                // result at ERROR with an empty message.
                dynamic json = JsonConvert.DeserializeObject(str);

                int code = json.status;
                if (code == 0)
                {
                    ret.Status = Result.OK;
                    ret.Message = "按键成功";
                    DebugLog.Out("按键成功");
                }
                else
                {
                    ret.Status = Result.ERROR;
                    ret.Message = "按键失败";                  
                    DebugLog.Out("按键失败2:retcode=" + code.ToString());
                }

            } catch (Exception e) {
                DebugLog.Out("ClickKey2 Exception：" + e.Message);
            }
            return ret;
        }

       

        public Result ResetUSB(string host,int index)
        {
            DebugLog.Out("ClickKey2:" + host + "," + index.ToString());
            Result ret = new Result();
            ret.Status = Result.ERROR;
            ret.Message = "";
            IntPtr pRe = IntPtr.Zero;
            int len = 0;
            try
            {

                // Identifies the device by numeric index rather than by bus id, and the reply is
                // handled the same way as in ClickKey2.
                int nativeRet = USBApi4.interface_reset_device(host, index, ref pRe, ref len);
                string str = Marshal.PtrToStringAnsi(pRe);
                DebugLog.Out("USBApi4.interface_reset_device:" + str);
                USBApi4.interface_freestring(pRe);
               
                // A non-zero native return ends the call before the JSON is parsed. A parse
                // failure is caught below and leaves ERROR with an empty message.
                if (nativeRet != 0)
                {
                    ret.Status = Result.ERROR;
                    ret.Message = "重置失败";
                    DebugLog.Out("重置失败2,code=" + nativeRet.ToString());
                    return ret;
                }
                dynamic json = JsonConvert.DeserializeObject(str);
                int code = json.status;
                if (code == 0)
                {
                    ret.Status = Result.OK;
                    ret.Message = "重置成功";
                    DebugLog.Out("重置成功");
                }
                else
                {
                    ret.Status = Result.ERROR;
                    ret.Message = "重置失败";
                    DebugLog.Out("重置失败2:retcode=" + code.ToString());
                }          

            }
            catch (Exception e)
            {
                DebugLog.Out("ResetUSB Exception：" + e.Message);
            }
            return ret;
        }
        /// <summary>
        /// 是否在线
        /// </summary>
        /// <returns></returns>
        public static Result IsOnlineByHost(string host) {
            Result ret = new Result();
            ret.Status = Result.ERROR;
            ret.Message = "";
            if (string.IsNullOrEmpty(host)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的地址";
                return ret;
            }

            // Only a return value of exactly 1 counts as online. Any other value gives ERROR.
            if (USBApi4.is_on_line(host) == 1) {
                ret.Status = Result.OK;
                ret.Message = "设备在线";
            } else {
                ret.Status = Result.ERROR;
                ret.Message = "设备不在线";
            }
            return ret;
        }

        /// <summary>
        /// 是否在线
        /// </summary>
        /// <returns></returns>
        public static Result IsOnlineByHost2(string host) {
            Result ret = new Result();
            ret.Status = Result.ERROR;
            ret.Message = "";
            if (string.IsNullOrEmpty(host)) {
                ret.Status = Result.ERROR;
                ret.Message = "无效的地址";
                return ret;
            }

            // Online status here comes from the export listing. On failure, the status and message
            // of the native result are returned as they are.
            ret= USBApi4.interface_list_exported_devices2(host);
            if (ret.Status == Result.OK)
            {
                ret.Message = "设备在线";
            }
            return ret;
        }

        public static void UploadMQ(string devip, string keyindex)
        {
            // Fire-and-forget: the caller never waits, and the thread reads the static m_userId
            // when it runs, not when it is queued.
            Thread t = new Thread(() => {
                SendMQ(m_userId,devip, keyindex);
            });
            t.Start();//启动线程
        }

        public static void SendMQ(string userid, string devip, string keyindex)
        {
            try {
                // Notifications are off while MQServerHost is empty. Every failure in this method
                // is swallowed, and the HTTP reply is ignored.
                if (string.IsNullOrEmpty(MQServerHost)) {
                    return;
                }


                JObject json = new JObject();

                string ret = "";


                string key = "YOUR_SIGN_KEY";

                string ticks = DateTime.Now.Ticks.ToString();

                // The signature is the MD5 of devip, userid, keyindex, the tick count and the key
                // joined in exactly that order. Changing the order or any field changes the sign
                // the receiver must check.
                string userSign = StringUtils.MD5Encode((devip+userid + keyindex + ticks+key));

                json.Add("devip", devip);

                json.Add("keyindex", keyindex);

                json.Add("userid", userid);

                json.Add("tick", ticks);

                json.Add("sign", userSign);

                // The JSON body is sent with HttpUtils.URLToString. Its output is discarded.
                HttpUtils.URLToString(MQServerHost, json.ToString(), out ret);
            } catch {
            }
        }

        /// <summary>
        /// 查询指定IP的端口信息
        /// </summary>
        /// <param name="devip"></param>
        public static Result QueryList(string devip) {
            Result ret = new Result();
            ret.Status = Result.ERROR;
            ret.Message = "";

            if (string.IsNullOrEmpty(devip)) {
                ret.Message = "无效的地址";
                return ret;
            }


            ret = USBApi4.interface_list_remote_device(devip);
            return ret;
        }

        public static bool IsLocalIP(string ip) {
            // Only IPv4 addresses that the local host name resolves to are compared, and the
            // comparison is exact string equality with no normalisation.
            string hostName = Dns.GetHostName();    //获取本机名
            IPHostEntry localhost = Dns.GetHostEntry(hostName);
            string ipadd = "";
            foreach (IPAddress localaddr in localhost.AddressList) {
                if (localaddr.AddressFamily.ToString() == "InterNetwork") {  //IPv4地址
                    ipadd = localaddr.ToString();
                    if (ip.Equals(ipadd))
                        return true;
                }
            }
            return false;
        }

        public static bool IsLocalMacAddress(string macAddress) {
            try {
                // Dashes and spaces are removed and letters uppercased so "aa-bb-cc-dd-ee-ff" matches
                // the hex-only form PhysicalAddress.ToString gives.
                macAddress = macAddress.Trim().ToUpper();
                macAddress = macAddress.Replace("-", "");
                macAddress = macAddress.Replace(" ", "");


                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface net in networkInterfaces) {
                    // Adapters that are down, and loopback adapters, are skipped.
                    if (net.OperationalStatus != OperationalStatus.Up
                        || net.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
                        continue;
                    }
                    string curAddr = net.GetPhysicalAddress().ToString().ToUpper();
                    // This is a containment test: the input matches if the address of any active
                    // adapter appears anywhere inside it. A string that joins several addresses
                    // can therefore match.
                    if (macAddress.IndexOf(curAddr) >= 0) {
                        return true;
                    }
                }
            } catch {
            }
            return false;
        }
    }
}
