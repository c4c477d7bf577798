using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using TorviLor.Utils;
using TorviLor.WebSocket;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace TorviLor.Tests
{
    /// <summary>
    /// The "/feedbacks" path as StudioReceiver.StartServer sets it up, on a free loopback port.
    /// </summary>
    public class FeedbacksServiceTests : IDisposable
    {
        private readonly HttpServer _server;
        private readonly WebSocketSharp.WebSocket _client;
        private readonly BlockingCollection<Dictionary<string, string>> _received = new BlockingCollection<Dictionary<string, string>>();

        public FeedbacksServiceTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new HttpServer(IPAddress.Loopback, port);
            _server.AddWebSocketService<HapticFeedbackBehavior>("/feedbacks");
            _server.Start();
            _client = new WebSocketSharp.WebSocket($"ws://127.0.0.1:{port}/feedbacks");
            _client.OnMessage += (sender, e) => _received.Add(JsonConvert.DeserializeObject<Dictionary<string, string>>(e.Data));
            _client.Connect();
        }

        public void Dispose()
        {
            _client.Close();
            _server.Stop();
            AppCtx.Get<HapticFeedbackPlayer>().TurnOff();
        }

        private void Play(int intensity)
        {
            _client.Send("{\"Position\": \"ForearmL\", \"DotPoints\": [{\"Index\": 1, \"Intensity\": " + intensity + "}], \"DurationMillis\": 1000}");
        }

        private static bool Until(Func<bool> condition)
        {
            for (var i = 0; i < 40 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void FrameMessagesReachTheDeviceAndABadOneKeepsTheSession()
        {
            HapticFeedbackPlayerTests.WithDevice("Tactosy_0002", written =>
            {
                Play(70);
                Assert.True(Until(() => written().Any(values => values.Length == 20 && values[1] == 70)));
                _client.Send("{\"Position\": ");
                Play(40);
                Assert.True(Until(() => written().Any(values => values[1] == 40)));
                Assert.Equal(WebSocketState.Open, _client.ReadyState);
            });
        }

        [Fact]
        public void PlayedValuesArePushedBackToTheClient()
        {
            Play(70);
            while (_received.TryTake(out var message, 2000))
            {
                if (message["Position"] == "11")
                {
                    Assert.Equal(new[] { 0, 70, 0 }, JsonConvert.DeserializeObject<int[]>(message["Values"])[..3]);
                    return;
                }
            }
            Assert.Fail("nothing pushed back");
        }
    }
}
