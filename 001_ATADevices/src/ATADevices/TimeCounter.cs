/*
 * A System.Timers.Timer whose Counter, starting at zero, grows by the interval on every Elapsed
 * tick. Counting begins only once the timer is started.
 */
using System.Timers;

namespace ATADevices
{
    class TimeCounter : System.Timers.Timer
    {
        public TimeCounter(double interval)
            : base(interval)
        {
            __counter = 0;
            this.Elapsed += new ElapsedEventHandler(TimeCounter_Elapsed);
        }

        void TimeCounter_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The interval is truncated to a whole number: with Interval 250.7 each tick adds 250,
            // so four ticks give 1000.
            __counter += (ulong)this.Interval;
        }

        private ulong __counter;
        public ulong Counter
        {
            get { return __counter; }
        }
    }
}
