/*
 * Sends HTTP requests through one shared cookie container and keeps those cookies as a JSON array
 * in a file. LoadCookies names the file and fills the container. URLToString and URLToFile attach
 * the container to each request, and a request that ends without an exception writes it back
 * through SaveCookies. Logout drops the container, so the next request starts a new one.
 * URLToStringAuth adds a clock-based signature block to a JSON body and posts it through
 * URLToString. The request methods return -2 for an empty URL, -1 on failure, and otherwise the
 * HTTP status; 404 is the only error status passed through.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Diagnostics;

namespace USBShareSDKFAQG.Utils
{
    public class HttpUtils
    {
        public static int OK = 200;

        public static int CODE_OK = 1;
        public static int CODE_FAIL = 201;
        public static int CODE_BUSYPC = 202;
        public static int CODE_BUSYPORT = 203;
        public static int CODE_ERROR = 204;
        public static int CODE_URL = 404;
        public static int CODE_PARAM = 406;
        public static int CODE_LOGIN = 401;
        public static int CODE_COMPONENT = 403;
        public static int CODE_NULL = 500;
        public static int CODE_PDO = 500;

        /// <summary>
        /// Empty until LoadCookies sets it. SaveCookies writes only when this path already names an
        /// existing file.
        /// </summary>
        public static string m_cookieFile = "";
        /// <summary>
        /// Shared by every request. Null means no session, and the request methods create an empty
        /// container on first use.
        /// </summary>
        public static CookieContainer m_cookieContainer = null;

        /// <summary>
        /// Lists every cookie by reading the container's private domain table through reflection.
        /// Each table value is a per-domain path list, whose private sorted list maps paths to
        /// CookieCollections. Every cookie found is copied into one flat list, and a null container
        /// gives an empty list.
        /// </summary>
        private static List<Cookie> GetAllCookies(CookieContainer container)
        {
            List<Cookie> cookies = new List<Cookie>();
            if (container == null)
            {
                return cookies;
            }

            Hashtable table = (Hashtable)typeof(CookieContainer).InvokeMember("m_domainTable",
                BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, container, null);
            foreach (object pathList in table.Values)
            {
                SortedList list = (SortedList)pathList.GetType().InvokeMember("m_list",
                    BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, pathList, null);
                foreach (CookieCollection collection in list.Values)
                {
                    foreach (Cookie cookie in collection)
                    {
                        cookies.Add(cookie);
                    }
                }
            }
            return cookies;
        }

        /// <summary>
        /// Writes each cookie's name, value, path, domain, expiry and flags under the same keys
        /// that LoadCookies reads back. Nothing is written unless m_cookieFile already exists.
        /// </summary>
        public static void SaveCookies()
        {
            if (File.Exists(m_cookieFile))
            {
                // File.Create empties the file before any cookie is written. It sits outside the
                // try, so an error in opening it reaches the caller, while errors after that are
                // swallowed.
                using (Stream sw = File.Create(m_cookieFile))
                {
                    try
                    {
                        JArray list = new JArray();
                        foreach (Cookie cookie in GetAllCookies(m_cookieContainer))
                        {
                            JObject item = new JObject();
                            item.Add("name", cookie.Name);
                            item.Add("value", cookie.Value);
                            item.Add("path", cookie.Path);
                            item.Add("domain", cookie.Domain);
                            item.Add("expires", cookie.Expires);
                            item.Add("secure", cookie.Secure);
                            item.Add("httponly", cookie.HttpOnly);
                            list.Add(item);
                        }
                        byte[] buf = Encoding.UTF8.GetBytes(list.ToString());
                        sw.Write(buf, 0, buf.Length);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The path is stored first, so it becomes the save target even if reading fails. The new
        /// container replaces the shared one only after every entry converts. A missing file, bad
        /// JSON or an entry whose fields fail to convert leaves the previous container in place,
        /// and the error is ignored.
        /// </summary>
        public static void LoadCookies(string file)
        {
            try
            {
                m_cookieFile = file;
                using (Stream sr = File.Open(file, FileMode.Open, FileAccess.Read))
                using (StreamReader reader = new StreamReader(sr, Encoding.UTF8))
                {
                    JArray list = JArray.Parse(reader.ReadToEnd());
                    CookieContainer container = new CookieContainer();
                    foreach (JToken item in list)
                    {
                        string domain = (string)item["domain"];
                        // Entries without a domain are skipped, because CookieContainer.Add
                        // rejects a cookie that has none.
                        if (string.IsNullOrEmpty(domain))
                        {
                            continue;
                        }
                        Cookie cookie = new Cookie((string)item["name"], (string)item["value"], (string)item["path"], domain);
                        cookie.Expires = (DateTime)item["expires"];
                        cookie.Secure = (bool)item["secure"];
                        cookie.HttpOnly = (bool)item["httponly"];
                        container.Add(cookie);
                    }
                    m_cookieContainer = container;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Clears the session in memory only. The cookie file keeps its contents until the next
        /// completed request saves the new container over it.
        /// </summary>
        public static void Logout()
        {
            m_cookieContainer = null;
        }

        /// <summary>
        /// Adds an auth object holding a tick and a short digest to root, then posts root's JSON
        /// text. root is changed in place and must not already hold an auth property, because
        /// JObject.Add rejects a duplicate name.
        /// </summary>
        public static int URLToStringAuth(string strUrl, JObject root, out string outString, string referer="")
        {
            string t = DateTime.Now.Ticks.ToString();
            string md5 = StringUtils.MD5Encode(t + "YOUR_AUTH_SECRET").ToLower();
            // The digest is 32 lowercase hex digits, and Substring(8, 8) keeps digits 8 to 15 as
            // the value sent next to the tick.
            md5 = md5.Substring(8, 8);

            JObject auth = new JObject();
            auth.Add("tick", t);
            auth.Add("secret", md5);
            root.Add("auth", auth);

            string postData = root.ToString();

            return URLToString(strUrl, postData, out outString, referer);
        }

        /// <summary>
        /// Returns the HTTP status when a response arrives without an exception, and fills
        /// outString only for 200. It returns -2 for an empty URL. It returns -1 when there is no
        /// reply, when the status is an error other than 404, when reading the body fails, or when
        /// another system exception occurs. For example, a 500 reply gives -1, and a 404 gives 404
        /// with outString empty.
        /// </summary>
        public static int URLToString(string strUrl, string postdata, out string outString, string referer = "", string XRequestedWith="", string contentType = "")
        {
            outString = "";
            int ret = -1;
            if (string.IsNullOrEmpty(strUrl))
            {
                return -2;
            }
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(strUrl);
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/83.0.4103.97 Safari/537.36";
                webRequest.Accept = "application/json, text/javascript, */*; q=0.01";
                if (!string.IsNullOrEmpty(referer))
                {
                    webRequest.Referer = referer;
                }
                if (!string.IsNullOrEmpty(XRequestedWith))
                {
                    webRequest.Headers.Add("X-Requested-With", XRequestedWith);
                }
                if (!string.IsNullOrEmpty(contentType))
                {
                    webRequest.ContentType = contentType;
                }
                else
                {
                    // Used whenever the caller gives no contentType, for GET requests too.
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                }
                

                //maintain cookies between http request.
                if (m_cookieContainer == null)
                {
                    m_cookieContainer = new CookieContainer();
                }
                // Attaching the shared container both sends the stored cookies and collects any
                // cookies the reply sets.
                webRequest.CookieContainer = m_cookieContainer;

                // A non-empty body makes the request a POST with an exact byte length; otherwise
                // it stays a GET.
                if (!string.IsNullOrEmpty(postdata))
                {
                    byte[] buf = Encoding.GetEncoding("utf-8").GetBytes(postdata);
                    webRequest.ContentLength = buf.Length;
                    webRequest.Method = "POST";

                    using (Stream outs = webRequest.GetRequestStream())
                    {
                        outs.Write(buf, 0, buf.Length);
                    }
                }

                // GetResponse throws WebException for error statuses such as 500, so only
                // non-error statuses reach the code below.
                response = (HttpWebResponse)webRequest.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = response.GetResponseStream();
                    Encoding encode = Encoding.GetEncoding("utf-8");
                    StreamReader stream = new StreamReader(responseStream, encode);
                    try
                    {
                        outString = stream.ReadToEnd();
                    }
                    catch (Exception ex) {
                        DebugLog.Out("System.Exception:" + ex.Message + ex.StackTrace);
                        // Both finally blocks still close the streams and the response, but this
                        // path returns before the cookies are saved.
                        return -1;
                    }
                    finally
                    {
                        responseStream.Close();
                        stream.Close();
                    }
                }
                ret = (int)response.StatusCode;
                // Runs only after a response without an exception, so cookies set by the reply
                // reach the file.
                SaveCookies();
            }
            catch (WebException ex)
            {
                // ex.Response is null when no HTTP reply came back, as with a failed connection or
                // name lookup.
                HttpWebResponse response2 = (HttpWebResponse)ex.Response;
                if (response2 == null)
                {
                    ret = -1;
                }
                else if (response2.StatusCode == HttpStatusCode.NotFound)
                {
                    ret = (int)response2.StatusCode;
                }
                else
                {
                    ret = -1;
                }
                // The error answer holds its connection until the finally below closes it.
                response = response2;
            }
            catch (SystemException)
            {

            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Saves the body of a 200 reply to fileName, overwriting it, and uses the same return
        /// codes as URLToString. Unlike URLToString, it sets no user agent or accept header and
        /// catches only WebException. Other errors, such as a bad file path, reach the caller after
        /// the response is closed.
        /// </summary>
        public static int URLToFile(string strUrl, string postdata, string fileName, string contentType="")
        {
            int ret = -1;
            if (string.IsNullOrEmpty(strUrl))
            {
                return -2;
            }
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(strUrl);
                webRequest.ProtocolVersion = HttpVersion.Version10;

                if (m_cookieContainer == null)
                {
                    m_cookieContainer = new CookieContainer();
                }
                webRequest.CookieContainer = m_cookieContainer;
                
                // Only a non-empty body sets a content type and switches to POST; a GET carries no
                // content type.
                if (!string.IsNullOrEmpty(postdata))
                {
                    byte[] buf = Encoding.GetEncoding("utf-8").GetBytes(postdata);
                    
                    if (!string.IsNullOrEmpty(contentType))
                    {
                        webRequest.ContentType = contentType;
                    }
                    else
                    {
                        webRequest.ContentType = "application/x-www-form-urlencoded";
                    }
                    webRequest.ContentLength = buf.Length;
                    webRequest.Method = "POST";

                    using (Stream outs = webRequest.GetRequestStream())
                    {
                        outs.Write(buf, 0, buf.Length);
                    }
                }

                response = (HttpWebResponse)webRequest.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = response.GetResponseStream();
                    // FileMode.Create overwrites an existing file. The stream opens outside the
                    // inner try, so a failure here skips that catch.
                    Stream writer = new FileStream(fileName, FileMode.Create);

                    try
                    {
                        // Copies in 100 KB chunks until Read returns 0 at the end of the stream; a
                        // short read writes only the bytes it got.
                        byte[] buff = new byte[102400];
                        int c = responseStream.Read(buff, 0, buff.Length);
                        while (c > 0)
                        {
                            writer.Write(buff, 0, c);
                            c = responseStream.Read(buff, 0, buff.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Out("System.Exception:" + ex.Message + ex.StackTrace);
                        // The finally still closes both streams, so the file holds whatever was
                        // copied before the error.
                        return -1;
                    }
                    finally
                    {
                        responseStream.Close();
                        writer.Close();
                    }
                }
                ret = (int)response.StatusCode;
                SaveCookies();
            }
            catch (WebException ex)
            {
                HttpWebResponse response2 = (HttpWebResponse)ex.Response;
                if (response2 == null)
                {
                    ret = -1;
                }
                else if (response2.StatusCode == HttpStatusCode.NotFound)
                {
                    ret = (int)response2.StatusCode;
                }
                else
                {
                    ret = -1;
                }
                // The error answer holds its connection until the finally below closes it.
                response = response2;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return ret;
        }
    }
}
