using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace SyveTix.Infrastructure
{
    // Translates a physical (WPF Key, ModifierKeys) press into the HID modifier byte +
    // HID usage the mouse firmware expects for a button Shortcut binding.
    // WPF's Key enum is an ordering-based enum (Key.A is not 4), so it must NOT be cast to
    // a HID usage.
    public static class WpfKeyToHid
    {
        // Returns a 4-byte reportId=0 binding payload ({0, modifier, hidUsage, 0}) for the
        // given press, and sets displayName to the key's human label as resolved by
        // KeyboardLayoutHelper. Null means the key is a modifier on its own or something
        // we can't map, which the caller should treat as "not capturable".
        public static byte[] Convert(Key key, ModifierKeys modifiers, out string displayName)
        {
            displayName = null;

            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LWin || key == Key.RWin ||
                key == Key.System)
            {
                return null;
            }

            byte modByte = 0;
            if ((modifiers & ModifierKeys.Control) != 0) modByte |= 0x01;
            if ((modifiers & ModifierKeys.Shift) != 0) modByte |= 0x02;
            if ((modifiers & ModifierKeys.Alt) != 0) modByte |= 0x04;
            if ((modifiers & ModifierKeys.Windows) != 0) modByte |= 0x08;

            byte hidUsage;

            // Print Screen, Pause and the keypad digits/operators map straight, without
            // going through the scan-code path.
            if (DirectKeyToHid.TryGetValue(key, out hidUsage))
                displayName = KeyboardLayoutHelper.ResolveShortcutDisplayName(modByte, hidUsage);
            else
            {
                // Everything else is derived from the PHYSICAL key the user actually hit.
                // MapVirtualKey with MAPVK_VK_TO_VSC gives the scan code, which names a
                // physical position on the keyboard rather than the character that
                // position happens to produce.
                int virtualKey = KeyInterop.VirtualKeyFromKey(key);
                if (virtualKey == 0)
                    return null;

                uint scanCode = MapVirtualKey((uint)virtualKey, MAPVK_VK_TO_VSC);
                if (scanCode == 0)
                    return null;

                byte sb;
                if (!ScanToHid.TryGetValue(scanCode, out sb))
                    return null;

                hidUsage = sb;
                displayName = KeyboardLayoutHelper.ResolveShortcutDisplayName(modByte, hidUsage);
            }

            return new byte[] { 0x00, modByte, hidUsage, 0x00 };
        }

        private const uint MAPVK_VK_TO_VSC = 0;

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        // Scan code -> HID usage for the main block, function keys, lock keys,
        // navigation block and keypad operators.
        private static readonly Dictionary<uint, byte> ScanToHid = new Dictionary<uint, byte>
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

        // Keys mapped directly to their HID usage (see Convert()).
        private static readonly Dictionary<Key, byte> DirectKeyToHid = new Dictionary<Key, byte>
        {
            {Key.Snapshot,0x46},{Key.Pause,0x48},
            {Key.NumPad0,0x62},{Key.NumPad1,0x59},{Key.NumPad2,0x5A},{Key.NumPad3,0x5B},
            {Key.NumPad4,0x5C},{Key.NumPad5,0x5D},{Key.NumPad6,0x5E},{Key.NumPad7,0x5F},
            {Key.NumPad8,0x60},{Key.NumPad9,0x61},{Key.Decimal,0x63},{Key.Divide,0x54}
        };
    }
}
