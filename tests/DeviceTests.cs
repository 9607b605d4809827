using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SyveTix.Devices.XG5Mouse;
using SyveTix.Hardware;
using SyveTix.Models;
using Xunit;

namespace SyveTix.Tests
{
    /// <summary>
    /// The device jobs through XG5Driver, MouseSession and MouseProtocol as the program joins
    /// them, against the simulated XG5 of stubs/.
    /// </summary>
    public sealed class DeviceTests : IDisposable
    {
        /// <summary>The stand-in's own switch for unplugging its mouse.</summary>
        [DllImport("hid.dll")]
        private static extern void XG5Sim_SetPresent(int present);

        private readonly XG5Driver _driver = new XG5Driver();

        private MouseSession Session => _driver.Session;

        public void Dispose()
        {
            _driver.Dispose();
            XG5Sim_SetPresent(1);
        }

        private static byte[] Pattern(byte seed) => Enumerable.Range(0, 128).Select(i => (byte)(seed + i * 7)).ToArray();

        [Fact]
        public async Task FindsTheMouseAndReadsItsFirmware()
        {
            Assert.True(Session.IsConnected);
            Assert.Equal("1209:0005", _driver.Descriptor.Key);
            Assert.Equal("01.05", await Session.GetFirmwareBcdAsync());
        }

        [Fact]
        public async Task SwitchesTheActiveProfileButNeverToProfileZero()
        {
            Assert.True(await Session.TrySwitchProfileAsync(3, 5));
            Assert.Equal(3, await Session.GetCurrentProfileAsync());

            await Assert.ThrowsAsync<InvalidOperationException>(() => Session.TrySwitchProfileAsync(0, 5));
            Assert.Equal(3, await Session.GetCurrentProfileAsync());
            Assert.True(Session.IsConnected);
        }

        [Fact]
        public async Task SetsTheActiveStageAndReportRateOfAProfile()
        {
            await Session.SetActiveStageAsync(2, 4);
            await Session.RunExclusiveAsync(p => { p.SetReportRate(2, 0x08); return Task.CompletedTask; });

            Assert.Equal(4, await Session.GetActiveStageAsync(2));
            Assert.Equal(0x08, await Session.GetReportRateAsync(2));
            Assert.NotEqual(0x08, await Session.GetReportRateAsync(3));
        }

        [Fact]
        public async Task SavedBlocksReadBackEqual()
        {
            byte[] profile = Pattern(1), matrix = Pattern(2), macro = Pattern(3);

            // The save step: each block written, then read back inside the same exclusive run.
            await Session.RunExclusiveAsync(p =>
            {
                p.WriteProfileAttribute128(4, profile);
                Assert.Equal(profile, p.ReadProfileAttribute128(4));
                p.WriteKeyMatrix128(4, matrix);
                Assert.Equal(matrix, p.ReadKeyMatrix128(4));
                p.WriteMacro128(42, macro);
                Assert.Equal(macro, p.ReadMacro128(42));
                return Task.CompletedTask;
            });

            Assert.Equal(profile, await Session.ReadProfileAsync(4));
            Assert.Equal(matrix, await Session.ReadKeyMatrixAsync(4));
            Assert.Equal(macro, await Session.ReadMacroAsync(42));
            Assert.NotEqual(profile, await Session.ReadProfileAsync(5));
        }

        [Fact]
        public async Task AMacroReadsBackAsTheSameActions()
        {
            var macro = new MacroDefinition { RepeatCount = 2 };
            macro.AddKeyTap(0x1A, 10, 20);
            macro.AddDelay(300);
            macro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyPress, 0xE1, 0));
            macro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyRelease, 0xE1, 0));

            await Session.WriteMacroAsync(7, macro.ToBytes());
            var back = MacroDefinition.FromBytes(await Session.ReadMacroAsync(7));

            Assert.Equal(2, back.RepeatCount);
            Assert.Equal(
                macro.Actions.Select(a => (a.Kind, a.HidKeyCode, a.DelayMs)),
                back.Actions.Select(a => (a.Kind, a.HidKeyCode, a.DelayMs)));
        }

        [Fact]
        public async Task WithoutAMouseTheSessionIsNotConnectedAndItsCallsFail()
        {
            XG5Sim_SetPresent(0);
            using (var absent = new XG5Driver())
            {
                Assert.False(absent.Session.IsConnected);
                await Assert.ThrowsAsync<InvalidOperationException>(() => absent.Session.GetFirmwareBcdAsync());
                await Assert.ThrowsAsync<InvalidOperationException>(
                    () => absent.Session.RunExclusiveAsync(p => Task.CompletedTask));
            }
        }

        [Fact]
        public async Task AMouseLostMidSessionLeavesItNotConnected()
        {
            Assert.True(Session.IsConnected);

            XG5Sim_SetPresent(0);
            await Assert.ThrowsAsync<Win32Exception>(() => Session.GetCurrentProfileAsync());
            Assert.False(Session.IsConnected);

            // A handle of an unplugged mouse stays dead even once the mouse is back.
            XG5Sim_SetPresent(1);
            Assert.False(Session.IsConnected);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Session.ReadProfileAsync(1));
        }
    }
}
