/*
 * Checks the factory baseline tables. The baseline's own validation must pass and its macro blocks
 * must have the expected shape. The key matrix of every profile must decode, through the button
 * catalog, to the expected action for each of the first seven buttons.
 */
using SyveTix.Devices.XG5Mouse;
using SyveTix.Models;
using Xunit;

namespace SyveTix.Tests
{
    public class FactoryBaselineTests
    {
        [Fact]
        public void TheShippedBaselineHoldsEveryBlock()
        {
            Assert.Null(XG5FactoryBaseline.Validate());
            Assert.Equal(128, XG5FactoryBaseline.MacroInfo(4).Length);
            Assert.True(MacroDefinition.FromBytes(XG5FactoryBaseline.Macro(100)).IsEmpty);
        }

        [Theory]
        [InlineData(0, "Left Click")]
        [InlineData(1, "Right Click")]
        [InlineData(2, "Middle Click")]
        [InlineData(3, "Forward (B5)")]
        [InlineData(4, "Back (B4)")]
        [InlineData(5, "DPI Cycle")]
        [InlineData(6, "Profile Cycle")]
        public void EachButtonDoesWhatItsNameSaysInEveryProfile(int slot, string action)
        {
            for (int profile = 0; profile <= 5; profile++)
            {
                byte[] matrix = XG5FactoryBaseline.KeyMatrix(profile);
                // Each button slot spans four bytes, so slot 3 reads bytes 12 to 15.
                int at = slot * 4;
                var decoded = ButtonActionCatalog.FindByBytes(matrix[at], matrix[at + 1], matrix[at + 2], matrix[at + 3]);
                Assert.Equal(action, decoded.DisplayName);
            }
        }
    }
}
