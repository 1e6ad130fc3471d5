/*
 * Collects paired current readings in two parallel lists, i5 and i12. AddSample and DequeueData
 * take the same lock, so one thread can append while another drains whole blocks. The averages,
 * the threshold count and the indexers read the lists without that lock. The static DownSample
 * helpers shrink a series to a requested number of points, giving each block's mean, maximum,
 * minimum or midpoint of its range.
 */
using System;
using System.Collections.Generic;

namespace ATADevices
{
    public class MeasureSamples
    {
        /// <summary>
        /// i5 and i12 stay index-aligned: index k of each holds the same sample, because AddSample
        /// appends to both and DequeueData removes the same count from both, each under lockObj.
        /// </summary>
        private List<double> i5;
        private List<double> i12;
        public const uint SampleRate = 1000;
        /// <summary>
        /// Set only through the property, and reset to 0 by every DequeueData call.
        /// </summary>
        private uint currentSample;
        private bool measured;
        /// <summary>
        /// Guards both lists together in AddSample and DequeueData.
        /// </summary>
        private object lockObj = new object();

        public MeasureSamples()
        {
            // Preallocates room for 45000 samples per list; the lists still grow past this.
            i5 = new List<double>(45000);
            i12 = new List<double>(45000);
        }

        public MeasureSamples(int capacity)
        {
            i5 = new List<double>(capacity);
            i12 = new List<double>(capacity);
        }

        /// <summary>
        /// The parameters shadow the fields, so the fields are reached through this.
        /// </summary>
        public void AddSample(double i5, double i12)
        {
            lock (lockObj)
            {
                this.i5.Add(i5);
                this.i12.Add(i12);
            }
        }

        public int TotalSamples
        {
            get { return i5.Count; }
        }

        public bool Measured
        {
            get { return measured; }
            set { measured = value; }
        }

        public uint CurrentSample
        {
            get { return currentSample; }
            set { currentSample = value; }
        }

        /// <summary>
        /// Returns only whole blocks. For example, 2500 stored samples with BlockSize 1000 give
        /// count 2000, and the other 500 wait for the next call. Row 0 holds i12 and row 1 holds
        /// i5. A BlockSize of 0 throws DivideByZeroException from the modulo.
        /// </summary>
        public double[,] DequeueData(int BlockSize)
        {
            lock (lockObj)
            {
                int count = i5.Count - (i5.Count % BlockSize);
                double[,] d = new double[2, count];
                for (int k = 0; k < count; k++)
                {
                    d[0, k] = i12[k];
                    d[1, k] = i5[k];
                }
                // The copied samples come off the front, so leftover samples keep their order and
                // sit at index 0 for the next call.
                i12.RemoveRange(0, count); i5.RemoveRange(0, count);
                currentSample = 0;
                return d;
            }
        }

        public double I5(int index)
        {
            return i5[index];
        }

        public double I12(int index)
        {
            return i12[index];
        }

        /// <summary>
        /// Sums all stored samples and divides by the count; with no samples this is 0/0, which
        /// gives NaN.
        /// </summary>
        public double GetAverageI5()
        {
            double avg = 0;
            for (int k = 0; k < TotalSamples; k++) avg += I5(k);
            return avg / TotalSamples;
        }

        public double GetAverageI12()
        {
            double avg = 0;
            for (int k = 0; k < TotalSamples; k++) avg += I12(k);
            return avg / TotalSamples;
        }

        /// <summary>
        /// Counts i12 samples strictly above n, so a sample equal to n is not counted.
        /// </summary>
        public int CountOfMoreThanI12(double n)
        {
            int result = 0;
            for (int k = 0; k < TotalSamples; k++) if (I12(k) > n) result++;
            return result;
        }

        /// <summary>
        /// Averages consecutive blocks of Count / rate samples (integer division), and any
        /// remainder at the end is dropped. For example, 10 points at rate 3 give blocksize 3:
        /// points 0-2, 3-5 and 6-8 are averaged and point 9 is ignored. Rate below 1 returns null.
        /// An empty list clamps rate to 0 and then throws DivideByZeroException.
        /// </summary>
        public static List<double> DownSample(List<double> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<double> result = new List<double>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                // The block's first sample seeds the sum, the inner loop adds the rest, and
                // dividing by blocksize turns the sum into the mean.
                result.Add(curr[line * blocksize]);
                int n = result.Count - 1;
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    result[n] += curr[x];
                }
                result[n] = result[n] / blocksize;
            }
            return result;
        }

        /// <summary>
        /// Float version of the block average, with the same block sizes, dropped remainder, null
        /// and empty-list behaviour.
        /// </summary>
        public static List<float> DownSample(List<float> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<float> result = new List<float>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                result.Add(curr[line * blocksize]);
                int n = result.Count - 1;
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    result[n] += curr[x];
                }
                result[n] = result[n] / blocksize;
            }
            return result;
        }

        /// <summary>
        /// Keeps each block's largest value, seeded with its first sample. For example, [1,5,2,4]
        /// at rate 2 gives [5,4].
        /// </summary>
        public static List<double> DownSampleMax(List<double> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<double> result = new List<double>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                result.Add(curr[line * blocksize]);
                int n = result.Count - 1;
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    result[n] = Math.Max(curr[x], result[n]);
                }
            }
            return result;
        }

        /// <summary>
        /// Float version of the block maximum.
        /// </summary>
        public static List<float> DownSampleMax(List<float> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<float> result = new List<float>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                result.Add(curr[line * blocksize]);
                int n = result.Count - 1;
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    result[n] = Math.Max(curr[x], result[n]);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps each block's smallest value. For example, [1,5,2,4] at rate 2 gives [1,2].
        /// </summary>
        public static List<double> DownSampleMin(List<double> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<double> result = new List<double>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                result.Add(curr[line * blocksize]);
                int n = result.Count - 1;
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    result[n] = Math.Min(curr[x], result[n]);
                }
            }
            return result;
        }

        /// <summary>
        /// Float version of the block minimum.
        /// </summary>
        public static List<float> DownSampleMin(List<float> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<float> result = new List<float>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                result.Add(curr[line * blocksize]);
                int n = result.Count - 1;
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    result[n] = Math.Min(curr[x], result[n]);
                }
            }
            return result;
        }

        /// <summary>
        /// Emits the midpoint between each block's minimum and maximum rather than its mean. For
        /// example, [1,5,2,4] at rate 2 gives (5+1)/2 = 3 and (4+2)/2 = 3.
        /// </summary>
        public static List<double> DownSampleMidl(List<double> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<double> result = new List<double>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                double min = curr[line * blocksize];
                double max = curr[line * blocksize];
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    min = Math.Min(curr[x], min);
                    max = Math.Max(curr[x], max);
                }
                result.Add((max + min) / 2);
            }
            return result;
        }

        /// <summary>
        /// Float version of the block midpoint of the range.
        /// </summary>
        public static List<float> DownSampleMidl(List<float> curr, int rate)
        {
            if (rate < 1) return null;
            if (rate > curr.Count) rate = curr.Count; // fewer samples than points: each sample is a block of its own
            List<float> result = new List<float>();
            int blocksize = curr.Count / rate;
            for (int line = 0; line < rate; ++line)
            {
                float min = curr[line * blocksize];
                float max = curr[line * blocksize];
                for (int x = line * blocksize + 1; x < (line + 1) * blocksize; ++x)
                {
                    min = Math.Min(curr[x], min);
                    max = Math.Max(curr[x], max);
                }
                result.Add((max + min) / 2);
            }
            return result;
        }
    }
}
