/*
 * Serves one WebSocket client that sends haptic frames as JSON and receives the player's
 * per-position feedback bytes back. Each message refreshes lastRequestTime and is parsed into a
 * Frame, which is queued on the shared HapticFeedbackPlayer under this session's ID. OnOpen
 * subscribes to the player's FeedbackChanged event and starts an idle timer. OnClose disposes the
 * timer and unsubscribes, so the handler stops pushing once the socket is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;
using Bhaptics.Tact;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Collections.Concurrent;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TorviLor.WebSocket
{
    class HapticFeedbackBehavior : WebSocketBehavior
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(HapticFeedbackBehavior));
        private bool _isConnected = false;
        private readonly HapticFeedbackPlayer _hapticFeedbackPlayer;
        
        private static readonly List<string> DesignerIds = new List<string>();

        public HapticFeedbackBehavior() : base()
        {
            _hapticFeedbackPlayer = AppCtx.Get<HapticFeedbackPlayer>();
        }

        long lastRequestTime = 0;
        private Timer _timer;
        
        protected override void OnOpen()
        {
            _isConnected = true;
            _hapticFeedbackPlayer.FeedbackChanged += HapticFeedbackPlayerOnFeedbackChanged;
            lastRequestTime = Utilities.GetCurrentMillis();

            _timer = new Timer();
            _timer.Interval = 10000;
            _timer.Elapsed += (sender, args) =>
            {
                var diff = Utilities.GetCurrentMillis() - lastRequestTime;
                // An idle session is closed only while more than one session is active, so a lone
                // client stays open however long it is silent. The interval is 10 s and the test
                // is a strict greater-than. A client that last spoke at t=0 can therefore survive
                // the tick near t=10000, whose diff is only about 10000, and is closed by the tick
                // near t=20000.
                if (diff > 10000 && Sessions.ActiveIDs.Count() > 1)
                {
                    _logger.Warn("Close connection" + diff);
                    Sessions.CloseSession(this.ID);
                    _timer.Stop();
                }
            };
            _timer.Start();
            _logger.Warn(string.Format("OnOpen({0}) # of clients : {1}", this.ID, Sessions.Count));
            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            _isConnected = false;
            _timer?.Dispose();

            if (DesignerIds.Contains(this.ID))
            {
                DesignerIds.Remove(this.ID);
            }

            _logger.Warn("OnClose(" + this.ID + "). " + e.Reason);
            _hapticFeedbackPlayer.FeedbackChanged -= HapticFeedbackPlayerOnFeedbackChanged;
            base.OnClose(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            string data = e.Data;
            // This timestamp drives both the idle close and the 5 s push cutoff in
            // HapticFeedbackPlayerOnFeedbackChanged.
            lastRequestTime = Utilities.GetCurrentMillis();
            try
            {
                var frame = JsonConvert.DeserializeObject<Frame>(data);

                _hapticFeedbackPlayer.QueueFeedback(frame, this.ID);
            }
            catch (Exception ex)
            {
                _logger.Error("OnMessage : " + data + ", " + ex.Message, ex);
            }
            base.OnMessage(e);
        }

        private void HapticFeedbackPlayerOnFeedbackChanged(PositionType pos, byte[] bytes)
        {
            if (!_isConnected)
                return;
            if (Utilities.GetCurrentMillis() - lastRequestTime > 5000)
            {
                return;
            }
            
            // Bytes are copied into ints so Json.NET writes a number array rather than a base64
            // string. The array is serialized on its own and stored as a string. With pos 3 and
            // bytes {0, 50}, the message is {"Position":"3","Values":"[0,50]"}.
            var ints = new int[bytes.Length];
            for (var index = 0; index < bytes.Length; index++)
            {
                ints[index] = bytes[index];
            }

            var s = JsonConvert.SerializeObject(new Dictionary<string, string>()
            {
                {"Position", "" + (int) pos},
                {"Values", JsonConvert.SerializeObject(ints)}
            });
            
            System.Threading.Tasks.Task.Run(() => { Send(s); _logger.Debug("Send(" + ID + ")"); });
        }
    }
}
