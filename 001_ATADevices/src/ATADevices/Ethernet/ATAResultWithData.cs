/*
 * Immutable record pairing an ATA command result with the LBA it concerned and a time value.
 */
namespace ATADevices.Ethernet
{
    public class ATAResultWithData
    {
        private readonly ATAResult __Result;
        private readonly int __Time;
        private readonly long __LBA;

        /// <summary>
        /// The parameter order is result, LBA, time.
        /// </summary>
        public ATAResultWithData(ATAResult result, long LBA, int time)
        {
            __Result = result;
            __Time = time;
            __LBA = LBA;
        }

        public ATAResult Result
        {
            get
            {
                return __Result;
            }
        }

        public int Time
        {
            get
            {
                return __Time;
            }
        }

        public long LBA
        {
            get
            {
                return __LBA;
            }
        }
    }
}
