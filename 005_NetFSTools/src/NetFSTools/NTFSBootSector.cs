/*
 * Reads an NTFS boot sector by mapping the first bytes of a buffer onto the NTFS_BOOT_SECTOR
 * structure. The constructor rejects the sector unless the OEM ID, the end marker and the sector
 * and cluster geometry all check out. The properties then read the fields directly. Record sizes
 * come from the signed per-record counts through RecordSize, which uses ClusterSize when the count
 * is positive.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// The NTFS boot sector: geometry and the places of the MFT and its mirror.
    /// </summary>
    public class NTFSBootSector
    {
        private const ulong NTFS_OEM_ID = 0x202020205346544EUL; // "NTFS    "
        private const ushort END_OF_SECTOR_MARKER = 0xAA55;

        private readonly NTFS_BOOT_SECTOR __Fields;

        public NTFSBootSector(Segment Data)
        {
            if (Data == null)
                throw new ArgumentNullException("Data");
            // The structure is copied straight out of unmanaged memory, so a buffer shorter than
            // one 512-byte sector would be read past its end.
            if (Data.Size < 512)
                throw new NTFSException("Boot sector buffer is too small");

            __Fields = (NTFS_BOOT_SECTOR)Marshal.PtrToStructure(Data.Data, typeof(NTFS_BOOT_SECTOR));
            if (__Fields.oem_id != NTFS_OEM_ID || __Fields.end_of_sector_marker != END_OF_SECTOR_MARKER)
                throw new NTFSException("Not an NTFS boot sector");
            // Bytes per sector must be at least 256 and sectors per cluster nonzero, and both must
            // be powers of two. x & (x - 1) is zero only for a power of two, so 4096 passes and
            // 4095 fails.
            if (__Fields.bpb.bytes_per_sector < 256 || (__Fields.bpb.bytes_per_sector & (__Fields.bpb.bytes_per_sector - 1)) != 0
                || __Fields.bpb.sectors_per_cluster == 0 || (__Fields.bpb.sectors_per_cluster & (__Fields.bpb.sectors_per_cluster - 1)) != 0)
                throw new NTFSException("Invalid NTFS geometry");
        }

        public uint BytesPerSector
        {
            get { return __Fields.bpb.bytes_per_sector; }
        }

        public uint SectorsPerCluster
        {
            get { return __Fields.bpb.sectors_per_cluster; }
        }

        public uint ClusterSize
        {
            get { return BytesPerSector * SectorsPerCluster; }
        }

        /// <summary>
        /// Size of an MFT record: clusters when positive, 2^-n bytes when negative.
        /// </summary>
        public uint MFTRecordSize
        {
            get { return RecordSize(__Fields.clusters_per_mft_record); }
        }

        public uint IndexRecordSize
        {
            get { return RecordSize(__Fields.clusters_per_index_record); }
        }

        public ulong MFTlcn
        {
            get { return __Fields.mft_lcn; }
        }

        public ulong MFTMirrLcn
        {
            get { return __Fields.mftmirr_lcn; }
        }

        public ulong NumberOfSectors
        {
            get { return __Fields.number_of_sectors; }
        }

        public ulong VolumeSerialNumber
        {
            get { return __Fields.volume_serial_number; }
        }

        private uint RecordSize(sbyte value)
        {
            // Example: with 4096-byte clusters a value of 1 gives 4096 bytes, while -10 gives 1 <<
            // 10 = 1024 bytes whatever the cluster size. A value of 0 takes the shift branch and
            // gives 1.
            return value > 0 ? (uint)value * ClusterSize : 1u << -value;
        }
    }
}
