/*
 * Runs the SDK's network calls against StubServer, which starts on a fresh loopback port with Data
 * written to a temporary file. The constructor points USBServer.WebHost at the server and
 * initialises PlatformApi with user key k1 and the password Data gives it, so the stub's signature
 * check passes. Dispose clears MQServerHost and stops the listener. Notices posted to the mq path
 * collect in server.Notices, and WaitForNotice polls that list because they may land after the
 * call returns. Tests that open keys also start a hub through InterfaceTests.StartHub.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using ServerStub;
using USBShareSDKFAQG.Utils;
using Xunit;

namespace USBShareSDKFAQG.Tests
{
    /// <summary>
    /// Jobs 9, 11, 12 and 13, through the server stand-in started on a free loopback port with
    /// each test's own data.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Single quotes are accepted by JObject.Parse. notice_key is what the stub hashes into
        /// each notice's sign. Terminal T1 maps port 4 to a bus id, user_keys pairs k1 with its
        /// password, and the two ukeys differ only in id, keyindex and userid.
        /// </summary>
        const string Data = @"{
            'notice_key': 'YOUR_SIGN_KEY',
            'terminals': [ { 'id': 'T1', 'host': '127.0.0.1', 'status': 1, 'ports': { '4': '1-1.1.2.1.4' } } ],
            'user_keys': { 'k1': 'p@ss' },
            'accounts': [ { 'account': 'bob', 'password': 'pw', 'userid': 'u7' } ],
            'ukeys': [
                { 'id': '10', 'comname': 'Acme', 'devip': '127.0.0.1', 'keyindex': '1', 'userid': 'u7', 'remark': '' },
                { 'id': '11', 'comname': 'Acme', 'devip': '127.0.0.1', 'keyindex': '2', 'userid': 'u8', 'remark': '' } ]
        }";

        readonly StubServer server;
        readonly string prefix;

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and then released for the
        /// stub to take. The same helper also gives a port with nothing listening.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool InitPlatform(string host, string userKey, string password)
        {
            // Building the JSON with JObject escapes the values. The result is Init's own bool.
            return PlatformApi.Init(new JObject { { "host", host }, { "user_key", userKey }, { "user_password", password } }.ToString());
        }

        public ServerTests()
        {
            // HttpListener prefixes must end in a slash. The platform host below gets the same
            // address without it.
            prefix = "http://127.0.0.1:" + FreePort() + "/";
            server = new StubServer(UtilsTests.TempFile(Data), prefix);
            server.Start();
            USBServer.WebHost = prefix;
            Assert.True(InitPlatform(prefix.TrimEnd('/'), "k1", "p@ss"));
        }

        public void Dispose()
        {
            // Cleared so a later test does not post notices to a stopped server, and so
            // NoNoticeWithoutServerOrAfterFailedOpen starts with no receiver set.
            USBInterface.MQServerHost = "";
            server.Stop();
        }

        /// <summary>
        /// Polls up to 50 times 100 ms, about 5 seconds. It then requires exactly count notices and
        /// returns the last one, so an extra notice also fails.
        /// </summary>
        JToken WaitForNotice(int count)
        {
            for (int i = 0; i < 50 && server.Notices.Count < count; i++)
                Thread.Sleep(100);
            Assert.Equal(count, server.Notices.Count);
            return server.Notices[count - 1];
        }

        [Fact]
        public void SendsSignedNotice()
        {
            USBInterface.MQServerHost = prefix + "mq";
            USBInterface.SendMQ("u9", "127.0.0.1", "5");
            // The stub queues a notice only when its sign matches the MD5 it computes with
            // notice_key, so arriving here also checks the signing.
            JToken notice = WaitForNotice(1);
            Assert.Equal("u9", (string)notice["userid"]);
            Assert.Equal("5", (string)notice["keyindex"]);
        }

        [Fact]
        public void OpenAndCloseSendNotices()
        {
            InterfaceTests.StartHub(InterfaceTests.HubLines);
            USBInterface.MQServerHost = prefix + "mq";
            USBInterface usb = new USBInterface();
            try
            {
                Assert.Equal(Result.OK, usb.OpenUKey("u7", "127.0.0.1", 2).Status);
                JToken open = WaitForNotice(1);
                Assert.Equal("u7 127.0.0.1 2", open["userid"] + " " + open["devip"] + " " + open["keyindex"]);
                Assert.Equal(Result.OK, usb.CloseUKey().Status);
                JToken close = WaitForNotice(2);
                // The close notice keeps the user and address but carries keyindex -1.
                Assert.Equal("u7 127.0.0.1 -1", close["userid"] + " " + close["devip"] + " " + close["keyindex"]);
            }
            finally
            {
                // The hub was started inside this test and Dispose does not call Clean, so Clean
                // runs here.
                USBInterface.Clean();
            }
        }

        [Fact]
        public void NoNoticeWithoutServerOrAfterFailedOpen()
        {
            // Sent while MQServerHost is still empty, as each Dispose leaves it, so nothing is
            // expected to reach the server.
            USBInterface.SendMQ("u9", "127.0.0.1", "5");
            InterfaceTests.StartHub(InterfaceTests.HubLines);
            USBInterface.MQServerHost = prefix + "mq";
            Assert.Equal(Result.ERROR, new USBInterface().OpenUKey("u7", "127.0.0.9", 2).Status);
            USBInterface.Clean();
            // Gives any stray notice time to arrive before checking that none did.
            Thread.Sleep(500);
            Assert.Empty(server.Notices);
        }

        [Fact]
        public void TerminalServiceCalls()
        {
            USBServer.SetTerminalOnLine("T2", "127.0.0.2", 1);
            Result list = null;
            // Polls until T2 shows up, since the terminal post arrives separately. The stub
            // appends new terminals after T1, so T2 is list[1].
            for (int i = 0; i < 50 && (list == null || list.dynamicVal.list.Count < 2); i++)
            {
                Thread.Sleep(100);
                list = USBServer.QueryTerminalList();
            }
            Assert.Equal(Result.OK, list.Status);
            Assert.Equal("127.0.0.2", (string)list.dynamicVal.list[1].host);

            // Port 4 of T1 resolves to the host and bus id held in Data.
            Result detail = USBServer.QueryUsbportDetail("T1", 4);
            Assert.Equal(Result.OK, detail.Status);
            Assert.Equal("127.0.0.1", detail.Data["host"]);
            Assert.Equal("1-1.1.2.1.4", detail.Data["busid"]);
        }

        [Fact]
        public void TerminalServiceErrors()
        {
            Result unknown = USBServer.QueryUsbportDetail("T9", 4);
            Assert.Equal(Result.ERROR, unknown.Status);
            Assert.Equal("unknown terminal T9", unknown.Message);

            // A path the stub answers with 404 is expected to give the SDK's network error
            // message, not the stub's own text.
            USBServer.WebHost = prefix + "missing/";
            Assert.Equal("网络错误", USBServer.QueryUsbportDetail("T1", 4).Message);
            Result list = USBServer.QueryTerminalList();
            Assert.Equal(Result.ERROR, list.Status);
            Assert.Equal("网络错误", list.Message);
        }

        [Fact]
        public void PlatformLoginQueryAndUpdate()
        {
            // The stub returns the account without its password, and the SDK puts that record in
            // Message as JSON.
            Result login = PlatformApi.Login("bob", "pw");
            Assert.Equal(Result.OK, login.Status);
            Assert.Equal("u7", (string)JObject.Parse(login.Message)["userid"]);
            Assert.DoesNotContain("password", login.Message);

            // Empty arguments match everything in the stub's filter, so only the company and user
            // narrow this query to id 10, while four empty arguments give both ukeys.
            Result query = PlatformApi.QueryList("Acme", "", "", "u7");
            Assert.Equal(Result.OK, query.Status);
            Assert.Equal("10", (string)JArray.Parse(query.Message).Single()["id"]);
            Assert.Equal(2, JArray.Parse(PlatformApi.QueryList("", "", "", "").Message).Count);

            Result update = PlatformApi.UpdateUkey(new JArray(new JObject { { "id", "11" }, { "userid", "u7" } }));
            Assert.Equal(Result.OK, update.Status);
            // "1" is the count of items merged. After the merge u7 owns both ukeys.
            Assert.Equal("1", update.Message);
            Assert.Equal(2, JArray.Parse(PlatformApi.QueryList("", "", "", "u7").Message).Count);
        }

        [Fact]
        public void PlatformErrors()
        {
            Assert.Equal("wrong account or password", PlatformApi.Login("bob", "bad").Message);
            // The stub checks every id before merging any, so an unknown id leaves all ukeys
            // unchanged.
            Result unknownId = PlatformApi.UpdateUkey(new JArray(new JObject { { "id", "99" } }));
            Assert.Equal(Result.ERROR, unknownId.Status);
            Assert.Equal("unknown id 99", unknownId.Message);

            // A leading space, a missing user_password and null are all refused. The login below
            // still works, so a refused Init leaves the earlier settings in place.
            Assert.False(PlatformApi.Init(" {\"host\":\"x\",\"user_key\":\"k\",\"user_password\":\"p\"}"));
            Assert.False(PlatformApi.Init("{\"host\":\"x\",\"user_key\":\"k\"}"));
            Assert.False(PlatformApi.Init(null));
            Assert.Equal(Result.OK, PlatformApi.Login("bob", "pw").Status);

            Assert.True(InitPlatform(prefix.TrimEnd('/'), "k1", "wrong"));
            Assert.Equal("bad signature", PlatformApi.Login("bob", "pw").Message);
            Assert.True(InitPlatform(prefix.TrimEnd('/'), "", "p@ss"));
            // An empty user_key is stopped by the SDK itself: the stub would have answered
            // "unknown user_key".
            Assert.Equal("错误：user_key为空", PlatformApi.QueryList("", "", "", "").Message);
            Assert.True(InitPlatform(prefix + "missing", "k1", "p@ss"));
            Result network = PlatformApi.Login("bob", "pw");
            Assert.Equal(Result.ERROR, network.Status);
            // A 404 from the platform is reported with its status code in the message.
            Assert.Equal("网络错误：404", network.Message);
        }

        [Fact]
        public void HttpHelpers()
        {
            string text;
            // The return value is the HTTP status code, and the body comes back in text.
            Assert.Equal(200, HttpUtils.URLToString(prefix + "index.php?a=s_terminal_list", "{}", out text));
            Assert.Contains("\"T1\"", text);

            JObject root = new JObject();
            Assert.Equal(200, HttpUtils.URLToStringAuth(prefix + "index.php?a=s_terminal_list", root, out text));
            string tick = (string)root["auth"]["tick"];
            // URLToStringAuth fills root["auth"] with a tick and a secret. The secret is
            // characters 8 to 15 of the MD5 of the tick followed by the shown text, the middle of
            // the 32-digit digest.
            Assert.Equal(StringUtils.MD5Encode(tick + "YOUR_AUTH_SECRET").Substring(8, 8), (string)root["auth"]["secret"]);

            string file = Path.GetTempFileName();
            Assert.Equal(200, HttpUtils.URLToFile(prefix + "index.php?a=s_terminal_list", "{}", file));
            Assert.Equal("T1", (string)JObject.Parse(File.ReadAllText(file))["list"][0]["id"]);
        }

        [Fact]
        public void HttpHelperCodes()
        {
            string text;
            // -2 is returned for an empty or null URL, a server's status code such as 404 is
            // passed through, and -1 is returned when no connection is made or the URL is
            // malformed, with text left empty.
            Assert.Equal(-2, HttpUtils.URLToString("", "", out text));
            Assert.Equal(-2, HttpUtils.URLToFile(null, "", "x"));
            Assert.Equal(404, HttpUtils.URLToString(prefix + "missing", "", out text));
            Assert.Equal(404, HttpUtils.URLToFile(prefix + "missing", "", Path.GetTempFileName()));
            Assert.Equal(-1, HttpUtils.URLToString("http://127.0.0.1:" + FreePort() + "/", "", out text));
            Assert.Equal(-1, HttpUtils.URLToString("not a url", "", out text));
            Assert.Equal("", text);
        }

        [Fact]
        public void CookiesSavedToAndLoadedFromFile()
        {
            string file = UtilsTests.TempFile("[{'name':'sid','value':'abc','path':'/','domain':'127.0.0.1','expires':'2099-01-01T00:00:00','secure':false,'httponly':true}," +
                "{'name':'nodomain','value':'x','path':'/','domain':'','expires':'2099-01-01T00:00:00','secure':false,'httponly':false}]");
            HttpUtils.LoadCookies(file);
            // The cookie with a domain is loaded and sent for this server. The one with an empty
            // domain does not appear in the saved list below.
            Assert.Equal("abc", HttpUtils.m_cookieContainer.GetCookies(new Uri(prefix))["sid"].Value);

            File.WriteAllText(file, "[]");
            // Called with no file, so it writes to the file last loaded.
            HttpUtils.SaveCookies();
            JArray saved = JArray.Parse(File.ReadAllText(file));
            Assert.Equal("sid", (string)saved.Single()["name"]);
            Assert.True((bool)saved[0]["httponly"]);

            HttpUtils.Logout();
            string text;
            Assert.Equal(200, HttpUtils.URLToString(prefix + "mq", "", out text));
            // After Logout and one more request, the cookie file is expected to hold an empty
            // list.
            Assert.Empty(JArray.Parse(File.ReadAllText(file)));
        }
    }
}
