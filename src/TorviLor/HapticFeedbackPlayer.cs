/*
 * Mixes every playing haptic source into motor values per position. Callers register patterns by
 * key and submit playbacks: dot points, path points mapped to motors, registered patterns with
 * scale and rotation, or queued frames from clients. Each playback is stored under its key with a
 * render callback, and a new submit replaces the old one. A background thread ticks every 20 ms.
 * It runs the queued actions, sums each playback's intensities into a fresh mix, drops finished
 * playbacks and clamps the sums to 0..100. It then writes changed positions to devices and raises
 * the events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bhaptics.Tact;
using TorviLor.Bluetooth;
using TorviLor.Designer;
using TorviLor.Support;
using TorviLor.Utils;
using log4net;

namespace TorviLor
{
    /// <summary>
    /// Keeps registered patterns and what is playing, and on every tick mixes it into motor values
    /// per position, writes them to the connected devices and reports them.
    /// </summary>
    public class HapticFeedbackPlayer : IDisposable
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(HapticFeedbackPlayer));
        /// <summary>
        /// Period of the tick loop; also the shortest length PathEnd gives a single-point path.
        /// </summary>
        private const int TickMillis = 20;
        /// <summary>
        /// Motors per position; Add ignores points whose index falls outside 0..19.
        /// </summary>
        private const int MotorSize = 20;
        /// <summary>
        /// Every PositionType, All included; each one gets its own mix array, stored values and
        /// Status entry.
        /// </summary>
        private static readonly PositionType[] Positions = (PositionType[]) Enum.GetValues(typeof(PositionType));

        /// <summary>
        /// Raised on the tick thread with a position's new clamped values, only when they differ
        /// from the previous tick.
        /// </summary>
        public event Action<PositionType, byte[]> FeedbackChanged;
        /// <summary>
        /// Raised every tick with all positions' values and the active and registered keys, whether
        /// or not anything changed.
        /// </summary>
        public event Action<PlayerResponse> FrameChanged;

        private readonly object _lock = new object();
        /// <summary>
        /// Maps each key to its pattern; Deregister expects the keys of a session to start with
        /// that session's ID.
        /// </summary>
        private readonly Dictionary<string, Project> _registered = new Dictionary<string, Project>();
        /// <summary>
        /// Maps each key to what plays under it; Play with an existing key replaces that playback.
        /// </summary>
        private readonly Dictionary<string, Playback> _active = new Dictionary<string, Playback>();
        /// <summary>
        /// Work handed in by QueueFeedback and QueueTurnOff, run at the start of the next tick.
        /// </summary>
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        /// <summary>
        /// The values last sent for each position, compared every tick so that only changes go out.
        /// Tick replaces these arrays rather than editing them.
        /// </summary>
        private readonly Dictionary<PositionType, byte[]> _values = new Dictionary<PositionType, byte[]>();
        /// <summary>
        /// Set by Dispose; the tick loop ends at its next wait.
        /// </summary>
        private readonly ManualResetEventSlim _stop = new ManualResetEventSlim();
        private readonly MappingService _mapping = AppCtx.Get<MappingService>();

        /// <summary>
        /// One thing playing: Render adds its values at a time in ms from its own start.
        /// </summary>
        private class Playback
        {
            /// <summary>
            /// Wall-clock milliseconds at submit; each tick derives the elapsed time from this.
            /// </summary>
            public long StartMillis;
            /// <summary>
            /// Pattern time where playback begins, e.g. 250 when a 1000 ms pattern starts at ratio
            /// 0.25.
            /// </summary>
            public int Offset;
            /// <summary>
            /// Milliseconds left to play from Offset; the playback is removed once elapsed reaches
            /// it.
            /// </summary>
            public int Duration;
            /// <summary>
            /// Set after the first render, so even a playback with zero duration is rendered once
            /// before removal.
            /// </summary>
            public bool Played;
            /// <summary>
            /// Called with the pattern time and the tick's mix; it adds its intensities into the
            /// mix and must not replace the arrays.
            /// </summary>
            public Action<int, Dictionary<PositionType, int[]>> Render;
        }

        /// <summary>
        /// Prefills the stored values with zeros for every position and starts the tick thread. As
        /// a background thread it does not keep the process alive.
        /// </summary>
        private HapticFeedbackPlayer()
        {
            foreach (var position in Positions)
            {
                _values[position] = new byte[MotorSize];
            }
            new Thread(Run) { IsBackground = true, Name = "HapticFeedbackPlayer" }.Start();
        }

        public void Register(string key, Project project)
        {
            lock (_lock)
            {
                // Re-registering a key replaces the pattern; playbacks already started keep the
                // project their render captured.
                _registered[key] = project;
            }
        }

        /// <summary>
        /// Drops every pattern the session registered (their keys start with its ID).
        /// </summary>
        public void Deregister(string sessionId)
        {
            lock (_lock)
            {
                // The keys are copied with ToList first, because removing entries while
                // enumerating the dictionary would throw.
                foreach (var key in _registered.Keys.Where(k => k.StartsWith(sessionId)).ToList())
                {
                    _registered.Remove(key);
                }
            }
        }

        public void Submit(string key, PositionType position, List<DotPoint> points, int durationMillis)
        {
            // The render ignores time, so the same points are added on every tick for
            // durationMillis.
            Play(key, 0, durationMillis, (time, mix) => Add(mix, position, points));
        }

        public void Submit(string key, PositionType position, PathPoint point, int durationMillis)
        {
            // The path point is mapped to motor dots once, here, and then plays like dot points.
            Submit(key, position, _mapping.GetMapping(position, new List<PathPoint> { point }), durationMillis);
        }

        public void SubmitRegistered(string key)
        {
            SubmitRegistered(key, 0f);
        }

        /// <summary>
        /// Plays the pattern from ratio (0..1) of its length.
        /// </summary>
        public void SubmitRegistered(string key, float ratio)
        {
            // Tracked under the pattern's own key, so submitting it again restarts it; no rotation
            // or scaling is applied.
            PlayProject(key, key, new RotationOption(0, 0), null, ratio);
        }

        /// <summary>
        /// Plays pattern key, scaled and turned, tracked under submitKey.
        /// </summary>
        public void SubmitRegisteredAsKey(string submitKey, string key, RotationOption rotationOption, ScaleOption scaleOption)
        {
            // Distinct submit keys let one pattern play several times at once, each with its own
            // options.
            PlayProject(submitKey, key, rotationOption, scaleOption, 0f);
        }

        public void TurnOff(string key)
        {
            lock (_lock)
            {
                // The next tick no longer renders the key, and its motors fall silent unless other
                // playbacks drive them.
                _active.Remove(key);
            }
        }

        public void TurnOff()
        {
            lock (_lock)
            {
                _active.Clear();
            }
        }

        /// <summary>
        /// Plays a /feedbacks frame on the next tick; it replaces the last frame the same client
        /// sent for that position.
        /// </summary>
        public void QueueFeedback(Frame frame, string id)
        {
            _queue.Enqueue(() =>
            {
                // Copied, so adding the mapped path points leaves the frame's own list unchanged.
                var points = new List<DotPoint>(frame.DotPoints ?? new List<DotPoint>());
                if (frame.PathPoints?.Count > 0)
                {
                    points.AddRange(_mapping.GetMapping(frame.Position, frame.PathPoints));
                }
                // The key is made per client and position, e.g. "c1_feedbacks_VestBack", so a new
                // frame replaces only that client's previous frame at that position.
                Submit(id + "_feedbacks_" + frame.Position, frame.Position, points, frame.DurationMillis);
            });
        }

        /// <summary>
        /// Plays a legacy byte frame on the next tick until the next one for that position or a
        /// turn-off. DOT_MODE values are the 20 motor values; PATH_MODE values are a point count
        /// then per point X and Y (0..100, meaning 0..1) and intensity.
        /// </summary>
        public void QueueFeedback(RegacyHapticFeedback feedback, string id)
        {
            _queue.Enqueue(() =>
            {
                var values = feedback.Values;
                var points = new List<DotPoint>();
                if (feedback.Mode == FeedbackMode.DOT_MODE)
                {
                    // Each value becomes a dot at its own index; values past index 19 are later
                    // dropped by Add.
                    for (var i = 0; i < values.Length; i++)
                    {
                        points.Add(new DotPoint(i, values[i]));
                    }
                }
                else
                {
                    var paths = new List<PathPoint>();
                    // Reads the stated number of points, or fewer when the bytes run out. E.g.
                    // 2,50,50,80,10,20,100 gives (0.5, 0.5, 80) and (0.1, 0.2, 100).
                    for (var i = 0; i < values[0] && 3 * i + 3 < values.Length; i++)
                    {
                        paths.Add(new PathPoint(values[3 * i + 1] / 100f, values[3 * i + 2] / 100f, values[3 * i + 3]));
                    }
                    points = _mapping.GetMapping(feedback.Position, paths);
                }
                // With int.MaxValue as its duration, the frame plays until a later frame replaces
                // its key or a turn-off removes it.
                Submit(id + "_legacy_" + feedback.Position, feedback.Position, points, int.MaxValue);
            });
        }

        /// <summary>
        /// Stops everything on the next tick.
        /// </summary>
        public void QueueTurnOff()
        {
            // Runs on the tick thread after any frames queued before it and before that tick's
            // mix, so those frames are stopped too.
            _queue.Enqueue(TurnOff);
        }

        private void Play(string key, int offset, int duration, Action<int, Dictionary<PositionType, int[]>> render)
        {
            lock (_lock)
            {
                // Assigning to the key replaces any playback already under it.
                _active[key] = new Playback
                {
                    StartMillis = CommonUtils.GetCurrentMillis(), Offset = offset, Duration = duration, Render = render
                };
            }
        }

        private void PlayProject(string submitKey, string key, RotationOption rotationOption, ScaleOption scaleOption, float ratio)
        {
            Project project;
            lock (_lock)
            {
                // Only the lookup holds the lock; the project is read afterwards without it.
                if (!_registered.TryGetValue(key, out project))
                {
                    _logger.Warn("Not registered : " + key);
                    return;
                }
            }

            if (scaleOption != null)
            {
                // The length below is measured on the converted project, so the scaled pattern
                // sets the duration.
                project = DesignerHelper.ConvertTo(project, scaleOption);
            }

            // E.g. a 1000 ms pattern at ratio 0.25 gives offset 250 and a duration of 750, so the
            // ticks render pattern times 250 to 999.
            var duration = Length(project);
            var offset = (int) (duration * ratio);
            Play(submitKey, offset, duration - offset, (time, mix) => Render(project, rotationOption, time, mix));
        }

        /// <summary>
        /// The pattern's length in ms: where its last effect or feedback ends.
        /// </summary>
        private static int Length(Project project)
        {
            var length = 0;
            foreach (var effect in project.Tracks.SelectMany(track => track.Effects ?? new List<Effect>()))
            {
                // OffsetTime extends the length even when no feedback reaches that far.
                length = Math.Max(length, effect.StartTime + effect.OffsetTime);
                foreach (var mode in effect.Modes.Values)
                {
                    // Dot feedback ends at its EndTime. Path feedback without points is skipped,
                    // and the rest end at PathEnd.
                    var ends = mode.Mode == FeedbackMode.DOT_MODE
                        ? mode.DotMode.Feedback.Select(item => item.EndTime)
                        : mode.PathMode.Feedback.Where(item => item.PointList.Length > 0)
                            .Select(item => PathEnd(item.PointList));
                    // DefaultIfEmpty keeps Max from throwing on a mode with no feedback; item ends
                    // count from the effect's start.
                    length = Math.Max(length, effect.StartTime + ends.DefaultIfEmpty(0).Max());
                }
            }
            return length;
        }

        /// <summary>
        /// A path lasts from its first point to its last, a single point one tick.
        /// </summary>
        private static int PathEnd(PathModeObjectCollection[] points)
        {
            // E.g. point times 0 and 300 give 300, while a single point at 0 gives 20.
            return Math.Max(points[points.Length - 1].Time, points[0].Time + TickMillis);
        }

        /// <summary>
        /// Adds what the pattern plays at time ms: dot feedback within its start and end, path
        /// feedback at the point between its timed points, turned by the rotation option.
        /// </summary>
        private void Render(Project project, RotationOption rotationOption, int time, Dictionary<PositionType, int[]> mix)
        {
            foreach (var effect in project.Tracks.SelectMany(track => track.Effects ?? new List<Effect>()))
            {
                // Feedback times count from the effect's start; effects that have not started yet
                // are skipped.
                var effectTime = time - effect.StartTime;
                if (effectTime < 0)
                {
                    continue;
                }

                foreach (var pair in effect.Modes)
                {
                    if (pair.Value.Mode == FeedbackMode.DOT_MODE)
                    {
                        foreach (var item in pair.Value.DotMode.Feedback)
                        {
                            // End is exclusive, so an item from 100 to 300 plays at effect times
                            // 100 through 299.
                            if (effectTime < item.StartTime || effectTime >= item.EndTime)
                            {
                                continue;
                            }
                            // Progress through the item, e.g. 0.25 at 150 into an item from 100 to
                            // 300; intensities go from 0..1 to 0..100 before the playback curve.
                            var ratio = (double) (effectTime - item.StartTime) / (item.EndTime - item.StartTime);
                            Add(mix, pair.Key, item.PointList.Select(point => new DotPoint(point.Index,
                                (int) Math.Round(DesignerHelper.ApplyPlayback(item.PlaybackType, ratio, point.Intensity * 100)))));
                        }
                        continue;
                    }

                    // Points are grouped under the position DesignerHelper.TryApply files them
                    // into, and each group is mapped to motors for that position.
                    var paths = new Dictionary<PositionType, List<PathPoint>>();
                    foreach (var item in pair.Value.PathMode.Feedback)
                    {
                        var point = PathPointAt(item, effectTime);
                        if (point != null)
                        {
                            DesignerHelper.TryApply(pair.Key, point, rotationOption, paths);
                        }
                    }
                    foreach (var path in paths)
                    {
                        Add(mix, path.Key, _mapping.GetMapping(path.Key, path.Value));
                    }
                }
            }
        }

        private static PathPoint PathPointAt(PathModeObject item, int time)
        {
            var points = item.PointList;
            // Outside the span from the first point to PathEnd, the path adds nothing.
            if (points.Length == 0 || time < points[0].Time || time >= PathEnd(points))
            {
                return null;
            }

            var from = points[0];
            var to = points[0];
            // Stops at the pair whose first point is the last one at or before time. E.g. with
            // times 0, 100 and 200, time 150 gives from 100 and to 200. A single point leaves both
            // on that point.
            for (var i = 1; i < points.Length && points[i - 1].Time <= time; i++)
            {
                from = points[i - 1];
                to = points[i];
            }

            // Linear fraction between the pair, capped at 1; e.g. 150 between 100 and 200 gives
            // 0.5. Equal times give 0, so the earlier point is used.
            var step = to.Time > from.Time ? Math.Min(1f, (float) (time - from.Time) / (to.Time - from.Time)) : 0f;
            // The playback curve follows progress over the whole path, not over the current
            // segment.
            var ratio = (double) (time - points[0].Time) / (PathEnd(points) - points[0].Time);
            var intensity = DesignerHelper.ApplyPlayback(item.PlaybackType, ratio,
                100 * (from.Intensity + (to.Intensity - from.Intensity) * step));
            // Position and intensity both move by the same step, and the intensity ends on the
            // 0..100 scale.
            return new PathPoint(from.X + (to.X - from.X) * step, from.Y + (to.Y - from.Y) * step, (int) Math.Round(intensity));
        }

        private static void Add(Dictionary<PositionType, int[]> mix, PositionType position, IEnumerable<DotPoint> points)
        {
            // The mix built in Tick has an array for every PositionType, so this lookup finds one
            // for any position.
            var values = mix[position];
            foreach (var point in points)
            {
                // Sums may exceed 100 here; Tick clamps them when it turns them into bytes.
                if (point.Index >= 0 && point.Index < MotorSize)
                {
                    values[point.Index] += point.Intensity;
                }
            }
        }

        private void Run()
        {
            // Wait returns false on timeout, so each loop is one tick about 20 ms after the
            // previous one ended; it returns true once Dispose sets the event.
            while (!_stop.Wait(TickMillis))
            {
                try
                {
                    // A failing tick is logged and the loop goes on, so the next tick still runs.
                    Tick();
                }
                catch (Exception e)
                {
                    _logger.Error("Tick : " + e.Message, e);
                }
            }
        }

        private void Tick()
        {
            // Queued actions run before the mix and outside _lock. Their Play calls take the lock
            // themselves, and the new playbacks render in this same tick.
            while (_queue.TryDequeue(out var action))
            {
                action();
            }

            // A zeroed mix each tick: nothing carries over, so a removed playback adds nothing
            // from the next tick on.
            var mix = Positions.ToDictionary(position => position, position => new int[MotorSize]);
            var response = new PlayerResponse();
            lock (_lock)
            {
                var now = CommonUtils.GetCurrentMillis();
                // Iterates a copy, so finished entries can be removed inside the loop.
                foreach (var pair in _active.ToList())
                {
                    var playback = pair.Value;
                    var elapsed = now - playback.StartMillis;
                    // Whatever was submitted plays at least one tick.
                    if (elapsed >= playback.Duration && playback.Played)
                    {
                        _active.Remove(pair.Key);
                        continue;
                    }
                    // Elapsed is capped at Duration - 1 so that the render stays inside the
                    // playback window. E.g. a zero-duration submit renders once at its Offset.
                    playback.Render((int) Math.Min(elapsed, playback.Duration - 1) + playback.Offset, mix);
                    playback.Played = true;
                }
                // Keys are read inside the lock, so the response matches the playbacks of this
                // tick.
                response.ActiveKeys = _active.Keys.ToList();
                response.RegisteredKeys = _registered.Keys.ToList();
            }

            var changed = new List<PositionType>();
            foreach (var position in Positions)
            {
                // Sums are clamped to 0..100, e.g. two points of 70 on one motor give 100.
                var bytes = mix[position].Select(value => (byte) Math.Min(100, Math.Max(0, value))).ToArray();
                response.Status[position.ToString()] = bytes.Select(value => (int) value).ToArray();
                // Only positions whose bytes differ from the previous tick count as changed.
                if (!bytes.SequenceEqual(_values[position]))
                {
                    _values[position] = bytes;
                    changed.Add(position);
                }
            }

            if (changed.Count > 0)
            {
                // Devices receive writes only for changed positions; unchanged values are not sent
                // again.
                SendToDevices(changed);
            }
            foreach (var position in changed)
            {
                // Raised after the device writes, on the tick thread and outside _lock.
                Raise(FeedbackChanged, position, _values[position]);
            }
            // Raised every tick, including ticks where no position changed.
            Raise(FrameChanged, response);
        }

        /// <summary>
        /// A listener that throws is logged and keeps neither the others nor the next tick from
        /// running.
        /// </summary>
        private void Raise(Delegate listeners, params object[] args)
        {
            // A null event has no invocation list, so nothing is raised.
            foreach (var listener in listeners?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    listener.DynamicInvoke(args);
                }
                catch (Exception e)
                {
                    // DynamicInvoke wraps a listener's exception in TargetInvocationException, so
                    // the inner exception's message is the one logged.
                    _logger.Error("Listener : " + (e.InnerException ?? e).Message, e);
                }
            }
        }

        /// <summary>
        /// A device at a position gets its 20 values; a device at Vest gets 40: the front (Vest
        /// and VestFront mixed) then VestBack.
        /// </summary>
        private void SendToDevices(List<PositionType> changed)
        {
            // Devices that are not connected are skipped.
            foreach (var device in AppCtx.Get<DeviceWatcherService>().GetDevices())
            {
                if (device.Connected != ConnectStatus.Connected)
                {
                    continue;
                }

                var position = device.PositionType;
                if (position == PositionType.Vest)
                {
                    // A change at any of the three vest positions resends all 40 values.
                    if (changed.Contains(PositionType.Vest) || changed.Contains(PositionType.VestFront) || changed.Contains(PositionType.VestBack))
                    {
                        // Vest and VestFront add per motor, capped at 100, e.g. 60 and 70 give
                        // 100.
                        var front = _values[PositionType.Vest]
                            .Zip(_values[PositionType.VestFront], (a, b) => (byte) Math.Min(100, a + b));
                        device.WriteMotors(front.Concat(_values[PositionType.VestBack]).ToArray());
                    }
                }
                else if (changed.Contains(position))
                {
                    // Other devices receive only the 20 values submitted for their exact position.
                    device.WriteMotors(_values[position]);
                }
            }
        }

        public void Dispose()
        {
            // Only stops the tick loop; queued actions and active playbacks are left as they are.
            _stop.Set();
        }
    }
}
