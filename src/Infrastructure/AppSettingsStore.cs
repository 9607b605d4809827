/*
 * Keeps string settings in a case-insensitive dictionary that is read from settings.txt the first
 * time Get or Set touches Cache. After that load, reads come only from memory, and each Set writes
 * the whole dictionary back to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyveTix.Infrastructure
{
    // Persisted, cross-session UI preferences (language, etc.). Stored as
    // "key=value" lines in %LocalAppData%\FoxSpirit\settings.txt.
    public static class AppSettingsStore
    {
        public const string KeyLanguage = "language";

        private static readonly string FilePath;
        private static Dictionary<string, string> _cache;

        static AppSettingsStore()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenriTia");
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, "settings.txt");
        }

        private static Dictionary<string, string> Cache
        {
            get { return _cache ?? (_cache = Load()); }
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath)) return map;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Blank lines and lines starting with '#' are skipped. A line with no '=' or
                    // one that starts with '=' gets eq <= 0, so an empty key is never stored. If a
                    // key appears twice, the later line wins.
                    if (string.IsNullOrWhiteSpace(line) || line[0] == '#') continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    // Only the first '=' splits, so the value may contain '='. For example, "
                    // language = fr " becomes key "language" with value "fr".
                    map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch
            {
            }
            return map;
        }

        public static string Get(string key, string fallback = null)
        {
            string v;
            // An empty stored value reads back as fallback, so Set(key, null) behaves like
            // clearing the key.
            return Cache.TryGetValue(key, out v) && !string.IsNullOrEmpty(v) ? v : fallback;
        }

        public static void Set(string key, string value)
        {
            // The cache is updated before the write, so a failed write still changes the value for
            // this session. Each rewrite drops '#' lines, because Load never kept them.
            Cache[key] = value ?? string.Empty;
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in Cache)
                    lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(FilePath, lines);
            }
            catch
            {
            }
        }
    }
}
