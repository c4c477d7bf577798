/*
 * Settings model for turning audio into haptics: a display frequency Range (default 0 to 20000 Hz)
 * and a list of bands, each with its frequency range, gain, threshold, window size and the body
 * positions and points it drives.
 */
using Bhaptics.Tact;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace AudioTest
{
    public class Config
    {
        public string Name { get; set; }
        public int[] Range { get; set; } = new int[]{0, 20000};
        public List<Setting> Settings { get; set; } = new List<Setting>();
    }

    public class Setting
    {
        public bool IsEnable { get; set; } = true;
        public int[] FrequencyRange { get; set; }
        public Target[] Targets { get; set; }
        public float Volume { get; set; } = 1F;
        public int WindowSize { get; set; } = 100;
        public float Threshold { get; set; } = 0.5F;
        public bool IsBeatEnhanced { get; set; }
        public bool IsStatusVisible { get; set; } = false;
    }

    public class Target
    {
        /// <summary>
        /// Positions are read and written in JSON as enum names rather than numbers.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public PositionType[] Position { get; set; }
        public int[] Points { get; set; }
    }
}
