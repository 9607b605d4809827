using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SyveTix.Infrastructure.Update
{
    /*
    Downloads and checks for updates:

    1. Read update.json.
    2. Compare versions.
    3. Download the installer.
    4. Check SHA-256.
    5. Check Authenticode when the app is signed.
    6. Launch the installer silently.

    If the hash or signature does not match, the installer is deleted and the current
    version keeps running.
    */
    public sealed class UpdateService
    {
        public const string DefaultManifestUrl = "https://updates.example/hub/update.json";

        public const string KeySkippedVersion = "skippedUpdate";
        public const string KeyUpdateUrl = "updateUrl";

        /// <summary>The manifest URL, overridable through the updateUrl setting.</summary>
        public static string ManifestUrl
        {
            get
            {
                // Get treats an empty stored value as missing, so a blank override falls back to
                // DefaultManifestUrl.
                return AppSettingsStore.Get(KeyUpdateUrl, DefaultManifestUrl);
            }
        }

        public static Version CurrentVersion
        {
            // Compared against the manifest using the four-part assembly version.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static string CurrentExePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>
        /// True once the running binary carries an Authenticode signature. Until then
        /// the SHA-256 from update.json is the only integrity check - and it rides the
        /// SAME connection as the installer, so it is NOT a defence against a
        /// man-in-the-middle; it only guards against a corrupt or truncated download.
        /// </summary>
        public static bool IsTrustAnchored
        {
            get
            {
                // Decided from the running exe alone. The installer's signature is checked only
                // when this is true.
                return Authenticode.GetSignerSubject(CurrentExePath) != null;
            }
        }

        public UpdateFailure LastFailure { get; private set; }
        public string LastFailureDetail { get; private set; }

        /// <summary>
        /// Checks whether an update is available. Returns null when there is no usable
        /// update OR the check could not run - the caller tells those apart via
        /// LastFailure, which stays None when the app is simply up to date.
        /// </summary>
        public async Task<UpdateManifest> CheckAsync(bool ignoreSkipped = false)
        {
            // Reset first so a failure left over from an earlier call is never reported for this
            // one.
            LastFailure = UpdateFailure.None;
            LastFailureDetail = null;

            string url = ManifestUrl;
            // A URL still holding the REPLACE-ME marker counts as not configured, so no request is
            // made.
            if (string.IsNullOrWhiteSpace(url) || url.Contains("REPLACE-ME"))
            {
                LastFailure = UpdateFailure.BadManifest;
                LastFailureDetail = "update URL is not configured";
                return null;
            }

            byte[] body;
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // When this timeout expires, HttpClient throws a TaskCanceledException, which
                    // is caught below and reported as Network.
                    http.Timeout = TimeSpan.FromSeconds(15);
                    // A cached copy of the manifest would hide a new version.
                    http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    // After ConfigureAwait(false) the rest of this method may run on a pool
                    // thread, so it must not touch UI objects.
                    body = await http.GetByteArrayAsync(url).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                LastFailure = UpdateFailure.Network;
                LastFailureDetail = e.Message;
                return null;
            }

            UpdateManifest manifest;
            try
            {
                manifest = UpdateManifest.Parse(body);
            }
            catch (Exception e)
            {
                LastFailure = UpdateFailure.BadManifest;
                LastFailureDetail = e.Message;
                return null;
            }

            if (manifest.ParsedVersion <= CurrentVersion)
            {
                return null;
            }

            // An optional release the user already waved off is not re-proposed on every
            // launch. Mandatory always wins, regardless of a stale "skip".
            if (!ignoreSkipped && !manifest.Mandatory)
            {
                string skipped = AppSettingsStore.Get(KeySkippedVersion, null);
                if (!string.IsNullOrEmpty(skipped) && skipped == manifest.Version)
                {
                    return null;
                }
            }

            return manifest;
        }

        private static string DownloadDir
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenriTia", "updates");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Downloads the installer, hash-checks it, and - when the app is signed -
        /// signature-checks it. Returns the local path on success, otherwise
        /// null with LastFailure set and the partial file removed.
        /// </summary>
        public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken token)
        {
            LastFailure = UpdateFailure.None;
            LastFailureDetail = null;

            // One file per version. FileMode.Create below overwrites any earlier copy of the same
            // version.
            string target = Path.Combine(DownloadDir, "CyriTra-" + manifest.Version + "-Setup.exe");

            try
            {
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(10);

                    using (HttpResponseMessage response = await http
                        .GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, token)
                        .ConfigureAwait(false))
                    {
                        // A non-2xx status throws HttpRequestException, which is reported as
                        // Network.
                        response.EnsureSuccessStatusCode();

                        // The progress total prefers the server's length, then the manifest's. If
                        // both are 0, no progress is reported. For example, 4,000,000 of
                        // 12,000,000 bytes reports 0.333.
                        long total = response.Content.Headers.ContentLength ?? manifest.Size;

                        using (Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream dst = new FileStream(
                            target, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // 81920 is Stream.CopyTo's default chunk size, which keeps the buffer
                            // off the large object heap.
                            byte[] buffer = new byte[81920];
                            long done = 0;
                            int read;
                            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                            {
                                await dst.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                done += read;
                                if (progress != null && total > 0)
                                {
                                    // May run on a pool thread. A Progress<double> created on the
                                    // UI thread posts the value back there.
                                    progress.Report((double)done / total);
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the partial file is removed and the exception is rethrown, so
                // callers see a cancellation rather than a null with LastFailure set.
                TryDelete(target);
                throw;
            }
            catch (Exception e)
            {
                LastFailure = UpdateFailure.Network;
                LastFailureDetail = e.Message;
                TryDelete(target);
                return null;
            }

            // Runs after the file stream has been disposed, so the hash covers every byte written.
            if (!Verify(target, manifest))
            {
                TryDelete(target);
                return null;
            }
            return target;
        }

        private bool Verify(string path, UpdateManifest manifest)
        {
            string actual = Sha256OfFile(path);
            string expected = manifest.Sha256.Trim();

            // Sha256OfFile emits lowercase hex, and the manifest may use either case.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                LastFailure = UpdateFailure.HashMismatch;
                LastFailureDetail = "expected " + manifest.Sha256 + ", got " + actual;
                return false;
            }

            // Once the running binary is signed, the installer has to carry a valid
            // Authenticode signature AND be signed by the same publisher as the running
            // binary. An unsigned running binary accepts an unsigned installer.
            if (IsTrustAnchored)
            {
                int trustStatus;
                if (!Authenticode.IsSignatureValid(path, out trustStatus))
                {
                    LastFailure = UpdateFailure.UntrustedSignature;
                    LastFailureDetail = "WinVerifyTrust returned 0x" + trustStatus.ToString("X8");
                    return false;
                }

                // Publishers are compared by subject text alone. A null signer never equals the
                // current exe's subject here, because IsTrustAnchored required that subject to be
                // non-null.
                string expectedSigner = Authenticode.GetSignerSubject(CurrentExePath);
                string signer = Authenticode.GetSignerSubject(path);
                if (!string.Equals(expectedSigner, signer, StringComparison.OrdinalIgnoreCase))
                {
                    LastFailure = UpdateFailure.WrongSigner;
                    LastFailureDetail = "signed by " + (signer ?? "nobody");
                    return false;
                }
            }

            return true;
        }

        public static string Sha256OfFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Closes the app and starts the installer SILENTLY. Past this point there is
        /// no way back, so it only runs after the file has been verified.
        /// </summary>
        public bool LaunchAndExit(string installerPath)
        {
            LastFailure = UpdateFailure.None;

            Application app = Application.Current;
            Window main = app == null ? null : app.MainWindow;

            bool mainWasShown = false;
            if (main != null)
            {
                main.Close();
                // Close() can be cancelled: if the window is still up, don't launch.
                if (main.IsVisible)
                {
                    LastFailure = UpdateFailure.LaunchCancelled;
                    return false;
                }
                // Closing the main window is left to end the app, so Shutdown is skipped below.
                mainWasShown = true;
            }

            try
            {
                // UseShellExecute lets Windows show the elevation prompt for an installer that
                // needs admin rights. Without it, starting the process would fail.
                ProcessStartInfo psi = new ProcessStartInfo(installerPath)
                {
                    Arguments = "/SILENT /NORESTART /CLOSEAPPLICATIONS",
                    UseShellExecute = true,
                };
                Process.Start(psi);
            }
            catch (Exception e)
            {
                // The main window may already be closed at this point. The caller gets false with
                // Unknown.
                LastFailure = UpdateFailure.Unknown;
                LastFailureDetail = e.Message;
                return false;
            }

            // Without a main window nothing was closed above, so shut the application
            // down explicitly.
            if (!mainWasShown && app != null)
            {
                app.Shutdown();
            }
            return true;
        }

        public static void SkipVersion(string version)
        {
            // Null is stored as empty, which Get reads as "no skipped version".
            AppSettingsStore.Set(KeySkippedVersion, version ?? string.Empty);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Leaving an unverified installer behind is harmless: nothing launches it
                // and the next download overwrites it.
            }
        }
    }
}
