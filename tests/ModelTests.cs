/*
 * Checks the models' byte encodings. Macros are encoded to a 128-byte block and decoded back;
 * blank blocks must decode to an empty macro, and oversize macros are refused. Button actions are
 * looked up by their four bytes, and unlisted bytes still get a category and a name. DPI values
 * snap to the raw grid.
 */
using System;
using System.Linq;
using SyveTix.Hardware;
using SyveTix.Models;
using Xunit;

namespace SyveTix.Tests
{
    public class MacroDefinitionTests
    {
        [Fact]
        public void KeyActionsAndEachDelayFormRoundTripThroughTheBlock()
        {
            var macro = new MacroDefinition { RepeatCount = 300 };
            macro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyPress, 0x04, 30));
            macro.Actions.Add(MacroAction.PureDelay(7000));   // 70 x 100 ms
            macro.Actions.Add(MacroAction.PureDelay(50));     // 1 x 50 ms
            macro.Actions.Add(MacroAction.PureDelay(20));     // 1 x 20 ms
            macro.Actions.Add(MacroAction.PureDelay(30000));  // too long for one byte: 4-byte form
            macro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyRelease, 0x04, 40));

            byte[] block = macro.ToBytes();

            // The first two bytes hold the repeat count, big-endian: 0x01 0x2C is 300. Seven
            // two-byte pairs follow, one per action except the 30000 ms delay, which takes two, so
            // SerializedPairCount is 7.
            byte[] expected = { 0x01, 0x2C, 0x03, 0x04, 70, 0x03, 1, 0x02, 1, 0x01, 0x00, 0x03, 0x01, 0x2C, 0x84, 0x04 };
            Assert.Equal(expected, block.Take(expected.Length).ToArray());
            // Every byte after the used pairs must be zero.
            Assert.All(block.Skip(expected.Length), b => Assert.Equal(0, b));

            var back = MacroDefinition.FromBytes(block);
            Assert.Equal(300, back.RepeatCount);
            // Kind, key code and delay must all come back unchanged, so 7000, 50, 20 and 30000 ms
            // each decode to the same value.
            Assert.Equal(
                macro.Actions.Select(a => (a.Kind, a.HidKeyCode, a.DelayMs)),
                back.Actions.Select(a => (a.Kind, a.HidKeyCode, a.DelayMs)));
            Assert.Equal(7, macro.SerializedPairCount);
        }

        public static TheoryData<byte[]> BlankBlocks()
        {
            var zeros = new byte[128];
            var ones = Enumerable.Repeat((byte)0xFF, 128).ToArray();
            // The first pair, at bytes 2 and 3, stays zero while the repeat count's low byte and a
            // later pair are set; the block must still decode as an empty macro.
            var noFirstPair = new byte[128];
            noFirstPair[1] = 1;
            noFirstPair[6] = 0x05;
            noFirstPair[7] = 0x04;
            // Unused high slots hold 0xFD/0xFF instead of key codes.
            var garbage = new byte[128];
            // Five pairs of 0x01 0xFD, at bytes 2 to 11.
            for (int i = 2; i < 12; i += 2) { garbage[i] = 0x01; garbage[i + 1] = 0xFD; }
            return new TheoryData<byte[]> { zeros, ones, noFirstPair, garbage };
        }

        [Theory]
        [MemberData(nameof(BlankBlocks))]
        public void BlankBlocksDecodeToAnEmptyMacroRepeatedOnce(byte[] block)
        {
            var macro = MacroDefinition.FromBytes(block);

            Assert.True(macro.IsEmpty);
            // The repeat count comes back as 1 even where the block holds 0 or 0xFFFF there.
            Assert.Equal(1, macro.RepeatCount);
        }

        [Fact]
        public void KeysBeyondTheMainBlockAreNotTakenForABlankBlock()
        {
            var macro = new MacroDefinition { RepeatCount = 3 };
            macro.AddKeyTap(0x68, 10, 20);   // F13
            macro.AddKeyTap(0x73, 10, 20);   // F24
            macro.AddKeyTap(0x80, 10, 20);   // Volume Up

            // AddKeyTap adds a press and a release, so each key code appears twice after decoding;
            // these high key codes must not make the block read as blank.
            var back = MacroDefinition.FromBytes(macro.ToBytes());

            Assert.Equal(3, back.RepeatCount);
            Assert.Equal(new byte[] { 0x68, 0x68, 0x73, 0x73, 0x80, 0x80 }, back.Actions.Select(a => a.HidKeyCode));
        }

        [Fact]
        public void MoreActionsThanTheBlockHoldsAreRefused()
        {
            var macro = new MacroDefinition();
            // 63 one-pair actions fit and a 64th pair does not, which matches (128 − 2) / 2 = 63
            // pairs after the two-byte repeat count.
            for (int i = 0; i < 63; i++)
                macro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyPress, 0x04, 0));
            Assert.True(macro.IsWithinCapacity);
            Assert.NotNull(macro.ToBytesOrNull());

            // A long delay takes two pair slots.
            macro.Actions[62] = MacroAction.PureDelay(30000);
            Assert.False(macro.IsWithinCapacity);
            // When the macro is over capacity, ToBytes throws and ToBytesOrNull returns null.
            Assert.Throws<InvalidOperationException>(() => macro.ToBytes());
            Assert.Null(macro.ToBytesOrNull());
        }
    }

    public class ButtonActionTests
    {
        [Fact]
        public void CatalogBytesGiveTheCatalogEntry()
        {
            var leftClick = ButtonActionCatalog.All.Single(a => a.DisplayName == "Left Click");

            // Assert.Same requires the catalog's own instance, not an equal copy.
            Assert.Same(leftClick, ButtonActionCatalog.FindByBytes(0x01, 0x00, 0xF0, 0x00));
        }

        [Theory]
        [InlineData(0x0A, 0xF1, 0x0A, 0x03, "Turbo", "Turbo R-Click (20ms, 3×)")]
        [InlineData(0x0B, 0x00, 0x03, 0x05, "DPI", "Sniper DPI (X:300 Y:500)")]
        [InlineData(0x0B, 0x02, 0x01, 0x01, "Special", "Tab Switch")]
        [InlineData(0x05, 0x00, 0x09, 0x00, "Profile", "Report Rate")]
        [InlineData(0x09, 0x01, 0x07, 0x00, "Macro", "Macro #7 (Loop)")]
        [InlineData(0x09, 0x05, 0x02, 0x00, "Macro", "Macro #2 (Normal)")]
        [InlineData(0xEE, 0x01, 0x02, 0x03, "Special", "Custom (EE 01 02 03)")]
        public void UnlistedBytesDecodeByFamilyAndKeepTheirBytes(byte b0, byte b1, byte b2, byte b3, string category, string name)
        {
            // Byte patterns missing from the catalog are still named by family. Matches must hold
            // for the original bytes, so the slot writes back unchanged.
            var action = ButtonActionCatalog.FindByBytes(b0, b1, b2, b3);

            Assert.Equal(category, action.Category);
            Assert.Equal(name, action.DisplayName);
            Assert.True(action.Matches(b0, b1, b2, b3));
        }

        [Fact]
        public void UnlistedKeyCombinationDecodesAsKeyboard()
        {
            var action = ButtonActionCatalog.FindByBytes(0x00, 0x03, 0x04, 0x00);

            Assert.Equal("Keyboard", action.Category);
            // The decoded action is a new object, not one of the catalog's entries.
            Assert.DoesNotContain(ButtonActionCatalog.All, a => ReferenceEquals(a, action));
        }

        [Fact]
        public void MappingLoadsAnEntryAndWritesItBackToItsSlot()
        {
            var mapping = new ButtonMapping(2, "Middle Click", "BTN 3");
            mapping.LoadFromBytes(0x07, 0x00, 0x03, 0x00);

            Assert.Equal("DPI Cycle", mapping.SelectedAction.DisplayName);
            Assert.Equal("DPI", mapping.SelectedCategory);

            var matrix = Enumerable.Repeat((byte)0xAA, 16).ToArray();
            // Slot 2 writes at offset 8, so only bytes 8 to 11 change and the 0xAA fill around
            // them must stay.
            mapping.WriteToBuffer(matrix, mapping.SlotIndex * 4);
            Assert.Equal(new byte[] { 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0x07, 0x00, 0x03, 0x00, 0xAA, 0xAA, 0xAA, 0xAA }, matrix);

            // Picking another category takes its first action.
            mapping.SelectedCategory = "Mouse";
            Assert.Equal("Left Click", mapping.SelectedAction.DisplayName);
        }
    }

    public class DpiTests
    {
        /// <summary>
        /// Raw steps are 50 DPI, clamped to raw 1 to 255 (50 to 12750). Halves round to even: 1625
        /// gives 32.5 and so 32, while 1675 gives 33.5 and so 34.
        /// </summary>
        [Theory]
        [InlineData(-5, 1, 50)]
        [InlineData(20, 1, 50)]
        [InlineData(1625, 32, 1600)]
        [InlineData(1675, 34, 1700)]
        [InlineData(12750, 255, 12750)]
        [InlineData(12751, 255, 12750)]
        [InlineData(20000, 255, 12750)]
        public void DpiSnapsToTheRawGridWithinItsRange(int dpi, byte raw, int snapped)
        {
            Assert.Equal(raw, MouseProtocol.DpiToRaw(dpi, out int actual));
            Assert.Equal(snapped, actual);
        }
    }
}
