using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SyveTix.Infrastructure
{
    /// <summary>
    /// Names HID keys the way the host keyboard layout labels them, so an AZERTY user sees the
    /// letter printed on the key the mouse will send. Null wherever the layout cannot name a
    /// key, and everywhere when user32 is not there.
    /// </summary>
    public static class KeyboardLayoutHelper
    {
        // Scan code -> HID usage for the main block, function keys, lock keys,
        // navigation block and keypad operators.
        internal static readonly Dictionary<uint, byte> ScanToHid = new Dictionary<uint, byte>
        {
            {0x1E,0x04},{0x30,0x05},{0x2E,0x06},{0x20,0x07},{0x12,0x08},{0x21,0x09},
            {0x22,0x0A},{0x23,0x0B},{0x17,0x0C},{0x24,0x0D},{0x25,0x0E},{0x26,0x0F},
            {0x32,0x10},{0x31,0x11},{0x18,0x12},{0x19,0x13},{0x10,0x14},{0x13,0x15},
            {0x1F,0x16},{0x14,0x17},{0x16,0x18},{0x2F,0x19},{0x11,0x1A},{0x2D,0x1B},
            {0x15,0x1C},{0x2C,0x1D},
            {0x02,0x1E},{0x03,0x1F},{0x04,0x20},{0x05,0x21},{0x06,0x22},{0x07,0x23},
            {0x08,0x24},{0x09,0x25},{0x0A,0x26},{0x0B,0x27},
            {0x1C,0x28},{0x01,0x29},{0x0E,0x2A},{0x0F,0x2B},{0x39,0x2C},{0x0C,0x2D},
            {0x0D,0x2E},{0x1A,0x2F},{0x1B,0x30},{0x2B,0x31},{0x27,0x33},{0x28,0x34},
            {0x29,0x35},{0x33,0x36},{0x34,0x37},{0x35,0x38},
            {0x56,0x64},
            // F1-F12
            {0x3B,0x3A},{0x3C,0x3B},{0x3D,0x3C},{0x3E,0x3D},{0x3F,0x3E},{0x40,0x3F},
            {0x41,0x40},{0x42,0x41},{0x43,0x42},{0x44,0x43},{0x57,0x44},{0x58,0x45},
            // Caps Lock, Scroll Lock, Num Lock
            {0x3A,0x39},{0x46,0x47},{0x45,0x53},
            // navigation block
            {0x52,0x49},{0x47,0x4A},{0x49,0x4B},{0x53,0x4C},{0x4F,0x4D},{0x51,0x4E},
            {0x4D,0x4F},{0x4B,0x50},{0x50,0x51},{0x48,0x52},
            // keypad operators
            {0x37,0x55},{0x4A,0x56},{0x4E,0x57}
        };

        // Scan codes of the eight modifier bits (left Ctrl, Shift, Alt, Win, then the right
        // ones). 0x100 is the extended-key flag, which lands on bit 24 of GetKeyNameText's
        // lParam once shifted.
        private static readonly uint[] ModifierScanCodes = { 0x1D, 0x2A, 0x38, 0x15B, 0x11D, 0x36, 0x138, 0x15C };

        /// <summary>The layout's name for a HID keyboard usage, e.g. "A" or "Home".</summary>
        public static string ResolveHidToDisplayName(byte hid)
        {
            foreach (KeyValuePair<uint, byte> kv in ScanToHid)
            {
                if (kv.Value != hid) continue;
                // The navigation block shares its scan codes with the keypad; only the extended
                // flag tells Home from keypad 7.
                uint scan = hid >= 0x49 && hid <= 0x52 ? kv.Key | 0x100 : kv.Key;
                return KeyName(scan);
            }
            return null;
        }

        /// <summary>"Ctrl + C"-style label for a modifier byte and a HID usage (0 for none).</summary>
        public static string ResolveShortcutDisplayName(byte modifier, byte hid)
        {
            var parts = new List<string>();
            for (int bit = 0; bit < 8; bit++)
            {
                if ((modifier & (1 << bit)) == 0) continue;
                string name = KeyName(ModifierScanCodes[bit]);
                if (name == null) return null;
                parts.Add(name);
            }
            if (hid != 0)
            {
                string key = ResolveHidToDisplayName(hid);
                if (key == null) return null;
                parts.Add(key);
            }
            return parts.Count == 0 ? null : string.Join(" + ", parts);
        }

        private static string KeyName(uint scanCode)
        {
            try
            {
                var sb = new StringBuilder(64);
                return GetKeyNameText((int)(scanCode << 16), sb, sb.Capacity) > 0 ? sb.ToString() : null;
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetKeyNameText(int lParam, StringBuilder buffer, int size);
    }
}
