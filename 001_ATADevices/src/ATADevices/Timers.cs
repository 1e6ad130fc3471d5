using System.Diagnostics;

namespace ATADevices
{
    /// <summary>
    /// The high-resolution performance counter, and elapsed milliseconds since a reading of it.
    /// </summary>
    public static class Timers
    {
        public static long GetPerformanceCounter()
        {
            return Stopwatch.GetTimestamp();
        }

        public static void QueryPerformanceCounter(out long Counter)
        {
            Counter = Stopwatch.GetTimestamp();
        }

        public static long PerformanceDifferenceMs(long Start)
        {
            return (Stopwatch.GetTimestamp() - Start) * 1000 / Stopwatch.Frequency;
        }
    }
}
