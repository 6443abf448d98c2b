/*
 * Wraps the native library interface4.dll through P/Invoke declarations and adds managed overloads
 * that turn its JSON replies into Result objects. Every wrapper follows the same order: call the
 * native function with a zeroed pointer and length, copy the ANSI string the pointer then refers
 * to, hand the pointer back to interface_freestring, parse the copy with Json.NET as a dynamic
 * object, and map its "status" field to Result.OK (zero) or Result.ERROR (anything else). The
 * native integer return value and the len output are not read by any wrapper, so success is
 * decided only by the JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace USBShareSDKFAQG
{
    /// <summary>
    /// All members are static; the extern functions use the Cdecl calling convention and ANSI
    /// strings, so text crossing the boundary is single-byte encoded in the system code page.
    /// </summary>
    public class USBApi4
    {
        /// <summary>
        /// No buffer length is passed, so the only bound on what can be written is the capacity the
        /// caller gives the StringBuilder.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void interface_version([MarshalAs(UnmanagedType.LPStr)] StringBuilder sz);

        /// <summary>
        /// Unlike interface_version, this one receives the buffer together with its length, so the
        /// caller's StringBuilder capacity and len should agree.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_port_status([MarshalAs(UnmanagedType.LPStr)]StringBuilder sz, int len);

        /// <summary>
        /// The process name is marshaled as an ANSI string; the int result is returned to the
        /// caller unchanged.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int KillProcessByName([MarshalAs(UnmanagedType.LPStr)]string processName);

        /// <summary>
        /// Returns an integer instance number; the string-typed instid and insid parameters of the
        /// attach and detach functions take instance numbers as text.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_get_free_instid();

        /// <summary>
        /// The host string is passed as given; no format check happens on the managed side.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int is_on_line([MarshalAs(UnmanagedType.LPStr)]string host);

        /// <summary>
        /// Takes no arguments and returns a status integer; nothing in this class calls it or
        /// interface_clean.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_init();

        /// <summary>
        /// Releases a string returned through a ref IntPtr json parameter; the wrappers call it
        /// only after Marshal.PtrToStringAnsi has made a managed copy, since reading after the free
        /// would touch released memory.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_freestring(IntPtr v);

        /// <summary>
        /// Counterpart of interface_init with the same parameterless signature.
        /// </summary>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_clean();

        /// <summary>
        /// 获取共享设置端点 USB设备
        /// </summary>
        /// <param name="host">IP</param>
        /// <param name="json">返回的JSON串</param>
        /// <param name="len">长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_list_exported_devices(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            ref IntPtr json,
            ref int len);

        /// <summary>
        /// 获取共享设置端点 USB设备 含Usb3.0设备
        /// </summary>
        /// <param name="host">IP</param>
        /// <param name="json">返回的JSON串</param>
        /// <param name="len">长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_list_exported_devices2(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            ref IntPtr json,
            ref int len);


        /// <summary>
        /// 获取共享挂载设备
        /// </summary>
        /// <param name="host">主机IP</param>
        /// <param name="busid">端点串</param>
        /// <param name="instid">实例号</param>
        /// <param name="json">返回的json串</param>
        /// <param name="len">json长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_attach_device(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            [MarshalAs(UnmanagedType.LPStr)]string busid,
            [MarshalAs(UnmanagedType.LPStr)]string instid,
            ref IntPtr json,
            ref int len);

        /// <summary>
        /// 共享设备端点
        /// </summary>
        /// <param name="host">主机IP</param>
        /// <param name="busid">端点串</param>
        /// <param name="json">返回的json串</param>
        /// <param name="len">json长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_epress_device(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            [MarshalAs(UnmanagedType.LPStr)]string busid,
            ref IntPtr json,
            ref int len);



        /// <summary>
        /// 重置共享端口 重启设备
        /// </summary>
        /// <param name="host">主机IP</param>
        /// <param name="index">设备索引</param>
        /// <param name="json">返回的json串</param>
        /// <param name="len">json的长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_reset_device(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            int index,
            ref IntPtr json,
            ref int len);




        /// <summary>
        /// 卸载挂载设备
        /// </summary>
        /// <param name="insid">实例号</param>
        /// <param name="json">返回的json串</param>
        /// <param name="len">json的字符串长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_detach_port(
            [MarshalAs(UnmanagedType.LPStr)]string insid,
            ref IntPtr json,
            ref int len);

        /// <summary>
        /// 关闭设备端点  取消共享设备
        /// </summary>
        /// <param name="host">主机IP</param>
        /// <param name="busid">端点串</param>
        /// <param name="json">返回JSON串</param>
        /// <param name="len">json的长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_unattach_device(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            [MarshalAs(UnmanagedType.LPStr)]string busid,
            ref IntPtr json,
            ref int len);



        /// <summary>
        /// 获取设备信息
        /// </summary>
        /// <param name="host">主机IP</param>
        /// <param name="json">返回的json</param>
        /// <param name="len">长度</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_list_remote_simple(
            [MarshalAs(UnmanagedType.LPStr)]string host,
            ref IntPtr json,
            ref int len);

        /// <summary>
        /// 获取设备信息
        /// </summary>
        /// <param name="index">设备索引</param>
        /// <param name="pid">PID</param>
        /// <param name="vid">VID</param>
        /// <param name="devpath">设备路径</param>
        /// <returns></returns>
        [DllImport("interface4.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int interface_device_info(
            int index,
            ref int pid,
            ref int vid,
            StringBuilder devpath);

        #region  对外一些函数

        /// <summary>
        /// 获取共享设置端点 USB设备 返回Result形式结果
        /// </summary>
        /// <param name="host">要查询的IP</param>
        /// <returns></returns>
        public static Result interface_list_exported_devices(string host) {
            // Status starts as ERROR, and both branches below assign it again, so the final value
            // depends only on the parsed status.
            Result va = new Result();
            va.Status = Result.ERROR;
            //初始化变量
            IntPtr ipString = System.IntPtr.Zero;//返回的json串指针
            // len is passed by reference but not read afterwards; the string length comes from the
            // terminating zero that PtrToStringAnsi finds. The native call below resolves to the
            // extern overload because it passes ref arguments, so this method does not recurse.
            int len = 0;//字符串长度
            //调用函数获取内容
            interface_list_exported_devices(host, ref ipString, ref len);
            //读取json
            string jsons = Marshal.PtrToStringAnsi(ipString);
            // The managed string is already a copy, so freeing the native buffer here is safe for
            // everything that follows.
            interface_freestring(ipString);
            // With no target type, DeserializeObject yields a Json.NET token that dynamic member
            // access can read. If the native call left the pointer at zero, PtrToStringAnsi
            // returns null and this call throws.
            dynamic v = JsonConvert.DeserializeObject(jsons);
            // The JSON value is converted implicitly to int; for example
            // {"status":0,"message":"ok"} gives ret = 0 and msg = "ok".
            int ret = v.status;
            string msg = v.message.ToString();

            // Message is set on both success and failure, so callers can show the library's text
            // either way.
            va.Message = msg;
            // Zero is the only success value; for example status 3 leads to ERROR and dynamicVal
            // is not assigned.
            if (ret == 0)
            {
                // The whole parsed object, including status and message, is stored, so callers
                // read the device list from its other fields.
                va.dynamicVal = v;
                va.Status = Result.OK;
            }
            else
            {
                va.Status = Result.ERROR;
            }
            return va;
        }

        /// <summary>
        /// 获取共享设置端点 USB设备 返回Result形式结果含Usb3.0设备
        /// </summary>
        /// <param name="host">要查询的IP</param>
        /// <returns></returns>
        public static Result interface_list_exported_devices2(string host)
        {
            // Same sequence as the single-argument interface_list_exported_devices, but it calls
            // the native variant whose documentation says the list also includes USB 3.0 devices.
            Result va = new Result();
            va.Status = Result.ERROR;
            //初始化变量
            IntPtr ipString = System.IntPtr.Zero;//返回的json串指针
            // Passed by reference and left unread, as in the other wrappers.
            int len = 0;//字符串长度
            //调用函数获取内容
            interface_list_exported_devices2(host, ref ipString, ref len);
            //读取json
            string jsons = Marshal.PtrToStringAnsi(ipString);
            // Freed immediately after the copy, before parsing, so an exception during parsing
            // cannot leave the native string unreleased.
            interface_freestring(ipString);
            dynamic v = JsonConvert.DeserializeObject(jsons);
            // A non-zero status falls through to the ERROR branch below.
            int ret = v.status;
            string msg = v.message.ToString();

            va.Message = msg;
            if (ret == 0)
            {
                va.dynamicVal = v;
                va.Status = Result.OK;
            }
            else
            {
                va.Status = Result.ERROR;
            }
            return va;
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        /// <param name="host">主机Ip</param>
        /// <returns></returns>
        public static Result interface_list_remote_device(string host)
        {
            // Unlike the two list wrappers, this one clears dynamicVal explicitly, so a failed
            // call always leaves it null.
            Result va = new Result();
            va.Status = Result.ERROR;
            va.dynamicVal = null;
            IntPtr ipString = System.IntPtr.Zero;//返回的json串指针
            int len = 0;//字符串长度
            // Calls the extern interface_list_remote_simple; only this managed method's name
            // differs from the native one.
            interface_list_remote_simple(host, ref ipString, ref len);
            string jsons = Marshal.PtrToStringAnsi(ipString);
            interface_freestring(ipString);
            // Parsed exactly as in the other wrappers.
            dynamic v = JsonConvert.DeserializeObject(jsons);
            int ret = v.status;
            string msg = v.message.ToString();

            // Message receives the whole raw JSON text rather than the message field, so on
            // success and on failure callers see the complete reply.
            va.Message = jsons;
            if (ret == 0)
            {
                // On success the parsed object is exposed alongside the raw text already placed in
                // Message.
                va.dynamicVal = v;
                va.Status = Result.OK;
            }
            else
            {
                va.Status = Result.ERROR;
            }
            return va;
        }

        /// <summary>
        /// 关闭设备端点  取消共享设备
        /// </summary>
        /// <param name="host">主机IP</param>
        /// <param name="busid">端点串</param>
        /// <returns></returns>
        public static Result interface_unattach_device(string host, string busid) {
            // Overload of the extern interface_unattach_device with two string parameters; the
            // four-argument call below selects the native version.
            Result va = new Result();
            va.Status = Result.ERROR;
            va.dynamicVal = null;
            IntPtr json = System.IntPtr.Zero;
            int len = 0;
            interface_unattach_device(host, busid, ref json, ref len);
            string jsons = Marshal.PtrToStringAnsi(json);
            // The native string is freed before parsing, as in the other wrappers.
            interface_freestring(json);
            dynamic v = JsonConvert.DeserializeObject(jsons);
            // ret starts at 0 and msg at the empty string. If reading status or message throws,
            // the empty catch keeps these defaults, so a reply without a usable status is reported
            // as OK with an empty Message.
            int ret = 0;
            string msg = "";
            try
            {
                ret = v.status;
                msg = v.message.ToString();
            }
            catch
            {

            }
            va.Message = msg;
            // With the defaults above, only a status that can be read and is non-zero produces
            // ERROR here.
            if (ret == 0)
            {
                // dynamicVal can hold the parsed object even when the status fields could not be
                // read, as long as parsing itself succeeded.
                va.dynamicVal = v;
                va.Status = Result.OK;
            }
            else
            {
                va.Status = Result.ERROR;
            }
            // Every path returns a Result; only a failure to parse the JSON, which happens before
            // the try block, propagates as an exception.
            return va;

        }
        #endregion
    }
}
