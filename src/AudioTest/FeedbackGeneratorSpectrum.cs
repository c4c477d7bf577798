/*
 * Turns FFT data into haptic output: each CheckBeat call measures the RMS level of every
 * configured band, compares it with that band's rolling history to pick a volume, and submits or
 * turns off dot patterns on forearm and vest positions through the HapticFeedbackPlayer. Per-band
 * history, peak and vibrating flag live in arrays indexed by the setting's position in the list,
 * so they carry over between calls and rely on the settings keeping their order. IsLeft picks
 * which half of the points this instance drives. Each call also hands a Status with per-band
 * values and a spectrum snapshot to Changed.
 */
using TorviLor;
using TorviLor.Audio;
using TorviLor.Utils;
using Bhaptics.Tact;
using CSCore.DSP;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AudioTest.Model;

namespace AudioTest
{
    public class FeedbackGeneratorSpectrum : SpectrumBase, IDisposable
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FeedbackGeneratorSpectrum));
        /// <summary>
        /// One rolling RMS history per band; the constructor seeds each with 30 zeros, so early
        /// reads include those zeros.
        /// </summary>
        private readonly Queue<float>[] _historyDataForTenSeconds;
        private static int MAX_SECTION_SIZE = 200;
        /// <summary>
        /// Keys are this prefix plus band index, IsLeft and position, e.g.
        /// "___audio_to_haptic____0TrueVestFront", so each band, side and position can be turned
        /// off alone.
        /// </summary>
        public static string AUDIO_TO_HAPTIC_KEY_PREFIX = "___audio_to_haptic____";
        /// <summary>
        /// Per band: the level that last started or refreshed vibration, and whether the band is
        /// vibrating now.
        /// </summary>
        private readonly float[] _peak = new float[MAX_SECTION_SIZE];
        private readonly bool[] _isVibe = new bool[MAX_SECTION_SIZE];
        public Action<Status> Changed;
        public bool IsLeft = true;

        public FeedbackGeneratorSpectrum(FftSize fftSize)
        {
            FftSize = fftSize;
            _historyDataForTenSeconds = new Queue<float>[MAX_SECTION_SIZE];
            for (int i = 0; i < _historyDataForTenSeconds.Length; i++)
            {
                _historyDataForTenSeconds[i] = new Queue<float>();
                for (int j = 0; j < 30; j++)
                {
                    _historyDataForTenSeconds[i].Enqueue(0.0f);
                }
            }
        }

        private int GetFrequencyToIndex(int frequency)
        {
            return SpectrumProvider.GetFftBandIndex(frequency);
        }

        /// <summary>
        /// Returns true only when at least one Submit was sent in this call, so false when no FFT
        /// data was read.
        /// </summary>
        public bool CheckBeat()
        {
            bool isVibrate = false;
            var player = AppCtx.Get<AudioToHapticPlayer>();
            var settings = player.Configs.Config.Settings;
            var status = new Status();
            float[] values = new float[(int)FftSize];
            if (SpectrumProvider.GetFftData(values, this))
            {
                for (int i = 0; i < settings.Count; i++)
                {
                    var setting = settings[i];

                    if(!setting.IsEnable)
                    {
                        // A disabled band still adds an empty entry so status entries stay aligned
                        // with the settings list.
                        status.SectionStatus.Add(new SectionStatus());
                        continue;
                    }

                    int leftFrequency = GetFrequencyToIndex(setting.FrequencyRange[0]);
                    int rightFrequency = GetFrequencyToIndex(setting.FrequencyRange[1]);

                    // The band level is the RMS of bins from leftFrequency up to, but not
                    // including, rightFrequency, times 1000.
                    float dataRms = MathUtils.Rms(MathUtils.SubArray(values, leftFrequency, rightFrequency - leftFrequency)) * 1000f;

                    int maxSize = 100; // default 100
                    // Trimming to below 100 before the enqueue keeps the history at most 100 long;
                    // WindowSize does not set this length.
                    while (_historyDataForTenSeconds[i].Count >= maxSize && _historyDataForTenSeconds[i].Count != 0)
                    {
                        _historyDataForTenSeconds[i].Dequeue();
                    }

                    // With WindowSize 0 the current level is not recorded, so the limits below
                    // come from earlier values only.
                    if (setting.WindowSize != 0) // if size is 0, ignore it
                    {
                        _historyDataForTenSeconds[i].Enqueue(dataRms);
                    }

                    // maxDb is what MathUtils.Lowest gives for 0.99, never below 5; minDb, from
                    // the setting's Threshold, is the trigger level.
                    float maxDb = Math.Max(MathUtils.Lowest(_historyDataForTenSeconds[i].ToArray(), 0.99f), 5f);

                    float minDb = MathUtils.Lowest(_historyDataForTenSeconds[i].ToArray(), setting.Threshold);
                    float volume = 0;
                    // Hysteresis: while vibrating, any rise above the peak refreshes it; while
                    // idle, a rise must beat the peak by 10%. With peak 10 and idle, 10.5 stays
                    // silent and 12 starts vibration with peak 12. With IsBeatEnhanced, a drop
                    // under 8.4 (70%) stops vibration and becomes the new peak.
                    if (dataRms > minDb)
                    {
                        float actualVolume = MathUtils.Scale(dataRms, minDb, maxDb) * setting.Volume;

                        if (dataRms > _peak[i] * 1f && _isVibe[i])
                        {
                            _peak[i] = dataRms;
                            volume = ApplySystemVolume(actualVolume);
                            _isVibe[i] = true;
                        }
                        else if (dataRms > _peak[i] * 1.1f && !_isVibe[i]) // Not vibrating. need to update max value speeder threan vibrating state. value * 1.1
                        {
                            _peak[i] = dataRms;
                            volume = ApplySystemVolume(actualVolume);
                            _isVibe[i] = true;
                        }
                        else if (dataRms < _peak[i] * 0.7f && setting.IsBeatEnhanced)
                        {
                            _peak[i] = dataRms;
                            _isVibe[i] = false;
                        }
                        else if (_isVibe[i])
                        {
                            // A band that is already vibrating keeps sending the current volume
                            // while its level stays between these bounds.
                            volume = ApplySystemVolume(actualVolume);
                        }
                    }
                    else
                    {
                        // Below the trigger level the peak falls to minDb and vibration stops.
                        _peak[i] = minDb;
                        _isVibe[i] = false;
                    }

                    // Volume becomes a whole percent capped at 100, e.g. 0.456 gives 45; 2 or less
                    // counts as silence and turns every target key off.
                    var vibrateValue = Math.Min(100, (int)(volume * 100f));
                    var haptic = AppCtx.Get<HapticFeedbackPlayer>();
                    if (vibrateValue > 2)
                    {
                        foreach (var target in setting.Targets)
                        {
                            foreach (var position in target.Position)
                            {
                                var key = AUDIO_TO_HAPTIC_KEY_PREFIX + i + IsLeft + position;

                                if (position == PositionType.ForearmL ||
                                    position == PositionType.ForearmR)
                                {
                                    // With the device flag off, the position is skipped without a
                                    // TurnOff.
                                    if (!player.IsTactosyOn)
                                    {
                                        continue;
                                    }

                                    var newPoints = new List<DotPoint>();

                                    // Only the forearm on this instance's side gets points; the
                                    // other side ends up with an empty list, and its key is turned
                                    // off.
                                    foreach (var point in target.Points)
                                    {
                                        if (position == PositionType.ForearmL && IsLeft)
                                            newPoints.Add(new DotPoint(point, vibrateValue));
                                        if (position == PositionType.ForearmR && !IsLeft)
                                            newPoints.Add(new DotPoint(point, vibrateValue));
                                    }

                                    if (newPoints.Count > 0)
                                    {
                                        isVibrate = true;
                                        haptic.Submit(key, position, newPoints, 40);
                                    }
                                    else
                                    {
                                        haptic.TurnOff(key);
                                    }
                                }
                                else if (position == PositionType.VestBack || position == PositionType.VestFront)
                                {
                                    if (!player.IsTactotOn)
                                    {
                                        continue;
                                    }

                                    var newPoints = new List<DotPoint>();

                                    // Vest points in this list go to the instance with IsLeft
                                    // true, all others to the other instance, so two instances
                                    // split one pattern.
                                    List<int> rightList = new List<int>() { 0, 1, 4, 5, 8, 9, 12, 13, 16, 17 };

                                    foreach (var point in target.Points)
                                    {
                                        var isRight = rightList.Contains(point);

                                        if (IsLeft & isRight)
                                            newPoints.Add(new DotPoint(point, vibrateValue));
                                        if (!IsLeft && !isRight)
                                            newPoints.Add(new DotPoint(point, vibrateValue));
                                    }

                                    if (newPoints.Count > 0)
                                    {
                                        haptic.Submit(key, position, newPoints, 40);
                                        isVibrate = true;
                                    }
                                    else
                                    {
                                        haptic.TurnOff(key);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This branch turns off every listed position, including types the branch
                        // above skips.
                        foreach (var target in setting.Targets)
                        {
                            foreach (var position in target.Position)
                            {
                                var key = AUDIO_TO_HAPTIC_KEY_PREFIX + i + IsLeft + position;
                                haptic.TurnOff(key);
                            }
                        }
                    }


                    // For display, the motor percent is rescaled into maxDb units, e.g. 50 with
                    // maxDb 20 becomes 10.
                    if(vibrateValue != 0)
                    {
                        vibrateValue = (int)(vibrateValue * maxDb / 100f);
                    }

                    status.SectionStatus.Add(new SectionStatus()
                    {
                        ThresholdValue = minDb, CurrentValue = Math.Min((int)dataRms, maxDb), MotorValue = Math.Min(vibrateValue, maxDb), MaxValue = (int)maxDb
                    });
                }
            }

            if (status.SectionStatus.Count > 0)
            {
                var list = new List<FftData>();

                var range = player.Configs.Config.Range;
                // A Range reaching below 30 Hz and above 16001 Hz, as the default does, uses ten
                // fixed octave-spaced frequencies, each read from one bin.
                if (range[0] < 30 && range[1] > 16001)  //if -inf ~ 16K
                {
                    foreach (var n in new int[]{ 32, 64, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 })
                    {
                        var index = GetFrequencyToIndex(n);
                        var dataRms = MathUtils.Rms(MathUtils.SubArray(values, index, 1));
                        list.Add(new FftData(){Magnitude = dataRms, Frequency = n});
                    }
                }
                else
                {
                    // Otherwise 20 evenly spaced points use an integer step, e.g. 0 to 1000 gives
                    // 1000 / 19 = 52, so the last point is 988.
                    var fftPointNumber = 20;
                    var start = range[0];
                    var distance = (range[1] - start) / (fftPointNumber - 1);

                    for (int i = 0; i < fftPointNumber; i++)
                    {
                        var n = start + distance * i;
                        var index = GetFrequencyToIndex(n);
                        var dataRms = MathUtils.Rms(MathUtils.SubArray(values, index, 1));
                        list.Add(new FftData(){Magnitude = dataRms, Frequency = n});
                    }
                }
                status.FftData = list.ToArray();
                Changed?.Invoke(status);
            }

            return isVibrate;
        }

        /// <summary>
        /// While the player reports clipping, the volume is only capped at player.Volume; otherwise
        /// it is multiplied by player.Volume and SystemVolume.
        /// </summary>
        private float ApplySystemVolume(float actualVolume)
        {
            var player = AppCtx.Get<AudioToHapticPlayer>();

            if (player.isClipping)
                return Math.Min(actualVolume, player.Volume);
            return actualVolume * player.Volume * player.SystemVolume;
        }

        public void Dispose()
        {
        }
    }
}
