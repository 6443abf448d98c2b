/*
 * Builds the SDK's data, config and log paths under the machine-wide application data folder,
 * creating the folders on demand.
 */
using System;
using System.IO;

namespace USBShareSDKFAQG.Utils
{
    public class ConfigObject
    {
        public static string Path
        {
            get
            {
                try
                {
                    // Every read of Path checks the folder chain and creates missing folders.
                    // Failures are ignored, and the same path is returned either way.
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\fensario";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    path = path + "\\USBShareSDKFAQG";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    string dir = path + "\\config";
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    dir = path + "\\log";
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                catch (Exception)
                {
                }
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\fensario\\USBShareSDKFAQG";
            }
        }

        /// <summary>
        /// 配置文件路径
        /// </summary>
        public static string ConfigFileName
        {
            get
            {
                // ConfigFileName and LogFilePath both go through Path, so each read may touch the
                // file system.
                return Path + "\\config\\setting.ini";
            }           
        }

        /// <summary>
        /// 日志路径
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                // The trailing backslash is needed because DebugLog.Out puts the file name
                // straight after LogPath with no separator.
                return Path + "\\log\\";
            }
        }

        public static string WebHost { get; set; }
    }
}
