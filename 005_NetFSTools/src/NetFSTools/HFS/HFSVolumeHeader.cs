/*
 * Recognizes and parses the header of an HFS, HFS+ or HFSX volume from a segment of raw bytes. The
 * static checks read only a 16-bit signature at byte offset 0 and a 16-bit version at offset 2.
 * GetPartitionType and IsHFSVolumeHeader apply the same decision, so they must be changed
 * together. The constructor does not validate: it picks a layout by signature, marshals the whole
 * header structure and fixes sector count, block size, version, first allocation block and three
 * extent lists, which are then exposed read-only.
 */
using System;
using Common;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS
{
    public class HFSVolumeHeader
    {
        private HFSType __HFSType;
        private Int64 __NumberOfSectors;
        private UInt32 __BlockSize;
        private UInt16 __Version;
        private UInt16 __FirstAllocationBlock;
        private ExtentList __CatalogFile;
        private ExtentList __ExtentsOverflowFile;
        private ExtentList __AllocationFile; 
        

        /// <summary>
        /// HFS+ and HFSX are accepted only when the version also matches. A known signature with
        /// another version, or an unknown signature, yields UNKPartition. Plain HFS is accepted on
        /// its signature alone, with no version check.
        /// </summary>
        public static EPartitionType GetPartitionType(Segment seg)
        {
            if (seg == null) throw new ArgumentNullException("GetPartitionType method. Segment is null.");
            const int Signature = 0;
            const int Version = 2;
            Int16 signature = CustomMarshaler.ReadInt16(seg.Data, Signature);
            Int16 version = CustomMarshaler.ReadInt16(seg.Data, Version);

            if(signature == (Int16)HFSPlusFSProbeFields.hfsPlusSignature)
            {
                if(version == (Int16)HFSPlusFSProbeFields.hfsPlusVersion)
                {
                    return EPartitionType.HFSPlusPartition;
                }
                else
                {
                    return EPartitionType.UNKPartition;
                }
            }
            else if (signature == (Int16)HFSPlusFSProbeFields.hfsXSignature)
            {
                if (version == (Int16)HFSPlusFSProbeFields.hfsXVersion)
                {
                    return EPartitionType.HFSXPartition;
                }
                else
                {
                    return EPartitionType.UNKPartition;
                }
            }
            else if(signature == (Int16)HFSPlusFSProbeFields.hfsSignature)
            {
                return EPartitionType.HFSPartition;
            }
            else
            {
                return EPartitionType.UNKPartition;
            }
        }

        /// <summary>
        /// Returns true in exactly the cases where GetPartitionType returns HFSPartition,
        /// HFSPlusPartition or HFSXPartition.
        /// </summary>
        public static bool IsHFSVolumeHeader(Segment seg)
        {
            if (seg == null) throw new ArgumentNullException("IsHFSVolumeHeader method. Segment is null.");
            const int Signature = 0;
            const int Version = 2;
            Int16 signature = CustomMarshaler.ReadInt16(seg.Data, Signature);
            Int16 version = CustomMarshaler.ReadInt16(seg.Data, Version);
            return IsHFSVolumeHeader(signature, version);
        }

        /// <summary>
        /// This overload serves callers that already hold both fields.
        /// </summary>
        public static bool IsHFSVolumeHeader(Int16 signature, Int16 version)
        {
            if (signature == (Int16)HFSPlusFSProbeFields.hfsPlusSignature)
            {
                if (version == (Int16)HFSPlusFSProbeFields.hfsPlusVersion)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (signature == (Int16)HFSPlusFSProbeFields.hfsXSignature)
            {
                if (version == (Int16)HFSPlusFSProbeFields.hfsXVersion)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (signature == (Int16)HFSPlusFSProbeFields.hfsSignature)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public HFSVolumeHeader(Segment seg)
        {
            if (seg == null) throw new ArgumentNullException("HFSVolumeHeader c-tor. Segment is null.");
            const int Signature = 0;
            Int16 signature = CustomMarshaler.ReadInt16(seg.Data, Signature);
            switch(signature)
            {
                case (Int16)HFSPlusFSProbeFields.hfsPlusSignature:
                    __HFSType = HFSType.HFSPlus;
                    break;
                case (Int16)HFSPlusFSProbeFields.hfsXSignature:
                    __HFSType = HFSType.HFSX;
                    break;
                // Every signature other than HFS+ or HFSX lands here, so bytes that are not an HFS
                // volume at all are parsed with the HFS layout; check them with IsHFSVolumeHeader
                // first.
                default:
                    __HFSType = HFSType.HFS;
                    break;
            }
            if(__HFSType == HFSType.HFSPlus || __HFSType == HFSType.HFSX)
            {

                HFSPlusVolumeHeaderFields HFSPlus = (HFSPlusVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg.Data, typeof(HFSPlusVolumeHeaderFields));
                // Counts are in 512-byte sectors. The cast makes the product 64-bit, and the
                // division gives sectors per block; for example, 1,000,000 blocks of 4096 bytes
                // give 1,000,000 * 8 = 8,000,000 sectors.
                __NumberOfSectors = ((long)HFSPlus.totalBlocks * (HFSPlus.blockSize / 512));
                __BlockSize = HFSPlus.blockSize;
                __Version = HFSPlus.version;
                __FirstAllocationBlock = 0; // for HFS+ & HFSX volumes

                // With the first allocation block fixed at zero, extents are converted using the
                // block size alone; the HFS branch also passes the offset.
                __CatalogFile = ExtentListFromHeader.Get(HFSPlus.catalogFile, __BlockSize);
                __ExtentsOverflowFile = ExtentListFromHeader.Get(HFSPlus.extentsFile, __BlockSize);
                __AllocationFile = ExtentListFromHeader.Get(HFSPlus.allocationFile, __BlockSize);
            }
            else if (__HFSType == HFSType.HFS)
            {
                HFSVolumeHeaderFields HFS = (HFSVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg.Data, typeof(HFSVolumeHeaderFields));
                // One extra block is counted when allocation blocks start past the volume start;
                // for example, 1000 blocks of 1024 bytes with firstAllocationBlock 5 give (1000 +
                // 1) * 2 = 2002 sectors.
                __NumberOfSectors = (HFS.totalBlocks + (HFS.firstAllocationBlock > 0 ? 1 : 0)) * (HFS.blockSize / 512);
                __BlockSize = HFS.blockSize;
                // No version is read from the HFS layout, so Version stays zero for these volumes.
                __Version = 0;
                __FirstAllocationBlock = HFS.firstAllocationBlock;

                __CatalogFile = ExtentListFromHeader.Get(HFS.catalogFile, __BlockSize, __FirstAllocationBlock);
                __ExtentsOverflowFile = ExtentListFromHeader.Get(HFS.extentsOverflowFile, __BlockSize, __FirstAllocationBlock);
                // The allocation list is built from the bitmap's first block alone, through a Get
                // overload that takes neither the block size nor the first allocation block.
                __AllocationFile = ExtentListFromHeader.Get(HFS.volumeBitmapFirstBlock);
            }
        }

        // Properties
        public HFSType HFSType { get { return __HFSType; } }
        /// <summary>
        /// This count is in 512-byte sectors, not allocation blocks.
        /// </summary>
        public Int64 NumberOfSectors { get { return __NumberOfSectors; } }
        public UInt32 BlockSize { get { return __BlockSize; } }
        public UInt16 Version { get { return __Version; } }
        public UInt16 FirstAllocationBlock { get { return __FirstAllocationBlock; } }
        public ExtentList CatalogFile { get { return __CatalogFile; } }
        public ExtentList ExtentsOverflowFile { get { return __ExtentsOverflowFile; } }
        public ExtentList AllocationFile { get { return __AllocationFile; } }

    }
}
