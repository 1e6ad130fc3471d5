/*
 * Immutable record of a SCSI write outcome: the LBA, the result and either a block count with
 * bytes written, or a time value. Which fields carry data depends on the constructor used.
 */
using System.Diagnostics.Contracts;

namespace ATADevices.Ethernet
{
    public class SCSIWritingResult
    {
        private readonly long __LBA;
        private readonly uint __LBCount;
        private readonly int __Time;
        private readonly SCSIResult __Result;
        private readonly uint __BytesWritten;

        /// <summary>
        /// This constructor leaves Time at 0.
        /// </summary>
        public SCSIWritingResult(long LBA, uint LBCount, SCSIResult result, uint bytesWritten)
        {
            __LBA = LBA;
            __LBCount = LBCount;
            __Result = result;
            __BytesWritten = bytesWritten;
            __Time = 0;
        }

        /// <summary>
        /// This constructor leaves LBCount and BytesWritten at 0.
        /// </summary>
        public SCSIWritingResult(long LBA, int time, SCSIResult result)
        {
            __LBA = LBA;
            __LBCount = 0;
            __Result = result;
            __BytesWritten = 0;
            __Time = time;
        }

        public long LBA
        {
            get
            {
                return __LBA;
            }
        }

        public uint LBCount
        {
            get
            {
                return __LBCount;
            }
        }

        public int Time
        {
            get
            {
                return __Time;
            }
        }

        public SCSIResult Result
        {
            get
            {
                return __Result;
            }
        }

        public uint BytesWritten
        {
            get
            {
                return __BytesWritten;
            }
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            // Shows only LBA and LBCount; the result, time and byte count are omitted.
            return "LBA=" + __LBA + " LBCount=" + __LBCount;
        }
    }
}
