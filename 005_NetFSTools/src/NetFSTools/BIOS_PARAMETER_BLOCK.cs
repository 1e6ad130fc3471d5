using System.Runtime.InteropServices;

namespace NetFSTools
{
    /// <summary>
    /// The BIOS parameter block of a FAT or NTFS boot sector (at offset 0x0B).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BIOS_PARAMETER_BLOCK
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the 25 bytes map straight onto the sector.
        /// </summary>
        public ushort bytes_per_sector;
        public byte sectors_per_cluster;
        public ushort reserved_sectors;
        public byte fats;
        public ushort root_entries;
        /// <summary>
        /// Zero here means the count is in large_sectors.
        /// </summary>
        public ushort sectors;
        public byte media_type;
        public ushort sectors_per_fat;
        public ushort sectors_per_track;
        public ushort heads;
        public uint hidden_sectors;
        public uint large_sectors;
    }
}
