/*
 * Provides static statistics over float arrays: order statistics taken from a sorted copy, RMS,
 * z-score normalization, mean plus or minus three standard deviations, and clamped scaling. The
 * order-statistic methods sort a copy, so the caller's array keeps its order. Every standard
 * deviation here is the population form, dividing by n. With an empty array, Median and Lowest
 * throw, and the mean-based methods return NaN.
 */
using System;
using System.Linq;

namespace AudioTest
{
    internal class MathUtils
    {
        public static float Median(float[] data)
        {
            float[] copy = new float[data.Length];
            Array.Copy(data, copy, data.Length);

            Array.Sort(copy);
            // For even lengths this takes the upper of the two middle values rather than their
            // average. For example, length 4 gives index 2.
            return copy[copy.Length/2];
        }

        public static float Lowest(float[] data, float ratio)
        {
            float[] copy = new float[data.Length];
            Array.Copy(data, copy, data.Length);

            Array.Sort(copy);
            // The ratio picks a percentile by index. For example, length 10 and ratio 0.25 give
            // index 2, and Min clamps any ratio of 1 or more to the last element.
            int index = Math.Min((int)(data.Length * ratio), data.Length -1);
            return copy[index];
        }

        public static float Rms(float[] data)
        {
            float rms = 0;

            foreach (float f in data)
            {
                float d = f*f;
                rms += d;
            }

            if (rms < 0)
            {
                rms = 0;
            }

            return (float)Math.Sqrt(rms / data.Length);
        }

        public static float[] Norm(float[] data)
        {
            float sq = 0;
            float avg = 0;
            float variance = 0;
            float std = 0;

            float[] normed = new float[data.Length];

            foreach (float f in data)
            {
                sq += f;
            }

            avg = sq / data.Length;

            foreach (float f in data)
            {
                variance += (float)Math.Pow(f - avg, 2);
            }

            std = (float)Math.Sqrt(variance / data.Length);

            for(int i=0; i<data.Length; i++)
            {
                // If all values are equal, std is 0 and each entry becomes NaN, because 0/0 is NaN
                // in float arithmetic.
                normed[i] = (data[i] - avg)/std;
            }
            return normed;
        }

        public static float Max_sigma(float[] data)
        {
            float sq = 0;
            float avg = 0;
            float variance = 0;
            float std = 0;

            foreach (float f in data)
            {
                sq += f;
            }

            avg = sq / data.Length;

            foreach (float f in data)
            {
                variance += (float)Math.Pow(f - avg, 2);
            }

            std = (float)Math.Sqrt(variance / data.Length);
            
            // This is the mean plus three population standard deviations. For example, data {1, 3}
            // has mean 2 and std 1, giving 5.
            return avg + (3 * std);
        }

        public static float Min_sigma(float[] data)
        {
            float sq = 0;
            float avg = 0;
            float variance = 0;
            float std = 0;

            foreach (float f in data)
            {
                sq += f;
            }

            avg = sq / data.Length;

            foreach (float f in data)
            {
                variance += (float)Math.Pow(f - avg, 2);
            }

            std = (float)Math.Sqrt(variance / data.Length);

          
            // Mirrors Max_sigma on the low side. For example, data {1, 3} gives 2 - 3 = -1.
            return avg - 3 * std;
        }

        public static float Max(float[] data)
        {
            // Starting from 0 means the result is never below 0, so an all-negative array returns
            // 0.
            float result = 0;
            foreach (float f in data)
            {
                result = Math.Max(result, f);
            }
            return result;
        }

        public static float Scale(float value, float min, float max)
        {
            // A range narrower than 0.01 returns 0 instead of dividing by a value near zero.
            if (max - min < 0.01f)
            {
                return 0;
            }

            // The result is clamped above at 1 but not below, so values under min give negatives.
            // For example, value 5 with min 0 and max 10 gives 0.5.
            return Math.Min(1, (value - min)/ (max- min)); 
        }


        public static T[] SubArray<T>(T[] data, int index, int length)
        {
            T[] result = new T[length];
            // Array.Copy throws if index plus length runs past the end of the source.
            Array.Copy(data, index, result, 0, length);
            return result;
        }

    }
}
