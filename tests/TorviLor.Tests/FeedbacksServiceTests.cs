/*
 * Sends haptic frame messages as JSON over a WebSocket to the "/feedbacks" service. It checks that
 * they reach a paired device, that a malformed message leaves the session open, and that played
 * values are pushed back to the client. Dispose also turns the shared player off, so a 1000 ms
 * frame does not carry into the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using TorviLor.Utils;
using TorviLor.WebSocket;
using WebSocketSharp.Server;
using Xunit;

namespace TorviLor.Tests
{
    /// <summary>
    /// The "/feedbacks" path as StudioReceiver.StartServer sets it up, on a free loopback port.
    /// </summary>
    public class FeedbacksServiceTests : IDisposable
    {
        private readonly HttpServer _server = Loopback.StartServer(server => server.AddWebSocketService<HapticFeedbackBehavior>("/feedbacks"));
        private readonly Loopback.Client _client;

        public FeedbacksServiceTests()
        {
            _client = new Loopback.Client(_server, "/feedbacks");
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Stop();
            AppCtx.Get<HapticFeedbackPlayer>().TurnOff();
        }

        private void Play(int intensity)
        {
            // Dot index 1 on ForearmL at the given intensity for 1000 ms, which is why the device
            // write is checked for that intensity at byte 1.
            _client.Send("{\"Position\": \"ForearmL\", \"DotPoints\": [{\"Index\": 1, \"Intensity\": " + intensity + "}], \"DurationMillis\": 1000}");
        }

        [Fact]
        public void FrameMessagesReachTheDeviceAndABadOneKeepsTheSession()
        {
            HapticFeedbackPlayerTests.WithDevice("Tactosy_0002", written =>
            {
                Play(70);
                Assert.True(SpinWait.SpinUntil(() => written().Any(values => values.Length == 20 && values[1] == 70), 2000));
                // Truncated JSON. The next Play must still reach the device, and the socket must
                // stay open.
                _client.Send("{\"Position\": ");
                Play(40);
                Assert.True(SpinWait.SpinUntil(() => written().Any(values => values[1] == 40), 2000));
                Assert.Equal(System.Net.WebSockets.WebSocketState.Open, _client.State);
            });
        }

        [Fact]
        public void PlayedValuesArePushedBackToTheClient()
        {
            Play(70);
            // Each wait lasts up to 2 s. Messages for other positions or values are skipped until
            // one matches or the wait times out.
            while (_client.Received.TryTake(out var data, 2000))
            {
                var message = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
                if (message["Position"] == "11" && JsonConvert.DeserializeObject<int[]>(message["Values"])[1] == 70)
                {
                    // Values arrive as a JSON array inside a string field, hence the second
                    // deserialization.
                    Assert.Equal(new[] { 0, 70, 0 }, JsonConvert.DeserializeObject<int[]>(message["Values"])[..3]);
                    return;
                }
            }
            Assert.Fail("nothing pushed back");
        }
    }
}
