/*
 * Gathers small static helpers for strings and files. They cover Base64 conversion between files
 * and strings, MD5 hex digests, substring search between markers, and random and GUID-based
 * identifiers. They also include an eight-digit date check, two URL encoders and a decoder. The
 * methods share no state except the single Random that RandomString locks.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace USBShareSDKFAQG.Utils
{
    public struct PnPEntityInfo
    {
        public string             PNPDeviceID;
        public string             Name;
        public string             Description;
        public string             Service;
        public string             Status;
        public ushort             VendorID;
        public ushort             ProductID;
        public Guid               ClassGuid;
    }


    public class StringUtils
    {
        /// <summary>
        /// Reads the whole file into memory. The length is cast to int, which limits this to files
        /// under 2 GB. The file is opened for reading only, and may be open for writing elsewhere.
        /// </summary>
        public static string FileEncodeBase64(string fileName)
        {
            FileInfo fileInfo = new FileInfo(fileName);
            using (BinaryReader reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                byte[] file = reader.ReadBytes((int)fileInfo.Length);
                return Convert.ToBase64String(file);
            }
        }

        /// <summary>
        /// BitConverter yields uppercase byte pairs joined by dashes. After lowering and removing
        /// the dashes, the digest is 32 hex digits, which URLToStringAuth slices.
        /// </summary>
        public static string MD5Encode(string sigStr)
        {
            MD5CryptoServiceProvider myMd5 = new MD5CryptoServiceProvider();
            string sig = BitConverter.ToString(myMd5.ComputeHash(Encoding.UTF8.GetBytes(sigStr))).ToLower().Replace("-", "");//大写转小写

            return sig;
        }

        /// <summary>
        /// Undoes only the %2B escape, so text whose + signs were percent-encoded still decodes.
        /// Decoding runs before the try, so malformed Base64 throws FormatException to the caller;
        /// only write failures return false.
        /// </summary>
        public static bool FileDecodeBase64(string code, string fileName)
        {
            code = code.Replace("%2B", "+");
            byte[] bs = Convert.FromBase64String(code);
            try
            {
                using (BinaryWriter writer = new BinaryWriter(new FileStream(fileName, FileMode.Create)))
                {
                    writer.Write(bs, 0, bs.Length);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the text between the first beginFlag and the next endFlag after it, or "" if
        /// either is missing. Example: "a[xy]b" with "[" and "]" gives pos1 1 and pos2 4, so
        /// Substring(2, 2) returns "xy".
        /// </summary>
        public static string FindString(string src, string beginFlag, string endFlag)
        {
            int pos1 = src.IndexOf(beginFlag);
            int pos2 = -1;
            if (pos1 < 0)
            {
                return "";
            }

            // The search starts after the begin marker, so an end marker placed before it is
            // ignored.
            pos2 = src.IndexOf(endFlag, pos1 + beginFlag.Length);
            if (pos2 < 0)
            {
                return "";
            }

            pos1 += beginFlag.Length;

            return src.Substring(pos1, pos2 - pos1);
        }
        
        /// <summary>
        /// One generator serves every call; a new one per call, seeded from the clock, repeats the
        /// same value within the clock's resolution.
        /// </summary>
        private static Random m_random = new Random();

        /// <summary>
        /// The lock keeps concurrent callers from using the one Random at once, which Random does
        /// not support. The double is formatted in the current culture, so the decimal separator
        /// can vary.
        /// </summary>
        public static string RandomString()
        {
            lock (m_random)
            {
                return m_random.NextDouble().ToString();
            }
        }

        /// <summary>
        /// Accepts yyyyMMdd with a year from 1960 to 2050, a month from 1 to 12 and a day from 1 to
        /// 31. The day is not checked against the month, so "20230231" returns true.
        /// </summary>
        public static bool IsDate(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            if (str.Length != 8)
            {
                return false;
            }

            int year;
            if (!int.TryParse(str.Substring(0, 4), out year))
            {
                return false;
            }

            int month;
            if (!int.TryParse(str.Substring(4, 2), out month))
            {
                return false;
            }

            int day;
            if (!int.TryParse(str.Substring(6, 2), out day))
            {
                return false;
            }

            if (year < 1960 || year > 2050)
            {
                return false;
            }
            if (month < 1 || month > 12)
            {
                return false;
            }
            if (day < 1 || day > 31)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Multiplies each of the GUID's 16 bytes, plus one, into a long; the +1 stops a zero byte
        /// from zeroing the product. It then subtracts the current ticks and formats the result as
        /// lowercase hex.
        /// </summary>
        public static string UUIDString()
        {
            long i = 1;
            foreach (byte b in Guid.NewGuid().ToByteArray())
                i *= b + 1;
            return string.Format("{0:x}", i - DateTime.Now.Ticks);
        }
        /// <summary>
        /// HttpUtility writes a space as + and uses lowercase escapes, so "a b/" gives "a+b%2f";
        /// URLEncode2 differs on both.
        /// </summary>
        public static string URLEncode(string val)
        {
            return System.Web.HttpUtility.UrlEncode(val, Encoding.UTF8);
        }
        /// <summary>
        /// Encodes one char at a time with uppercase escapes, e.g. "/" gives "%2F". UrlEncode turns
        /// a space into "+", which has length 1, so a space stays a literal space. A surrogate pair
        /// is encoded as one character.
        /// </summary>
        public static string URLEncode2(string val)
        {
            StringBuilder sb1 = new StringBuilder();
            for (int i = 0; i < val.Length; i++)
            {
                // The i++ inside the call skips the low surrogate, so the loop resumes after the
                // pair.
                string c = char.IsSurrogatePair(val, i) ? val.Substring(i++, 2) : val[i].ToString();
                if (HttpUtility.UrlEncode(c).Length > 1)
                {
                    // Example: "é" encodes as "%c3%a9" and is appended as "%C3%A9".
                    sb1.Append(HttpUtility.UrlEncode(c).ToUpper());
                }
                else
                {
                    sb1.Append(c);
                }
            }
            return sb1.ToString();
        }

        /// <summary>
        /// Turns + into a space and decodes %xx sequences as UTF-8, so it reverses the output of
        /// both encoders above.
        /// </summary>
        public static string URLDecode(string val)
        {
            return System.Web.HttpUtility.UrlDecode(val, Encoding.UTF8);
        }
    }
}
