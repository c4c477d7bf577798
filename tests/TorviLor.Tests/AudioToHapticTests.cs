/*
 * Tests the audio-to-haptic chain by feeding a synthetic 60 Hz sine into a BasicSpectrumProvider
 * and letting FeedbackGeneratorSpectrum turn it into a Status and haptic frames. Player puts the
 * AudioToHapticPlayer into a known state first (chosen preset, both devices on, volumes set, no
 * clipping). Tests that change the config, clipping or system volume restore them in finally. The
 * other tests check the preset list and the clamping of ConfigIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AudioTest;
using AudioTest.Model;
using AudioTest.Utils;
using Bhaptics.AudioToHaptic;
using Bhaptics.Tact;
using CSCore.DSP;
using TorviLor.Audio;
using TorviLor.Utils;
using Xunit;

namespace TorviLor.Tests
{
    public class AudioToHapticTests
    {
        /// <summary>
        /// _t is the sample index of the sine and persists across Feed calls, so each new block
        /// continues the wave without a phase jump.
        /// </summary>
        private int _t;
        /// <summary>
        /// Holds the last Status passed to generator.Changed, which the assertions read after each
        /// CheckBeat.
        /// </summary>
        private Status _status;

        private static AudioToHapticPlayer Player(int configIndex)
        {
            var player = AppCtx.Get<AudioToHapticPlayer>();
            player.ConfigIndex = configIndex;
            player.IsTactotOn = player.IsTactosyOn = true;
            player.Volume = 0.3f;
            player.SystemVolume = 1;
            player.isClipping = false;
            return player;
        }

        /// <summary>
        /// A left-side generator on a 48 kHz provider already holding 4096 samples of a 60 Hz sine.
        /// </summary>
        private FeedbackGeneratorSpectrum Generator(out BasicSpectrumProvider provider)
        {
            provider = new BasicSpectrumProvider(2, 48000, FftSize.Fft4096);
            // 4096 samples fill one whole FFT window, so the first CheckBeat already sees a full
            // window of the sine.
            Feed(provider, 4096, 0.5f);
            var generator = new FeedbackGeneratorSpectrum(FftSize.Fft4096) { SpectrumProvider = provider, IsLeft = true };
            generator.Changed = status => _status = status;
            return generator;
        }

        private void Feed(BasicSpectrumProvider provider, int count, float amplitude)
        {
            for (int i = 0; i < count; i++, _t++)
            {
                // At 48000 Hz one 60 Hz period is 800 samples. For example, at _t = 200 the phase
                // is π/2 and the sample equals amplitude.
                var sample = amplitude * (float) Math.Sin(2 * Math.PI * 60 * _t / 48000);
                provider.Add(sample, sample);
            }
        }

        [Fact]
        public void BassBeatDrivesTheVestAndLeftForearmUntilSilence()
        {
            var player = Player(1);
            Assert.Equal("Concert Bass", player.Configs.Name);
            var generator = Generator(out var provider);
            // int 0 and bool true concatenate as "0" and "True", so each expected key is the
            // prefix followed by "0True" and a position name.
            var key = FeedbackGeneratorSpectrum.AUDIO_TO_HAPTIC_KEY_PREFIX + 0 + true;
            var keys = new[] { key + "VestFront", key + "VestBack", key + "ForearmL" };
            var active = new List<string>();
            // The frame's keys are copied under the same lock that WaitFor takes, so a check never
            // sees a half-filled list.
            Action<PlayerResponse> onFrame = response => { lock (active) { active.Clear(); active.AddRange(response.ActiveKeys); } };
            var haptic = AppCtx.Get<HapticFeedbackPlayer>();
            haptic.FrameChanged += onFrame;
            try
            {
                Assert.True(generator.CheckBeat());
                Assert.Equal(20, _status.FftData.Length);
                Assert.True(_status.SectionStatus[0].MotorValue > 0);
                // Each submit lasts 40 ms, so the sine goes on until the player reports the keys.
                Assert.True(WaitFor(() => keys.All(active.Contains), () =>
                {
                    // 960 samples are 20 ms at 48 kHz, matching WaitFor's 20 ms sleep, so the sine
                    // keeps pace with real time while the test waits.
                    Feed(provider, 960, 0.5f);
                    Assert.True(generator.CheckBeat());
                }));

                // 4096 zero samples replace the whole window, so the spectrum holds only silence
                // and no beat may be found.
                Feed(provider, 4096, 0);
                Assert.False(generator.CheckBeat());
                Assert.Equal(0, _status.SectionStatus[0].MotorValue);
                Assert.True(WaitFor(() => !keys.Any(active.Contains), () => { }));
            }
            finally
            {
                haptic.FrameChanged -= onFrame;
            }

            bool WaitFor(Func<bool> done, Action step)
            {
                // There are at most 25 rounds of 20 ms, about half a second. The sleep runs after
                // step, so each fed block gets time to be submitted before the next check.
                for (int i = 0; i < 25; i++, Thread.Sleep(20))
                {
                    lock (active)
                        if (done())
                            return true;
                    step();
                }
                return false;
            }
        }

        [Fact]
        public void DisabledBandKeepsItsPlaceAndClippingCapsAtVolume()
        {
            var player = Player(0);
            var saved = player.Configs.Config;
            // Both bands cover the same 40–120 Hz range, but only the second is enabled, and it
            // drives point 0 of ForearmL.
            player.Configs.Config = FileUtils.LoadConfigs(@"{""range"": [0, 20000], ""settings"": [
                {""isEnable"": false, ""frequencyRange"": [40, 120]},
                {""frequencyRange"": [40, 120], ""targets"": [{""position"": [""ForearmL""], ""points"": [0]}]}]}");
            player.isClipping = true;
            player.Volume = 0.2f;
            player.SystemVolume = 0.5f;
            try
            {
                Generator(out _).CheckBeat();

                Assert.Equal(10, _status.FftData.Length);
                // The disabled band still takes index 0, with MaxValue 0, so the enabled band
                // stays at index 1.
                Assert.Equal(0, _status.SectionStatus[0].MaxValue);
                // The first loud block scales to 1; clipping caps it at Volume (0.2), ignoring the
                // system volume (which would give 0.1). MotorValue is given on the MaxValue scale.
                var band = _status.SectionStatus[1];
                // The ratio is expected near 0.2, the Volume, and not near 0.1, which would follow
                // from multiplying by the 0.5 system volume.
                Assert.InRange(band.MotorValue / band.MaxValue, 0.17f, 0.21f);
            }
            finally
            {
                player.Configs.Config = saved;
                player.isClipping = false;
                player.SystemVolume = 1;
            }
        }

        [Fact]
        public void PresetsLoadWithTheirNamesAndPointsOnTheDevices()
        {
            var list = AppCtx.Get<ConfigList>().List;

            Assert.Equal(new[] { "Action Gameplay", "Concert Bass", "Detailed Melody", "No Background" }, list.Select(map => map.Config.Name));
            foreach (var target in list.SelectMany(map => map.Config.Settings).SelectMany(setting => setting.Targets))
            {
                var forearm = target.Position.Contains(PositionType.ForearmL) || target.Position.Contains(PositionType.ForearmR);
                // Points on either forearm must lie from 0 to 5, and points on every other
                // position from 0 to 19.
                Assert.All(target.Points, point => Assert.InRange(point, 0, forearm ? 5 : 19));
            }
        }

        [Fact]
        public void ConfigIndexPastTheEndSelectsTheLastPresetAndIsSaved()
        {
            var player = AppCtx.Get<AudioToHapticPlayer>();

            // 9 is past the end of the four presets.
            player.ConfigIndex = 9;

            Assert.Equal(3, player.ConfigIndex);
            Assert.Equal("No Background", player.Configs.Name);
            // A fresh AudioToHapticConfig reads the stored value, so this shows that the clamped 3
            // was saved and not the 9 that was asked for.
            Assert.Equal(3, new AudioToHapticConfig().GetInt("SELECTED_CONFIG_INDEX"));
        }
    }
}
