/*
 * Exposes an HFS allocation file as a byte bitmap read from a cluster space, reversing the bit
 * order inside every byte it returns.
 */
using System;
using System.Runtime.InteropServices;
using SO = OSServices;
using Common;
using NetFSTools.HFS.DataStructures;

namespace NetFSTools.HFS
{
    public class HFSBitmap : IFileSystemBitmap
    {
        private IClusterSpace __Space;

        public HFSBitmap(IClusterSpace allocationFileSpace)
        {
            if(allocationFileSpace == null)
            {
                throw new ArgumentNullException("HFSBitmap c-tor. IClusterSpace is null.");
            }

            __Space = allocationFileSpace;
        }

        #region IFileSystemBitmap implementation
        /// <summary>
        /// Copies size bytes starting at byte startPos. The cluster is reloaded for the first byte
        /// and at every 512-byte boundary; the cluster index is bitPos / 512 and the offset within
        /// it is bitPos % 512.
        /// </summary>
        public void ReadData(UInt64 startPos, uint size, Segment destination)
        {
            Segment seg = new Segment(__Space.ClusterSize);

            UInt64 bitPos = startPos;
            for (UInt64 i = 0; i < size; i++)
            {
                if (i % 512 == 0 || bitPos % 512 == 0)
                {
                    __Space.ReadClusters(bitPos / 512, 1, seg);
                }

                int pos = (int)(bitPos % 512);
                byte val = Marshal.ReadByte(seg.Data, pos);
                
                Marshal.WriteByte(destination.Data, (int)i, ReverseByteBits(val));

                bitPos++;
            }         
        }

        /// <summary>
        /// Bitmap length in bytes, counting 512 bytes per cluster.
        /// </summary>
        public UInt64 Size
        {
            get { return __Space.ClusterCount * 512; }
        }
        #endregion

        #region private routines
        /// <summary>
        /// Swaps the nibbles, then the bit pairs, then adjacent bits. For example, 0x01 becomes
        /// 0x10, then 0x40, then 0x80.
        /// </summary>
        private byte ReverseByteBits(byte b)
        {
            int res = (b >> 4) | (b & 0xf) << 4;
            res = (res & 0xCC) >> 2 | (res & 0x33) << 2;
            res = (res & 0xAA) >> 1 | (res & 0x55) << 1;

            return (byte)res;
        }
        #endregion
    }
}
