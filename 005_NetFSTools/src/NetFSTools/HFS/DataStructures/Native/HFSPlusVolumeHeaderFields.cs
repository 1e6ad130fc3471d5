/*
 * Field layout of the HFS+ volume header. CustomMarshaler fills it from big-endian bytes and reads
 * the five trailing fork records as nested structures.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    /// <summary>
    /// The HFS+ / HFSX volume header (at byte 1024 of the volume).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HFSPlusVolumeHeaderFields
    {
        public ushort signature;
        public ushort version;
        public uint attributes;
        public uint lastMountedVersion;
        public uint journalInfoBlock;
        public uint createDate;
        public uint modifyDate;
        public uint backupDate;
        public uint checkedDate;
        public uint fileCount;
        public uint folderCount;
        /// <summary>
        /// Allocation block size in bytes. ExtentListFromHeader divides it by 512, so a 4096-byte
        /// block spans 8 sectors.
        /// </summary>
        public uint blockSize;
        public uint totalBlocks;
        public uint freeBlocks;
        public uint nextAllocation;
        public uint rsrcClumpSize;
        public uint dataClumpSize;
        public uint nextCatalogID;
        public uint writeCount;
        public ulong encodingsBitmap;
        /// <summary>
        /// Eight 32-bit words. The marshaler needs SizeConst to know how many to read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] finderInfo;
        public HFSPlusForkData allocationFile;
        public HFSPlusForkData extentsFile;
        public HFSPlusForkData catalogFile;
        public HFSPlusForkData attributesFile;
        public HFSPlusForkData startupFile;
    }
}
