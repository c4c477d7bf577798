/*
 * Runs a WebSocket session that turns fixed-size binary messages into haptic feedback and reports
 * device status back to the client. When a session opens, a five-second timer starts sending a
 * JSON object with the number of connected devices from the device watcher. Each 22-byte message
 * is split into a mode byte, a position byte and a payload. These are wrapped in a
 * RegacyHapticFeedback and queued on the shared player. Closing the session stops the timer and
 * queues a turn-off on the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bhaptics.Tact;
using TorviLor.Bluetooth;
using TorviLor.Support;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TorviLor.WebSocket
{
    internal class BytesBehavior : WebSocketBehavior
    {
        private bool _isConnected;
        private static int ByteLength = 22;

        private readonly DeviceWatcherService _deviceWatcherService;
        private readonly HapticFeedbackPlayer _hapticFeedbackPlayer;
        private readonly ILog _logger = LogManager.GetLogger(typeof(HapticFeedbackBehavior));
        /// <summary>
        /// The interval is 5000 ms, and the timer only starts in OnOpen.
        /// </summary>
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(5000);

        public BytesBehavior()
        {
            _deviceWatcherService = AppCtx.Get<DeviceWatcherService>();
            _hapticFeedbackPlayer = AppCtx.Get<HapticFeedbackPlayer>();
        }

        protected override void OnOpen()
        {
            _logger.Warn($"Connection Open {ID}");
            
            _timer.Elapsed += Timer_Elapsed;
            _timer.Start();
            _isConnected = true;
            
            
            base.OnOpen();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed is raised on a pool thread, so this flag stops a tick that arrives after
            // OnClose from sending on a closed session.
            if (!_isConnected)
            {
                return;
            }
            
            _logger.Debug($"Timer_Elapsed {ID}");
            var connectedDevices = 0;
            var devices = _deviceWatcherService.GetDevices();
            foreach (var tactosyDevice in devices)
            {
                if (tactosyDevice.Connected == ConnectStatus.Connected)
                {
                    connectedDevices ++;
                }
            }

            // For example, two devices reporting Connected produce {"connected":2}.
            var result =
                new Dictionary<string, int>()
                {
                    ["connected"] = connectedDevices
                };
            
            Send(JsonConvert.SerializeObject(result));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            try
            {
                _isConnected = false;
                
                _timer.Stop();
                _logger.Warn($"Connection Closed({ID}) {e.Reason}");
                
                // Queues a turn-off so the player is told to stop once this client is gone.
                _hapticFeedbackPlayer.QueueTurnOff();
                base.OnClose(e);
            }
            catch (Exception ex)
            {
                _logger.Error("OnClose() : " + ex.Message, ex);
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var msg = e.RawData;

            // Any frame that is not exactly 22 bytes long, such as a 21-byte frame, is dropped
            // without logging.
            if (msg.Length != ByteLength)
            {
                return;
            }

            try
            {
                // The payload comes after the two header bytes: byte 0 holds the mode and byte 1
                // holds the position.
                var data = CommonUtils.SubArray(msg, 2, 20);
                var mode = FeedbackMode.DOT_MODE; 
                var pos = PositionType.All;

                try
                {
                    // Casting a byte to the enum never fails, so the IsDefined check is what
                    // rejects unknown values. An unknown mode does not drop the message; it falls
                    // back to DOT_MODE with 20 zero bytes.
                    mode = (FeedbackMode) msg[0];
                    if (!Enum.IsDefined(mode)) throw new HapticException("undefined mode");
                }
                catch (Exception)
                {
                    data = new byte[20];
                    mode = FeedbackMode.DOT_MODE;
                }
                
                try
                {
                    // Unlike the mode, an unknown position drops the whole message.
                    pos = (PositionType) msg[1];
                    if (!Enum.IsDefined(pos)) throw new HapticException("undefined position");

                }
                catch (Exception)
                {
                    _logger.Info("undefined type");
                    return;
                }
                
                var feedback = new RegacyHapticFeedback(pos, data, mode);
                _hapticFeedbackPlayer.QueueFeedback(feedback, ""); 
                
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug($"received : {feedback.Position} {Utilities.ConvertByteArrayToString(msg)}");

                }
            }
            catch (Exception ex)
            {
                // Any other failure is swallowed and only leaves a trace when debug logging is on.
                if (_logger.IsDebugEnabled)
                    _logger.Debug(
                        $"OnMessage() msg : {Utilities.ConvertByteArrayToString(msg)}, Exception : " + ex.Message, ex);
            }
        }

    }
    
    
}
