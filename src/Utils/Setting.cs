/*
 * Keeps key=value settings from a text file in a dictionary with lowercased keys, so lookups
 * ignore case. LoadConfig merges the file's lines into the dictionary and remembers the path.
 * GetItem and SetItem read and change entries in memory only, and SaveConfig writes the dictionary
 * back to the remembered path. A path must be given to LoadConfig before SaveConfig can write
 * anywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace USBShareSDKFAQG.Utils
{
    public class Setting
    {
        private string m_configFile = "";
        /// <summary>
        /// Holds lowercased keys. Items exposes this same dictionary, so changes made through it
        /// skip the lowercasing.
        /// </summary>
        private Dictionary<string, string> m_items = new Dictionary<string,string>();
        public Dictionary<string, string> Items
        {
            get
            {
                return m_items;
            }
        }

        public Setting()
        {

        }

        /// <summary>
        /// An empty argument reloads the path set before. Entries are merged: keys already loaded
        /// but absent from the file stay, and a later line replaces an earlier one with the same
        /// key. Returns false for a missing file or a read error.
        /// </summary>
        public bool LoadConfig(string configFile = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(configFile))
                {
                    m_configFile = configFile;
                }

                if (!File.Exists(m_configFile))
                {
                    return false;
                }

                StreamReader sr = new StreamReader(m_configFile);
                string content = sr.ReadToEnd();
                sr.Close();

                content = content.Replace("\r\n", "\n");

                string[] lines = content.Split('\n');
                foreach (string line in lines) {
                    // Lines shorter than 3 characters, such as "a=", and lines starting with # are
                    // skipped.
                    if (line.Length >= 3 && !line.Substring(0, 1).Equals("#"))
                    {
                        string[] kv = line.Split('=');
                        string k = "";
                        string v = "";
                        if (kv.Length == 2)
                        {
                            k = kv[0].Trim().ToLower();
                            v = kv[1].Trim();
                        }
                        else if(kv.Length > 2)
                        {
                            k = kv[0].Trim().ToLower();
                            // With more than one =, everything after the first = is kept
                            // untrimmed, so "url = a=b" gives key "url" and value " a=b".
                            v = line.Substring(line.IndexOf('=') + 1);
                        }
                        else
                        {
                            // A line with no = has no value and is ignored.
                            continue;
                        }
                        if (m_items.ContainsKey(k))
                        {
                            m_items.Remove(k);
                        }
                        m_items.Add(k, v);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                DebugLog.Out(ex.StackTrace + ex.Message);
            }
            
            return false;
        }

        /// <summary>
        /// Rewrites the file from the dictionary, so comment lines and the original line order are
        /// lost. Returns false, with the file closed, when it cannot be written.
        /// </summary>
        public bool SaveConfig()
        {
            try
            {
                // If no path has been set, the StreamWriter constructor throws and false is
                // returned.
                using (StreamWriter sw = new StreamWriter(m_configFile))
                {
                    foreach (KeyValuePair<string,string> item in m_items)
                    {
                        // Values are written as stored. A leading space survives reloading only if
                        // the value also contains =, because a line with a single = is trimmed on
                        // load.
                        sw.WriteLine(string.Format("{0}={1}", item.Key, item.Value));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                DebugLog.Out(ex.StackTrace + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// A missing key gives an empty string, so an unset item and an empty value look the same.
        /// </summary>
        public string GetItem(string name)
        {
            string v = "";
            name = name.ToLower();
            if (m_items.TryGetValue(name, out v)) {
                return v;
            }
            return "";
        }

        /// <summary>
        /// Replaces any existing value; only memory changes until SaveConfig runs.
        /// </summary>
        public void SetItem(string name,string val)
        {
            name = name.ToLower();
            if (m_items.ContainsKey(name))
            {
                m_items.Remove(name);
            }
            m_items.Add(name, val);
        }
    }
}
