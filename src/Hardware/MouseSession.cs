using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SyveTix.Hardware
{
    /// <summary>
    /// The program's one way to the mouse. MouseProtocol blocks with sleeps and polling, so
    /// every call runs on the thread pool, and one at a time, since the device answers one
    /// command at a time. Without a protocol (no mouse found) the session is not connected and
    /// every call fails.
    /// </summary>
    public sealed class MouseSession
    {
        private readonly MouseProtocol _protocol;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private volatile bool _lost;

        public MouseSession(MouseProtocol protocol)
        {
            _protocol = protocol;
        }

        /// <summary>
        /// False without a mouse, and for good once a HID call has failed (Win32Exception): the
        /// handle of an unplugged mouse does not come back.
        /// </summary>
        public bool IsConnected => _protocol != null && !_lost;

        /// <summary>
        /// Runs a sequence of protocol calls with no other call in between, off the calling
        /// thread.
        /// </summary>
        public async Task RunExclusiveAsync(Func<MouseProtocol, Task> work)
        {
            if (!IsConnected)
                throw new InvalidOperationException("The mouse is not connected.");

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() => work(_protocol)).ConfigureAwait(false);
            }
            catch (Win32Exception)
            {
                _lost = true;
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<T> RunAsync<T>(Func<MouseProtocol, T> call)
        {
            T result = default(T);
            await RunExclusiveAsync(p => { result = call(p); return Task.CompletedTask; }).ConfigureAwait(false);
            return result;
        }

        public Task<byte[]> ReadProfileAsync(byte profile) => RunAsync(p => p.ReadProfileAttribute128(profile));

        public Task<byte[]> ReadKeyMatrixAsync(byte profile) => RunAsync(p => p.ReadKeyMatrix128(profile));

        public Task<byte[]> ReadMacroAsync(byte macroIndex) => RunAsync(p => p.ReadMacro128(macroIndex));

        public Task<byte[]> ReadMacroInfoAsync(byte infoIndex) => RunAsync(p => p.ReadMacroInfo128(infoIndex));

        public Task WriteMacroAsync(byte macroIndex, byte[] data128) =>
            RunExclusiveAsync(p => { p.WriteMacro128(macroIndex, data128); return Task.CompletedTask; });

        public Task<string> GetFirmwareBcdAsync() => RunAsync(p => p.GetFirmwareBcd());

        public Task<byte> GetCurrentProfileAsync() => RunAsync(p => p.GetCurrentProfile());

        public Task<byte> GetReportRateAsync(byte profile) => RunAsync(p => p.GetReportRate(profile, out _));

        public Task<byte> GetActiveStageAsync(byte profile) => RunAsync(p => p.GetCurrentDpiStageRaw(profile, out _));

        public Task SetActiveStageAsync(byte profile, byte stage1Based) =>
            RunExclusiveAsync(p => { p.SetProfileDpiStage(profile, stage1Based); return Task.CompletedTask; });

        public Task<bool> TrySwitchProfileAsync(byte profile, int retries) =>
            RunAsync(p => p.TrySetCurrentProfileIndex(profile, retries));
    }
}
