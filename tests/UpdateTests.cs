/*
 * Runs UpdateService against a small HTTP server on a free loopback port, serving files kept in a
 * dictionary. xUnit builds a new instance for each test. Each test therefore gets its own server
 * with the installer published, the update address setting pointed at that server, and the skipped
 * version cleared. Publish writes the manifest that the next check will fetch, and Dispose closes
 * the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyveTix.Infrastructure;
using SyveTix.Infrastructure.Update;
using Xunit;

namespace SyveTix.Tests
{
    /// <summary>
    /// UpdateService against an HTTP server on 127.0.0.1, with the updateUrl setting pointing at
    /// it. The program's own update address is never called.
    /// </summary>
    public sealed class UpdateTests : IDisposable
    {
        private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly string _root;

        public UpdateTests()
        {
            _root = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(_root);
            _listener.Start();
            Task.Run(ServeAsync);
            _files["setup.exe"] = Installer;
            AppSettingsStore.Set(UpdateService.KeyUpdateUrl, _root + "update.json");
            AppSettingsStore.Set(UpdateService.KeySkippedVersion, "");
        }

        public void Dispose() => _listener.Close();

        private static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, read back from LocalEndpoint. The
            // probe is stopped so the listener, or the unreachable-server test, can use that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop quietly.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The path without its leading slash is the dictionary key; any other name gets a
                // 404.
                string name = context.Request.Url.AbsolutePath.TrimStart('/');
                if (_files.TryGetValue(name, out byte[] body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Lower-case hex SHA-256, the form the manifest carries.
        /// </summary>
        private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>
        /// By default the manifest points at the local installer with its true hash and size, so
        /// only the fields a test overrides can be wrong.
        /// </summary>
        private void Publish(string version, bool mandatory = false, string url = null, string sha256 = null)
        {
            string json = "{\"version\":\"" + version + "\",\"releaseDate\":\"2026-12-01\"," +
                          "\"url\":\"" + (url ?? _root + "setup.exe") + "\",\"sha256\":\"" + (sha256 ?? Sha256(Installer)) + "\"," +
                          "\"size\":" + Installer.Length + ",\"mandatory\":" + (mandatory ? "true" : "false") + "," +
                          "\"notes\":{\"en\":\"Fixes\",\"fr\":\"Corrections\"}}";
            _files["update.json"] = Encoding.UTF8.GetBytes(json);
        }

        [Fact]
        public async Task ANewerVersionIsOfferedAndAnEqualOneIsNot()
        {
            Assert.Equal(new Version(1, 0, 0, 0), UpdateService.CurrentVersion);
            var service = new UpdateService();

            Publish("1.0.1.0");
            var manifest = await service.CheckAsync();
            Assert.Equal("1.0.1.0", manifest.Version);
            Assert.Equal("Fixes", manifest.Notes.En);

            Publish("1.0.0.0");
            Assert.Null(await service.CheckAsync());
            // An equal version returns null without counting as a failure.
            Assert.Equal(UpdateFailure.None, service.LastFailure);
        }

        [Fact]
        public async Task ASkippedVersionIsOfferedOnlyWhenMandatoryOrAskedFor()
        {
            var service = new UpdateService();
            UpdateService.SkipVersion("2.0.0.0");

            Publish("2.0.0.0");
            Assert.Null(await service.CheckAsync());
            // The skip holds for a normal check, ignoreSkipped bypasses it, and a mandatory
            // release is offered regardless.
            Assert.NotNull(await service.CheckAsync(ignoreSkipped: true));

            Publish("2.0.0.0", mandatory: true);
            Assert.NotNull(await service.CheckAsync());
        }

        /// <summary>
        /// Each row spoils one manifest field: a version that does not parse, a download url other
        /// than the local server's, or a sha256 that does not match the installer.
        /// </summary>
        [Theory]
        [InlineData("not-a-version", null, null)]
        [InlineData("3.0.0.0", "http://downloads.example/setup.exe", null)]
        [InlineData("3.0.0.0", null, "abc123")]
        public async Task ABadManifestIsReported(string version, string url, string sha256)
        {
            var service = new UpdateService();
            Publish(version, url: url, sha256: sha256);

            Assert.Null(await service.CheckAsync());
            Assert.Equal(UpdateFailure.BadManifest, service.LastFailure);
        }

        [Fact]
        public async Task AnUnreachableServerIsANetworkFailure()
        {
            // A port just probed free has nothing listening, so the request fails to connect.
            AppSettingsStore.Set(UpdateService.KeyUpdateUrl, "http://127.0.0.1:" + FreePort() + "/update.json");
            var service = new UpdateService();

            Assert.Null(await service.CheckAsync());
            Assert.Equal(UpdateFailure.Network, service.LastFailure);
        }

        [Fact]
        public async Task ADownloadIsKeptOnlyWhenItsHashMatches()
        {
            var service = new UpdateService();
            Publish("4.0.0.0");
            var manifest = await service.CheckAsync();

            // No progress callback is given; the saved file's name ends with the version and
            // Setup.exe.
            string path = await service.DownloadAsync(manifest, null, CancellationToken.None);
            Assert.Equal(Installer, File.ReadAllBytes(path));
            Assert.EndsWith("CyriTra-4.0.0.0-Setup.exe", path);

            manifest.Sha256 = Sha256(Encoding.ASCII.GetBytes("something else"));
            Assert.Null(await service.DownloadAsync(manifest, null, CancellationToken.None));
            Assert.Equal(UpdateFailure.HashMismatch, service.LastFailure);
            // The second download goes to the same file name, so the file's absence shows that a
            // mismatched download is deleted rather than kept.
            Assert.False(File.Exists(path));
        }
    }
}
