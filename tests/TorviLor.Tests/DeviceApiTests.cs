/*
 * Drives RequestHandler's device endpoints over real HTTP on a loopback server. It checks the
 * effect on the device list, on ConfigHelper's stored entries and on a fresh DeviceWatcherService.
 * Each test gets its own server and client, built in the constructor and stopped in Dispose. The
 * devices and the configuration are shared, though, so tests that pair, reposition or switch
 * settings undo that at their end or in finally blocks. Pairing and unpairing finish
 * asynchronously, so results are polled with SpinWait for up to 5 s.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TorviLor.Bluetooth;
using TorviLor.Http;
using TorviLor.Utils;
using WebSocketSharp.Server;
using Xunit;
using Constants = TorviLor.Bluetooth.Constants;

namespace TorviLor.Tests
{
    public class DeviceApiTests : IDisposable
    {
        private readonly HttpServer _server;
        private readonly HttpClient _client;
        /// <summary>
        /// These come from the application context, and the asserts expect their Connected and
        /// Paired values to change after API calls, so they must be the same objects the handler
        /// acts on.
        /// </summary>
        private readonly TactosyDevice[] _devices = AppCtx.Get<DeviceWatcherService>().GetDevices();

        public DeviceApiTests()
        {
            // RequestHandler joins the server as StudioReceiver.StartServer does.
            _server = Loopback.StartServer(server => new RequestHandler(server));
            // A 5 s timeout makes a hung request fail the test instead of blocking it.
            _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_server.Port}"), Timeout = TimeSpan.FromSeconds(5) };
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Stop();
        }

        private Task<HttpResponseMessage> Get(string path) => _client.GetAsync(path);

        private Task<string> Text(string path) => _client.GetStringAsync(path);

        /// <summary>
        /// Single throws if no device or more than one device has the name, so a changed device
        /// list fails loudly.
        /// </summary>
        private TactosyDevice Device(string name) => _devices.Single(device => device.Name == name);

        [Fact]
        public async Task DevicesArePairedRememberedAndUnpaired()
        {
            var listed = JArray.Parse(await Text("/v1/api/devices"));
            // The list comes back in this fixed order. Each entry nests its device type as an
            // object with a Name.
            Assert.Equal(new[] { "Tactot_0001", "Tactosy_0002", "Tactosy_0003", "Tactal_0004" }, listed.Select(d => (string) d["Name"]));
            Assert.Equal("Tactosy", (string) listed[1]["DeviceType"]["Name"]);

            var vest = Device("Tactot_0001");
            var arm = Device("Tactosy_0002");
            await Get("/v1/api/pair?id=" + vest.Id);
            await Get("/v1/api/pair?id=" + arm.Id);
            // Pair returns before the connection is made, hence the polling.
            Assert.True(SpinWait.SpinUntil(() => vest.Connected == ConnectStatus.Connected && arm.Connected == ConnectStatus.Connected, 5000));
            // Pairing stores the device's position under DEVICE_TAG and its name under
            // DEVICE_NAME_TAG, both keyed by its id. A new ConfigHelper reads them back, so they
            // are persisted.
            Assert.Equal("Vest", new ConfigHelper().GetString(Constants.DEVICE_TAG, vest.Id.ToString()));
            Assert.Equal("Tactot_0001", new ConfigHelper().GetString(Constants.DEVICE_NAME_TAG, vest.Id.ToString()));
            Assert.Equal(new[] { "Tactot_0001", "Tactosy_0002" }, JArray.Parse(await Text("/v1/api/devices/paired")).Select(d => (string) d["Name"]));

            // the next start connects the remembered devices
            using (var next = new DeviceWatcherService())
            {
                // A second watcher connects both remembered devices with no pair call, at their
                // stored positions.
                Assert.True(SpinWait.SpinUntil(() => next.ConnectedCount == 2, 5000));
                Assert.Equal(new[] { Bhaptics.Tact.PositionType.Vest, Bhaptics.Tact.PositionType.ForearmL }, next.ConnectedPositions.OrderBy(p => p));
            }

            await Get("/v1/api/unpair?id=" + vest.Id);
            // Unpairing one device clears its stored entry and leaves the other device paired.
            Assert.True(SpinWait.SpinUntil(() => !vest.Paired && vest.Connected == ConnectStatus.Disconnected, 5000));
            Assert.Null(new ConfigHelper().GetString(Constants.DEVICE_TAG, vest.Id.ToString()));
            Assert.True(arm.Paired);

            await Get("/v1/api/unpairAll");
            Assert.True(SpinWait.SpinUntil(() => _devices.All(device => !device.Paired && device.Connected == ConnectStatus.Disconnected), 5000));
            Assert.Null(new ConfigHelper().GetString(Constants.DEVICE_TAG, arm.Id.ToString()));
        }

        [Fact]
        public async Task PositionCyclesThroughTheCandidatePositionsOfAPairedDevice()
        {
            var arm = Device("Tactosy_0003");
            // Asking for the position of an unpaired device is refused with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Get("/v1/api/position?id=" + arm.Id)).StatusCode);

            arm.Pair();
            try
            {
                // Each request moves the paired arm device to its next candidate position and
                // stores it: first ForearmR, then ForearmL.
                await Get("/v1/api/position?id=" + arm.Id);
                Assert.Equal(Bhaptics.Tact.PositionType.ForearmR, arm.PositionType);
                Assert.Equal("ForearmR", new ConfigHelper().GetString(Constants.DEVICE_TAG, arm.Id.ToString()));
                await Get("/v1/api/position?id=" + arm.Id);
                Assert.Equal(Bhaptics.Tact.PositionType.ForearmL, arm.PositionType);
            }
            finally
            {
                // Unpairing returns the shared device to its starting state even when an assert
                // fails.
                await arm.Unpair();
            }
        }

        [Fact]
        public async Task UnknownDevicesAndPathsAreRefused()
        {
            var ping = await Get("/v1/api/ping?id=1");
            // An id that matches no device gives 500 with the body "not found". A non-numeric id
            // also gives 500, while an unknown path gives 404.
            Assert.Equal(HttpStatusCode.InternalServerError, ping.StatusCode);
            Assert.Equal("not found", await ping.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.InternalServerError, (await Get("/v1/api/enable?id=x")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Get("/v1/api/nothing")).StatusCode);
        }

        [Fact]
        public async Task PageAndStableConnectionAreServedOnlyWithTheWebUiOn()
        {
            var page = await Get("/");
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Contains("/v1/api/devices", await page.Content.ReadAsStringAsync());

            // The switch is read before and after a toggle. The second toggle puts it back for
            // other tests.
            var before = await Text("/v1/api/stableConnection");
            await Get("/v1/api/toggleStableConnection");
            Assert.NotEqual(before, await Text("/v1/api/stableConnection"));
            await Get("/v1/api/toggleStableConnection");

            var config = AppCtx.Get<ConfigHelper>();
            // With the web UI flag off, both the page and the API answer 404. The flag is turned
            // back on in finally because the configuration is shared.
            config.SetBoolean(Constants.CONFIG_TAG, Constants.KeyIsEnableWebUi, false);
            try
            {
                Assert.Equal(HttpStatusCode.NotFound, (await Get("/")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await Get("/v1/api/devices")).StatusCode);
            }
            finally
            {
                config.SetBoolean(Constants.CONFIG_TAG, Constants.KeyIsEnableWebUi, true);
            }
        }
    }
}
