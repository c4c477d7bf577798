/*
 * Exercises the shared HapticFeedbackPlayer through its events: dot submits with durations, path
 * points, registered patterns with start ratio, scale and rotation, and key removal. WaitFrame and
 * Record listen to FrameChanged, which reports motor values per position plus the active and
 * registered keys. WithDevice reads the bytes written to a paired device from the BleDevice log.
 * The helpers subscribe before playback starts and unsubscribe after. Tests turn their keys off or
 * let them expire, so later tests start from a quiet player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Bhaptics.Tact;
using BluetoothLE;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using Xunit;

namespace TorviLor.Tests
{
    public class HapticFeedbackPlayerTests
    {
        /// <summary>
        /// Each access returns the player from the application context, so registrations and active
        /// keys carry over between tests.
        /// </summary>
        private static HapticFeedbackPlayer Player => AppCtx.Get<HapticFeedbackPlayer>();

        /// <summary>
        /// The first frame the player reports after start that matches, or null after 2 s.
        /// </summary>
        internal static PlayerResponse WaitFrame(Func<PlayerResponse, bool> match, Action start = null)
        {
            PlayerResponse found = null;
            var done = new ManualResetEventSlim();
            Action<PlayerResponse> handler = response =>
            {
                // The IsSet check keeps the first match, so later matching frames cannot overwrite
                // found.
                if (!done.IsSet && match(response))
                {
                    found = response;
                    done.Set();
                }
            };
            // Subscribing before start runs means frames produced right after the submit are not
            // missed.
            Player.FrameChanged += handler;
            start?.Invoke();
            // On timeout found stays null, and Record turns that into a failed assert.
            done.Wait(2000);
            Player.FrameChanged -= handler;
            return found;
        }

        /// <summary>
        /// Pairs the named stand-in device and runs the test with what gives the motor values
        /// written to it so far (read from the stand-in's write log); unpairs it after.
        /// </summary>
        internal static void WithDevice(string name, Action<Func<List<byte[]>>> test)
        {
            var device = AppCtx.Get<DeviceWatcherService>().GetDevices().Single(d => d.Name == name);
            var writes = new MemoryAppender();
            // Device writes are captured as log events of the BleDevice logger, so a
            // MemoryAppender is attached to that logger.
            var logger = (Logger) LogManager.GetLogger(typeof(BleDevice)).Logger;
            // log4net treats an unconfigured repository as disabled and drops its events, so the
            // repository is marked configured.
            logger.Repository.Configured = true;
            logger.AddAppender(writes);
            device.Pair();
            try
            {
                // Waits up to 50 × 100 ms = 5 s for the connection but does not fail if it never
                // comes; the test's own asserts fail instead.
                for (var i = 0; i < 50 && device.Connected != ConnectStatus.Connected; i++)
                {
                    Thread.Sleep(100);
                }
                // A message like "<name> ... motor <- 00-46-00" becomes bytes 0, 70, 0. The name
                // prefix check keeps other devices' writes out.
                test(() => writes.GetEvents().Select(e => e.RenderedMessage)
                    .Where(message => message.StartsWith(name + " ") && message.Contains(" motor <- "))
                    .Select(message => message.Split(" motor <- ")[1].Split('-').Select(hex => Convert.ToByte(hex, 16)).ToArray())
                    .ToList());
            }
            finally
            {
                // The appender is removed before unpairing, so the shared logger stops collecting
                // once the test ends.
                logger.RemoveAppender(writes);
                device.Unpair().Wait();
            }
        }

        /// <summary>
        /// Every frame, with ms since start, from start until key has played and left ActiveKeys.
        /// </summary>
        private static List<Tuple<long, PlayerResponse>> Record(string key, Action start)
        {
            var frames = new List<Tuple<long, PlayerResponse>>();
            var watch = Stopwatch.StartNew();
            var seen = false;
            Assert.NotNull(WaitFrame(response =>
            {
                // seen latches once the key has been active, so a frame from before the key starts
                // cannot end the recording.
                seen |= response.ActiveKeys.Contains(key);
                frames.Add(Tuple.Create(watch.ElapsedMilliseconds, response));
                // Recording ends at the first frame after the key leaves ActiveKeys. That frame is
                // kept as the last one, and later asserts use it to check that everything went
                // quiet.
                return seen && !response.ActiveKeys.Contains(key);
            }, start));
            return frames;
        }

        /// <summary>
        /// ForearmL dots: index 0 at 0.5 over 0-100 ms, index 5 at 1.0 over 200-300 ms; a VestFront
        /// path from the top middle (0 ms) to the bottom middle (300 ms).
        /// </summary>
        private static Project Pattern()
        {
            var effect = new Effect { StartTime = 0, OffsetTime = 300 };
            effect.Modes[PositionType.ForearmL] = new HapticEffectMode
            {
                Mode = FeedbackMode.DOT_MODE,
                DotMode = new DotMode
                {
                    Feedback = new[]
                    {
                        new DotModeObject { StartTime = 0, EndTime = 100, PointList = new[] { new DotModeObjectCollection { Index = 0, Intensity = 0.5f } } },
                        new DotModeObject { StartTime = 200, EndTime = 300, PointList = new[] { new DotModeObjectCollection { Index = 5, Intensity = 1f } } }
                    }
                }
            };
            effect.Modes[PositionType.VestFront] = new HapticEffectMode
            {
                Mode = FeedbackMode.PATH_MODE,
                PathMode = new PathMode
                {
                    Feedback = new[]
                    {
                        new PathModeObject
                        {
                            PointList = new[]
                            {
                                new PathModeObjectCollection { X = 0.5f, Y = 0, Intensity = 1, Time = 0 },
                                new PathModeObjectCollection { X = 0.5f, Y = 1, Intensity = 1, Time = 300 }
                            }
                        }
                    }
                }
            };
            var project = new Project();
            project.Tracks.Add(new Track { Effects = new List<Effect> { effect } });
            return project;
        }

        private static int[] At(Tuple<long, PlayerResponse> frame, PositionType position)
        {
            // Status is keyed by the position's enum name, for example "ForearmL".
            return frame.Item2.Status[position.ToString()];
        }

        [Fact]
        public void DotSubmitsReachListenersAndTheVestThenStopAfterTheirDuration()
        {
            WithDevice("Tactot_0001", written =>
            {
                var changes = new List<Tuple<long, byte[]>>();
                var watch = Stopwatch.StartNew();
                Action<PositionType, byte[]> handler = (position, values) =>
                {
                    if (position == PositionType.VestBack)
                    {
                        lock (changes) changes.Add(Tuple.Create(watch.ElapsedMilliseconds, values));
                    }
                };
                Player.FeedbackChanged += handler;
                Record("dot-back", () =>
                {
                    Player.Submit("dot-vest", PositionType.Vest, new List<DotPoint> { new DotPoint(0, 70) }, 200);
                    Player.Submit("dot-front", PositionType.VestFront, new List<DotPoint> { new DotPoint(0, 50) }, 200);
                    Player.Submit("dot-back", PositionType.VestBack, new List<DotPoint> { new DotPoint(2, 60), new DotPoint(4, 130) }, 200);
                });
                // Gives the final all-zero change time to arrive before unsubscribing.
                Thread.Sleep(60);
                Player.FeedbackChanged -= handler;

                // One change comes when dot-back starts and one when it stops. At the start, index
                // 2 is 60 and index 4 is 130 capped to 100. After the 200 ms duration, all values
                // are zero.
                Assert.Equal(2, changes.Count);
                Assert.Equal(new byte[] { 0, 0, 60, 0, 100 }, changes[0].Item2.Take(5));
                Assert.All(changes[1].Item2, value => Assert.Equal(0, value));
                Assert.InRange(changes[1].Item1, 190, 1000);
                // the vest gets the front (Vest and VestFront mixed, capped) then the back
                Assert.Contains(written(), values => values.Length == 40 && values[0] == 100 && values[22] == 60 && values[24] == 100);
                // Once every key has expired, the last write to the vest is 40 zero bytes.
                Assert.Equal(new byte[40], written().Last());
            });
        }

        [Fact]
        public void PathPointInTheMiddleOfTheVestLightsTheMotorsAroundIt()
        {
            // Takes the first frame with any VestBack motor on. The 1000 ms key is turned off
            // right after so it does not reach later tests.
            var frame = WaitFrame(response => response.Status["VestBack"].Any(value => value > 0),
                () => Player.Submit("middle-path", PositionType.VestBack, new PathPoint(0.5f, 0.5f, 80, 3), 1000));
            Player.TurnOff("middle-path");

            var values = frame.Status["VestBack"];
            // A point at the back's centre lights motors 9 and 10 at the full 80. The grid's
            // corners, 0, 3, 16 and 19, stay off.
            Assert.Equal(80, values[9]);
            Assert.Equal(80, values[10]);
            Assert.All(new[] { 0, 3, 16, 19 }, corner => Assert.Equal(0, values[corner]));
        }

        [Fact]
        public void RegisteredPatternPlaysItsDotsAtTheirTimesAndItsPathMoves()
        {
            Player.Register("pattern-a", Pattern());

            var frames = Record("pattern-a", () => Player.SubmitRegistered("pattern-a"));

            // The registration shows in RegisteredKeys while the pattern plays.
            Assert.Contains("pattern-a", frames.First(f => f.Item2.ActiveKeys.Contains("pattern-a")).Item2.RegisteredKeys);
            var first = frames.First(f => At(f, PositionType.ForearmL).Any(value => value > 0));
            // The pattern's 0.5 is reported as 50, so Status values run on a 0–100 scale.
            Assert.Equal(50, At(first, PositionType.ForearmL)[0]);
            // At the start the path is at the top middle, lighting motor 1 and not bottom motor
            // 17. By the second dot at 200 ms it has moved down, lighting 13 and leaving 1 off.
            Assert.True(At(first, PositionType.VestFront)[1] > 0 && At(first, PositionType.VestFront)[17] == 0);
            var second = frames.First(f => At(f, PositionType.ForearmL)[5] > 0);
            Assert.Equal(100, At(second, PositionType.ForearmL)[5]);
            Assert.Equal(0, At(second, PositionType.ForearmL)[0]);
            // The second dot starts 200 ms in; the range allows for frame timing.
            Assert.InRange(second.Item1, 180, 600);
            Assert.True(At(second, PositionType.VestFront)[13] > 0 && At(second, PositionType.VestFront)[1] == 0);
            // The last recorded frame, after the key ended, has ForearmL all off.
            Assert.All(At(frames.Last(), PositionType.ForearmL), value => Assert.Equal(0, value));
        }

        [Fact]
        public void RatioStartsHalfWayAndScaleStretchesCapsAndRotationTurnsThePath()
        {
            Player.Register("pattern-b", Pattern());

            // Ratio 0.5 starts the 300 ms pattern at 150 ms. The first dot (0–100 ms) never plays,
            // and the second (200–300 ms) shows within about 50 ms.
            var half = Record("pattern-b", () => Player.SubmitRegistered("pattern-b", 0.5f));
            Assert.DoesNotContain(half, f => At(f, PositionType.ForearmL)[0] > 0);
            Assert.InRange(half.First(f => At(f, PositionType.ForearmL)[5] > 0).Item1, 0, 180);

            // Played under a new key, so "pattern-b" itself never becomes active. ScaleOption(3,
            // 2) triples intensity, so 0.5 becomes 1.5, capped to 100. It also doubles times,
            // moving the second dot to 400 ms and the end to 600 ms. The 180° turn moves the whole
            // path from VestFront to VestBack.
            var scaled = Record("pattern-b-scaled", () => Player.SubmitRegisteredAsKey("pattern-b-scaled", "pattern-b",
                new RotationOption(180, 0), new ScaleOption(3, 2)));
            Assert.DoesNotContain(scaled, f => f.Item2.ActiveKeys.Contains("pattern-b"));
            Assert.Equal(100, At(scaled.First(f => At(f, PositionType.ForearmL)[0] > 0), PositionType.ForearmL)[0]);
            Assert.InRange(scaled.First(f => At(f, PositionType.ForearmL)[5] > 0).Item1, 380, 800);
            Assert.InRange(scaled.Last().Item1, 580, 1500);
            Assert.Contains(scaled, f => At(f, PositionType.VestBack).Any(value => value > 0));
            Assert.DoesNotContain(scaled, f => At(f, PositionType.VestFront).Any(value => value > 0));
        }

        [Fact]
        public void DeregisterAndTurnOffRemoveOnlyTheirOwnKeys()
        {
            Player.Register("sessionA-1", Pattern());
            Player.Register("sessionA-2", Pattern());
            Player.Register("sessionB-1", Pattern());
            // Deregister with "sessionA" removes both keys that start with it and keeps
            // "sessionB-1". A later SubmitRegistered of a removed key plays nothing.
            Player.Deregister("sessionA");
            Player.SubmitRegistered("sessionA-1");
            Player.Submit("keep", PositionType.HandL, new List<DotPoint> { new DotPoint(1, 30) }, 5000);
            Player.Submit("stop", PositionType.HandL, new List<DotPoint> { new DotPoint(2, 30) }, 5000);
            Player.TurnOff("stop");

            // Both dots last 5000 ms, so this frame still shows "keep" active after "stop" was
            // turned off. Only dot index 1 at 30 remains on HandL.
            var frame = WaitFrame(response => response.ActiveKeys.Contains("keep") && !response.ActiveKeys.Contains("stop"));
            Player.TurnOff("keep");

            Assert.Contains("sessionB-1", frame.RegisteredKeys);
            Assert.DoesNotContain(frame.RegisteredKeys, key => key.StartsWith("sessionA"));
            Assert.Equal(new[] { "keep" }, frame.ActiveKeys);
            Assert.Equal(new[] { 0, 30, 0 }, frame.Status["HandL"].Take(3));
        }
    }
}
