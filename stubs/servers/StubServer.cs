// Stand-in for the three servers that the SDK talks to and that can't be had here: the
// terminal web service (USBServer, index.php), the signed platform API (PlatformApi,
// resttomq/call) and the notice receiver (USBInterface.MQServerHost, path "mq"). It keeps
// the data file's content in memory and computes every answer from it and from the request.
// Usage: ServerStub.exe DATA_FILE PREFIX, e.g. ServerStub.exe data.json http://127.0.0.1:8090/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    public class StubServer
    {
        readonly JObject data;
        readonly string basePath;
        readonly HttpListener listener = new HttpListener();
        public readonly JArray Notices = new JArray();

        public StubServer(string dataFile, string prefix)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            basePath = new Uri(prefix).AbsolutePath;
            listener.Prefixes.Add(prefix);
        }

        static void Main(string[] args)
        {
            new StubServer(args[0], args[1]).Start();
            Console.WriteLine("Listening on " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        static string MD5(string text)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath.Substring(basePath.Length);
            int code = 200;
            JToken reply;
            lock (data)
            {
                if (path == "index.php")
                    reply = Terminal(context.Request.QueryString["a"], JObject.Parse(body));
                else if (path == "resttomq/call")
                    reply = Platform(HttpUtility.ParseQueryString(body));
                else if (path == "mq")
                    reply = Notice(context.Request.HttpMethod == "POST" ? JObject.Parse(body) : null, ref code);
                else
                {
                    code = 404;
                    reply = new JObject { { "message", "not found: " + path } };
                }
            }
            byte[] buf = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = buf.Length;
            context.Response.OutputStream.Write(buf, 0, buf.Length);
            context.Response.Close();
        }

        static JObject Status(int status, string message)
        {
            return new JObject { { "status", status }, { "message", message } };
        }

        JToken Terminal(string action, JObject request)
        {
            JArray terminals = (JArray)data["terminals"];
            string id = (string)request["terminalid"];
            JObject terminal = terminals.Children<JObject>().FirstOrDefault(t => (string)t["id"] == id);
            switch (action)
            {
                case "s_terminal_status":
                    if (terminal == null)
                    {
                        terminal = new JObject { { "id", id }, { "host", "" }, { "status", 0 }, { "ports", new JObject() } };
                        terminals.Add(terminal);
                    }
                    if (!string.IsNullOrEmpty((string)request["host"]))
                        terminal["host"] = request["host"];
                    if ((int)request["status"] != -1)
                        terminal["status"] = request["status"];
                    return Status(1, "terminal recorded");
                case "s_terminal_list":
                    JObject list = Status(1, terminals.Count + " terminals");
                    list.Add("list", new JArray(terminals.Select(t => new JObject { { "id", t["id"] }, { "host", t["host"] }, { "status", t["status"] } })));
                    return list;
                case "s_usbport_detail":
                    if (terminal == null)
                        return Status(0, "unknown terminal " + id);
                    string busid = (string)terminal["ports"][(string)request["usbindex"]];
                    if (busid == null)
                        return Status(0, "unknown port " + request["usbindex"]);
                    JObject detail = Status(1, "ok");
                    detail.Add("host", terminal["host"]);
                    detail.Add("busid", busid);
                    return detail;
            }
            return Status(0, "unknown action " + action);
        }

        static JObject Platform(string returnCode, string returnMsg, string status = "", string key = "", JToken value = null)
        {
            JObject reply = new JObject { { "returnCode", returnCode }, { "returnMsg", returnMsg } };
            if (returnCode == "0")
                reply.Add("dataList", new JObject { { "status", status }, { key, new JObject { { "dataList", value } } } });
            return reply;
        }

        JObject Platform(System.Collections.Specialized.NameValueCollection form)
        {
            string userKey = form["user_key"] ?? "";
            string password = (string)data["user_keys"][userKey];
            if (password == null)
                return Platform("1", "unknown user_key");
            string signed = Regex.Replace("user_key=" + userKey + "&data=" + form["data"] + "&call_time=" + form["call_time"], "[^a-zA-Z0-9]", "");
            if (MD5(signed + password) != form["sig"])
                return Platform("2", "bad signature");

            JObject call = JObject.Parse(form["data"]);
            JObject args = (JObject)call["params"][0];
            JArray ukeys = (JArray)data["ukeys"];
            switch ((string)call["method"])
            {
                case "login":
                    JObject account = data["accounts"].Children<JObject>().FirstOrDefault(a => (string)a["account"] == (string)args["account"]);
                    if (account == null || (string)account["password"] != (string)args["password"])
                        return Platform("0", "ok", "fail", "msg", "wrong account or password");
                    JObject record = (JObject)account.DeepClone();
                    record.Remove("password");
                    return Platform("0", "ok", "success", "result", record);
                case "queryList":
                    // Field names are trimmed: the SDK sends "keyindex " with a trailing space.
                    JArray found = new JArray(ukeys.Where(k => args.Properties().All(p =>
                        string.IsNullOrEmpty((string)p.Value) || (string)p.Value == (string)k[p.Name.Trim()])));
                    return Platform("0", "ok", "success", "result", found);
                case "updateUkey":
                    JArray items = (JArray)args["data"];
                    foreach (JObject item in items)
                        if (!ukeys.Any(k => (string)k["id"] == (string)item["id"]))
                            return Platform("0", "ok", "fail", "msg", "unknown id " + item["id"]);
                    foreach (JObject item in items)
                        ((JObject)ukeys.First(k => (string)k["id"] == (string)item["id"])).Merge(item);
                    return Platform("0", "ok", "success", "msg", items.Count);
            }
            return Platform("3", "unknown method " + call["method"]);
        }

        JToken Notice(JObject notice, ref int code)
        {
            if (notice == null)
                return Notices;
            string sign = MD5((string)notice["devip"] + (string)notice["userid"] + (string)notice["keyindex"] + (string)notice["tick"] + (string)data["notice_key"]);
            if (sign != (string)notice["sign"])
            {
                code = 403;
                return Status(0, "bad sign");
            }
            Notices.Add(notice);
            Console.WriteLine("Notice queued: devip={0} keyindex={1} userid={2}", notice["devip"], notice["keyindex"], notice["userid"]);
            return Status(1, "queued");
        }
    }
}
