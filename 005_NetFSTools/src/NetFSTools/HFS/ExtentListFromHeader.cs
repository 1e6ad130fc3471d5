using System;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS
{
    /// <summary>
    /// The extents of a special file as 512-byte sectors of the volume (they are mapped onto the sector space).
    /// </summary>
    public static class ExtentListFromHeader
    {
        /// <summary>
        /// Mappings are in 512-byte sectors. The bitmap bound below is 65536 bits / 8 / 512 = 16
        /// sectors.
        /// </summary>
        private const uint SECTOR_SIZE = 512;

        /// <summary>
        /// HFS keeps at most 65535 allocation blocks, so its bitmap never needs more than 8 KiB.
        /// </summary>
        private const ulong HFS_MAX_BITMAP_SECTORS = 65536 / 8 / SECTOR_SIZE;

        /// <summary>
        /// An HFS+ fork: its eight extents in allocation blocks from the start of the volume.
        /// </summary>
        public static ExtentList Get(HFSPlusForkData Fork, uint BlockSize)
        {
            var result = new ExtentList();
            // Worked example: BlockSize 4096 gives 8, so startBlock 10 maps to sector 80 and 3
            // blocks span 24 sectors.
            ulong sectorsPerBlock = BlockSize / SECTOR_SIZE;
            ulong vcn = 0;
            foreach (HFSPlusExtentDescriptor extent in Fork.extents)
            {
                // A zero blockCount ends the list; no extent after it is read.
                if (extent.blockCount == 0)
                    break;
                // vcn is the running sector offset within the fork, so each extent follows the
                // previous one with no gap.
                result.AddMapping(vcn, extent.startBlock * sectorsPerBlock, extent.blockCount * sectorsPerBlock);
                vcn += extent.blockCount * sectorsPerBlock;
            }
            return result;
        }

        /// <summary>
        /// An HFS extent record: allocation blocks counted from the first allocation block's sector.
        /// </summary>
        public static ExtentList Get(HFSExtentRecord Record, uint BlockSize, ushort FirstAllocationBlock)
        {
            var result = new ExtentList();
            ulong sectorsPerBlock = BlockSize / SECTOR_SIZE;
            ulong vcn = 0;
            foreach (HFSExtentDescriptor extent in Record.extents)
            {
                if (extent.blockCount == 0)
                    break;
                // FirstAllocationBlock is already a sector number, so it is added unscaled: first
                // block 6, startBlock 3 and 2 sectors per block give sector 12.
                result.AddMapping(vcn, FirstAllocationBlock + extent.startBlock * sectorsPerBlock, extent.blockCount * sectorsPerBlock);
                vcn += extent.blockCount * sectorsPerBlock;
            }
            return result;
        }

        /// <summary>
        /// The HFS volume bitmap: from its first sector, as long as the largest bitmap HFS has.
        /// </summary>
        public static ExtentList Get(short VolumeBitmapFirstBlock)
        {
            var result = new ExtentList();
            // The ushort cast reads the signed field as unsigned, so values above 32767 keep their
            // sector number instead of going negative.
            result.AddMapping(0, (ushort)VolumeBitmapFirstBlock, HFS_MAX_BITMAP_SECTORS);
            return result;
        }
    }
}
