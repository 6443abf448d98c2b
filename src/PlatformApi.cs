/*
 * Wraps a signed form-post protocol for a ukey information service. Init loads host, user key and
 * password from JSON text into static fields that every later call reads. Login, QueryList and
 * UpdateUkey each build a JSON envelope naming a method of ukeyInfoEntryService, a params array
 * and a queue, then hand it to URLToString. URLToString signs the envelope with SigStr, posts it
 * to host plus /resttomq/call and wraps the HTTP outcome in a Result, which each public method
 * then unpacks from the response JSON. Init must succeed first, since an empty user key makes
 * every call return an error.
 */
using System;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using USBShareSDKFAQG.Utils;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace USBShareSDKFAQG
{
    /// <summary>
    /// All state is static, so one configuration is shared by every caller in the process, and a
    /// later successful Init replaces it.
    /// </summary>
    public class PlatformApi
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        static string host = "";

        /// <summary>
        /// 用户ID
        /// </summary>
        static string user_key = "";

        /// <summary>
        /// 密码
        /// </summary>
        static string user_password = "";

        /// <summary>
        /// 获取时间戳
        /// </summary>
        static long Tick
        {
            get
            {
                // Subtracts the Unix epoch, converted to local time, from the local current time,
                // giving roughly the seconds since the epoch in UTC terms; the cast drops
                // fractional seconds.
                TimeSpan ts = DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                return (long)ts.TotalSeconds;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        public static bool Init(string txt)
        {
            try
            {
                // The brace must sit at index 0, so leading whitespace gives false; a null txt
                // throws here and is caught below.
                if (txt.IndexOf("{") != 0)
                    return false;

                dynamic json = JsonConvert.DeserializeObject(txt);
                if (json.host == null)
                    return false;
                if (json.user_key == null)
                    return false;
                if (json.user_password == null)
                    return false;
                // Fields are assigned only after all three keys are found, so a rejected text
                // leaves the earlier settings untouched.
                user_key = json.user_key.ToString();
                host = json.host.ToString();
                user_password = json.user_password.ToString();
                return true;
            }
            catch
            {
            }
            // Reached when malformed JSON or any other exception was swallowed by the catch.
            return false;
        }

        /// <summary>
        /// 通过地址和参数，获得签名
        /// </summary>
        /// <param name="user_key"></param>
        /// <param name="user_password"></param>
        /// <param name="call_time"></param>
        /// <param name="postdata"></param>
        /// <returns></returns>
        private static string SigStr(string user_key, string user_password, string call_time, string postdata)
        {
            // For user_key "ab", postdata {"x":1} and call_time "123", this builds
            // user_key=ab&data={"x":1}&call_time=123, which the regex below reduces to
            // userkeyabdatax1calltime123.
            string pa = "user_key=" + user_key + "&data=" + postdata + "&call_time=" + call_time;
            // Removes every character that is not an ASCII letter or digit, together with any
            // whitespace right after it.
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"[^a-zA-Z0-9]\s*", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
            pa = reg.Replace(pa, "");
            // The password is appended after stripping, so its own punctuation stays in the hashed
            // text.
            pa = pa + user_password;
            MD5CryptoServiceProvider get_md5 = new MD5CryptoServiceProvider();
            // Lowercase hex of the MD5 digest with the dashes removed, always 32 characters.
            return BitConverter.ToString(get_md5.ComputeHash(Encoding.UTF8.GetBytes(pa))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// 请求接口
        /// </summary>
        /// <param name="url"></param>
        /// <param name="user_key"></param>
        /// <param name="call_time"></param>
        /// <param name="postdata"></param>
        /// <returns></returns>
        private static Result URLToString(string url, string user_key, string call_time, string postdata)
        {
            Result ret = new Result();
            if (string.IsNullOrEmpty(user_key))
            {
                ret.Status = Result.ERROR;
                ret.Message = "错误：user_key为空";
                return ret;
            }
            // The signature covers the unencoded postdata, while the form body below carries the
            // same data URL-encoded.
            string sig = SigStr(PlatformApi.user_key, user_password, call_time, postdata);
            string send_post = "user_key=" + PlatformApi.user_key + "&data=" + StringUtils.URLEncode(postdata) + "&call_time=" + call_time + "&sig=" + sig;
            string text;
            int status = HttpUtils.URLToString(url, send_post, out text, "", "", "application/x-www-form-urlencoded; charset=UTF-8");
            // Only HTTP 200 counts as success; the raw response body then goes into Message for
            // the caller to parse.
            if (status == (int)HttpStatusCode.OK)
            {
                ret.Status = Result.OK;
                ret.Message = text;
                return ret;
            }
            ret.Status = Result.ERROR;
            // Any other status, such as 500, becomes the error text with the number appended to
            // the network-error prefix.
            ret.Message = "网络错误：" + status.ToString();
            return ret;
        }

        /// <summary>
        /// 用户登录
        /// </summary>
        /// <param name="account"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static Result Login(string account, string password)
        {
            Result ret = new Result();
            // Login stamps call_time as local time in yyyyMMddHHmmss with 000 appended, a 17-digit
            // string, whereas the other two calls send Unix milliseconds.
            string call_time = System.DateTime.Now.ToString("yyyyMMddHHmmss000");
            JObject get_obj = new JObject();
            get_obj.Add("method", "login");
            get_obj.Add("service", "ukeyInfoEntryService");
            JArray data_array = new JArray();
            JObject params_obj = new JObject();
            params_obj.Add("account", account);
            params_obj.Add("password", password);
            // The ip parameter is always the loopback address, not the machine's real address.
            params_obj.Add("ip", "127.0.0.1");
            data_array.Add(params_obj);
            get_obj.Add("params", data_array);
            get_obj.Add("queue", "SINGLE-HOUSEHOLD-SERVER");
            string get_data = get_obj.ToString();

            // On a network or user_key failure this Result is returned unchanged at the end of the
            // method.
            ret = URLToString(host + "/resttomq/call", user_key, call_time, get_data);
            if (ret.Status == Result.OK)
            {
                dynamic post_json = JsonConvert.DeserializeObject(ret.Message);
                // A returnCode other than "0" means the call was rejected at the outer level and
                // returnMsg becomes the error text; if these fields are missing the dynamic access
                // throws, and nothing here catches it.
                if (post_json.returnCode.ToString() != "0")
                {
                    ret.Status = Result.ERROR;
                    ret.Message = post_json.returnMsg.ToString();
                    return ret;
                }
                // The inner outcome sits one level down, in dataList.status; only the exact string
                // "success" counts as success.
                string status = post_json.dataList.status.ToString();
                if (status.Equals("success"))
                {
                    ret.Status = Result.OK;
                    // The nested result list is serialized back to JSON text, so callers must
                    // parse Message again.
                    ret.Message = post_json.dataList.result.dataList.ToString();
                    return ret;
                }
                else
                {
                    ret.Status = Result.ERROR;
                    // On inner failure the error text comes from msg.dataList instead.
                    ret.Message = post_json.dataList.msg.dataList.ToString();
                    return ret;
                }
            }
            return ret;
        }


        /// <summary>
        /// 查询用户ukey
        /// </summary>
        /// <param name="comname"></param>
        /// <param name="devip"></param>
        /// <param name="keyindex"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static Result QueryList(string comname, string devip, string keyindex, string userid)
        {
            Result ret = new Result();
            // Unix seconds times 1000, so 1700000000 becomes "1700000000000", a millisecond value
            // whose last three digits are always zero.
            string call_time = (Tick * 1000).ToString();
            JObject get_obj = new JObject();
            get_obj.Add("method", "queryList");
            get_obj.Add("service", "ukeyInfoEntryService");
            JArray data_array = new JArray();
            JObject params_obj = new JObject();
            params_obj.Add("comname", comname);
            params_obj.Add("devip", devip);
            params_obj.Add("keyindex ", keyindex);
            params_obj.Add("userid", userid);
            data_array.Add(params_obj);
            get_obj.Add("params", data_array);
            get_obj.Add("queue", "SINGLE-HOUSEHOLD-SERVER");
            string get_data = get_obj.ToString();

            ret = URLToString(host + "/resttomq/call", user_key, call_time, get_data);
            if (ret.Status == Result.OK)
            {
                dynamic post_json = JsonConvert.DeserializeObject(ret.Message);
                if (post_json.returnCode.ToString() != "0")
                {
                    ret.Status = Result.ERROR;
                    ret.Message = post_json.returnMsg.ToString();
                    return ret;
                }
                string status = post_json.dataList.status.ToString();
                if (status.Equals("success"))
                {
                    ret.Status = Result.OK;
                    int count = post_json.dataList.result.dataList.Count;
                    ret.Message = post_json.dataList.result.dataList.ToString();
                    return ret;
                }
                else
                {
                    ret.Status = Result.ERROR;
                    ret.Message = post_json.dataList.msg.dataList.ToString();
                    return ret;
                }
            }
            return ret;
        }

        public static Result UpdateUkey(JArray items)
        {
            Result ret = new Result();
            string call_time = (Tick * 1000).ToString();
            JObject get_obj = new JObject();
            get_obj.Add("method", "updateUkey");
            get_obj.Add("service", "ukeyInfoEntryService");
            JArray data_array = new JArray();
            JObject params_obj = new JObject();
            // The caller's whole array is nested under "data" inside the single params object, so
            // one request carries every item.
            params_obj.Add("data", items);
            data_array.Add(params_obj);
            get_obj.Add("params", data_array);
            get_obj.Add("queue", "SINGLE-HOUSEHOLD-SERVER");
            string get_data = get_obj.ToString();

            ret = URLToString(host + "/resttomq/call", user_key, call_time, get_data);
            if (ret.Status == Result.OK)
            {
                dynamic post_json = JsonConvert.DeserializeObject(ret.Message);
                if (post_json.returnCode.ToString() != "0")
                {
                    ret.Status = Result.ERROR;
                    ret.Message = post_json.returnMsg.ToString();
                    return ret;
                }
                // The same two-level check as Login: returnCode first, then dataList.status.
                string status = post_json.dataList.status.ToString();
                if (status.Equals("success"))
                {
                    ret.Status = Result.OK;
                    // On success this call returns the msg.dataList text rather than a result
                    // list.
                    ret.Message = post_json.dataList.msg.dataList.ToString();
                    return ret;
                }
                else
                {
                    // On inner failure Message ends up holding the msg.dataList text.
                    ret.Status = Result.ERROR;
                    ret.Message = "返回错误：" + status;
                    ret.Message = post_json.dataList.msg.dataList.ToString();
                    return ret;
                }
            }
            return ret;
        }
        
    }
}
