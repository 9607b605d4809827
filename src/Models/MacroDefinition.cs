using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SyveTix.Models
{
    /// <summary>
    /// Models a single 128-byte macro block of the keyboard.
    ///
    /// Block layout:
    ///   [0-1]    : Repeat count – 16-bit BIG-ENDIAN (0x0000 is read back as 1).
    ///   [2..127] : Action pairs, 2 bytes each: [delayField][keyCode].
    ///              The stream ends at the first {0x00,0x00} pair (null-stop terminator).
    ///
    ///   delayField encoding (key actions):
    ///     bit[7]   : direction — 0 = key press (▼), 1 = key release (▲).
    ///     bit[6:0] : delay in 10ms units. Max 1270ms.
    ///
    ///   Special keyCode for PURE DELAY entries (delayField holds the count):
    ///     0x01 → units = 20ms
    ///     0x02 → units = 50ms
    ///     0x03 → units = 100ms
    ///     Extended form: [0x00][special][countHi][countLo] — 16-bit big-endian count.
    ///
    ///   Pair count capacity:
    ///     Maximum usable actions = 63 pairs; each 4-byte delay entry consumes 2 slots.
    /// </summary>
    public sealed class MacroDefinition : INotifyPropertyChanged
    {
        public const int BlockSize          = 128;
        public const int ActionsOffset      = 2;
        /// <summary>
        /// (128 - 2) / 2 = 63 two-byte pair slots follow the repeat count.
        /// </summary>
        public const int MaxActionPairs     = 63;

        private ushort _repeatCount = 1;

        public ushort RepeatCount
        {
            get => _repeatCount;
            set
            {
                // Clamp to minimum 1 — 0x0000 is redundant with 1 in firmware
                ushort clamped = Math.Max((ushort)1, value);
                if (_repeatCount == clamped) return;
                _repeatCount = clamped;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<MacroAction> Actions { get; } =
            new ObservableCollection<MacroAction>();

        public bool IsEmpty => Actions.Count == 0;
        public int ActionCount => Actions.Count;

        /// <summary>Sum of all DelayMs values across actions.</summary>
        public int TotalDurationMs => Actions.Sum(a => a.DelayMs);

        /// <summary>
        /// Total serialized pair count accounting for 16-bit extended delay entries.
        /// Each extended delay serializes as 2 pair slots instead of 1.
        /// Used for capacity validation before upload.
        /// </summary>
        public int SerializedPairCount
        {
            get
            {
                int count = 0;
                foreach (MacroAction action in Actions)
                {
                    // Only delays can need 4 bytes. Key actions always take one pair.
                    if (action.IsDelay && NeedsExtended16BitDelay(action.DelayMs))
                        count += 2;
                    else
                        count += 1;
                }
                return count;
            }
        }

        /// <summary>
        /// True if this definition fits within the 63 usable pair slots.
        /// Extended 16-bit delays count as 2.
        /// </summary>
        public bool IsWithinCapacity => SerializedPairCount <= MaxActionPairs;

        /// <summary>Remaining pair slots available for additional actions.</summary>
        public int RemainingPairs => Math.Max(0, MaxActionPairs - SerializedPairCount);

        /// <summary>
        /// Actions is a public collection, so direct edits to it do not refresh these derived
        /// values. Callers must call this afterwards; the helper methods below do.
        /// </summary>
        public void RaiseComputedProperties()
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ActionCount));
            OnPropertyChanged(nameof(TotalDurationMs));
            OnPropertyChanged(nameof(SerializedPairCount));
            OnPropertyChanged(nameof(IsWithinCapacity));
            OnPropertyChanged(nameof(RemainingPairs));
        }

        // ── Deserialisation ───────────────────────────────────────────────────

        /// <summary>
        /// Populates this instance from a raw 128-byte block.
        /// Blank or uninitialised blocks (all 0x00, all 0xFF, or high-end-slot garbage)
        /// leave Actions empty and set RepeatCount to 1.
        /// </summary>
        public void LoadFromBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length != BlockSize)
                throw new ArgumentException($"Expected {BlockSize} bytes, got {data.Length}.", nameof(data));

            // Cleared before the blank check, so a blank block also leaves the instance with no
            // actions.
            Actions.Clear();

            if (IsBlankBlock(data))
            {
                _repeatCount = 1;
                OnPropertyChanged(nameof(RepeatCount));
                RaiseComputedProperties();
                return;
            }

            // The repeat count is stored big-endian; for example, bytes 0x01 0x2C give 300.
            _repeatCount = (ushort)((data[0] << 8) | data[1]);
            // Clamp read-back: treat 0x0000 same as 1 (minimum meaningful value)
            if (_repeatCount == 0) _repeatCount = 1;
            OnPropertyChanged(nameof(RepeatCount));

            int pos = ActionsOffset; // offset 2
            // Keeps data[pos + 1] inside the block. Parsing stops at the terminator or at the end
            // of the block, whichever comes first.
            while (pos < 127) // last pair starts at 126; 127 = last byte of 128-byte block
            {
                byte delayField = data[pos];
                byte code       = data[pos + 1];

                // End of action stream: both bytes zero
                if (delayField == 0 && code == 0) break;

                // ── Pure delay entry ──────────────────────────────────────────
                // 0x01/0x02/0x03 = special codes marking a delay with no key
                if (code == 0x01 || code == 0x02 || code == 0x03)
                {
                    int units = DelayTimeBase(code); // 20, 50, or 100

                    // A zero count byte marks the 4-byte extended form, not a zero-length delay.
                    if (delayField == 0x00)
                    {
                        // 16-bit extended delay: followed by 2-byte count
                        if (pos + 3 >= BlockSize) break;
                        ushort count = (ushort)((data[pos + 2] << 8) | data[pos + 3]);
                        // An extended count of 0 decodes to a 0ms delay.
                        Actions.Add(MacroAction.PureDelay(units * count));
                        pos += 4;
                    }
                    else
                    {
                        Actions.Add(MacroAction.PureDelay(units * delayField));
                        pos += 2;
                    }
                    continue;
                }

                // ── Normal key action ─────────────────────────────────────────
                bool isRelease = (delayField & 0x80) != 0;
                // The 7 low bits give the delay in 10ms units; for example, 0x85 is a release with
                // 50ms.
                int  delayMs   = (delayField & 0x7F) * 10;
                var  kind      = isRelease ? MacroActionKind.KeyRelease : MacroActionKind.KeyPress;
                Actions.Add(MacroAction.KeyAction(kind, code, delayMs));
                pos += 2;
            }

            RaiseComputedProperties();
        }

        public static MacroDefinition FromBytes(byte[] data)
        {
            var m = new MacroDefinition();
            m.LoadFromBytes(data);
            return m;
        }

        // ── Serialisation ─────────────────────────────────────────────────────

        /// <summary>
        /// Serializes this definition into a 128-byte block.
        /// Unused cells stay 0x00 and act as the terminator.
        ///
        /// Throws InvalidOperationException if the action stream does not fit the block.
        /// </summary>
        public byte[] ToBytes()
        {
            // A new array is all zeros, so the bytes after the last action already form the
            // terminator.
            var buf = new byte[BlockSize]; // blank 0x00 cells = terminator

            // [0-1] Repeat count big-endian.
            buf[0] = (byte)((_repeatCount >> 8) & 0xFF);
            buf[1] = (byte)( _repeatCount       & 0xFF);

            int checkedPos = ActionsOffset; // offset 2
            var scratch = new byte[4];

            foreach (MacroAction action in Actions)
            {
                // Stops once there is no room left for even one pair.
                if (checkedPos + 1 >= BlockSize)
                {
                    throw new InvalidOperationException(
                        "Macro actions exceed the 128-byte block capacity. " +
                        "Reduce the number of actions or split across multiple macros.");
                }

                int written = action.WriteToBuffer(scratch, 0);

                // A 4-byte delay near the end can fail here even though a 2-byte entry would fit.
                if (checkedPos + written > BlockSize)
                {
                    throw new InvalidOperationException(
                        "Macro action at offset " + checkedPos + " would overflow the block.");
                }

                Array.Copy(scratch, 0, buf, checkedPos, written);
                checkedPos += written;
            }

            // Remaining cells are 0x00 = null terminator
            return buf;
        }


        /// <summary>
        /// Safe serialise: returns null instead of throwing if the action stream
        /// is too long.
        /// </summary>
        public byte[] ToBytesOrNull()
        {
            try   { return ToBytes(); }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Round-trip validation: serializes to bytes and immediately deserializes
        /// back. Returns true if the round-trip reproduces an equivalent definition
        /// (same repeat count, same action count, same kinds/key codes, same delays
        /// within encoding precision).
        ///
        /// Key action delays may differ by up to 10ms, pure delays by up to 100ms,
        /// because of the unit sizes of the encoding.
        /// </summary>
        public bool ValidateRoundTrip()
        {
            byte[] serialized = ToBytesOrNull();
            if (serialized == null) return false;

            var recovered = FromBytes(serialized);

            if (recovered.RepeatCount != RepeatCount)
                return false;

            if (recovered.Actions.Count != Actions.Count)
                return false;

            for (int i = 0; i < Actions.Count; i++)
            {
                MacroAction original = Actions[i];
                MacroAction rec      = recovered.Actions[i];

                if (original.Kind != rec.Kind)
                    return false;

                if (original.HidKeyCode != rec.HidKeyCode)
                    return false;

                // Delay round-trip uses base-unit rounding (10ms for key actions,
                // up to 100ms for pure delays).
                int tolerance = original.IsDelay ? 100 : 10;
                if (Math.Abs(original.DelayMs - rec.DelayMs) > tolerance)
                    return false;
            }

            return true;
        }

        // ── Convenience helpers ───────────────────────────────────────────────

        public void AddKeyTap(byte hidCode, int pressDelayMs, int releaseDelayMs)
        {
            // A tap adds two actions, a press and then a release, so it uses two pair slots.
            Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyPress,   hidCode, pressDelayMs));
            Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyRelease, hidCode, releaseDelayMs));
            RaiseComputedProperties();
        }

        public void AddDelay(int delayMs)
        {
            Actions.Add(MacroAction.PureDelay(delayMs));
            RaiseComputedProperties();
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= Actions.Count) return;
            Actions.RemoveAt(index);
            RaiseComputedProperties();
        }

        public void MoveUp(int index)
        {
            // Index 0 cannot move up. Out-of-range indexes are ignored without an error.
            if (index <= 0 || index >= Actions.Count) return;
            Actions.Move(index, index - 1);
            RaiseComputedProperties();
        }

        public void MoveDown(int index)
        {
            // The last item cannot move down. Out-of-range indexes are ignored.
            if (index < 0 || index >= Actions.Count - 1) return;
            Actions.Move(index, index + 1);
            RaiseComputedProperties();
        }

        public void Clear()
        {
            Actions.Clear();
            // Goes through the setter, so a change event is raised if the repeat count was not
            // already 1.
            RepeatCount = 1;
            RaiseComputedProperties();
        }

        // ── Private helpers ───────────────────────────────────────────────────

        /// <summary>
        /// Returns the time base (ms per unit) for a special pure-delay keyCode.
        /// 0x01 → 20ms, 0x02 → 50ms, 0x03 → 100ms.
        /// </summary>
        private static int DelayTimeBase(byte specialCode)
        {
            switch (specialCode)
            {
                case 0x01: return 20;
                case 0x02: return 50;
                case 0x03: return 100;
                // Only the special codes 0x01-0x03 reach this method from LoadFromBytes, so the
                // default case is never hit from there.
                default:   return 10;
            }
        }

        /// <summary>
        /// A block is considered blank if all its action bytes are identical
        /// (all-zero, all-0xFF or other uniform fill), its first action slot is empty,
        /// or it looks like high-end-slot hardware-default garbage.
        /// </summary>
        private static bool IsBlankBlock(byte[] data)
        {
            // Only the repeat count is left out of the comparison. A block whose action area holds
            // one repeated byte counts as blank whatever its repeat count.
            if (data == null || data.Length < 4) return true;

            // Check if all bytes are identical (all-zero, all-0xFF, or uniform garbage)
            byte firstByte = data[2];
            bool allIdentical = true;
            for (int i = 3; i < data.Length; i++)
            {
                if (data[i] != firstByte) { allIdentical = false; break; }
            }
            if (allIdentical) return true;  // blank

            // First action slot empty — no pairs to parse
            if (data[2] == 0x00 && data[3] == 0x00) return true;

            // Check for high-end-slot garbage: parse and count actions,
            // validate key codes.
            int actionCount = 0;
            int invalidCount = 0;
            // This walk mirrors LoadFromBytes but only counts entries. It does not build any
            // actions.
            for (int pos = ActionsOffset; pos < data.Length - 1; pos += 2)
            {
                byte df = data[pos];
                byte kc = data[pos + 1];
                if (df == 0x00 && kc == 0x00) break; // terminator
                actionCount++;
                // Pure delay specials are valid
                if (kc == 0x01 || kc == 0x02 || kc == 0x03)
                {
                    // The 2 bytes skipped here, plus the loop's own step of 2, move past the full
                    // 4-byte extended entry.
                    if (df == 0x00 && pos + 3 < data.Length) pos += 2; // skip 16-bit count
                    continue;
                }
                // Check if the key code is in a known valid range
                if (!IsValidMacroKeyCode(kc))
                    invalidCount++;
            }

            // If >25% of parsed actions have invalid key codes, this is
            // high-end garbage masquerading as an inactive macro.
            if (actionCount > 0 && invalidCount > 0 &&
                (double)invalidCount / actionCount > 0.25)
                return true;

            // Also catch: the stream fills every pair slot AND the repeat count
            // is very high (>10000) — high-end slot garbage
            if (actionCount >= MaxActionPairs && (data[0] << 8 | data[1]) > 10000)
                return true;

            return false;
        }

        /// <summary>
        /// Returns true if the given HID key code falls within known valid USB HID
        /// keyboard usage ranges (0x04-0xA4, 0xE0-0xE7, 0xF0-0xF8).
        /// Used to detect high-end slot garbage that stores 0xFF/0xFD in keycode
        /// bytes instead of real keystroke codes.
        /// </summary>
        private static bool IsValidMacroKeyCode(byte code)
        {
            // Standard keyboard, F13-F24 and the keyboard page's media keys: 0x04-0xA4
            if (code >= 0x04 && code <= 0xA4) return true;
            // Modifier keys: 0xE0-0xE7
            if (code >= 0xE0 && code <= 0xE7) return true;
            // Mouse buttons: 0xF0-0xF8
            if (code >= 0xF0 && code <= 0xF8) return true;
            return false;
        }

        // ── 16-bit extended delay encoding ────────────────────────────────────

        /// <summary>
        /// True if this delay value requires the 16-bit extended delay encoding
        /// (4 bytes per entry) rather than the short single-byte count.
        /// The short form covers 20ms up to 25500ms (255×100ms).
        /// </summary>
        private static bool NeedsExtended16BitDelay(int delayMs)
        {
            // All three inner checks return false across the whole range from 20 to 25500. The
            // final expression gives the same result as the ranges alone.
            if (delayMs >= 20 && delayMs <= 25500)
            {
                // Fits 20ms base
                if (delayMs <= 5100)  return false;                         // count 1-255 ✓
                // Fits 50ms base
                if (delayMs <= 12750) return false;                         // count 1-255 ✓
                // Fits 100ms base
                if (delayMs <= 25500) return false;                         // count 1-255 ✓
            }
            // Delays > 25500ms or below one 20ms unit use the extended encoding
            return delayMs > 25500 || delayMs < 20;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
