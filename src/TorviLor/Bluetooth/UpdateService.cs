using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// A program version and its installer file, as the update server's manifest (version.json)
    /// gives them: {"version": "1.1.0", "fileName": "TorviLor-Setup-1.1.0.cmd"}.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string FileName { get; set; }

        public override string ToString()
        {
            return $"{Version} ({FileName})";
        }
    }

    /// <summary>
    /// Asks the update server for the newest version, downloads its installer and starts it.
    /// </summary>
    public class UpdateService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(UpdateService));
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private UpdateInfo _info;

        /// <summary>
        /// This program's version, e.g. "1.0.0".
        /// </summary>
        public UpdateInfo CurrentVersion { get; } = new UpdateInfo
        {
            Version = typeof(UpdateService).Assembly.GetName().Version.ToString(3)
        };

        /// <summary>
        /// The newest version the server names, asked once unless forced; null when the server
        /// cannot be reached or its answer cannot be read.
        /// </summary>
        public async Task<UpdateInfo> GetUpdateInfo(bool force)
        {
            if (_info != null && !force)
            {
                return _info;
            }

            try
            {
                var json = await Client.GetStringAsync(ServerFile("version.json"));
                _info = JsonConvert.DeserializeObject<UpdateInfo>(json);
            }
            catch (Exception e)
            {
                Logger.Error("GetUpdateInfo() " + e.Message);
                _info = null;
            }
            return _info;
        }

        /// <summary>
        /// True when the server names a version newer than this program's.
        /// </summary>
        public async Task<bool> IsUpdateNeeded()
        {
            var info = await GetUpdateInfo(false);
            return info != null
                   && Version.TryParse(info.Version, out var newest)
                   && Version.TryParse(CurrentVersion.Version, out var current)
                   && newest > current;
        }

        /// <summary>
        /// Streams the installer into the temporary folder, calling progress(total, received) after
        /// every block when the server gives the length, then complete(true, path), or
        /// complete(false, message) on failure.
        /// </summary>
        public async Task DownloadUpdate(UpdateInfo info, Action<long, long> progress, Action<bool, string> complete)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(info.FileName));
            try
            {
                using (var response = await Client.GetAsync(ServerFile(info.FileName), HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[8192];
                        long received = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            received += read;
                            if (total > 0)
                            {
                                progress(total, received);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("DownloadUpdate() " + e.Message, e);
                complete(false, e.Message);
                return;
            }
            complete(true, path);
        }

        /// <summary>
        /// Starts the downloaded installer and ends this program.
        /// </summary>
        public void Start(string path)
        {
            Logger.Warn("Start " + path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Utilities.RunOnUiThread(ShutdownApplication);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShutdownApplication()
        {
            System.Windows.Application.Current?.Shutdown();
        }

        private static string ServerFile(string name)
        {
            var server = AppCtx.Get<ConfigHelper>().GetString(Constants.CONFIG_TAG, Constants.KeyUpdateServerUrl, Constants.DefaultUpdateServerUrl);
            return server.TrimEnd('/') + "/" + name;
        }
    }

    /// <summary>
    /// The Windows this program supports: Windows 10 version 1703 (build 15063) or later.
    /// </summary>
    public static class UpdateConstants
    {
        private const int MinimumWindowsBuild = 15063;

        /// <summary>
        /// Appended to the main window's title: empty on a supported Windows.
        /// </summary>
        public static string SupportVersionStr => IsSupported() ? "" : " (unsupported Windows version)";

        /// <summary>
        /// False on older Windows and on any other system.
        /// </summary>
        public static bool IsSupported()
        {
            return OperatingSystem.IsWindowsVersionAtLeast(10, 0, MinimumWindowsBuild);
        }
    }
}
