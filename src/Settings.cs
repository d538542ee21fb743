using System;
using System.IO;
using System.Management;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
    // Settings.
    //
    // Plain text, one "key=value" per line, in settings.txt in History.Folder. The file is read once per process and kept in
    // memory after that, and Set updates both.
    public static class Settings
    {
        private static readonly object gate = new object();
        /// <summary>
        /// Null until a Get has read the file, which fills it; every access is under gate.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> vals;

        /// <summary>When off, Set changes only the values in memory and never writes the file.</summary>
        public static bool Persist = true;

        private static string FilePath { get { return Path.Combine(History.Folder, "settings.txt"); } }

        private static string Get(string key, string def)
        {
            lock (gate)
            {
                if (vals == null)
                {
                    vals = new System.Collections.Generic.Dictionary<string, string>();
                    try
                    {
                        if (File.Exists(FilePath))
                            foreach (string line in File.ReadAllLines(FilePath))
                            {
                                int eq = line.IndexOf('=');
                                // A line needs a non-empty key before '=', so blank lines,
                                // comments and "=x" are skipped; a repeated key keeps its last
                                // value.
                                if (eq > 0) vals[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                            }
                    }
                    // An unreadable file is read again at the next Get.
                    catch (Exception) { vals = null; return def; }
                }
                string v;
                return vals.TryGetValue(key, out v) ? v : def;
            }
        }

        private static void Set(string key, string value)
        {
            lock (gate)
            {
                // Get fills vals, so the rewrite below keeps every other key.
                Get(key, "");                 // load the file first so the other keys survive the rewrite
                // A file that could not be read is not rewritten, which would erase its other keys.
                if (vals == null) return;
                vals[key] = value;
                if (!Persist) return;
                try
                {
                    Directory.CreateDirectory(History.Folder);
                    var sb = new System.Text.StringBuilder();
                    foreach (var kv in vals) sb.Append(kv.Key).Append('=').Append(kv.Value).Append(Environment.NewLine);
                    string tmp = FilePath + ".tmp";
                    // The full text goes to a .tmp file first and then replaces the real one, so a
                    // failed write does not leave a half-written settings file.
                    File.WriteAllText(tmp, sb.ToString());
                    if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                    else File.Move(tmp, FilePath);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Any stored value other than "off" reads as on; Nerd and OneClick need their exact word.
        /// </summary>
        public static bool Sound { get { return Get("sound", "on") != "off"; } set { Set("sound", value ? "on" : "off"); } }
        public static bool Nerd { get { return Get("mode", "normal") == "nerd"; } set { Set("mode", value ? "nerd" : "normal"); } }
        public static bool OneClick { get { return Get("oneclick", "off") == "on"; } set { Set("oneclick", value ? "on" : "off"); } }
    }
}
