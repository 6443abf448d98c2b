using System;
using System.IO;

namespace USBShareSDKFAQG.Utils
{
    public class DebugLog
    {
        /// <summary>
        /// Empty until Initial sets it, in which case files go to the current directory.
        /// </summary>
        public static string LogPath = "";
        /// <summary>
		/// 输出日志
		/// </summary>
		/// <param name="msg">信息</param>
		public static void Out(string msg)
        {
            try
            {
                // One file per day, for example debug_2020-01-31.log under LogPath.
                var fileName = string.Format("{0}debug_{1}.log", LogPath, DateTime.Now.ToString("yyyy-MM-dd"));// 获取日志文件名
                var content = string.Format("{0}\t{1}\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg);// 获取日期和信息
                using (StreamWriter oStreamWriter = File.AppendText(fileName))// 创建或打开日志文件，向日志文件末尾追加记录
                {
                    // WriteLine after a content string that already ends in "\n" leaves a blank line
                    // between entries. The stream is closed even when the write fails.
                    oStreamWriter.WriteLine(content);   // 向日志文件写入内容
                }
            }
            catch
            {

            }
        }
    }
}
