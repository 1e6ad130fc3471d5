namespace NetFSTools.exFAT
{
	using System;
	using System.Runtime.InteropServices;
	using Common;

	/// <summary>
	/// The exFAT allocation table (32-bit entries): follows cluster chains.
	/// </summary>
	public class exFATAllocationTable
	{
		private const uint FIRST_DATA_CLUSTER = 2;
		/// <summary>
		/// Entries above this are bad-cluster and end-of-chain marks.
		/// </summary>
		private const uint LAST_VALID_CLUSTER = 0xFFFFFFF6;

		private readonly IClusterSpace __FATSpace;
		private readonly ulong __EntryCount;

		public exFATAllocationTable(IClusterSpace fatSpace)
		{
			if (fatSpace == null)
				throw new ArgumentNullException("fatSpace");
			__FATSpace = fatSpace;
			// Each entry is 4 bytes: 8 clusters of 512 bytes hold 1024 entries.
			__EntryCount = fatSpace.ClusterCount * fatSpace.ClusterSize / 4;
		}

		/// <summary>
		/// The FAT entry of a cluster: the next cluster of its chain, or an end/bad/free mark.
		/// </summary>
		public uint NextCluster(uint cluster)
		{
			if (cluster >= __EntryCount)
				throw new SpaceException("Cluster " + cluster + " is outside the allocation table");
			// Cluster 200 with 512-byte FAT clusters is byte 800, so the entry is in FAT cluster 1
			// at offset 288.
			ulong offset = (ulong)cluster * 4;
			Segment sector = new Segment(__FATSpace.ClusterSize);
			__FATSpace.ReadClusters(offset / __FATSpace.ClusterSize, 1, sector);
			return (uint)Marshal.ReadInt32(sector.Data, (int)(offset % __FATSpace.ClusterSize));
		}

		/// <summary>
		/// The chain that starts at firstCluster, as data-space clusters (cluster number - 2) by position in the chain.
		/// </summary>
		public ExtentList GetChainForCluster(uint firstCluster, FSFileAbortHelper abortHelper)
		{
			ExtentList chain = new ExtentList();
			ulong vcn = 0;
			uint cluster = firstCluster;
			// Ends at a free mark (0 or 1), an end or bad mark, or a number outside the table.
			while (cluster >= FIRST_DATA_CLUSTER && cluster <= LAST_VALID_CLUSTER && cluster < __EntryCount)
			{
				// An abort returns an empty list, never a partial chain.
				if (abortHelper.IsAborted)
					return new ExtentList();
				// A chain longer than the table must revisit a cluster.
				if (vcn >= __EntryCount)
					throw new SpaceException("Cluster chain from " + firstCluster + " has a loop");
				// FAT cluster numbers start at 2, while data-space clusters start at 0.
				chain.AddMapping(vcn++, cluster - FIRST_DATA_CLUSTER, 1);
				cluster = NextCluster(cluster);
			}
			return chain;
		}
	}
}
