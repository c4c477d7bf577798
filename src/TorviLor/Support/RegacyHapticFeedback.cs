/*
 * Holds one haptic command (a body position, a feedback mode and its raw byte values) and gives it
 * a readable text form for logging.
 */
using Bhaptics.Tact;

namespace TorviLor.Support
{
    public class RegacyHapticFeedback
    {
        public PositionType Position { get; set; }
        public FeedbackMode Mode { get; set; }
        public byte[] Values { get; set; }

        public RegacyHapticFeedback(PositionType position, byte[] values, FeedbackMode mode)
        {
            Position = position;
            Mode = mode;
            Values = values;
        }

        public override string ToString()
        {
            // CommonUtils turns the byte array into text so the values show up in the output.
            return $"HapticFeedback {{Position={Position}, Mode={Mode}, Values={CommonUtils.ConvertByteArrayToString(Values)}}}";
        }
    }
}
