/*
 * BlockOfSectors is an immutable LBA and count pair with value equality. ATADiskSpace adapts an
 * ATADisk to the cluster-space and linear-space interfaces by treating one sector as one cluster.
 * Reads and writes go to the disk's ReadSectors and WriteSectors in DMA mode, and any nonzero
 * result becomes a DiskException.
 */
using System;
using Common;
using OSServices;
using Logger;
using Communication;
using ATADevices.Ethernet;

namespace ATADevices
{
    public class BlockOfSectors
    {
        public long LBA { get; private set; }
        public int LBCount { get; private set; }

        public BlockOfSectors(long lba, int lbCount)
        {
            LBA = lba;
            LBCount = lbCount;
        }

        /// <summary>
        /// Combines both fields, matching Equals, which compares both, so instances behave
        /// consistently as dictionary or set keys.
        /// </summary>
        public override int GetHashCode()
		{
            return HashHelper.GetHashCode<long, int>(LBA, LBCount);
		}

        public override bool Equals(object obj)
        {
			// Anything that is not a BlockOfSectors, null included, compares unequal.
			if (!(obj is BlockOfSectors))
				return false;

            return LBA == ((BlockOfSectors)obj).LBA && LBCount == ((BlockOfSectors)obj).LBCount;
        }
    }

    public class ATADiskSpace : IClusterSpace, ILinearSpace
    {
		ATADisk disk;
		/// <summary>
		/// Passed to every sector call; it reuses the identify constant, 20000.
		/// </summary>
		int __Timeout = ATAChannel.DEFAULT_IDENTIFY_TIMEOUT;

        public ATADiskSpace(ATADisk disk)
		{
			this.disk = disk;
		}

        /// <summary>
        /// Cluster size equals the sector size, so cluster N is sector N.
        /// </summary>
        public uint ClusterSize
        {
            get { return disk.SectorSize; }
        }

        public ulong ClusterCount
        {
            get { return disk.SectorCount; }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            // StartCluster is cast to Int64 and ClusterCount to int before the call.
            if (disk.ReadSectors((Int64)StartCluster, (int)ClusterCount, Destination, __Timeout, IOMode.DMA, true) != 0)
                throw new DiskException(String.Format("Sector {0} read error", StartCluster));
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            if (disk.WriteSectors((Int64)StartCluster, (int)ClusterCount, DataToWrite, __Timeout, IOMode.DMA) != 0)
                throw new DiskException(String.Format("Sector {0} write error", StartCluster));
        }

        /// <summary>
        /// Converts a byte range to sectors; both start and size must be sector aligned. With
        /// 512-byte sectors, StartPos 4096 and Size 1024 read 2 sectors from LBA 8, while StartPos
        /// 100 throws.
        /// </summary>
        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            if ((StartPos % disk.SectorSize) != 0)
                throw new InvalidOperationException("ReadData: StartPos should be at the sector boundary");
            if ((Size % disk.SectorSize) != 0)
                throw new InvalidOperationException("ReadData: Size should be devidable by sector size");
            if (disk.ReadSectors((Int64)StartPos / disk.SectorSize, (int)Size / (int)disk.SectorSize, Destination, __Timeout, IOMode.DMA, true) != 0)
                throw new DiskException(String.Format("Sector {0:N0} read error", StartPos / disk.SectorSize));
        }

        /// <summary>
        /// Capacity as the disk reports it.
        /// </summary>
        public ulong Size
        {
            get { return disk.Capacity; }
        }

        public ATADisk Disk { get { return disk; } }
    }
}
