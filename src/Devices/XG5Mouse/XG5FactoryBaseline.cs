using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SyveTix.Devices.XG5Mouse
{
    /// <summary>
    /// Factory-fresh byte images of the 116 configuration blocks a brand-new XG5 carries:
    /// six profile attribute blocks, six key matrices, four macro info blocks and
    /// 100 macro slots, each 128 bytes long.
    ///
    /// The images are read once from an embedded text resource. Each block starts
    /// with a "[name]" header followed by its bytes in hex; blank lines and lines
    /// starting with '#' are skipped.
    /// </summary>
    internal static class XG5FactoryBaseline
    {
        private const string ResourceName = "SyveTix.Devices.XG5Mouse.xg5_factory_baseline.txt";

        /// <summary>Number of macro slots held by the baseline.</summary>
        public const int MacroSlotCount = 100;

        private static Dictionary<string, byte[]> _blocks;

        private static Dictionary<string, byte[]> Blocks
        {
            // The first read parses and caches the resource, so a missing or malformed resource
            // throws here, on the first access, not at type load. The check-then-assign is not
            // locked, so two threads arriving together may each parse once.
            get { return _blocks ?? (_blocks = Parse()); }
        }

        private static Dictionary<string, byte[]> Parse()
        {
            // Section names are case-insensitive, so "[Profile.0]" and "profile.0" name the same
            // block, and a later one replaces an earlier one.
            var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Embedded resource missing: " + ResourceName);
                using (var reader = new StreamReader(stream))
                {
                    string section = null;
                    var bytes = new List<byte>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == '#')
                            continue;
                        if (line[0] == '[')
                        {
                            // Closes the previous block before starting the next one. On the first
                            // header, section is still null, so Commit does nothing.
                            Commit(map, section, bytes);
                            // Drops the first and last characters without checking that the last
                            // one is ']'. A header such as "[macro.1" therefore loses its final
                            // digit and becomes "macro.".
                            section = line.Substring(1, line.Length - 2).Trim();
                            bytes.Clear();
                        }
                        else if (section != null)
                        {
                            // Hex tokens before the first header are ignored. A token that is not
                            // a valid hex byte (such as "1FF") makes byte.Parse throw, which
                            // aborts the whole parse.
                            foreach (string token in line.Split(
                                new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                                bytes.Add(byte.Parse(
                                    token,
                                    System.Globalization.NumberStyles.HexNumber,
                                    System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    // Commits the last block, which has no following header to trigger the commit.
                    Commit(map, section, bytes);
                }
            }
            return map;
        }

        private static void Commit(Dictionary<string, byte[]> map, string section, List<byte> bytes)
        {
            if (section == null)
                return;
            // Every block must be exactly 128 bytes. A short or long block fails the whole load
            // rather than being padded, so a device write never receives a wrong-sized image.
            if (bytes.Count != 128)
                throw new InvalidOperationException(string.Format(
                    "Baseline block '{0}' has {1} bytes, expected 128.",
                    section, bytes.Count));
            // A repeated header overwrites the earlier block without any error.
            map[section] = bytes.ToArray();
        }

        /// <summary>
        /// Null when every block ({0..5} with its key matrix, {1..4} as macro
        /// assignments, and every macro slot) is present. A block that is absent would
        /// otherwise read back as zeros.
        /// </summary>
        public static string Validate()
        {
            var missing = new List<string>();
            // Builds the same 116 names the accessors ask for: 6 profile + 6 keymatrix + 4
            // macroinfo + 100 macro. Profiles are 0-based, while macroinfo and macro are 1-based.
            for (int p = 0; p < 6; p++)
            {
                if (!Blocks.ContainsKey("profile." + p)) missing.Add("profile." + p);
                if (!Blocks.ContainsKey("keymatrix." + p)) missing.Add("keymatrix." + p);
            }
            for (int i = 1; i <= 4; i++)
            {
                if (!Blocks.ContainsKey("macroinfo." + i)) missing.Add("macroinfo." + i);
            }
            for (int slot = 1; slot <= MacroSlotCount; slot++)
            {
                if (!Blocks.ContainsKey("macro." + slot)) missing.Add("macro." + slot);
            }
            // Reports only the count and the first missing name, in check order: profiles, then
            // macro info, then slots.
            if (missing.Count > 0)
                return string.Format(
                    "The factory baseline is incomplete: {0} of 116 blocks are missing, starting with '{1}'. " +
                    "Writing it would zero those blocks on the device.",
                    missing.Count, missing[0]);
            return null;
        }

        private static byte[] Get(string key)
        {
            byte[] bytes;
            if (!Blocks.TryGetValue(key, out bytes))
                throw new InvalidOperationException(string.Format(
                    "Factory baseline has no block '{0}'. Substituting zeros here would write 128 zero bytes to that block on the device, which corrupts it.",
                    key));
            // Returns a copy, so callers may edit the image without changing the cached baseline
            // used by later resets.
            return (byte[])bytes.Clone();
        }

        public static byte[] ProfileAttr(int profile) { return Get("profile." + profile); }
        public static byte[] KeyMatrix(int profile) { return Get("keymatrix." + profile); }
        public static byte[] MacroInfo(int index) { return Get("macroinfo." + index); }
        public static byte[] Macro(int slot) { return Get("macro." + slot); }
    }
}
