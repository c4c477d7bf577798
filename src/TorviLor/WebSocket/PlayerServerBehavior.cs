/*
 * Serves one WebSocket client of the newer protocol. It parses PlayerRequest messages to register
 * patterns and to start or stop playback on the shared HapticFeedbackPlayer, and it pushes the
 * player's status back when a frame changes. Every key the client sends is prefixed with this
 * session's ID before it reaches the player, and that ID is stripped again from keys in outgoing
 * responses. OnOpen subscribes to FrameChanged, starts the idle timer and updates StudioReceiver's
 * session count. OnClose reverses these steps and calls Deregister with the session ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;
using Bhaptics.Tact;
using TorviLor.Http;
using TorviLor.Windows;
using WebSocketSharp;
using WebSocketSharp.Server;
using Timer = System.Timers.Timer;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace TorviLor.WebSocket
{
    class PlayerServerBehavior : WebSocketBehavior
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(PlayerServerBehavior));
        private bool _isConnected = false;
        /// <summary>
        /// This flag is set while a status push is queued or running, so FrameChanged drops any
        /// frame that arrives in the meantime rather than queueing it.
        /// </summary>
        private bool _isSending = false;
        private readonly HapticFeedbackPlayer _hapticFeedbackPlayer;
        
        public PlayerServerBehavior() : base()
        {
            _hapticFeedbackPlayer = AppCtx.Get<HapticFeedbackPlayer>();
        }

        long lastRequestTime = 0;
        private Timer _timer;

        /// <summary>
        /// Holds the last JSON pushed to this client. FrameChanged skips a message identical to it,
        /// and OnClose resets it to empty.
        /// </summary>
        private string prevSentMsg = "";
        
        protected override void OnOpen()
        {
            _isConnected = true;
            _hapticFeedbackPlayer.FrameChanged += FrameChanged;
            lastRequestTime = Utilities.GetCurrentMillis();

            _timer = new Timer();
            _timer.Interval = 10000;
            _timer.Elapsed += (sender, args) =>
            {
                var diff = Utilities.GetCurrentMillis() - lastRequestTime;
                var config = AppCtx.Get<ConfigHelper>();

                // Unlike the /feedbacks handler, this one closes idle sessions only while the
                // active count exceeds the configured maximum number of clients. That maximum is
                // read fresh from ConfigHelper on each tick, with DefaultNumberOfMaxClients as the
                // fallback. A session whose last message is more than 10 s old at a tick is
                // closed, and its timer is stopped.
                if (diff > 10000 && Sessions.ActiveIDs.Count() > config.GetInt(
                        TorviLor.Bluetooth.Constants.CONFIG_TAG,
                        TorviLor.Bluetooth.Constants.KeyNumberOfMaxClients
                        , TorviLor.Bluetooth.Constants.DefaultNumberOfMaxClients))
                {
                    _logger.Warn("Close connection" + diff);
                    Sessions.CloseSession(this.ID);
                    _timer.Stop();
                }
            };
            _timer.Start();
            _logger.Warn(string.Format("OnOpen({0}) # of clients : {1}", this.ID, Sessions.Count));
            WindowMain.Main?.Notify(string.Format(Properties.Resources.NotificationConnected, Sessions.ActiveIDs.Count()), MessageType.Notification);
            // StudioReceiver recounts the /v2/feedbacks sessions and raises its own change event,
            // which keeps its ActiveSessionCount in step with connections.
            AppCtx.Get<StudioReceiver>().ActiveCountChanged();
            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            try
            {
                // The try covers a _timer that was never created. In that case Stop throws and the
                // error is only logged, so the rest of the cleanup still runs.
                _timer.Stop();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message ?? "", ex);
            }
            _isConnected = false;
            _isSending = false;
            prevSentMsg = "";

            _logger.Warn("OnClose(" + this.ID + "). " + e.Reason);
            WindowMain.Main?.Notify(string.Format(Properties.Resources.NotificationDisconnected, Sessions.ActiveIDs.Count(), e.Reason), MessageType.Notification);

            // Deregister receives the bare session ID, which is the same prefix every key from
            // this session was given in OnMessage.
            _hapticFeedbackPlayer.Deregister(this.ID);
            _hapticFeedbackPlayer.FrameChanged -= FrameChanged;
            
            AppCtx.Get<StudioReceiver>()?.ActiveCountChanged();
            base.OnClose(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            string data = e.Data;
            lastRequestTime = Utilities.GetCurrentMillis();
            try
            {
                var request = JsonConvert.DeserializeObject<PlayerRequest>(data);
                var player = AppCtx.Get<HapticFeedbackPlayer>();
                var mapping = AppCtx.Get<MappingService>();

                // A null result, such as from the JSON text null, is reported to the user. The
                // method then returns from inside the try, which also skips base.OnMessage.
                if (request == null)
                {
                    WindowMain.Main?.Notify("Message from the client is invalid. (Parsing failed)", MessageType.Error);
                    return;
                }

                // Each register entry's key is joined to the session ID with no separator, so ID
                // "s1" with key "hit" registers "s1hit".
                if (request.Register?.Count > 0)
                {
                    foreach (var registerRequest in request.Register)
                    {
                        player.Register(this.ID + registerRequest.Key, registerRequest.Project);
                    }
                }

                if (request.Submit?.Count > 0)
                {
                    foreach (var submitRequest in request.Submit)
                    {
                        // Type is compared case-sensitively. Any value other than the three named
                        // ones, null included, falls through to playing a registered pattern.
                        if (submitRequest.Type == "frame")
                        {
                            List<DotPoint> points = new List<DotPoint>();
                            var frame = submitRequest.Frame;
                            // MappingService converts path points to dot points for the frame's
                            // position, and these go ahead of the frame's own dot points. A frame
                            // with neither kind of point is dropped without a submit.
                            if (frame.PathPoints != null && frame.PathPoints.Count > 0)
                            {
                                points.AddRange(mapping.GetMapping(frame.Position, frame.PathPoints));
                            }

                            if (frame.DotPoints != null && frame.DotPoints.Count > 0)
                            {
                                points.AddRange(frame.DotPoints);
                            }

                            if (points.Count > 0)
                            {
                                player.Submit(this.ID + submitRequest.Key, frame.Position, points, frame.DurationMillis);
                            }
                        }
                        else if (submitRequest.Type == "turnOff")
                        {
                            player.TurnOff(this.ID + submitRequest.Key);
                        }
                        else if (submitRequest.Type == "turnOffAll")
                        {
                            // Unlike turnOff, this call carries no session-prefixed key.
                            player.TurnOff();
                        }
                        else
                        {
                            // With no parameters, the registered pattern plays with the player's
                            // defaults. With parameters, a ratio entry takes precedence, and any
                            // rotation, scale or altKey entries are then ignored.
                            if (submitRequest.Parameters != null)
                            {
                                try
                                {
                                    var parameters = submitRequest.Parameters;
                                    if (parameters.ContainsKey("ratio"))
                                    {
                                        // A ratio that Convert.ToSingle can't handle throws into
                                        // the inner catch. That catch logs it without notifying
                                        // the user, and the loop goes on to the next submit entry.
                                        var ratio = Convert.ToSingle(parameters["ratio"]);
                                        player.SubmitRegistered(this.ID + submitRequest.Key, ratio);
                                    }
                                    else
                                    {
                                        RotationOption rotationOption = null;
                                        ScaleOption scaleOption = null;

                                        // Each option may arrive as a nested JSON object, which
                                        // the parameters hold as a JToken, or as a string
                                        // containing JSON, and either form is converted. If the
                                        // entry is missing or is neither form, the default
                                        // applies: RotationOption(0, 0) or ScaleOption(1, 1).
                                        if (parameters.ContainsKey("rotationOption"))
                                        {
                                            string rotStr = parameters["rotationOption"] as string;
                                            var jToken = parameters["rotationOption"] as JToken;
                                            if (jToken != null)
                                            {
                                                rotationOption = jToken.ToObject<RotationOption>();
                                            }
                                            else if (rotStr != null)
                                            {
                                                rotationOption = JsonConvert.DeserializeObject<RotationOption>(rotStr);
                                            }
                                            
                                        }
                                        if (rotationOption == null)
                                            rotationOption = new RotationOption(0, 0);

                                        if (parameters.ContainsKey("scaleOption"))
                                        {
                                            string scaleStr = parameters["scaleOption"] as string;

                                            var jToken = parameters["scaleOption"] as JToken;
                                            if (jToken != null)
                                            {
                                                scaleOption = jToken.ToObject<ScaleOption>();
                                            }
                                            else if (scaleStr != null)
                                            {
                                                scaleOption = JsonConvert.DeserializeObject<ScaleOption>(scaleStr);
                                            }
                                            
                                        }
                                        if (scaleOption == null)
                                            scaleOption = new ScaleOption(1, 1);
                                        
                                        var submitKey = this.ID + submitRequest.Key;
                                        var key = this.ID + submitRequest.Key;
                                        // altKey changes only the second key passed to
                                        // SubmitRegisteredAsKey, and it is prefixed with the
                                        // session ID as well. ID "s1", key "hit" and altKey "hitL"
                                        // give submitKey "s1hit" and key "s1hitL". A non-string
                                        // altKey leaves both keys equal.
                                        if (parameters.ContainsKey("altKey"))
                                        {
                                            var str = parameters["altKey"] as string;
                                            if (str != null)
                                            {
                                                key = this.ID + str;
                                            }
                                        }
                                        player.SubmitRegisteredAsKey(submitKey, key, rotationOption, scaleOption);    
                                    }
                                }
                                catch (Exception exception)
                                {
                                    _logger.Error(exception.Message ?? "");
                                }
                            }
                            else
                            {
                                player.SubmitRegistered(this.ID + submitRequest.Key);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the inner catch, such as a parse failure, stops processing
                // of the rest of this message's entries. The raw message text is logged along with
                // the error.
                _logger.Error("OnMessage : " + data + ", " + ex.Message, ex);
                
                WindowMain.Main?.Notify("Message from the client is invalid. (Parsing failed)", MessageType.Error);
            }
            base.OnMessage(e);
        }
        
        private void FrameChanged(PlayerResponse response)
        {
            // Pushes stop once the client has been silent for more than 5 s, even though the
            // session itself stays open until the idle timer closes it.
            if (!_isConnected)
                return;
            if (Utilities.GetCurrentMillis() - lastRequestTime > 5000)
            {
                return;
            }

            if (_isSending)
                return;
            
            _isSending = true;

            var registeredKeys = new List<string>();
            // Replace removes every occurrence of the session ID, so "s1hit" becomes "hit". Keys
            // that don't contain this ID pass through unchanged.
            foreach (var key in response.RegisteredKeys)
            {
                var id = key.Replace(this.ID, "");
                registeredKeys.Add(id);
            }

            // Both lists are sorted so the same set of keys always serializes to the same string,
            // which lets the prevSentMsg comparison skip repeats.
            registeredKeys.Sort();
            var activeKeys = new List<string>();
            foreach (var key in response.ActiveKeys)
            {
                var id = key.Replace(this.ID, "");
                activeKeys.Add(id);
            }

            activeKeys.Sort();

            var watcher = AppCtx.Get<DeviceWatcherService>();

            var res = new PlayerResponse
            {
                Status = response.Status,
                ActiveKeys = activeKeys,
                RegisteredKeys = registeredKeys,
                ConnectedDeviceCount = watcher.ConnectedCount,
                ConnectedPositions = watcher.ConnectedPositions
            };

            var settings = new JsonSerializerSettings();
            // StringEnumConverter writes any enum values in the response by name rather than by
            // number.
            settings.Converters.Add(new StringEnumConverter());
            var s = JsonConvert.SerializeObject(res, settings);
            
            // An unchanged status clears _isSending right away so the next frame can be checked.
            if (prevSentMsg.Equals(s))
            {
                _isSending = false;
                return;
            }
            
            System.Threading.Tasks.Task.Run(() =>
            {
                // prevSentMsg is updated only once the send completes; if a send fails,
                // _isSending stays true and all later pushes are skipped until close.
                Send(s);
                prevSentMsg = s;
                _isSending = false;
            });
        }
    }
}
