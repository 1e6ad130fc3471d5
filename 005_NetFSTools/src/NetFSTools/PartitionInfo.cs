/*
 * Describes one partition as a serializable value: its type, health status, starting sector,
 * sector count and a separately kept real starting sector. The Friendly properties turn these
 * values into display strings. Every byte size assumes 512-byte sectors, whatever the disk's real
 * sector size. Because this is a struct, it is copied on assignment, so setting a property on a
 * copy leaves the original unchanged.
 */
using System;
using Common;

namespace NetFSTools
{
	[Serializable]
    public struct PartitionInfo
    {
		/// <summary>
		/// This is the bytes-per-sector figure behind Size and FriendlyPartitionSize.
		/// </summary>
		const int DefaultSectorSize = 512;

        private EPartitionStatus __Status;
        private EPartitionType __PartitionType;
        private uint __StartingSector;
        private uint __SectorCount;
        private uint __RealStartingSector;   // needed for auto-detection (it tells original partition start, since StartingSector can be made relative in some circumstanses)

        /// <summary>
        /// The text shows StartingSector, not RealStartingSector.
        /// </summary>
        public override string ToString()
        {
            return "Partition at " + __StartingSector + " size: " + __SectorCount + " secs " + __PartitionType + " status: " + __Status;
        }

        // Summary:
        //     Type of partition
        public EPartitionType PartitionType
        {
            get
            {
                return __PartitionType;
            }
            set
            {
                __PartitionType = value;
            }
        }

        public string FriendlyPartitionType
        {
            get
            {
                // Any type not listed here reads as "Unknown".
                switch (__PartitionType)
                {
                    case EPartitionType.FAT12Partition:
                        return "FAT 12";
                    case EPartitionType.FAT16Partition:
                        return "FAT 16";
                    case EPartitionType.FAT32Partition:
                        return "FAT 32";
                    case EPartitionType.NTFSPartition:
                        return "NTFS";
                    case EPartitionType.Ext2Partition:
                        return "ext2";
                    case EPartitionType.Ext3Partition:
                        return "ext3";
                    case EPartitionType.Ext4Partition:
                        return "ext4";
                    case EPartitionType.HFSPartition:
                        return "HFS";
                    case EPartitionType.HFSPlusPartition:
                        return "HFS+";
                    case EPartitionType.HFSXPartition:
                        return "HFSX";
                    case EPartitionType.exFATPartition:
                        return "exFAT";
                    case EPartitionType.ExtendedPartition:
                        return "Extended partition";
                    default:
                        return "Unknown";
                }
            }
        }

        public string FriendlyPartitionStatus
        {
            get
            {
                // Any status not listed here reads as "Unknown health".
                switch (__Status)
                {
                    case EPartitionStatus.Good:
                        return "Good";
                    case EPartitionStatus.Average:
                        return "Average";
                    case EPartitionStatus.LooksGood:
                        return "Looks good";
                    case EPartitionStatus.Poor:
                        return "Poor";
                    default:
                        return "Unknown health";
                }
            }
        }

        /// <summary>
        /// Uses decimal units, truncating integer division and strict thresholds. For example,
        /// 2,000,000 sectors are 1,024,000,000 bytes and show as "1 GB", while exactly
        /// 1,000,000,000 bytes show as "1000 MB".
        /// </summary>
        public string FriendlyPartitionSize
        {
            get
            {
                // Starting from a ulong keeps the product in 64 bits, so large sector counts do
                // not wrap.
                ulong size = PartitionInfo.DefaultSectorSize;
                size *= this.SectorCount;
                if (size > 1000000000)
                {
                    return string.Format("{0} GB", size / 1000000000);
                }
                else if (size > 1000000)
                {
                    return string.Format("{0} MB", size / 1000000);
                }
                else if (size > 1000)
                {
                    return string.Format("{0} KB", size / 1000);
                }
                else
                {
                    return string.Format("{0} B", size);
                }
            }
        }

        public ulong Size 
        {
            get 
            {
                // The count is widened to ulong before multiplying, for the same reason.
                return (ulong)this.SectorCount * PartitionInfo.DefaultSectorSize;
            }
        }

        //
        // Summary:
        //     Partition's staring sector					
        public uint StartingSector
        {
            get
            {
                return __StartingSector;
            }
            set
            {
                __StartingSector = value;
            }
        }

        /// <summary>
        /// Summary: Partition's ending sector
        /// </summary>
        public uint EndingSector
        {
            get
            {
                // The sum is computed in long so that a zero count does not wrap. For example,
                // start 2048 with 1000 sectors ends at 3047, and start 0 with 0 sectors gives 0
                // rather than uint.MaxValue.
                return (uint)Math.Max(0L, (long)this.__StartingSector + this.__SectorCount - 1);
            }

        }

        //
        // Summary:
        //     Partition's sector counts
        public uint SectorCount
        {
            get
            {
                return __SectorCount;
            }
            set
            {
                __SectorCount = value;
            }
        }

        //
        // Summary:
        //     Represents the state of partition
        public EPartitionStatus Status
        {
            get
            {
                return __Status;
            }
            set
            {
                __Status = value;
            }
        }

        /// <summary>
        /// This value is set on its own; the StartingSector setter leaves it untouched.
        /// </summary>
        public uint RealStartingSector
        {
            get
            {
                return __RealStartingSector;
            }
            set
            {
                __RealStartingSector = value;
            }
        }
    }
}
