/*
 * Tests StringUtils, Setting, DebugLog and ConfigObject, and holds TempFile, which the other test
 * classes use for fixture files. The assembly attribute makes every test class run one test at a
 * time, because the classes share static SDK state, the hub environment variable and server
 * settings.
 */
using System;
using System.IO;
using USBShareSDKFAQG.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBShareSDKFAQG.Tests
{
    public class UtilsTests
    {
        internal static string TempFile(string content)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void StringHelpersWork()
        {
            string source = TempFile("key\u00e9+/data");
            string copy = Path.GetTempFileName();
            Assert.True(StringUtils.FileDecodeBase64(StringUtils.FileEncodeBase64(source), copy));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));
            // AppendText keeps the file open for writing, so encoding is expected to read a file
            // that another writer holds open. Nothing is appended, so the result still equals the
            // copy's bytes.
            using (File.AppendText(source))
            {
                Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(copy)), StringUtils.FileEncodeBase64(source));
            }

            // Lowercase hex of the 16-byte digest.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", StringUtils.MD5Encode("abc"));
            // Returns the text between the first start mark and the end mark that follows it; ""
            // when either mark is missing.
            Assert.Equal("bc", StringUtils.FindString("a[bc]d[e]", "[", "]"));
            double random = double.Parse(StringUtils.RandomString());
            Assert.InRange(random, 0, 1);
            Assert.True(StringUtils.IsDate("20240229"));
            Assert.Matches("^[0-9a-f]{1,16}$", StringUtils.UUIDString());
            // URLEncode turns spaces into +, writes escapes in lower case and encodes 中 as its
            // three UTF-8 bytes. URLEncode2 keeps spaces and writes escapes in upper case.
            Assert.Equal("a+b%26c%3d%e4%b8%ad", StringUtils.URLEncode("a b&c=中"));
            Assert.Equal("a b&c=中", StringUtils.URLDecode("a+b%26c%3d%e4%b8%ad"));
            Assert.Equal("a b%2F%3D", StringUtils.URLEncode2("a b/="));
        }

        [Fact]
        public void StringHelpersRejectMissingFlagsBadDatesAndBadBase64()
        {
            Assert.Equal("", StringUtils.FindString("abc", "[", "]"));
            Assert.Equal("", StringUtils.FindString("a[bc", "[", "]"));
            Assert.False(StringUtils.IsDate(""));
            // Seven characters, a letter, the year 1959, month 13 and day 32 are all refused.
            // 20230231 passes, so a day is checked only against 31, not against its month's
            // length.
            Assert.False(StringUtils.IsDate("2024011"));
            Assert.False(StringUtils.IsDate("2024a101"));
            Assert.False(StringUtils.IsDate("19590101"));
            Assert.False(StringUtils.IsDate("20241301"));
            Assert.False(StringUtils.IsDate("20240132"));
            Assert.True(StringUtils.IsDate("20230231"));

            string file = Path.GetTempFileName();
            // The input is URL-decoded before base64 decoding, so %2B reads as +.
            Assert.True(StringUtils.FileDecodeBase64("%2B%2B%2B%2B", file));
            Assert.Equal(Convert.FromBase64String("++++"), File.ReadAllBytes(file));
            // Bad base64 throws rather than returning false, while a path that cannot be written
            // gives false.
            Assert.Throws<FormatException>(() => StringUtils.FileDecodeBase64("not base64!", file));
            Assert.False(StringUtils.FileDecodeBase64("AAAA", Path.Combine(file, "missing", "x")));
        }

        [Fact]
        public void SettingSavesAndLoads()
        {
            string file = TempFile("");
            Setting setting = new Setting();
            Assert.True(setting.LoadConfig(file));
            setting.SetItem("Host", "127.0.0.1");
            // Keys match without regard to case. The later SetItem replaces the value and its key
            // spelling, so only host=localhost is saved.
            setting.SetItem("host", "localhost");
            setting.SaveConfig();

            Setting loaded = new Setting();
            Assert.True(loaded.LoadConfig(file));
            Assert.Equal("localhost", loaded.GetItem("HOST"));
            Assert.Equal("", loaded.GetItem("missing"));
            Assert.Equal("host=localhost" + Environment.NewLine, File.ReadAllText(file));
        }

        [Fact]
        public void SettingRulesForLines()
        {
            // Keys are trimmed and values are not: "url = a=b" gives " a=b", split at the first
            // equals sign. The # line, "ab" and "noequals" are skipped, and NAME=three overwrites
            // Name, which leaves two items.
            string file = TempFile("Name = one\r\n#name=two\nab\nnoequals\nurl = a=b\nNAME=three\n");
            Setting setting = new Setting();
            Assert.True(setting.LoadConfig(file));
            Assert.Equal("three", setting.GetItem("name"));
            Assert.Equal(" a=b", setting.GetItem("Url"));
            Assert.Equal(2, setting.Items.Count);

            File.WriteAllText(file, "extra=1\n");
            // With no argument the last file is read again and merged into the items already held,
            // so name survives and extra is added.
            Assert.True(setting.LoadConfig());
            Assert.Equal("1", setting.GetItem("extra"));
            Assert.Equal("three", setting.GetItem("name"));

            // A Setting that never had a file, or a file that does not exist, gives false.
            Assert.False(new Setting().LoadConfig());
            Assert.False(new Setting().LoadConfig(file + ".missing"));
        }

        [Fact]
        public void DebugLogWritesDailyFileInLogFolder()
        {
            string old = DebugLog.LogPath;
            DebugLog.LogPath = ConfigObject.LogFilePath;
            try
            {
                string marker = Guid.NewGuid().ToString();
                DebugLog.Out(marker);
                // One file per day, named debug_ plus the date; each message is expected between a
                // tab and a newline.
                string file = string.Format("{0}debug_{1}.log", ConfigObject.LogFilePath, DateTime.Now.ToString("yyyy-MM-dd"));
                Assert.Contains("\t" + marker + "\n", File.ReadAllText(file));
            }
            finally
            {
                DebugLog.LogPath = old;
            }
        }

        [Fact]
        public void ConfigObjectCreatesItsFolders()
        {
            // Reading Path is expected to create the config and log folders. The paths are joined
            // with backslashes.
            string path = ConfigObject.Path;
            Assert.EndsWith("USBShareSDKFAQG", path);
            Assert.True(Directory.Exists(path + "\\config"));
            Assert.True(Directory.Exists(ConfigObject.LogFilePath));
            Assert.Equal(path + "\\config\\setting.ini", ConfigObject.ConfigFileName);
        }
    }
}
