/*
 * Recognises FAT boot sectors and sorts them into FAT12, FAT16 or FAT32 by their count of data
 * clusters. The abstract base checks the 0xAA55 signature and the BIOS parameter block, computes
 * the cluster count, and leaves it in FATClusters. Each subclass calls base.Validate first and
 * then tests that field against its own range. FAT12 answers Valid. FAT16 and FAT32 also require
 * the extended boot signature and answer only LooksLike.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public abstract class FATBootSectorValidator : FSStructureValidator
    {
        /// <summary>
        /// Cluster count from the latest Validate call on this instance. Subclasses read it right
        /// after base.Validate returns LooksLike.
        /// </summary>
        protected UInt32 FATClusters;

        public override EStructureClass Class
        {
            get { return EStructureClass.PartitionFS; }
        }

        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Hard; }
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
        {
            UInt16 signature = (UInt16)Marshal.ReadInt16(Data.Data, 510);

            if (signature != 0xAA55)
            {
                return EStructureValidationStatus.Invalid;
            }

            byte numberOfFats = Marshal.ReadByte(Data.Data, 16);

            if (numberOfFats == 0)
            {
                return EStructureValidationStatus.Invalid;
            }

            UInt32 bytesPerSector = (UInt16)Marshal.ReadInt16(Data.Data, 0x0B);
            byte cluster = Marshal.ReadByte(Data.Data, 0x0D);
            UInt32 clusterSize = bytesPerSector * cluster;

            // Zero bytes per sector or zero sectors per cluster would break the divisions below.
            // Clusters larger than 0x10000 bytes (64 KiB) are rejected as well.
            if (clusterSize > 0x10000 || bytesPerSector == 0 || cluster == 0)
            {
                return EStructureValidationStatus.Invalid;
            }

            UInt32 rootEntries = (UInt16)Marshal.ReadInt16(Data.Data, 0x11);

            // Root directory entries are 32 bytes each, rounded up to whole sectors. For example,
            // 512 entries × 32 = 16384 bytes, and (16384 + 511) / 512 = 32 sectors. A FAT32 sector
            // stores 0 entries here, which gives 0.
            UInt32 rootDirSectors = ((rootEntries * 32) + bytesPerSector - 1) / bytesPerSector;

            UInt32 reservedSectors = (UInt16)Marshal.ReadInt16(Data.Data, 0x0E);
            UInt32 sectors16 = (UInt16)Marshal.ReadInt16(Data.Data, 0x13);
            UInt32 fatSize16 = (UInt16)Marshal.ReadInt16(Data.Data, 0x16);

            UInt32 fatSize;

            // A zero 16-bit field means the value is held in the 32-bit field instead: sectors per
            // FAT at 0x24, total sectors at 0x20.
            if (fatSize16 != 0)
            {
                fatSize = fatSize16;
            }
            else
            {
                fatSize = (UInt32)Marshal.ReadInt32(Data.Data, 0x24);
            }

            UInt32 sectors;

            if (sectors16 != 0)
            {
                sectors = sectors16;
            }
            else
            {
                sectors = (UInt32)Marshal.ReadInt32(Data.Data, 0x20);
            }



            // This guard keeps the unsigned subtraction below from wrapping when the metadata
            // claims more sectors than the volume holds.
            if (sectors < reservedSectors + (numberOfFats * fatSize) + rootDirSectors)
            {
                return EStructureValidationStatus.Invalid;
            }

            UInt32 dataSectors = sectors - (reservedSectors + (numberOfFats * fatSize) + rootDirSectors);

            // Example: 20000 data sectors at 4 sectors per cluster give 5000 clusters, which only
            // the FAT16 range accepts.
            FATClusters = dataSectors / cluster;

            return EStructureValidationStatus.LooksLike;
        }

        #region Protected routines

        /// <summary>
        /// Accepts the extended boot signature byte 0x29 at either offset 0x26 (FAT12/16 layout) or
        /// 0x42 (FAT32 layout).
        /// </summary>
        protected bool CheckBootSignature(Segment segment)
        {
            bool result = (Marshal.ReadByte(segment.Data, 0x42) == 0x29 || Marshal.ReadByte(segment.Data, 0x26) == 0x29);

            return result;
        }
        #endregion
    }

    [Serializable]
    public class FAT12BootSectorValidator : FATBootSectorValidator
    {
        public FAT12BootSectorValidator() { }

        public FAT12BootSectorValidator(SerializationInfo info, StreamingContext context) { }

        #region public methods overriden

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
        {
            EStructureValidationStatus baseStatus = base.Validate(Data, Context, ref TagValue);

            // FAT12 means 1 to 4084 clusters, and zero is excluded. No extended boot signature is
            // required. This is the only subclass that can return Valid rather than LooksLike.
            if ((baseStatus == EStructureValidationStatus.LooksLike) && (FATClusters != 0) && (FATClusters < 4085))
            {
                return EStructureValidationStatus.Valid;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        }
        #endregion
    }

    [Serializable]
    public class FAT16BootSectorValidator : FATBootSectorValidator
    {
        public FAT16BootSectorValidator() { }
        public FAT16BootSectorValidator(SerializationInfo info, StreamingContext context) { }

        #region public methods overriden

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
        {
            EStructureValidationStatus baseStatus = base.Validate(Data, Context, ref TagValue);

            // FAT16 covers 4085 through 65524 clusters.
            if ((baseStatus == EStructureValidationStatus.LooksLike) && (FATClusters >= 4085) && (FATClusters < 65525) && CheckBootSignature(Data))
            {
                return EStructureValidationStatus.LooksLike;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        }
        #endregion

    }

    [Serializable]
    public class FAT32BootSectorValidator : FATBootSectorValidator
    {
        public FAT32BootSectorValidator() { }
        public FAT32BootSectorValidator(SerializationInfo info, StreamingContext context) { }

        #region public methods overriden

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
        {
            EStructureValidationStatus baseStatus = base.Validate(Data, Context, ref TagValue);

            // FAT32 covers 65525 clusters and above, with no upper bound checked here.
            if ((baseStatus == EStructureValidationStatus.LooksLike) && (FATClusters >= 65525) && CheckBootSignature(Data))
            {
                return EStructureValidationStatus.LooksLike;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        }
        #endregion
    }
}
