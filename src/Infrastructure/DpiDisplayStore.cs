using System;
using System.Collections.Generic;
using System.IO;

namespace SyveTix.Infrastructure
{
    // Remembers the last known DPI of every stage for a (deviceKey, profile) pair, so the
    // displayed values survive a program restart. Stored as "deviceKey|profile|stage|dpi"
    // lines in %LocalAppData%\FoxSpirit\dpi_display.txt. A persistence failure is
    // swallowed so it can never break a device push.
    public static class DpiDisplayStore
    {
        private static readonly string FilePath;

        static DpiDisplayStore()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenriTia");
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, "dpi_display.txt");
        }

        private static string KeyOf(string deviceKey, int profileIndex, int stage)
        {
            // For example, ("M1", 2, 3) gives "M1|2|3". Callers append '|' so that stage 1 never
            // matches the line for stage 10.
            return string.Format("{0}|{1}|{2}", deviceKey, profileIndex, stage);
        }

        /// <summary>
        /// Returns stage -> last known DPI for this (deviceKey, profileIndex). Empty if
        /// nothing is stored yet for that pair.
        /// </summary>
        public static Dictionary<int, int> Load(string deviceKey, int profileIndex)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            // The trailing '|' stops profile 1 from matching lines for profile 12.
            string prefix = deviceKey + "|" + profileIndex.ToString() + "|";

            try
            {
                if (!File.Exists(FilePath))
                {
                    return result;
                }

                string[] lines = File.ReadAllLines(FilePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Splitting into at most 4 keeps any extra text inside parts[3], where
                    // TryParse rejects it.
                    string[] parts = line.Split(new char[] { '|' }, 4);
                    if (parts.Length != 4)
                    {
                        continue;
                    }

                    int stage;
                    int dpi;
                    if (!int.TryParse(parts[2], out stage) || !int.TryParse(parts[3], out dpi))
                    {
                        continue;
                    }

                    // If several lines name the same stage, the last one wins.
                    result[stage] = dpi;
                }
            }
            catch
            {
                // See class remarks: a missing/malformed store just means "no stored DPI yet".
            }

            return result;
        }

        public static void Save(string deviceKey, int profileIndex, int stage, int dpi)
        {
            Rewrite(KeyOf(deviceKey, profileIndex, stage) + "|" + dpi.ToString(),
                KeyOf(deviceKey, profileIndex, stage) + "|");
        }

        /// <summary>
        /// Remove the remembered DPI for a stage, so an unknown value is not shown as
        /// the last stored one.
        /// </summary>
        public static void Clear(string deviceKey, int profileIndex, int stage)
        {
            Rewrite(null, KeyOf(deviceKey, profileIndex, stage) + "|");
        }

        /// <summary>
        /// Rewrites the whole file. Every non-blank line that does not start with dropPrefix is
        /// kept, then newLine is appended. A null newLine only deletes. Blank lines are dropped as
        /// a side effect. Writers are not coordinated, so the last write wins.
        /// </summary>
        private static void Rewrite(string newLine, string dropPrefix)
        {
            try
            {
                List<string> kept = new List<string>();
                if (File.Exists(FilePath))
                {
                    string[] existing = File.ReadAllLines(FilePath);
                    foreach (string line in existing)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        // Rewriting just this stage's line, leave every other line alone.
                        if (line.StartsWith(dropPrefix, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        kept.Add(line);
                    }
                }

                if (newLine != null)
                {
                    kept.Add(newLine);
                }
                // Written even when nothing matched. If no line is kept, this leaves an empty
                // file.
                File.WriteAllLines(FilePath, kept);
            }
            catch
            {
                // See class remarks.
            }
        }
    }
}
