using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SyveTix.Infrastructure.Update
{
    /// <summary>
    /// Checks the Authenticode signature on a downloaded installer and reads the
    /// subject of its signing certificate.
    /// </summary>
    internal static class Authenticode
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>
        /// Field order and types must match the native struct. cbStruct is filled from
        /// Marshal.SizeOf so the callee can tell which layout it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Same layout rule. The trailing fields count toward the cbStruct size passed to the
        /// callee.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns 0 only when the signature verifies under the given action. Any other value is a
        /// failure code, which is passed back through status.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action,
            IntPtr pWVTData);

        /// <summary>
        /// Chain check through wintrust, without revocation checking. Returns true only
        /// for a valid, trusted Authenticode signature.
        /// </summary>
        public static bool IsSignatureValid(string path, out int status)
        {
            // A non-zero, failing status is the safe default, so a marshalling
            // wobble can never be mistaken for "valid".
            status = unchecked((int)0x80004005);

            var fileInfo = new WINTRUST_FILE_INFO
            {
                pcwszFilePath = path,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero,
            };
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

            // WINTRUST_DATA points at this memory, so it must stay allocated across both calls. It
            // is freed in finally.
            IntPtr pFileInfo = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
            IntPtr pWVTData = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    // Offline: never touch the network. The manifest SHA-256 gate already
                    // pinned the exact bytes we will run, so a CRL or OCSP round trip
                    // would only risk a hang on a machine with no route out.
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = 0,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero,
                };
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));

                // If this allocation throws, pWVTData stays Zero, and finally frees only
                // pFileInfo.
                pWVTData = Marshal.AllocHGlobal((int)data.cbStruct);
                Marshal.StructureToPtr(data, pWVTData, false);

                status = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWVTData);

                // Close the state it opened, or it leaks for the life of the process.
                WINTRUST_DATA closing = (WINTRUST_DATA)Marshal.PtrToStructure(pWVTData, typeof(WINTRUST_DATA));
                // The struct is read back because the verify call filled in hWVTStateData, and the
                // close call needs that handle.
                closing.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(closing, pWVTData, false);
                // The close call's return value is ignored. Only the verify status decides the
                // result.
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWVTData);

                return status == 0;
            }
            catch (DllNotFoundException)
            {
                // status keeps its failing default, so the caller logs a non-zero code.
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            finally
            {
                if (pWVTData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pWVTData);
                }
                Marshal.FreeHGlobal(pFileInfo);
            }
        }

        /// <summary>Subject of the embedded signing certificate, no chain validation.</summary>
        public static string GetSignerSubject(string path)
        {
            try
            {
                // Throws for a file with no embedded signature. That case becomes null here, which
                // callers read as "unsigned".
                X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                return cert == null ? null : cert.Subject;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
