/*
 * Talks to a mouse over an open HID handle using a vendor command set. Short commands are 8-byte
 * feature reports ending in a checksum. SendFeatureCommand8Custom sends one, then polls feature
 * reads until the first reply byte echoes the command. Blocks of 128 bytes (profile attributes,
 * key matrix, macros, macro info) are read as two 64-byte input reports once a start command is
 * echoed. They are written as two 64-byte output reports after a write-start command is
 * acknowledged. Every method uses the one handle and the report lengths fixed at construction, and
 * nothing in the class serialises calls.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SyveTix.Hardware
{
    /// <summary>
    /// The class holds only the handle and three report lengths. Every exchange blocks the calling
    /// thread with polling loops and Thread.Sleep, and stream starts can wait up to 60 seconds.
    /// </summary>
    public sealed class MouseProtocol
    {
        /// <summary>
        /// The handle is shared by every feature, read and write call. The class has no Dispose and
        /// never closes it, so the handle stays with whoever passed it in.
        /// </summary>
        private readonly SafeFileHandle _handle;
        /// <summary>
        /// A length of exactly 8 puts the 8-byte payload at index 0. Any other length makes index 0
        /// a report ID byte, and the payload starts at index 1.
        /// </summary>
        private readonly int _featureLen;
        /// <summary>
        /// Every streaming read and write requires 65 here: one report ID byte plus 64 data bytes.
        /// </summary>
        private readonly int _inputLen;
        /// <summary>
        /// Holds the inputLen value when the constructor receives zero or less.
        /// </summary>
        private readonly int _outputLen;

        /// <summary>
        /// Pause before retrying a ReadFile that succeeded but returned no bytes.
        /// </summary>
        const int packetDelayMs = 2;
        /// <summary>
        /// Pause between failed pings in WaitUntilReadyByPing.
        /// </summary>
        const int afterWriteDelayMs = 30;

        //rounding the DPI for min/max and steps
        public const int DpiMin = 50;
        /// <summary>
        /// One raw unit is 50 DPI, so raw 1 is 50 DPI and raw 255 is 12750.
        /// </summary>
        public const int DpiStep = 50;
        /// <summary>
        /// DpiToRaw clamps to this value before rounding. Anything above DpiHardwareMax still ends
        /// up as raw 0xFF.
        /// </summary>
        public const int DpiMax = 16000;
        public const int DpiHardwareMax = 12750;//anything above this would overflow the raw byte format
        /// <summary>
        /// Inverse of DpiToRaw: raw 32 gives 1600.
        /// </summary>
        public static int RawToDpi(byte raw) => raw * DpiStep;
        /// <summary>
        /// Clamps to DpiMax and rounds to the nearest 50-step. It saturates at 0xFF above 12750 and
        /// raises anything below one step to raw 1, reporting the value used through snappedDpi.
        /// Examples: 1630 / 50 = 32.6 rounds to 33 and snaps to 1650; 13000 returns 0xFF with
        /// 12750; 10 rounds to 0, is raised to 1 and snaps to 50.
        /// </summary>
        public static byte DpiToRaw(int dpi, out int snappedDpi)
        {
            if (dpi > DpiMax) dpi = DpiMax;
            // Math.Round defaults to banker's rounding, so an exact half goes to the even step.
            // For example, 1625 gives 32.5 and becomes 32 (1600), while 1675 gives 33.5 and
            // becomes 34 (1700).
            int raw = (int)Math.Round(dpi / (double)DpiStep);

            // The test is on the DPI, not on raw, so values that would round past a byte are
            // caught. For example, 12780 / 50 = 255.6 would round to 256.
            if (dpi > DpiHardwareMax)
            {
                snappedDpi = 0xFF * DpiStep; // 255*50=12750 for display
                return 0xFF;
            }
            // DpiMin / DpiStep is 1, so zero and negative input also end up as raw 1 and 50 DPI.
            if (raw < DpiMin / DpiStep) raw = DpiMin / DpiStep;

            snappedDpi = raw * DpiStep;
            return (byte)raw;
        }
        /// <summary>
        /// The handle must be non-null and valid. Lengths are checked only after the output
        /// fallback, so outputLen 0 is accepted whenever inputLen is positive. featureLen is not
        /// checked against 8 here; each feature method checks it before use.
        /// </summary>
        public MouseProtocol(SafeFileHandle handle, int featureLen, int inputLen, int outputLen)
        {
            _handle = handle ?? throw new ArgumentNullException(nameof(handle));
            if (handle.IsInvalid) throw new ArgumentException("Invalid handle.", nameof(handle));

            _featureLen = featureLen;
            _inputLen = inputLen;
            _outputLen = outputLen > 0 ? outputLen : inputLen;

            if (_featureLen <= 0) throw new ArgumentOutOfRangeException(nameof(featureLen));
            if (_inputLen <= 0) throw new ArgumentOutOfRangeException(nameof(inputLen));
            if (_outputLen <= 0) throw new ArgumentOutOfRangeException(nameof(outputLen));
        }

     

      
        /// <summary>
        /// Sends 0x80 with no arguments and reads reply bytes 1 and 2 as BCD. A reply of
        /// 80-01-07-... yields "01.07".
        /// </summary>
        public string GetFirmwareBcd()
        {
            // 0x80 TEST (Firmware version)
            var resp = SendFeatureCommand8(0x80, 0, 0, 0, 0, 0, 0);
            if (resp[0] != 0x80)
                throw new InvalidOperationException("Unexpected 0x80: " + BitConverter.ToString(resp));

            int major = BcdToInt(resp[1]);
            int minor = BcdToInt(resp[2]);
            return $"{major:D2}.{minor:D2}";
        }

     
        /// <summary>
        /// Returns byte 1 of the 0x82 reply. WaitUntilReadyByPing sends the same command as its
        /// readiness probe.
        /// </summary>
        public byte GetCurrentProfile()
        {
            // 0x82 gets the current profile
            var resp = SendFeatureCommand8(0x82, 0, 0, 0, 0, 0, 0);
            if (resp[0] != 0x82)
                throw new InvalidOperationException("Unexpected 0x82: " + BitConverter.ToString(resp));
            return resp[1];
        }

        /// <summary>
        /// The profile goes in byte 1 with no range check. A missing echo within the helper's
        /// 20-second limit throws InvalidOperationException, which TrySetCurrentProfileIndex
        /// catches to retry.
        /// </summary>
        public void SetCurrentProfileIndex(byte profile)
        {
            // 0x02 sets the current profile
            var resp = SendFeatureCommand8(0x02, profile, 0, 0, 0, 0, 0);
            if (resp[0] != 0x02)
                throw new InvalidOperationException("Unexpected 0x02 resp: " + BitConverter.ToString(resp));
        }

        /// <summary>
        /// rawResp8 hands the caller the whole 8-byte reply, so bytes other than the stage can be
        /// read from it.
        /// </summary>
        public byte GetCurrentDpiStageRaw(byte profile, out byte[] rawResp8)
        {
            // 0x84 -> Active stage + per profile DPI values
            // resp[2] is active stage (1..6)
            rawResp8 = SendFeatureCommand8(0x84, profile, 0, 0, 0, 0, 0);
            if (rawResp8[0] != 0x84)
                throw new InvalidOperationException("Unexpected 0x84: " + BitConverter.ToString(rawResp8));
            return rawResp8[2];
        }

        /// <summary>
        /// Byte 1 selects the profile and byte 2 the 1-based stage. Both are passed through without
        /// range checks.
        /// </summary>
        public void SetProfileDpiStage(byte profile, byte stage1Based)
        {
            // 0x04 sets the current DPI stage
            var resp = SendFeatureCommand8(0x04, profile, stage1Based, 0, 0, 0, 0);
            if (resp[0] != 0x04)
                throw new InvalidOperationException("Unexpected 0x04 resp: " + BitConverter.ToString(resp));
        }

        #region Report Rates
        /// <summary>
        /// The rate byte is sent unchanged in byte 2; its encoding is up to the caller.
        /// </summary>
        public void SetReportRate(byte profile, byte rate)
        {
            var resp = SendFeatureCommand8(0x03, profile, rate, 0, 0, 0, 0);
            if (resp[0] != 0x03)
                throw new InvalidOperationException("Unexpected 0x03 response: " + BitConverter.ToString(resp));
        }

        /// <summary>
        /// Returns byte 2 of the 0x83 reply and passes the full 8-byte payload out through raw.
        /// </summary>
        public byte GetReportRate(byte profile, out byte[] raw)
        {
            raw = SendFeatureCommand8(0x83, profile, 0, 0, 0, 0, 0);
            if (raw[0] != 0x83)
                throw new InvalidOperationException("Unexpected 0x83 response: " + BitConverter.ToString(raw));
            return raw[2];
        }
        #endregion

        #region Profiles
        // SAFETY: prevents switching to missing Profile 0
        public bool TrySetCurrentProfileIndex(byte profile, int retries = 5)
        {
            // Profile 0 throws instead of returning false, so a false result only ever means the
            // retries ran out.
            if (profile == 0)
                throw new InvalidOperationException("Refusing to switch to Profile 0.");

            // With retries of 0 or less, nothing is sent and false is returned. Only
            // InvalidOperationException (a reply timeout) is retried; a Win32Exception from
            // HidD_SetFeature escapes at once. Each attempt can itself take up to 20 seconds.
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    SetCurrentProfileIndex(profile);

                    return true;
                }
                catch (InvalidOperationException)
                {
                    // device busy
                    Thread.Sleep(50 * (i + 1)); // 50ms, 100ms, 150ms...
                }
            }

            // Reached after the last back-off. With the default 5 retries, the sleeps add
            // 50+100+150+200+250 = 750 ms on top of the attempts.
            return false;
        }

        //Streaming (0x8C)
        public byte[] ReadProfileAttribute128(byte profile)
        {
            // Because only 65-byte input reports pass this check, the prefix computed below is
            // always 1, and each report gives 64 data bytes after its report ID.
            if (_inputLen != 65)
                throw new InvalidOperationException("Profile streaming requires InputLen=65.");

            // The handshake must finish before reading, because every input report read afterwards
            // is taken as stream data in arrival order.
            StartProfileReadStream8C(profile);

            int insPrefixLen = _inputLen == 65 ? 1 : 0;
            int insPayloadLen = _inputLen - insPrefixLen; // 64

            var buf = new byte[128];
            int filled = 0;

            // Two reports fill the buffer: 64 bytes, then the remaining 64.
            // ReadOneInputReportBlocking has no timeout, so this loop waits as long as no report
            // arrives.
            while (filled < 128)
            {
                var report = ReadOneInputReportBlocking();
                int take = Math.Min(insPayloadLen, 128 - filled);
                Buffer.BlockCopy(report, insPrefixLen, buf, filled, take);
                filled += take;
            }

            return buf;
        }
        /// <summary>
        /// Sends 0x8C with the profile and length 0x80 once, then polls feature reads until payload
        /// byte 0 echoes 0x8C. A failed read or a byte of 0x0C, 0x00 or 0xFF is polled again after
        /// 20 ms, and any other byte after 5 ms. After timeoutMs it throws with the last reply
        /// seen.
        /// </summary>
        private void StartProfileReadStream8C(byte profile, int timeoutMs = 60000)
        {
            int fPrefixLen = _featureLen == 8 ? 0 : 1;

            // Need at least 8 bytes starting at prefix
            if (_featureLen < fPrefixLen + 8)
                throw new InvalidOperationException("Feature report length too small for 8-byte payload.");

            var setBuf = new byte[_featureLen];

            // Called only once here. Unlike SendFeatureCommand8Custom, the request is not re-sent
            // while polling.
            void SendOnce()
            {
                if (!HidInterop.HidD_SetFeature(_handle, setBuf, setBuf.Length))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "HidD_SetFeature failed (0x8C start)");
            }

            if (fPrefixLen == 1) setBuf[0] = 0x00;

            setBuf[fPrefixLen + 0] = 0x8C;
            setBuf[fPrefixLen + 1] = profile;
            setBuf[fPrefixLen + 2] = 0x80; // 128
            setBuf[fPrefixLen + 3] = 0x00;
            setBuf[fPrefixLen + 4] = 0x00;
            setBuf[fPrefixLen + 5] = 0x00;
            setBuf[fPrefixLen + 6] = 0x00;
            // The checksum covers the seven bytes written just above, so it must be computed after
            // them.
            setBuf[fPrefixLen + 7] = ComputeChecksum255(setBuf, fPrefixLen);

            SendOnce();

            byte[] lastRaw = null;
            byte[] lastPayload = null;

            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // A fresh buffer on each poll keeps lastRaw and lastPayload pointing at the reply
                // actually received.
                var buf = new byte[_featureLen];
                if (fPrefixLen == 1) buf[0] = 0x00;

                if (!HidInterop.HidD_GetFeature(_handle, buf, buf.Length))
                {
                    Thread.Sleep(20);
                    continue;
                }

                lastRaw = buf;

                var payload = new byte[8];
                Buffer.BlockCopy(buf, fPrefixLen, payload, 0, 8);
                lastPayload = payload;

                if (payload[0] == 0x8C) return; // streaming started

                if (payload[0] == 0x0C || payload[0] == 0x00 || payload[0] == 0xFF)
                {
                    Thread.Sleep(20);
                    continue;
                }

                Thread.Sleep(5);
            }

            throw new InvalidOperationException(
                "Failed to start profile read (0x8C). Timed out.\n" +
                "Last payload was: " + BitConverter.ToString(lastPayload ?? Array.Empty<byte>()) +
                " | last raw was: " + BitConverter.ToString(lastRaw ?? Array.Empty<byte>())
            );
        }
        /// <summary>
        /// Sends the write-start command 0x0C once, without draining, and requires the echo. It
        /// then sends the 128 bytes as two output reports, flushes, and sleeps 120 ms. It never
        /// waits for the device to report ready; WaitUntilReady or WaitUntilReadyByPing can follow.
        /// </summary>
        public void WriteProfileAttribute128(byte profile, byte[] attr128)
        {
            if (attr128 == null) throw new ArgumentNullException(nameof(attr128));
            if (attr128.Length != 128) throw new ArgumentException("attr128 must be 128 bytes.", nameof(attr128));
            if (_inputLen != 65 || _outputLen != 65)
                throw new InvalidOperationException("Profile streaming requires InputLen=65 and OutputLen=65.");

            // 1) Start profile write:
            // CMD 0x0C, b1=profile, b2=0x80, others 0
            var resp = SendFeatureCommand8Custom(0x0C, profile, 0x80, 0, 0, 0, 0,
                hardTimeoutMs: 20000, resendEveryMs: 0, doDrain: false);

            // SendFeatureCommand8Custom checks for the command byte before its busy codes, so an
            // 0x0C reply counts as the ack here even though 0x0C is a busy code elsewhere.
            if (resp[0] != 0x0C)
                throw new InvalidOperationException("Unexpected 0x0C ack: " + BitConverter.ToString(resp));

            // Pause between the ack and the first data packet, and 8 ms between the two packets
            // below.
            Thread.Sleep(20);

            // 2) Stream 128 bytes as 2 x 64-byte reports
            WriteStreamPacket64(attr128, 0);
            Thread.Sleep(8);
            WriteStreamPacket64(attr128, 64);

            // Long done pause
            HidInterop.FlushFileBuffers(_handle);
            // The flush plus 120 ms pause is the only completion wait in this method.
            Thread.Sleep(120);
        }

        /// <summary>
        /// The packet is always 65 bytes, matching the OutputLen of 65 that every caller requires.
        /// srcOffset 0 and 64 select the two halves of the block.
        /// </summary>
        private void WriteStreamPacket64(byte[] src128, int srcOffset)
        {
            // 65-byte OUTPUT: [reportID=0][64 bytes payload]
            var pkt = new byte[65];
            pkt[0] = 0x00;
            Buffer.BlockCopy(src128, srcOffset, pkt, 1, 64);

            if (!HidInterop.WriteFile(_handle, pkt, (uint)pkt.Length, out uint written, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "WriteFile failed while writing profile stream.");

            // A short write throws instead of sending the remaining bytes.
            if (written != (uint)pkt.Length)
                throw new InvalidOperationException($"WriteFile wrote {written} bytes, expected {pkt.Length}");
        }
        #endregion
        /// <summary>
        /// Returns the whole _inputLen buffer, including the report ID at index 0. bytesRead is
        /// only tested against 1, so a shorter report leaves zero bytes at the end. The method
        /// loops only while ReadFile succeeds with zero bytes; a failure throws Win32Exception.
        /// </summary>
        private byte[] ReadOneInputReportBlocking()
        {
            while (true)
            {
                var buf = new byte[_inputLen];
                if (!HidInterop.ReadFile(_handle, buf, (uint)buf.Length, out uint bytesRead, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "ReadFile failed");

                if (bytesRead < 1) { Thread.Sleep(packetDelayMs); continue; }
                return buf;
            }
        }
        // Universal for SetFeature/GetFeature
        private byte[] SendFeatureCommand8(byte b0, byte b1, byte b2, byte b3, byte b4, byte b5, byte b6)
            => SendFeatureCommand8Custom(b0, b1, b2, b3, b4, b5, b6,
                hardTimeoutMs: 20000, resendEveryMs: 400, doDrain: true);

        //advanced SendFeatureCommand with more overides and controls
        private byte[] SendFeatureCommand8Custom(
            byte b0, byte b1, byte b2, byte b3, byte b4, byte b5, byte b6,
            int hardTimeoutMs, int resendEveryMs, bool doDrain)
        {
            // Same prefix rule as every feature call: 8 means no report ID byte, anything else
            // reserves index 0.
            int fPrefixLen = _featureLen == 8 ? 0 : 1;

            // Need at least 8 bytes starting at prefix
            if (_featureLen < fPrefixLen + 8)
                throw new InvalidOperationException("Feature report length too small for 8-byte payload.");

            // Clear any stale responses before the feature write if doDrain
            if (doDrain) DrainStaleFeatureReads(2);

            var setBuf = new byte[_featureLen];

            void SendOnce()
            {
                if (!HidInterop.HidD_SetFeature(_handle, setBuf, setBuf.Length))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "HidD_SetFeature failed");
            }

            if (fPrefixLen == 1) setBuf[0] = 0x00;

            setBuf[fPrefixLen + 0] = b0;
            setBuf[fPrefixLen + 1] = b1;
            setBuf[fPrefixLen + 2] = b2;
            setBuf[fPrefixLen + 3] = b3;
            setBuf[fPrefixLen + 4] = b4;
            setBuf[fPrefixLen + 5] = b5;
            setBuf[fPrefixLen + 6] = b6;
            setBuf[fPrefixLen + 7] = ComputeChecksum255(setBuf, fPrefixLen);

            SendOnce();

            byte[] lastRaw = null;
            byte[] lastPayload = null;

            var sw = Stopwatch.StartNew();
            var resendTimer = Stopwatch.StartNew();

            // Polls until payload byte 0 equals b0. That test comes before the busy codes, which
            // is how 0x0C and 0x0D start acks are accepted. With resendEveryMs of 400, the request
            // is re-sent every 400 ms while waiting; 0 turns resending off.
            while (sw.ElapsedMilliseconds < hardTimeoutMs)
            {
                // Re-sending uses the same setBuf, checksum included, so each resend is
                // byte-identical to the first send.
                if (resendEveryMs > 0 && resendTimer.ElapsedMilliseconds >= resendEveryMs)
                {
                    SendOnce();
                    resendTimer.Restart();
                }

                var buf = new byte[_featureLen];
                if (fPrefixLen == 1) buf[0] = 0x00;

                if (!HidInterop.HidD_GetFeature(_handle, buf, buf.Length))
                {
                    Thread.Sleep(15);
                    continue;
                }

                lastRaw = buf;

                // Only the 8 bytes after any prefix are returned. The reply's own checksum byte is
                // passed back unchecked.
                var payload = new byte[8];
                Buffer.BlockCopy(buf, fPrefixLen, payload, 0, 8);
                lastPayload = payload;

                // Accept expected response if present
                if (payload[0] == b0)
                    return payload;

                // Explicit BUSY or junk -> retry
                if (payload[0] == 0x0C || payload[0] == 0x00 || payload[0] == 0xFF)
                {
                    Thread.Sleep(15);
                    continue;
                }

                Thread.Sleep(5);
            }

            // Callers such as TrySetCurrentProfileIndex and WaitUntilReadyByPing catch this
            // exception type to retry.
            throw new InvalidOperationException(
                "Feature response timeout. Expected 0x" + b0.ToString("X2") +
                " but last payload was: " + BitConverter.ToString(lastPayload ?? Array.Empty<byte>()) +
                " | last raw was: " + BitConverter.ToString(lastRaw ?? Array.Empty<byte>())
            );
        }

        #region KeyMatrix
        /// <summary>
        /// Same 64-plus-64 read as ReadProfileAttribute128, but started with command 0x8D.
        /// </summary>
        public byte[] ReadKeyMatrix128(byte profile)
        {
            if (_inputLen != 65)
                throw new InvalidOperationException("Key matrix streaming requires InputLen=65.");

            // Start read (0x8D) using feature report
            StartKeyMatrixReadStream8D(profile);

            int insPrefixLen = _inputLen == 65 ? 1 : 0;
            int insPayloadLen = _inputLen - insPrefixLen; // 64

            var buf = new byte[128];
            int filled = 0;

            while (filled < 128)
            {
                var report = ReadOneInputReportBlocking(); // blocking ReadFile to ensure we wait correctly
                int take = Math.Min(insPayloadLen, 128 - filled);
                Buffer.BlockCopy(report, insPrefixLen, buf, filled, take);
                filled += take;
            }

            return buf;
        }

        /// <summary>
        /// Same handshake as StartProfileReadStream8C, using 0x8D. Here 0x0D, the key-matrix write
        /// command, is the byte treated as busy instead of 0x0C.
        /// </summary>
        private void StartKeyMatrixReadStream8D(byte profile, int timeoutMs = 60000)
        {
            int fPrefixLen = _featureLen == 8 ? 0 : 1;
            if (_featureLen < fPrefixLen + 8)
                throw new InvalidOperationException("Feature report length too small for 8-byte payload.");

            var setBuf = new byte[_featureLen];
            if (fPrefixLen == 1) setBuf[0] = 0x00;

            setBuf[fPrefixLen + 0] = 0x8D;
            setBuf[fPrefixLen + 1] = profile;
            setBuf[fPrefixLen + 2] = 0x80; // 128
            setBuf[fPrefixLen + 3] = 0x00;
            setBuf[fPrefixLen + 4] = 0x00;
            setBuf[fPrefixLen + 5] = 0x00;
            setBuf[fPrefixLen + 6] = 0x00;
            setBuf[fPrefixLen + 7] = ComputeChecksum255(setBuf, fPrefixLen);

            if (!HidInterop.HidD_SetFeature(_handle, setBuf, setBuf.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "HidD_SetFeature failed (0x8D start)");

            byte[] lastRaw = null, lastPayload = null;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var buf = new byte[_featureLen];
                if (fPrefixLen == 1) buf[0] = 0x00;

                if (!HidInterop.HidD_GetFeature(_handle, buf, buf.Length))
                {
                    Thread.Sleep(20);
                    continue;
                }

                lastRaw = buf;

                var payload = new byte[8];
                Buffer.BlockCopy(buf, fPrefixLen, payload, 0, 8);
                lastPayload = payload;

                if (payload[0] == 0x8D) return; // started
                if (payload[0] == 0x0D || payload[0] == 0x00 || payload[0] == 0xFF)
                {
                    Thread.Sleep(20);
                    continue;
                }

                Thread.Sleep(5);
            }

            throw new InvalidOperationException(
                "Failed to start key matrix read (0x8D). Timed out.\n" +
                "Last payload: " + BitConverter.ToString(lastPayload ?? Array.Empty<byte>()) +
                " | raw: " + BitConverter.ToString(lastRaw ?? Array.Empty<byte>())
            );
        }
        // Write: 0x0D start + 2×64 OUTPUT reports
        public void WriteKeyMatrix128(byte profile, byte[] matrix128)
        {
            // Mirrors WriteProfileAttribute128 with start command 0x0D. The 0x0D echo is accepted
            // because the command byte is matched before the busy codes.
            if (matrix128 == null) throw new ArgumentNullException(nameof(matrix128));
            if (matrix128.Length != 128) throw new ArgumentException("matrix128 must be 128 bytes.", nameof(matrix128));
            if (_inputLen != 65 || _outputLen != 65)
                throw new InvalidOperationException("Key matrix streaming requires InputLen=65 and OutputLen=65.");

            // 1) Start key matrix write:
            // CMD 0x0D, b1=profile, b2=0x80, others 0
            var resp = SendFeatureCommand8Custom(0x0D, profile, 0x80, 0, 0, 0, 0,
                hardTimeoutMs: 20000, resendEveryMs: 0, doDrain: false);

            if (resp[0] != 0x0D)
                throw new InvalidOperationException("Unexpected 0x0D ack: " + BitConverter.ToString(resp));

            Thread.Sleep(20);

            // 2) Stream 128 bytes as 2 x 64-byte reports
            WriteStreamPacket64(matrix128, 0);
            Thread.Sleep(8);
            WriteStreamPacket64(matrix128, 64);

            HidInterop.FlushFileBuffers(_handle);
            Thread.Sleep(120);
        }
        #endregion

        #region Macros
        /// <summary>
        /// Only indices 1 to 100 are accepted. The index goes in byte 1 of the 0x8F start request.
        /// </summary>
        public byte[] ReadMacro128(byte macroIndex)
        {
            if (macroIndex < 1 || macroIndex > 100)
                throw new ArgumentOutOfRangeException(nameof(macroIndex), "Macro index must be 1..100.");

            return ReadStream128(readCmd: 0x8F, param: macroIndex, label: "macro read");
        }

        /// <summary>
        /// Same index range as ReadMacro128. Length and null checks on data128 happen in
        /// WriteStream128.
        /// </summary>
        public void WriteMacro128(byte macroIndex, byte[] data128)
        {
            if (macroIndex < 1 || macroIndex > 100)
                throw new ArgumentOutOfRangeException(nameof(macroIndex), "Macro index must be 1..100.");
            WriteStream128(writeCmd: 0x0F, param: macroIndex, data128: data128, label: "macro write");
        }

        /// <summary>
        /// Only four info blocks exist here, indices 1 to 4, each read with 0x8E.
        /// </summary>
        public byte[] ReadMacroInfo128(byte infoIndex)
        {
            if (infoIndex < 1 || infoIndex > 4)
                throw new ArgumentOutOfRangeException(nameof(infoIndex), "Macro info index must be 1..4.");

            return ReadStream128(readCmd: 0x8E, param: infoIndex, label: "macro info read");
        }

        /// <summary>
        /// Uses write command 0x0E, the read command with bit 7 cleared.
        /// </summary>
        public void WriteMacroInfo128(byte infoIndex, byte[] data128)
        {
            if (infoIndex < 1 || infoIndex > 4)
                throw new ArgumentOutOfRangeException(nameof(infoIndex), "Macro info index must be 1..4.");
            WriteStream128(writeCmd: 0x0E, param: infoIndex, data128: data128, label: "macro info write");
        }

        //Generic stream helpers
        private byte[] ReadStream128(byte readCmd, byte param, string label)
        {
            // Same 128-byte read as the profile and key-matrix readers, parameterised by command
            // byte. The label is used only in error text.
            if (_inputLen != 65)
                throw new InvalidOperationException($"{label} streaming requires InputLen=65.");

            StartReadStreamGeneric(readCmd, param, timeoutMs: 60000, label: label);

            int insPrefixLen = _inputLen == 65 ? 1 : 0;
            int insPayloadLen = _inputLen - insPrefixLen; // usually 64

            var buf = new byte[128];
            int filled = 0;

            while (filled < 128)
            {
                var report = ReadOneInputReportBlocking();
                int take = Math.Min(insPayloadLen, 128 - filled);
                Buffer.BlockCopy(report, insPrefixLen, buf, filled, take);
                filled += take;
            }

            return buf;
        }

        /// <summary>
        /// Same write-start ack, two-packet stream, flush and 120 ms pause as
        /// WriteProfileAttribute128, for any write command.
        /// </summary>
        private void WriteStream128(byte writeCmd, byte param, byte[] data128, string label)
        {
            if (data128 == null) throw new ArgumentNullException(nameof(data128));
            if (data128.Length != 128) throw new ArgumentException("data128 must be 128 bytes.", nameof(data128));
            if (_inputLen != 65 || _outputLen != 65)
                throw new InvalidOperationException($"{label} streaming requires InputLen=65 and OutputLen=65.");

            var resp = SendFeatureCommand8Custom(writeCmd, param, 0x80, 0, 0, 0, 0,
                hardTimeoutMs: 20000, resendEveryMs: 0, doDrain: false);

            if (resp[0] != writeCmd)
                throw new InvalidOperationException($"Unexpected 0x{writeCmd:X2} ack ({label}): " + BitConverter.ToString(resp));

            Thread.Sleep(20);

            WriteStreamPacket64(data128, 0);
            Thread.Sleep(8);
            WriteStreamPacket64(data128, 64);

            HidInterop.FlushFileBuffers(_handle);
            Thread.Sleep(120);
        }

        //Start a read stream via feature report (returns when start ack is seen)
        private void StartReadStreamGeneric(byte readCmd, byte param, int timeoutMs, string label)
        {
            int fPrefixLen = _featureLen == 8 ? 0 : 1;
            if (_featureLen < fPrefixLen + 8)
                throw new InvalidOperationException("Feature report length too small for 8-byte payload.");

            // Clearing bit 7 gives the matching write command: 0x8F becomes 0x0F and 0x8E becomes
            // 0x0E. That byte is treated as busy, just as 0x0C and 0x0D are in the dedicated start
            // helpers.
            byte expected = (byte)(readCmd & 0x7F);

            var setBuf = new byte[_featureLen];
            if (fPrefixLen == 1) setBuf[0] = 0x00;

            setBuf[fPrefixLen + 0] = readCmd;
            setBuf[fPrefixLen + 1] = param;
            setBuf[fPrefixLen + 2] = 0x80; // 128 bytes
            setBuf[fPrefixLen + 3] = 0x00;
            setBuf[fPrefixLen + 4] = 0x00;
            setBuf[fPrefixLen + 5] = 0x00;
            setBuf[fPrefixLen + 6] = 0x00;
            setBuf[fPrefixLen + 7] = ComputeChecksum255(setBuf, fPrefixLen);

            if (!HidInterop.HidD_SetFeature(_handle, setBuf, setBuf.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"HidD_SetFeature failed (0x{readCmd:X2} {label})");

            byte[] lastRaw = null, lastPayload = null;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var buf = new byte[_featureLen];
                if (fPrefixLen == 1) buf[0] = 0x00;

                if (!HidInterop.HidD_GetFeature(_handle, buf, buf.Length))
                {
                    Thread.Sleep(20);
                    continue;
                }

                lastRaw = buf;

                var payload = new byte[8];
                Buffer.BlockCopy(buf, fPrefixLen, payload, 0, 8);
                lastPayload = payload;

                // The read command is tested first, so a reply that echoes it returns even if it
                // also equals 0x00 or 0xFF.
                if (payload[0] == readCmd) return; // started
                if (payload[0] == expected || payload[0] == 0x00 || payload[0] == 0xFF)
                {
                    Thread.Sleep(20);
                    continue;
                }

                Thread.Sleep(5);
            }

            throw new InvalidOperationException(
                $"Failed to start {label} (0x{readCmd:X2}). Timed out.\n" +
                "Last payload: " + BitConverter.ToString(lastPayload ?? Array.Empty<byte>()) +
                " | raw: " + BitConverter.ToString(lastRaw ?? Array.Empty<byte>())
            );
        }
        #endregion

        #region Helpers
        // Send a 4-byte vendor OUTPUT report
        public void SendVendorReport4(byte b0, byte b1, byte b2, byte b3)
        {
            // Adds a report ID prefix only when the output length is exactly 65. With any other
            // length, the four bytes start at index 0, and the remainder of the buffer stays zero
            // either way.
            int outPrefixLen = _outputLen == 65 ? 1 : 0;
            if (_outputLen < outPrefixLen + 4)
                throw new InvalidOperationException("Output report too small for 4-byte vendor payload.");

            var buf = new byte[_outputLen];
            if (outPrefixLen == 1) buf[0] = 0x00;

            buf[outPrefixLen + 0] = b0;
            buf[outPrefixLen + 1] = b1;
            buf[outPrefixLen + 2] = b2;
            buf[outPrefixLen + 3] = b3;

            if (!HidInterop.WriteFile(_handle, buf, (uint)buf.Length, out uint written, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "WriteFile failed while sending vendor report.");

            if (written != (uint)buf.Length)
                throw new InvalidOperationException($"WriteFile wrote {written} bytes, expected {buf.Length}");

            // Short pause after every vendor report, so back-to-back calls are spaced by at least
            // 5 ms.
            Thread.Sleep(5);
        }

        //Clears leftover 0x0C or junk before writes
        private void DrainStaleFeatureReads(int count)
        {
            // Each reply and return value is discarded. With count 2, up to two pending feature
            // replies are consumed so the next poll does not match an older answer.
            for (int i = 0; i < count; i++)
            {
                var buf = new byte[_featureLen];
                // The array is already zeroed, so this line changes nothing. It uses the same
                // 8-versus-other prefix rule.
                if (_featureLen != 8) buf[0] = 0x00;
                HidInterop.HidD_GetFeature(_handle, buf, buf.Length);
                Thread.Sleep(2);
            }
        }

        // Busy-wait after writes: keep reading until not BUSY (0x0C) and not junk (00/FF)
        public void WaitUntilReady(int timeoutMs = 20000)
        {
            // Sends nothing and only reads. It returns on the first successful feature read whose
            // payload byte 0 is not 0x0C, 0x00 or 0xFF.
            int fPrefixLen = _featureLen == 8 ? 0 : 1;
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var buf = new byte[_featureLen];
                if (fPrefixLen == 1) buf[0] = 0x00;

                if (!HidInterop.HidD_GetFeature(_handle, buf, buf.Length))
                {
                    Thread.Sleep(15);
                    continue;
                }

                byte b0 = buf[fPrefixLen];
                if (b0 == 0x0C || b0 == 0x00 || b0 == 0xFF)
                {
                    Thread.Sleep(15);
                    continue;
                }

                return;
            }

            // The message names a profile write whatever operation preceded the call.
            throw new InvalidOperationException("Device stayed busy for too long after profile write.");
        }

        // Busy-wait that also nudges the device:
        // repeatedly does a "ping" feature command (0x82 -> GetCurrentProfile) until the device answers as ready
        public void WaitUntilReadyByPing(int timeoutMs = 20000)
        {
            // Each ping is a full SendFeatureCommand8 with its own 20-second limit and 400 ms
            // resends. One attempt can use the whole budget, so the total wait can exceed
            // timeoutMs by up to that limit.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // Ping request that gives a fast operating status back from the device
                    SendFeatureCommand8(0x82, 0, 0, 0, 0, 0, 0); // GetCurrentProfile
                    return; // device is ready
                }
                catch (InvalidOperationException)
                {
                    // Still busy (timeout or 0x0C/00/FF) -> wait and retry
                    Thread.Sleep(afterWriteDelayMs);
                }
                catch (Win32Exception)
                {
                    // Transient HID errors can happen briefly on some devices -> wait and retry
                    Thread.Sleep(afterWriteDelayMs);
                }
            }

            throw new InvalidOperationException("Device stayed busy for too long after profile write.");
        }
        /// <summary>
        /// The checksum is chosen so that all eight payload bytes sum to 0xFF modulo 256.
        /// payloadOffset skips the report ID byte when one is present.
        /// </summary>
        private static byte ComputeChecksum255(byte[] buffer, int payloadOffset)
        {
            // sum of first 7 bytes of the 8-byte payload
            // payload bytes: [0..6] = cmd + args, [7] = checksum
            int sum = 0;
            for (int i = 0; i < 7; i++)
                sum += buffer[payloadOffset + i];

            // Example: 0x82 with zero arguments sums to 130, and 255 - 130 = 125 (0x7D). For 0x8C,
            // profile 1 and 0x80, the sum is 269, its low byte is 13, and the checksum is 242
            // (0xF2).
            return (byte)((255 - (sum & 0xFF)) & 0xFF);
        }

        private static int BcdToInt(byte bcd)
        {
            // High nibble times ten plus low nibble: 0x25 gives 25. Nibbles above 9 are not
            // rejected, so 0x1A gives 20.
            return ((bcd >> 4) & 0x0F) * 10 + (bcd & 0x0F);
        }
        #endregion
    }
}
