/*
 * Hosts one HTTP server on port 15881 that serves three WebSocket paths, each with its own
 * behavior class. It also pushes audio-to-haptic status and config to clients of
 * /v2/audio_to_haptic. StartServer must run first. Until then, and again after Dispose sets the
 * server to null, both send methods return at once, and ActiveCountChanged fails into its catch
 * and only logs. The /v2/feedbacks handler calls ActiveCountChanged on each open and close, and
 * ClientConnectionChanged is raised after the stored count is set.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using TorviLor.Http;
using TorviLor.Utils;
using TorviLor.Windows;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TorviLor.WebSocket
{
    public class StudioReceiver : IDisposable
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(StudioReceiver));
        private HttpServer _webSocketServer;
        public event Action ClientConnectionChanged;

        public int ActiveSessionCount { get; private set;  }

        public void RaiseClientConnectionChanged()
        {
            ClientConnectionChanged?.Invoke();
        }

        private static int DefaultPort = 15881;

        public void StartServer()
        {
            if (!Utilities.PortAvailable(DefaultPort))
            {
                _logger.Error(string.Format("Port Not Available({0})", DefaultPort));
                WindowMain.Main?.Notify(TorviLor.Properties.Resources.NotificationAnotherPlayer, MessageType.Error);
            }

            // A RequestHandler is built with the server and not kept here. The port check above
            // only logs and notifies, and the server is created either way.
            var httpsv = new HttpServer(DefaultPort);
            new RequestHandler (httpsv);
            
            httpsv.AddWebSocketService<HapticFeedbackBehavior>("/feedbacks");
            httpsv.AddWebSocketService<PlayerServerBehavior>("/v2/feedbacks");
            httpsv.AddWebSocketService<AudioTest.DynamicConfig.ConfigMessageHandler>("/v2/audio_to_haptic");
            // Setting KeepClean to false turns off websocket-sharp's periodic sweep of inactive
            // sessions, which leaves idle closing to the behaviors' own timers.
            httpsv.KeepClean = false;
            httpsv.Start();
            if (httpsv.IsListening) {
                _logger.Error(string.Format("Listening on port {0}, and providing WebSocket services:", httpsv.Port));
            }

            _webSocketServer = httpsv;
        }

        public void SendStatus(AudioTest.Model.Status status)
        {
            if (_webSocketServer == null) return;
            
            try
            {
                var msg = JsonConvert.SerializeObject(status, AudioTest.Utils.JsonSupport.SerializerSettings);
                // The status is serialized first and carried as a JSON string inside
                // MessageFormat, so clients must parse the Message field a second time.
                // SendAudioToHapticConfig builds its message the same way.
                var response = JsonConvert.SerializeObject(new AudioTest.Model.MessageFormat()
                {
                    MessageType = AudioTest.Model.MessageType.Status,
                    Message =  msg
                }, AudioTest.Utils.JsonSupport.SerializerSettings);
                // BroadcastAsync is given an empty completion callback, so send results aren't
                // observed. Only errors thrown while building or starting the broadcast reach the
                // catch.
                _webSocketServer?.WebSocketServices["/v2/audio_to_haptic"].Sessions.BroadcastAsync(response, () => { });
            }
            catch (Exception exception)
            {
                _logger.Error("SendStatus () " + exception.Message, exception);
            }
        }

        public void SendAudioToHapticConfig(AudioTest.Config config)
        {
            if (_webSocketServer == null) return;

            try
            {
                var msg = JsonConvert.SerializeObject(config, AudioTest.Utils.JsonSupport.SerializerSettings);
                var response = JsonConvert.SerializeObject(new AudioTest.Model.MessageFormat()
                {
                    MessageType = AudioTest.Model.MessageType.Config,
                    Message =  msg
                }, AudioTest.Utils.JsonSupport.SerializerSettings);
                _webSocketServer?.WebSocketServices["/v2/audio_to_haptic"].Sessions.BroadcastAsync(response, () => { });
            }
            catch (Exception exception)
            {
                _logger.Error("SendAudioToHapticConfig () " + exception.Message, exception);
            }
        }

        public void ActiveCountChanged()
        {
            try
            {
                // Only sessions on /v2/feedbacks are counted, so clients of the other two paths
                // don't change ActiveSessionCount.
                ActiveSessionCount = _webSocketServer.WebSocketServices["/v2/feedbacks"].Sessions.ActiveIDs.Count();
                RaiseClientConnectionChanged();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message ?? "", e);
            }
        }

        public void Dispose()
        {
            _logger.Info("Dispose()");
            try
            {
                _webSocketServer?.Stop();
                _webSocketServer = null;
            }
            catch (Exception e)
            {
                _logger.Error("OnDestroy(), " + e.Message, e);
            }
        }
    }
}
