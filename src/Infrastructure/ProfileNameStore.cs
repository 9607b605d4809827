/*
 * Stores a user-chosen name for each (device key, profile index) pair as
 * "deviceKey|profileIndex|name" lines in profile_names.txt, under a ZenriTia folder in local app
 * data. Nothing is cached, so each Load or Save reads the file again. Load returns the names for
 * one device, and Save rewrites the file with that pair's line replaced. Read and write errors are
 * swallowed, so callers get an empty result or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyveTix.Infrastructure
{
    public static class ProfileNameStore
    {
        private static readonly string FilePath;

        static ProfileNameStore()
        {
            // The static constructor creates the folder once, before first use. CreateDirectory
            // does nothing if the folder already exists.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenriTia");
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, "profile_names.txt");
        }

        /// <summary>
        /// Returns profileIndex -> name for the given device.
        /// Empty dictionary if nothing stored or file missing/unreadable.
        /// </summary>
        public static Dictionary<int, string> Load(string deviceKey)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            try
            {
                if (!File.Exists(FilePath))
                {
                    return result;
                }

                string[] lines = File.ReadAllLines(FilePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // The limit of 3 keeps any later '|' inside the name field. For example,
                    // "dev1|2|Work" splits into "dev1", "2" and "Work".
                    string[] parts = line.Split(new char[] { '|' }, 3);
                    if (parts.Length != 3)
                    {
                        continue;
                    }

                    // The device key must match exactly, including case (ordinal comparison).
                    if (parts[0] != deviceKey)
                    {
                        continue;
                    }

                    int idx;
                    if (!int.TryParse(parts[1], out idx))
                    {
                        continue;
                    }

                    // If a file holds two lines for the same index, the later one wins.
                    result[idx] = parts[2];
                }
            }
            catch
            {
                // Corrupt or unreadable store: profile labels are optional.
            }

            return result;
        }

        public static void Save(string deviceKey, int profileIndex, string name)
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

                        string[] parts = line.Split(new char[] { '|' }, 3);
                        // Lines for other devices, lines for other indexes and malformed lines are
                        // all kept unchanged.
                        if (parts.Length == 3 && parts[0] == deviceKey)
                        {
                            int idx;
                            if (int.TryParse(parts[1], out idx) && idx == profileIndex)
                            {
                                // Dropping the old line for this pair - we're rewriting it below.
                                continue;
                            }
                        }
                        kept.Add(line);
                    }
                }

                // Removing '|' stops a name from adding extra fields, so "A|B" is stored as "AB".
                // A null name throws here, the catch swallows it, and the file stays as it was.
                string safe = name.Replace("|", "");
                // The replacement line goes at the end, so an updated pair moves to the bottom of
                // the file.
                kept.Add(deviceKey + "|" + profileIndex.ToString() + "|" + safe);
                File.WriteAllLines(FilePath, kept);
            }
            catch
            {
                // Losing a profile label is cosmetic and should never crash device config.
            }
        }
    }
}
