/*
 * Defines the JSON shapes sent over the socket. The first is a typed envelope whose Message holds
 * a string payload. The second is a status snapshot made of FFT bins plus per-section threshold,
 * current, motor and max values.
 */
using AudioTest.Utils;
using Newtonsoft.Json;

namespace AudioTest.Model
{
    public class MessageFormat
    {
        [JsonProperty(ItemConverterType = typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MessageType MessageType { get; set; }
        public string Message { get; set; }
    }

    public class Status
    {
        /// <summary>
        /// Both collections default to empty, so a freshly built Status serializes empty arrays
        /// rather than nulls.
        /// </summary>
        public FftData[] FftData { get; set; } = new FftData[0];
        public System.Collections.Generic.List<SectionStatus> SectionStatus { get; set; } = new System.Collections.Generic.List<SectionStatus>();
    }

    public class SectionStatus
    {
        public float ThresholdValue { get; set; }
        public float CurrentValue { get; set; }
        public float MotorValue { get; set; }

        public int MaxValue { get; set; }
    }

    public class FftData
    {
        public float Magnitude { get; set; }
        public float Frequency { get; set; }
    }
}
