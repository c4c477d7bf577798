/*
 * Runs the audio-to-haptic config websocket service on a loopback server and checks the exchange
 * end to end. On open the client must receive the player's current config. A Status message gets
 * no answer, while a posted Config is echoed back and then becomes the player's config. The
 * finally block closes the client, stops the server and puts the saved config back.
 */
using System.Collections.Concurrent;
using System.Threading;
using AudioTest;
using AudioTest.DynamicConfig;
using AudioTest.Model;
using AudioTest.Utils;
using Newtonsoft.Json;
using TorviLor.Audio;
using TorviLor.Utils;
using WebSocketSharp.Server;
using Xunit;

namespace TorviLor.Tests
{
    public class AudioConfigServiceTests
    {
        [Fact]
        public void PresetIsSentOnOpenAndAPostedConfigIsEchoedAndApplied()
        {
            var player = AppCtx.Get<AudioToHapticPlayer>();
            // The config from before the test is kept so that the finally block can restore it
            // after the posted one has replaced it.
            var saved = player.Configs.Config;
            var server = Loopback.StartServer(httpServer => httpServer.AddWebSocketService<ConfigMessageHandler>("/v2/audio_to_haptic"));
            var client = new Loopback.Client(server, "/v2/audio_to_haptic");
            try
            {
                // Next waits at most 5 s, so this fails if no Config message with the current name
                // arrives first after opening.
                Assert.Equal(saved.Name, Next(client.Received).Name);

                client.Send(Message(MessageType.Status, @"{""name"": ""Status"", ""settings"": []}"));
                client.Send(Message(MessageType.Config, @"{""name"": ""Posted"", ""settings"": []}"));

                // Messages are handled in order: the first answer is the echo, so Status got none.
                Assert.Equal("Posted", Next(client.Received).Name);
                // The new config is polled for up to 5 s instead of read once, so the check does
                // not depend on whether it lands before or after the echo.
                Assert.True(SpinWait.SpinUntil(() => player.Configs.Config.Name == "Posted", 5000));
            }
            finally
            {
                client.Dispose();
                server.Stop();
                player.Configs.Config = saved;
            }
        }

        private static string Message(MessageType type, string message)
        {
            // The config JSON is a string inside the outer MessageFormat object, so it ends up
            // encoded twice, once by hand and once here.
            return JsonConvert.SerializeObject(new MessageFormat { MessageType = type, Message = message }, JsonSupport.SerializerSettings);
        }

        private static Config Next(BlockingCollection<string> received)
        {
            // TryTake gives up after 5000 ms, so a missing answer fails the test instead of
            // hanging it.
            Assert.True(received.TryTake(out var data, 5000));
            var message = FileUtils.LoadMessage(data);
            Assert.Equal(MessageType.Config, message.MessageType);
            return FileUtils.LoadConfigs(message.Message);
        }
    }
}
