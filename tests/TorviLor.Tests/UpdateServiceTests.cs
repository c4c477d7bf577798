/*
 * Tests UpdateService and one firmware download helper against an HttpListener on a loopback port
 * that serves the files of stubs/update-server by name. The constructor loads those files into a
 * dictionary, points the configured update server URL at the listener and starts a background
 * serve loop. Tests change what the server returns by replacing or adding dictionary entries.
 * Dispose closes the listener, which ends the loop, then restores the saved URL, or removes the
 * key if there was none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using Xunit;

namespace TorviLor.Tests
{
    /// <summary>
    /// UpdateService against a loopback listener serving the files of stubs/update-server.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private readonly UpdateService _service = AppCtx.Get<UpdateService>();
        private readonly ConfigHelper _config = AppCtx.Get<ConfigHelper>();
        private readonly string _savedUrl;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public UpdateServiceTests()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the test binary folder until a parent holds stubs/update-server. If
            // none does, GetDirectoryName eventually returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "update-server")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            foreach (var file in Directory.GetFiles(Path.Combine(dir, "stubs", "update-server")))
            {
                // Keyed by bare file name, to match the request path that Serve looks up without
                // its leading slash.
                _files[Path.GetFileName(file)] = File.ReadAllBytes(file);
            }

            // Saved before being overwritten so Dispose can put it back; null means the key was
            // absent.
            _savedUrl = _config.GetString(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl);
            // HttpListener prefixes must end in a slash, and the tests append file names straight
            // onto this URL.
            var url = $"http://127.0.0.1:{Loopback.FreePort()}/";
            _listener.Prefixes.Add(url);
            _listener.Start();
            _config.SetString(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl, url);
            // Not awaited; the loop runs until Dispose closes the listener.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener makes GetContextAsync throw, which is the loop's only
                    // exit.
                    return;
                }
                // For example, a request for /version.json looks up "version.json"; any unknown
                // name gets a 404 with an empty body.
                if (_files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                {
                    // Declaring the length lets the client know the total size, which the download
                    // test expects in every progress report.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            if (_savedUrl == null)
            {
                _config.Remove(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl);
            }
            else
            {
                _config.SetString(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl, _savedUrl);
            }
        }

        [Fact]
        public async Task GetUpdateInfoReadsTheManifestKeepsItUnlessForcedAndComparesVersions()
        {
            var info = await _service.GetUpdateInfo(true);
            Assert.Equal("1.1.0", info.Version);
            Assert.Equal("TorviLor-Setup-1.1.0.cmd", info.FileName);
            Assert.Equal("1.0.0", _service.CurrentVersion.Version);
            Assert.True(await _service.IsUpdateNeeded());

            // Serves a manifest whose version equals the current one. The unforced call must still
            // return the cached object, while the forced call picks up the new version, so no
            // update is needed.
            _files["version.json"] = Encoding.UTF8.GetBytes($"{{\"version\": \"{_service.CurrentVersion.Version}\", \"fileName\": \"x\"}}");
            Assert.Same(info, await _service.GetUpdateInfo(false));
            Assert.Equal(_service.CurrentVersion.Version, (await _service.GetUpdateInfo(true)).Version);
            Assert.False(await _service.IsUpdateNeeded());
        }

        [Fact]
        public async Task DownloadUpdateStreamsTheInstallerWithProgressAndReportsAMissingFile()
        {
            var info = await _service.GetUpdateInfo(true);
            // 100000 seeded random bytes, enough to arrive in more than one progress report.
            var body = new byte[100000];
            new Random(1).NextBytes(body);
            _files[info.FileName] = body;
            var progress = new List<(long Total, long Received)>();
            var result = (Status: false, Path: "");

            await _service.DownloadUpdate(info, (total, received) => progress.Add((total, received)), (status, path) => result = (status, path));
            Assert.True(result.Status, result.Path);
            Assert.Equal(body, File.ReadAllBytes(result.Path));
            File.Delete(result.Path);
            Assert.True(progress.Count > 1);
            Assert.All(progress, p => Assert.Equal(body.Length, p.Total));
            // Pairs each report with the next one to check that the received count rises strictly.
            Assert.All(progress.Zip(progress.Skip(1)), p => Assert.True(p.Second.Received > p.First.Received));
            Assert.Equal(body.Length, progress.Last().Received);

            await _service.DownloadUpdate(new UpdateInfo { FileName = "missing.cmd" }, (total, received) => { }, (status, path) => result = (status, path));
            Assert.False(result.Status);

            // the firmware download reports the same missing file and writes nothing
            var firmware = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            // Unlike DownloadUpdate, which reports failure through its callback, this helper
            // throws on the 404 and leaves no file behind.
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() =>
                TorviLor.Dfu.FrimwareDownloadUtils.DownloadAsyncFile(_config.GetString(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl) + "missing.zip", firmware));
            Assert.False(File.Exists(firmware));
        }

        [Fact]
        public async Task AnUnreachableServerGivesNoInfoAndNoUpdate()
        {
            // A fresh free port with no listener on it, so every request fails to connect.
            _config.SetString(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl, $"http://127.0.0.1:{Loopback.FreePort()}/");

            Assert.Null(await _service.GetUpdateInfo(true));
            Assert.False(await _service.IsUpdateNeeded());
        }
    }
}
