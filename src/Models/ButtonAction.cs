/*
 * Holds the table of bindable mouse-button actions. Each action pairs a category and an English
 * name with four command bytes, and the code translates between those bytes and labelled actions
 * in both directions. The static constructor fills ButtonActionCatalog.All once and in a fixed
 * order. Some keyboard and shortcut names come from KeyboardLayoutHelper at that moment.
 * FindByBytes first scans All for an exact four-byte match. If none matches, it builds a new
 * ButtonAction whose name is decoded from the bytes, so every byte combination yields some action.
 * Localized labels are looked up through Loc on each read, using keys built by Slug and falling
 * back to the English text.
 */
using System;
using System.Collections.Generic;
using SyveTix.Infrastructure;
using SyveTix.Infrastructure.Localization;

namespace SyveTix.Models
{
    /// <summary>
    /// One bindable action: <see cref="Category"/>/<see cref="DisplayName"/> are the
    /// canonical English keys (ToString returns the English name); the byte
    /// command is encoded by whoever builds the profile buffer.
    /// </summary>
    public sealed class ButtonAction
    {
        /// <summary>
        /// The English category is also the key that groups catalog entries for filtering, and it
        /// is the text shown when Loc has no matching Cat_ entry.
        /// </summary>
        public string Category { get; }
        public string DisplayName { get; }
        /// <summary>
        /// B0 through B3 are the command as written into the profile buffer; they alone decide
        /// equality, hashing and lookup, and the names play no part.
        /// </summary>
        public byte B0 { get; }
        public byte B1 { get; }
        public byte B2 { get; }
        public byte B3 { get; }

        /// <summary>Localized category ("Keyboard"/"Tastatur") resolved at render time.</summary>
        public string CategoryDisplay { get { return Loc.TOr("Cat_" + Slug(Category), Category); } }
        /// <summary>Localized action name (keys absent from a language fall back to English).</summary>
        public string NameDisplay     { get { return Loc.TOr("Act_" + Slug(DisplayName), DisplayName); } }
        /// <summary>"Category — Name" label shown in a mapping row's selector.</summary>
        public string Label           { get { return CategoryDisplay + " — " + NameDisplay; } }

        /// <summary>
        /// Strips whitespace and symbols from a label to form a stable key suffix
        /// ("DPI +" → "DPIPlus").
        /// </summary>
        internal static string Slug(string text)
        {
            // Null or empty input gives an empty suffix rather than throwing.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // '+' and the U+2212 minus sign become words, so "Report Rate −" slugs to
                // "ReportRateMinus" and stays distinct from "Report Rate +"; every other symbol
                // and all whitespace are dropped, which means an ASCII hyphen vanishes instead of
                // becoming Minus.
                if (ch == '+') { sb.Append("Plus"); }
                else if (ch == '\u2212') { sb.Append("Minus"); }
                else if (char.IsLetterOrDigit(ch)) { sb.Append(ch); }
            }
            return sb.ToString();
        }

        public ButtonAction(string category, string displayName, byte b0, byte b1, byte b2, byte b3)
        { Category = category; DisplayName = displayName; B0 = b0; B1 = b1; B2 = b2; B3 = b3; }

        /// <summary>
        /// Requires all four bytes to be equal, so a partial match counts as no match in
        /// FindByBytes.
        /// </summary>
        public bool Matches(byte r0, byte r1, byte r2, byte r3) { return B0 == r0 && B1 == r1 && B2 == r2 && B3 == r3; }
        public override string ToString() { return DisplayName; }
        /// <summary>
        /// Equality ignores Category and DisplayName, so a decoded ad-hoc action equals the catalog
        /// entry with the same bytes, and two differently named actions with identical bytes are
        /// equal.
        /// </summary>
        public override bool Equals(object obj) { var o = obj as ButtonAction; return o != null && B0 == o.B0 && B1 == o.B1 && B2 == o.B2 && B3 == o.B3; }
        /// <summary>
        /// Packs one byte per octet of the int, so different commands never share a hash; a B3 of
        /// 0x80 or more only makes the value negative, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode() { return B0 | (B1 << 8) | (B2 << 16) | (B3 << 24); }
    }

    /// <summary>Static pool of all bindable actions + reverse lookup.</summary>
    public static class ButtonActionCatalog
    {
        /// <summary>
        /// The list order is the order FindByBytes scans, so if two entries share bytes, the
        /// earlier Add wins.
        /// </summary>
        public static readonly List<ButtonAction> All;
        /// <summary>Fallback for unknown bytes (displayed verbatim, English key).</summary>
        public static ButtonAction Unknown { get; }

        /// <summary>
        /// Runs once before the catalog is first used, so names resolved from the keyboard layout
        /// here stay fixed for the rest of the process.
        /// </summary>
        static ButtonActionCatalog()
        {
            // Unknown is never added to All, so FindByBytes never returns it; FF FF FF FF instead
            // decodes to a Custom action.
            Unknown = new ButtonAction("Special", "Unknown", 0xFF, 0xFF, 0xFF, 0xFF);
            All = new List<ButtonAction>();

            // ── Mouse Buttons (0x01) ──
            Add("Mouse", "Left Click",   0x01, 0x00, 0xF0, 0x00);
            Add("Mouse", "Right Click",  0x01, 0x00, 0xF1, 0x00);
            Add("Mouse", "Middle Click", 0x01, 0x00, 0xF2, 0x00);
            Add("Mouse", "Back (B4)",    0x01, 0x00, 0xF3, 0x00);
            Add("Mouse", "Forward (B5)", 0x01, 0x00, 0xF4, 0x00);
            Add("Mouse", "Left Tilt",    0x01, 0x00, 0xF5, 0x00);
            Add("Mouse", "Right Tilt",   0x01, 0x00, 0xF6, 0x00);

            // ── Scrolling (0x04) ──
            Add("Scroll", "Scroll Up",    0x04, 0x00, 0x01, 0x00);
            Add("Scroll", "Scroll Down",  0x04, 0x00, 0x02, 0x00);
            Add("Scroll", "Tilt Left",    0x04, 0x00, 0x03, 0x00);
            Add("Scroll", "Tilt Right",   0x04, 0x00, 0x04, 0x00);

            // ── DPI (0x07, sniper 0x0B) ──
            Add("DPI", "DPI +",            0x07, 0x00, 0x01, 0x00);
            Add("DPI", "DPI −",            0x07, 0x00, 0x02, 0x00);
            Add("DPI", "DPI Cycle",        0x07, 0x00, 0x03, 0x00);
            Add("DPI", "Instant DPI 1",    0x07, 0x00, 0x04, 0x01);
            Add("DPI", "Instant DPI 2",    0x07, 0x00, 0x04, 0x02);
            Add("DPI", "Instant DPI 3",    0x07, 0x00, 0x04, 0x03);
            Add("DPI", "Instant DPI 4",    0x07, 0x00, 0x04, 0x04);
            Add("DPI", "Instant DPI 5",    0x07, 0x00, 0x04, 0x05);
            Add("DPI", "Instant DPI 6",    0x07, 0x00, 0x04, 0x06);
            Add("DPI", "Sniper 200 DPI",   0x0B, 0x00, 0x02, 0x02);
            Add("DPI", "Sniper 400 DPI",   0x0B, 0x00, 0x04, 0x04);
            Add("DPI", "Sniper 800 DPI",   0x0B, 0x00, 0x08, 0x08);

            // ── Profile & Report Rate ──
            Add("Profile", "Profile +",         0x08, 0x00, 0x01, 0x00);
            Add("Profile", "Profile −",         0x08, 0x00, 0x02, 0x00);
            Add("Profile", "Profile Cycle",     0x08, 0x00, 0x03, 0x00);
            Add("Profile", "Report Rate +",     0x05, 0x00, 0x01, 0x00);
            Add("Profile", "Report Rate −",     0x05, 0x00, 0x02, 0x00);
            Add("Profile", "Report Rate Cycle", 0x05, 0x00, 0x03, 0x00);

            // ── Media Keys (0x03) ──
            Add("Media", "Play / Pause",   0x03, 0x00, 0xCD, 0x00);
            Add("Media", "Next Track",     0x03, 0x00, 0xB5, 0x00);
            Add("Media", "Previous Track", 0x03, 0x00, 0xB6, 0x00);
            Add("Media", "Stop",           0x03, 0x00, 0xB7, 0x00);
            Add("Media", "Mute",           0x03, 0x00, 0xE2, 0x00);
            Add("Media", "Volume Up",      0x03, 0x00, 0xE9, 0x00);
            Add("Media", "Volume Down",    0x03, 0x00, 0xEA, 0x00);

            // ── Keyboard: Letters ──
            for (byte i = 0; i < 26; i++)
            {
                // Letter entries cover bytes 0x04 to 0x1D: i = 0 gives hid 0x04 with fallback "A",
                // and i = 25 gives 0x1D with fallback "Z".
                byte hid = (byte)(0x04 + i);
                char fb  = (char)('A' + i);
                // When the helper resolves a name, a letter's DisplayName can differ between
                // machines while its bytes stay the same.
                string label = KeyboardLayoutHelper.ResolveHidToDisplayName(hid) ?? fb.ToString();
                Add("Keyboard", label, 0x00, 0x00, hid, 0x00);
            }
            // ── Keyboard: Digits ──
            Add("Keyboard", "1", 0x00,0x00,0x1E,0x00); Add("Keyboard", "2", 0x00,0x00,0x1F,0x00); Add("Keyboard", "3", 0x00,0x00,0x20,0x00);
            Add("Keyboard", "4", 0x00,0x00,0x21,0x00); Add("Keyboard", "5", 0x00,0x00,0x22,0x00); Add("Keyboard", "6", 0x00,0x00,0x23,0x00);
            Add("Keyboard", "7", 0x00,0x00,0x24,0x00); Add("Keyboard", "8", 0x00,0x00,0x25,0x00); Add("Keyboard", "9", 0x00,0x00,0x26,0x00);
            Add("Keyboard", "0", 0x00,0x00,0x27,0x00);
            // ── Keyboard: F-Keys ──
            for (int i = 1; i <= 12; i++) Add("Keyboard", "F" + i, 0x00, 0x00, (byte)(0x39 + i), 0x00);
            // ── Keyboard: Functions ──
            Add("Keyboard", "Enter",       0x00, 0x00, 0x28, 0x00);
            Add("Keyboard", "Escape",      0x00, 0x00, 0x29, 0x00);
            Add("Keyboard", "Backspace",   0x00, 0x00, 0x2A, 0x00);
            Add("Keyboard", "Tab",         0x00, 0x00, 0x2B, 0x00);
            Add("Keyboard", "Space",       0x00, 0x00, 0x2C, 0x00);
            Add("Keyboard", "Delete",      0x00, 0x00, 0x4C, 0x00);
            Add("Keyboard", "Insert",      0x00, 0x00, 0x49, 0x00);
            Add("Keyboard", "Home",        0x00, 0x00, 0x4A, 0x00);
            Add("Keyboard", "End",         0x00, 0x00, 0x4D, 0x00);
            Add("Keyboard", "Page Up",     0x00, 0x00, 0x4B, 0x00);
            Add("Keyboard", "Page Down",   0x00, 0x00, 0x4E, 0x00);
            Add("Keyboard", "Print Screen",0x00, 0x00, 0x46, 0x00);
            Add("Keyboard", "Pause",       0x00, 0x00, 0x48, 0x00);
            Add("Keyboard", "Arrow Up",    0x00, 0x00, 0x52, 0x00);
            Add("Keyboard", "Arrow Down",  0x00, 0x00, 0x51, 0x00);
            Add("Keyboard", "Arrow Left",  0x00, 0x00, 0x50, 0x00);
            Add("Keyboard", "Arrow Right", 0x00, 0x00, 0x4F, 0x00);
            // ── Keyboard: Modifiers ──
            Add("Keyboard", "Left Ctrl",   0x00, 0x01, 0x00, 0x00);
            Add("Keyboard", "Left Shift",  0x00, 0x02, 0x00, 0x00);
            Add("Keyboard", "Left Alt",    0x00, 0x04, 0x00, 0x00);
            Add("Keyboard", "Left Win",    0x00, 0x08, 0x00, 0x00);
            Add("Keyboard", "Right Ctrl",  0x00, 0x10, 0x00, 0x00);
            Add("Keyboard", "Right Shift", 0x00, 0x20, 0x00, 0x00);
            Add("Keyboard", "Right Alt",   0x00, 0x40, 0x00, 0x00);
            // ── Shortcuts — label resolved from host keyboard layout ──
            AddShortcut("Copy",      0x01, 0x06, 0x00);
            AddShortcut("Paste",     0x01, 0x19, 0x00);
            AddShortcut("Cut",       0x01, 0x1B, 0x00);
            AddShortcut("Undo",      0x01, 0x1D, 0x00);
            AddShortcut("Redo",      0x01, 0x1C, 0x00);
            AddShortcut("Select All", 0x01, 0x04, 0x00);
            AddShortcut("Save",      0x01, 0x16, 0x00);
            AddShortcut("Close Tab", 0x01, 0x1A, 0x00);
            AddShortcut("New Tab",   0x01, 0x17, 0x00);
            AddShortcut("Find",      0x01, 0x09, 0x00);
            AddShortcut("Close",     0x04, 0x3D, 0x00);
            AddShortcut("Switch",    0x04, 0x2B, 0x00);
            AddShortcut("Desktop",   0x08, 0x07, 0x00);
            AddShortcut("Explorer",  0x08, 0x08, 0x00);
            AddShortcut("Lock",      0x08, 0x0F, 0x00);

            // ── Windows App Launcher (0x03) ──
            Add("App", "My Computer",    0x03, 0x00, 148, 0x01);
            Add("App", "Calculator",     0x03, 0x00, 146, 0x01);
            Add("App", "Mail",           0x03, 0x00, 138, 0x01);
            Add("App", "Media Select",   0x03, 0x00, 131, 0x01);
            Add("App", "Browser Home",      0x03, 0x00, 35, 0x02);
            Add("App", "Browser Back",      0x03, 0x00, 36, 0x02);
            Add("App", "Browser Forward",   0x03, 0x00, 37, 0x02);
            Add("App", "Browser Stop",      0x03, 0x00, 38, 0x02);
            Add("App", "Browser Refresh",   0x03, 0x00, 39, 0x02);
            Add("App", "Browser Search",    0x03, 0x00, 33, 0x02);
            Add("App", "Browser Favorites", 0x03, 0x00, 42, 0x02);

            // ── Turbo Click (0x0A) ──
            Add("Turbo", "Turbo Left Click",   0x0A, 0xF0, 0x19, 0x00);
            Add("Turbo", "Turbo Right Click",  0x0A, 0xF1, 0x19, 0x00);
            Add("Turbo", "Turbo Middle Click", 0x0A, 0xF2, 0x19, 0x00);
            Add("Turbo", "Turbo L-Click Fast", 0x0A, 0xF0, 0x0A, 0x00);
            Add("Turbo", "Turbo L-Click Slow", 0x0A, 0xF0, 0x32, 0x00);
            Add("Turbo", "Turbo R-Click Fast", 0x0A, 0xF1, 0x0A, 0x00);
            Add("Turbo", "Turbo R-Click Slow", 0x0A, 0xF1, 0x32, 0x00);

            // ── Special / Advanced (0x0A, 0x0B, 0x0C) ──
            Add("Special", "Double Click",    0x0A, 0x00, 0x0A, 0x02);
            Add("Special", "Tab Switch",      0x0B, 0x02, 0xE2, 0x05);
            Add("Special", "LED / RGB Cycle", 0x0C, 0x00, 0x00, 0x00);
            Add("Special", "Disabled",        0x00, 0x00, 0x00, 0x00);

            // ── System Power Control (0x02) ──
            Add("Special", "System Sleep", 0x02, 0x00, 0x02, 0x00);
            Add("Special", "System Wake", 0x02, 0x00, 0x04, 0x00);
            Add("Special", "System Power", 0x02, 0x00, 0x01, 0x00);

            // Sets the popup's display order. No Add call uses "Macro", so actions in that
            // category appear only when FindByBytes decodes a command with B0 = 0x09.
            PopupCategories = new List<string> { "Mouse", "Keyboard", "Macro", "Turbo", "Scroll", "DPI", "Profile", "Media", "App", "Special" };
        }

        /// <summary>
        /// Categories offered in the action selection popup, in display order.
        /// </summary>
        public static readonly List<string> PopupCategories;

        /// <summary>
        /// This is the only path into All during construction, and it does not check for bytes
        /// already present.
        /// </summary>
        private static void Add(string cat, string name, byte b0, byte b1, byte b2, byte b3)
        {
            All.Add(new ButtonAction(cat, name, b0, b1, b2, b3));
        }

        private static void AddShortcut(string purpose, byte modifier, byte hidKey, byte hidKey2)
        {
            // The name is resolved once, during type initialization, and stored in a get-only
            // DisplayName, so a later layout change does not relabel the entry.
            string keyStr = KeyboardLayoutHelper.ResolveShortcutDisplayName(modifier, hidKey);
            // With a resolved key string the label reads "<key> (Copy)"; without one it is just
            // the purpose, e.g. "Copy".
            string label = keyStr != null ? keyStr + " (" + purpose + ")" : purpose;
            // B0 is 0x00 for every shortcut, with the modifier in B1 and the key in B2. This is
            // the same layout FindByBytes decodes for keyboard combinations that are not
            // registered.
            Add("Shortcut", label, 0x00, modifier, hidKey, hidKey2);
        }

        /// <summary>
        /// Returns the catalog action matching the command bytes, or a decoded ad-hoc action when none matches.
        /// </summary>
        public static ButtonAction FindByBytes(byte b0, byte b1, byte b2, byte b3)
        {
            // Scans the whole catalog linearly on each call and returns the shared instance of the
            // first entry whose four bytes match.
            foreach (var a in All)
            {
                if (a.Matches(b0, b1, b2, b3))
                    return a;
            }

            // Dynamically decode modifier shortcut combos for unregistered keyboard macros; a
            // combination the layout cannot name keeps its bytes as its label.
            if (b0 == 0x00 && (b1 != 0x00 || b2 != 0x00))
            {
                // This check precedes the others, so any uncatalogued command with B0 = 0x00 and a
                // nonzero B1 or B2 is named here under Keyboard rather than Shortcut; all-zero
                // bytes never reach it because Disabled matches first.
                string resolved = KeyboardLayoutHelper.ResolveShortcutDisplayName(b1, b2)
                    ?? string.Format("Custom ({0:X2} {1:X2} {2:X2} {3:X2})", b0, b1, b2, b3);
                return new ButtonAction("Keyboard", resolved, b0, b1, b2, b3);
            }

            // Dynamically decode Turbo Click CMD sequences
            if (b0 == 0x0A && b1 != 0x00)
            {
                // B1 names the repeated button or key; when B1 is 0x00 this branch is skipped, so
                // an uncatalogued 0A 00 xx xx ends up as Custom.
                string keyName = ResolveMouseOrKeyName(b1);
                // B2 counts 2 ms steps and B3 is a repeat count, with zero meaning hold. For
                // example, 0A F0 14 00, which is not in the catalog, decodes to "Turbo L-Click
                // (40ms, hold)", and 0A F1 05 03 decodes to "Turbo R-Click (10ms, 3×)".
                int spd = b2 * 2;
                string rep = b3 == 0 ? "hold" : string.Format("{0}×", b3);
                string resolved = string.Format("Turbo {0} ({1}ms, {2})", keyName, spd, rep);
                return new ButtonAction("Turbo", resolved, b0, b1, b2, b3);
            }

            // Dynamically decode Sniper DPI sequences
            if (b0 == 0x0B)
            {
                // Only B1 values 0x00 and 0x02 are decoded here; any other B1 with B0 = 0x0B falls
                // through the later checks and ends as Custom.
                if (b1 == 0x00)
                {
                    // Each axis byte is multiplied by 100, so 0B 00 03 05 becomes "Sniper DPI
                    // (X:300 Y:500)"; catalogued sniper commands such as 0B 00 02 02 have already
                    // matched earlier.
                    string resolved = string.Format("Sniper DPI (X:{0} Y:{1})", b2 * 100, b3 * 100);
                    return new ButtonAction("DPI", resolved, b0, b1, b2, b3);
                }
                else if (b1 == 0x02)
                {
                    // Every 0B 02 command is labelled Tab Switch whatever B2 and B3 hold, and
                    // those bytes are kept so they are written back unchanged.
                    return new ButtonAction("Special", "Tab Switch", b0, b1, b2, b3);
                }
            }

            // Dynamically decode Report Rate sequences
            if (b0 == 0x05)
            {
                // Catalog report-rate entries need B1 and B3 to be zero; this branch names the
                // remaining commands by B2 alone and uses the bare "Report Rate" for any other B2.
                string name = "Report Rate";
                if (b2 == 0x01) name = "Report Rate +";
                else if (b2 == 0x02) name = "Report Rate −";
                else if (b2 == 0x03) name = "Report Rate Cycle";
                return new ButtonAction("Profile", name, b0, b1, b2, b3);
            }

            // Dynamically decode macro sequences
            if (b0 == 0x09)
            {
                // B1 selects the run mode (0x01 Loop, 0x02 Hold, anything else Normal) and B2 is
                // the macro number; B3 is kept but not shown, so 09 01 03 00 gives "Macro #3
                // (Loop)".
                string runMode = "Normal";
                if (b1 == 0x01) runMode = "Loop";
                else if (b1 == 0x02) runMode = "Hold";
                string resolved = string.Format("Macro #{0} ({1})", b2, runMode);
                return new ButtonAction("Macro", resolved, b0, b1, b2, b3);
            }

            // The last resort for every remaining command is a label with all four bytes in hex,
            // e.g. "Custom (FF FF FF FF)".
            return new ButtonAction("Special", string.Format("Custom ({0:X2} {1:X2} {2:X2} {3:X2})", b0, b1, b2, b3), b0, b1, b2, b3);
        }

        /// <summary>
        /// Used only by turbo decoding; unlike the catalog's mouse entries, it also names 0xF7 and
        /// 0xF8.
        /// </summary>
        private static string ResolveMouseOrKeyName(byte code)
        {
            switch (code)
            {
                case 0xF0: return "L-Click";
                case 0xF1: return "R-Click";
                case 0xF2: return "M-Click";
                case 0xF3: return "Back";
                case 0xF4: return "Forward";
                case 0xF5: return "L-Tilt";
                case 0xF6: return "R-Tilt";
                case 0xF7: return "Scroll Up";
                case 0xF8: return "Scroll Down";
                default:
                    // 0x04–0x63 are named from the layout; 0xF0–0xF8 are mouse codes; anything
                    // else, and a key the layout cannot name, is shown as hex.
                    if (code >= 0x04 && code <= 0x63)
                        return KeyboardLayoutHelper.ResolveHidToDisplayName(code) ?? string.Format("0x{0:X2}", code);
                    return string.Format("0x{0:X2}", code);
            }
        }
    }
}
