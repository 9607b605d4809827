/*
 * Models one macro step (a key press, a key release or a delay), keeps bound views up to date
 * through change notifications, and encodes the step into 2 or 4 bytes through WriteToBuffer.
 * IsKeyAction, IsDelay, IsPauseDelay, KeyName and DisplayLabel are all computed from the backing
 * fields, so each setter also raises the derived properties that read its field. HidKeyCodeToName
 * supplies the key labels for DisplayLabel, KeyName and MacroKeyOption. AllKeyOptions exposes a
 * grouped list of picker entries that is built on first read and then reused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyveTix.Models
{
    public sealed class MacroAction : INotifyPropertyChanged
    {
        private MacroActionKind _kind;
        /// <summary>
        /// Only the key-action encoding writes this byte; a Delay action's encoding ignores it.
        /// </summary>
        private byte _hidKeyCode;
        /// <summary>
        /// Key actions encode this value in 10ms units. Delay actions encode it in 20, 50 or 100ms
        /// units, so the written value can be lower than the stored one.
        /// </summary>
        private int _delayMs;

        public MacroActionKind Kind
        {
            get => _kind;
            // Every derived property reads _kind, so a change of kind must raise all of them, or
            // bound views keep showing stale labels and flags.
            set { if (_kind == value) return; _kind = value; OnPropertyChanged(nameof(Kind)); OnPropertyChanged(nameof(IsKeyAction)); OnPropertyChanged(nameof(IsDelay)); OnPropertyChanged(nameof(IsPauseDelay)); OnPropertyChanged(nameof(KeyName)); OnPropertyChanged(nameof(DisplayLabel)); }
        }
        public byte HidKeyCode
        {
            get => _hidKeyCode;
            set { if (_hidKeyCode == value) return; _hidKeyCode = value; OnPropertyChanged(nameof(HidKeyCode)); OnPropertyChanged(nameof(KeyName)); OnPropertyChanged(nameof(DisplayLabel)); }
        }
        public int DelayMs
        {
            get => _delayMs;
            // Negative input is stored as 0. For example, -5 becomes Math.Max(0, -5) = 0.
            set { if (_delayMs == value) return; _delayMs = Math.Max(0, value); OnPropertyChanged(nameof(DelayMs)); OnPropertyChanged(nameof(DisplayLabel)); }
        }

        public bool IsKeyAction => _kind == MacroActionKind.KeyPress || _kind == MacroActionKind.KeyRelease;
        public bool IsDelay     => _kind == MacroActionKind.Delay;

        private bool _isHoldDelay = false;

        public bool IsHoldDelay
        {
            get => _isHoldDelay;
            // Only IsPauseDelay depends on this flag. WriteToBuffer never reads it, so hold and
            // pause delays produce identical bytes.
            set { if (_isHoldDelay == value) return; _isHoldDelay = value; OnPropertyChanged(nameof(IsHoldDelay)); OnPropertyChanged(nameof(IsPauseDelay)); }
        }

        public bool IsPauseDelay => IsDelay && !_isHoldDelay;

        /// <summary>
        /// Delay actions have no key, so they show a dash instead of a name looked up from a zero
        /// code.
        /// </summary>
        public string KeyName => IsKeyAction ? HidKeyCodeToName(_hidKeyCode) : "—";

        public string DisplayLabel
        {
            get
            {
                switch (_kind)
                {
                    // The label shows the stored delay, not the rounded value the encoding writes.
                    // For example, 355ms is shown as +355ms but is written as 350ms.
                    case MacroActionKind.KeyPress:   return $"▼ {HidKeyCodeToName(_hidKeyCode)}  +{_delayMs}ms";
                    case MacroActionKind.KeyRelease: return $"▲ {HidKeyCodeToName(_hidKeyCode)}  +{_delayMs}ms";
                    case MacroActionKind.Delay:      return $"⏱ Delay {_delayMs}ms";
                    default: return "?";
                }
            }
        }

        public static MacroAction KeyAction(MacroActionKind kind, byte hidCode, int delayMs)
        {
            // Delay actions are rejected here, so they can only be created through PureDelay or
            // HoldDelay.
            if (kind == MacroActionKind.Delay) throw new ArgumentException("Use MacroAction.PureDelay() for delay actions.");
            // The object initializer runs the property setters, so the DelayMs clamp applies here
            // too.
            return new MacroAction { Kind = kind, HidKeyCode = hidCode, DelayMs = delayMs };
        }

        public static MacroAction PureDelay(int delayMs)
            => new MacroAction { Kind = MacroActionKind.Delay, HidKeyCode = 0, DelayMs = delayMs };

        public static MacroAction HoldDelay(int delayMs)
            => new MacroAction { Kind = MacroActionKind.Delay, HidKeyCode = 0, DelayMs = delayMs, IsHoldDelay = true };

        /// <summary>
        /// Returns the number of bytes written: 2, or 4 for an extended delay. Only null is
        /// checked, so the caller must leave 4 bytes free from offset, or a short buffer throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int WriteToBuffer(byte[] buffer, int offset)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            // Any kind other than Delay takes the key encoding.
            if (_kind == MacroActionKind.Delay) return EncodePureDelay(buffer, offset);
            return EncodeKeyAction(buffer, offset);
        }

        private int EncodeKeyAction(byte[] buffer, int offset)
        {
            // The delay is truncated to 10ms steps and capped at 127. For example, 355ms gives 35
            // (0x23), and 2000ms gives 200, which is capped to 127 (1270ms).
            byte delayField = (byte)(Math.Min(_delayMs / 10, 127) & 0x7F);
            // Bit 7 marks a release, so the 355ms example above becomes 0x23 | 0x80 = 0xA3.
            if (_kind == MacroActionKind.KeyRelease) delayField |= 0x80;

            buffer[offset]     = delayField;
            buffer[offset + 1] = _hidKeyCode;
            return 2;
        }

        private int EncodePureDelay(byte[] buffer, int offset)
        {
            // These defaults stay in force when no base yields a count from 1 to 255.
            byte specialCode = 0x03;
            int  baseMs      = 100;

            // Try bases in priority order: 100ms first, then 50ms, then 20ms
            // for the most compact encoding (fewest bytes for a given delay).
            byte[] bases    = { 0x03, 0x02, 0x01 };
            int[]  baseMses = { 100,  50,   20   };

            // The first base whose count lands in 1..255 wins. For 3000ms, the 100ms base gives
            // 30. For 90ms, 100 gives 0 and 50 gives 1, so 50ms is written and 40ms is lost. For
            // 30000ms, the counts are 300, 600 and 1500, none fit, and the 100ms defaults remain.
            for (int i = 0; i < 3; i++)
            {
                int tentative = _delayMs / baseMses[i];
                if (tentative >= 1 && tentative <= 255)
                {
                    specialCode = bases[i];
                    baseMs      = baseMses[i];
                    break; // 100ms preferred; used if it fits
                }
            }

            // Final fit check with the selected base
            int count = _delayMs / baseMs;

            // The short form is [count][base code]. Its count is never 0, which keeps the first
            // byte distinct from the extended form's 0x00 marker.
            if (count >= 1 && count <= 255)
            {
                buffer[offset]     = (byte)count;
                buffer[offset + 1] = specialCode;
                return 2;
            }

            // Values > 25500ms: hardware 16-bit encoding (4 bytes)
            int extCount = Math.Min(_delayMs / baseMs, 65535);
            // Delays under 20ms fit no base and give a count of 0, which is raised to 1. For
            // example, 10ms becomes 00 03 00 01, one 100ms unit.
            if (extCount < 1) extCount = 1;

            buffer[offset]     = 0x00;
            buffer[offset + 1] = specialCode;
            // The extended count is big-endian. For example, 30000ms gives 300 (0x012C), which is
            // written as 00 03 01 2C. Counts above 65535 are capped.
            buffer[offset + 2] = (byte)((extCount >> 8) & 0xFF);
            buffer[offset + 3] = (byte)(extCount & 0xFF);
            return 4;
        }

        /// <summary>Translates a USB HID keyboard scan code to a human-readable name.</summary>
        public static string HidKeyCodeToName(byte code)
        {
            // Letters
            if (code >= 0x04 && code <= 0x1D) return ((char)('A' + (code - 0x04))).ToString();
            // The top-row digits run 1..9 and then 0. For example, 0x20 gives '1' + 2 = '3', and
            // 0x27 is handled separately as "0".
            if (code >= 0x1E && code <= 0x26) return ((char)('1' + (code - 0x1E))).ToString();
            if (code == 0x27) return "0";
            // Function keys F1-F12
            if (code >= 0x3A && code <= 0x45) return "F" + (code - 0x3A + 1);
            // Numpad 1-9
            if (code >= 0x59 && code <= 0x61) return "Num" + (code - 0x59 + 1);
            // The numpad also ends with zero: 0x59..0x61 map to Num1..Num9, and 0x62 maps to Num0.
            if (code == 0x62) return "Num0";

            switch (code)
            {
                case 0x28: return "Enter";
                case 0x29: return "Esc";
                case 0x2A: return "Backspace";
                case 0x2B: return "Tab";
                case 0x2C: return "Space";
                case 0x2D: return "-";
                case 0x2E: return "=";
                case 0x2F: return "[";
                case 0x30: return "]";
                case 0x31: return "\\";
                case 0x33: return ";";
                case 0x34: return "'";
                case 0x35: return "`";
                case 0x36: return ",";
                case 0x37: return ".";
                case 0x38: return "/";
                case 0x39: return "CapsLock";
                case 0x46: return "PrtSc";
                case 0x47: return "ScrLk";
                case 0x48: return "Pause";
                case 0x49: return "Insert";
                case 0x4A: return "Home";
                case 0x4B: return "PgUp";
                case 0x4C: return "Delete";
                case 0x4D: return "End";
                case 0x4E: return "PgDn";
                case 0x4F: return "Right";
                case 0x50: return "Left";
                case 0x51: return "Down";
                case 0x52: return "Up";
                case 0x53: return "NumLk";
                case 0x54: return "Num/";
                case 0x55: return "Num*";
                case 0x56: return "Num-";
                case 0x57: return "Num+";
                case 0x58: return "NumEnter";
                case 0x63: return "Num.";
                // Modifiers
                case 0xE0: return "L-Ctrl";
                case 0xE1: return "L-Shift";
                case 0xE2: return "L-Alt";
                case 0xE3: return "L-Win";
                case 0xE4: return "R-Ctrl";
                case 0xE5: return "R-Shift";
                case 0xE6: return "R-Alt";
                case 0xE7: return "R-Win";
                // Mouse buttons (used in macros targeting a paired mouse)
                case 0xF0: return "MS L-Click";
                case 0xF1: return "MS R-Click";
                case 0xF2: return "MS M-Click";
                case 0xF3: return "MS Back";
                case 0xF4: return "MS Forward";
                case 0xF5: return "MS L-Tilt";
                case 0xF6: return "MS R-Tilt";
                case 0xF7: return "MS ScrollUp";
                case 0xF8: return "MS ScrollDn";
                // Codes with no name appear as hex. For example, 0x32, which this switch does not
                // list, gives "0x32".
                default:   return $"0x{code:X2}";
            }
        }

        // ── All-key option list for the key picker ────────────────────────────

        private static ReadOnlyCollection<MacroKeyOption> _keyOptions;
        /// <summary>
        /// The list is built on the first read, stored in _keyOptions and returned from there
        /// afterward.
        /// </summary>
        public static ReadOnlyCollection<MacroKeyOption> AllKeyOptions
            => _keyOptions ?? (_keyOptions = BuildKeyOptions());

        /// <summary>
        /// The order of the groups here sets the order of entries in the picker. The groups hold 26
        /// letters, 10 digits, 12 F-keys, 8 modifiers, 17 common, 10 navigation, 17 numpad, 3
        /// system and 9 mouse entries, 112 in all.
        /// </summary>
        private static ReadOnlyCollection<MacroKeyOption> BuildKeyOptions()
        {
            var list = new List<MacroKeyOption>();
            // Alphabet
            for (byte c = 0x04; c <= 0x1D; c++) list.Add(new MacroKeyOption(c, "Letters"));
            // Digits top row
            for (byte c = 0x1E; c <= 0x27; c++) list.Add(new MacroKeyOption(c, "Digits"));
            // F1-F12
            for (byte c = 0x3A; c <= 0x45; c++) list.Add(new MacroKeyOption(c, "F-Keys"));
            // Modifiers
            foreach (byte c in new byte[] { 0xE0,0xE1,0xE2,0xE3,0xE4,0xE5,0xE6,0xE7 })
                list.Add(new MacroKeyOption(c, "Modifiers"));
            // Common
            foreach (byte c in new byte[] { 0x28,0x29,0x2A,0x2B,0x2C,0x2D,0x2E,0x2F,0x30,0x31,0x33,0x34,0x35,0x36,0x37,0x38,0x39 })
                list.Add(new MacroKeyOption(c, "Common"));
            // Navigation
            foreach (byte c in new byte[] { 0x49,0x4A,0x4B,0x4C,0x4D,0x4E,0x4F,0x50,0x51,0x52 })
                list.Add(new MacroKeyOption(c, "Navigation"));
            // Numpad
            foreach (byte c in new byte[] { 0x53,0x54,0x55,0x56,0x57,0x58,0x59,0x5A,0x5B,0x5C,0x5D,0x5E,0x5F,0x60,0x61,0x62,0x63 })
                list.Add(new MacroKeyOption(c, "Numpad"));
            // System keys
            list.Add(new MacroKeyOption(0x46, "System")); // PrtSc
            list.Add(new MacroKeyOption(0x47, "System")); // ScrLk
            list.Add(new MacroKeyOption(0x48, "System")); // Pause
            // Mouse buttons (for macros targeting paired mouse)
            foreach (byte c in new byte[] { 0xF0,0xF1,0xF2,0xF3,0xF4,0xF5,0xF6,0xF7,0xF8 })
                list.Add(new MacroKeyOption(c, "Mouse"));
            // The list is wrapped read-only because this single cached instance is handed to every
            // caller.
            return new ReadOnlyCollection<MacroKeyOption>(list);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every call in this class passes an explicit name, so the CallerMemberName default is
        /// never used here. Handlers run synchronously inside the setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Descriptor for a selectable HID key used in the key picker.</summary>
    public sealed class MacroKeyOption
    {
        public byte   HidCode { get; }
        public string Name    { get; }
        public string Group   { get; }
        /// <summary>
        /// Returning Name lets list controls without a template show the key label.
        /// </summary>
        public override string ToString() => Name;
        public MacroKeyOption(byte hidCode, string group)
        {
            HidCode = hidCode;
            // The name is computed once here, so entries stay fixed even if the name mapping
            // changes later.
            Name    = MacroAction.HidKeyCodeToName(hidCode);
            Group   = group;
        }
    }
}
