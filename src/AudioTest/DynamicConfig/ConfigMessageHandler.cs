/*
 * Sends the player's current config to each WebSocket client as soon as it connects, and accepts
 * replacement configs from clients. An incoming message is first parsed as an envelope. Only
 * Config-type envelopes are parsed further into a config, which is echoed back to the sender and
 * then installed on the player. Any parse, send or install error is logged, and the connection
 * stays open.
 */
using AudioTest.Utils;
using TorviLor.Audio;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AudioTest.DynamicConfig
{
    public class ConfigMessageHandler : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            base.OnOpen();
            SendConfig(AppCtx.Get<AudioToHapticPlayer>().Configs.Config);
        }
        protected override void OnMessage(MessageEventArgs e)
        {

            string str = e.Data;
            try
            {
                var message = FileUtils.LoadMessage(str);
                if (message.MessageType == Model.MessageType.Config)
                {
                    var config = FileUtils.LoadConfigs(message.Message);
                    // The parsed config is echoed back before it is installed, so if sending
                    // throws, the catch below runs and the player keeps its old config.
                    SendConfig(config);

                    AppCtx.Get<AudioToHapticPlayer>().Configs.Config = config;
                }
            } catch (Exception ex) {
                Logger.Error(ex.Message ?? "", ex);
            }
        }

        void SendConfig(Config config)
        {
            var configString = JsonConvert.SerializeObject(config, JsonSupport.SerializerSettings);
            var message = new Model.MessageFormat { MessageType = Model.MessageType.Config, Message = configString };
            // The config is serialized to JSON and then nested as a string inside the envelope, so
            // the receiver has to parse twice.
            var messageString = JsonConvert.SerializeObject(message, JsonSupport.SerializerSettings);

            Send(messageString);
        }
        static readonly ILog Logger = LogManager.GetLogger(typeof(ConfigMessageHandler));
    }
}
