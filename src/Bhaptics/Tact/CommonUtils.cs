/*
 * Shared helpers for the haptics code: an exception type for haptic errors, the current UTC time
 * in Unix milliseconds, byte-array formatting and array slicing.
 */
using System;

namespace Bhaptics.Tact
{
    public class HapticException : Exception
    {
        public HapticException(string message) : base(message)
        {
        }
    }

    public static class CommonUtils
    {
        public static long GetCurrentMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The bytes as numbers separated by spaces, e.g. "0 100 255".
        /// </summary>
        public static string ConvertByteArrayToString(byte[] bytes)
        {
            return bytes == null ? "" : string.Join(" ", bytes);
        }

        /// <summary>
        /// Returns a new array of length items copied from index on. A range that runs past the end
        /// of data makes Array.Copy throw, e.g. index 3 with length 5 on a 6-item array.
        /// </summary>
        public static T[] SubArray<T>(T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
