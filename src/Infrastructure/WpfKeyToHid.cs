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
            // Both left and right modifiers set the same bit. For example, Ctrl+Shift gives 0x03
            // and Ctrl+Alt+Win gives 0x0D.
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

                // Uses the current thread's keyboard layout. A result of 0 means there is no scan
                // code.
                uint scanCode = MapVirtualKey((uint)virtualKey, MAPVK_VK_TO_VSC);
                if (scanCode == 0)
                    return null;

                // A scan code with no HID entry is treated as not capturable.
                if (!KeyboardLayoutHelper.ScanToHid.TryGetValue(scanCode, out hidUsage))
                    return null;

                displayName = KeyboardLayoutHelper.ResolveShortcutDisplayName(modByte, hidUsage);
            }

            // Report id 0 first. The last byte is always 0.
            return new byte[] { 0x00, modByte, hidUsage, 0x00 };
        }

        private const uint MAPVK_VK_TO_VSC = 0;

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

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
