/*
 * Wraps three JSON-over-HTTP calls to the configured web host and turns replies into Result
 * objects. Each request posts a compact JSON body to an index.php route chosen by query
 * parameters. A reply counts as success only when HTTP returns 200 and the JSON status field
 * equals 1. The status update runs on its own thread and ignores the reply.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading;
using USBShareSDKFAQG.Utils;
namespace USBShareSDKFAQG
{
    public class USBServer
    {
        /// <summary>
        /// Reads and writes the shared ConfigObject.WebHost, so a change here affects every later
        /// request URL. The value is used as a prefix, so it needs a trailing slash before
        /// "index.php".
        /// </summary>
        public static string WebHost
        {
            set
            {
                ConfigObject.WebHost = value;
            }
            get
            {
                return ConfigObject.WebHost;
            }
        }
        static public Result QueryUsbportDetail(string terminalid, int usbindex)
        {
            Result result = new Result();
            result.Status = Result.ERROR;
            result.Message = "";
            JObject jsonp = new JObject();
            jsonp.Add("terminalid", terminalid);
            jsonp.Add("usbindex", usbindex);
            // Written compact, with the values as given.
            string data = jsonp.ToString(Formatting.None);
            string returnStr = "";

            // The URL is built by plain concatenation, so it uses whatever WebHost holds at call
            // time.
            int httpResult = HttpUtils.URLToString(ConfigObject.WebHost + "index.php?m=usbip&c=interface&a=s_usbport_detail&p=json", data, out returnStr);

            if (httpResult == (int)HttpStatusCode.OK)
            {
                // Parsing is not guarded, so a non-JSON body surfaces as an exception to the
                // caller.
                dynamic returnValue = JsonConvert.DeserializeObject(returnStr);

                if (returnValue.status == 1)
                {
                    result.Status = Result.OK;
                    result.Message = returnValue.message.ToString();
                    string host = returnValue.host.ToString();
                    string busid = returnValue.busid.ToString();
                    // Host and busid are copied as strings into Data. The other reply fields are
                    // dropped.
                    result.Data.Add("host", host);
                    result.Data.Add("busid", busid);

                }
                else
                {
                    result.Status = Result.ERROR;
                    result.Message = returnValue.message.ToString();
                }
                return result;
            }
            else
            {
                result.Status = Result.ERROR;
                // Any non-200 HTTP result, including failures reported by HttpUtils, becomes ERROR
                // with a fixed message.
                result.Message = "网络错误";
                return result;
            }
        }

        public static Result QueryTerminalList()
        {
            Result result = new Result();
            result.Status = Result.ERROR;
            result.Message = "";
            JObject jsonp = new JObject();
            string data = jsonp.ToString();
            string returnStr = "";
            // Stripping newlines and spaces turns the empty object's indented text into "{}",
            // matching the compact form the other calls send.
            data = data.Replace("\r\n", "");
            data = data.Replace(" ", "");

            int httpResult = HttpUtils.URLToString(ConfigObject.WebHost + "index.php?m=usbip&c=interface&a=s_terminal_list&p=json", data, out returnStr);

            if (httpResult == (int)HttpStatusCode.OK)
            {
                dynamic returnValue = JsonConvert.DeserializeObject(returnStr);

                if (returnValue.status == 1)
                {
                    result.Status = Result.OK;
                    result.Message = returnValue.message.ToString();
                    // The whole parsed reply is kept, so callers read the terminal list through
                    // dynamicVal.
                    result.dynamicVal = returnValue;
                }
                else
                {
                    result.Status = Result.ERROR;
                    result.Message = returnValue.message.ToString();
                }
                return result;
            }
            else
            {
                result.Status = Result.ERROR;
                result.Message = "网络错误";
                return result;
            }
        }

        /// <summary>
        /// Without arguments, an empty host and a status of -1 are sent.
        /// </summary>
        static public void SetTerminalOnLine(string terminalid, string host = "", int status = -1)
        {
            // This returns at once without reporting success. The lambda captures the arguments,
            // and any exception, including a network or JSON failure, is swallowed.
            Thread t = new Thread(new ThreadStart(() =>
            {
                try
                {
                    JObject jsonp = new JObject();
                    jsonp.Add("terminalid", terminalid);
                    jsonp.Add("host", host);
                    jsonp.Add("status", status);
                    string data = jsonp.ToString(Formatting.None);
                    string returnStr = "";
                    HttpUtils.URLToString(ConfigObject.WebHost + "index.php?m=usbip&c=interface&a=s_terminal_status&p=json", data, out returnStr);
                }
                catch (System.Exception)
                {
                }

            }));
            // The thread is not marked as background, so a pending request can keep the process
            // alive until it finishes.
            t.Start();
        }
    }
}
