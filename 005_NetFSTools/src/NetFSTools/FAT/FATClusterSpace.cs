using System;
using System.Collections.Generic;

using Common;

namespace NetFSTools.FAT
{
	/// <summary>
	/// The clusters of one FAT object as a space: cluster i is the i-th cluster of its chain.
	/// On the data space chain items are cluster numbers (data cluster = number - 2); on the raw sector space
	/// (the FAT12/16 root directory) they are sector numbers. A deleted file has no chain: its clusters are
	/// taken as contiguous from its first cluster. Reading past the last cluster gives zeros, the end mark of a
	/// directory that fills all its clusters.
	/// </summary>
	public class FATClusterSpace : IClusterSpace
	{
		private readonly IClusterSpace __Target;
		private readonly List<ulong> __Clusters;

		public FATClusterSpace(IClusterSpace target, FATChain chain)
		{
			if (target == null) throw new ArgumentNullException("FATClusterSpace.target");
			if (chain == null) throw new ArgumentNullException("FATClusterSpace.chain");

			bool dataClusters = target == chain.FileSystem.DataSpace;
			__Target = target;
			__Clusters = new List<ulong>();
			foreach (UInt32 c in chain.Chain)
				__Clusters.Add(dataClusters ? FATFileSystem.GetRealClusterNumber(c) : c);
		}

		public FATClusterSpace(IClusterSpace dataSpace, FATFileSystem fs, uint firstCluster, ulong fileSize)
		{
			if (dataSpace == null) throw new ArgumentNullException("FATClusterSpace.dataSpace");
			if (fs == null) throw new ArgumentNullException("FATClusterSpace.fs");

			__Target = dataSpace;
			__Clusters = new List<ulong>();
			ulong count = (fileSize + dataSpace.ClusterSize - 1) / dataSpace.ClusterSize;
			ulong first = FATFileSystem.GetRealClusterNumber(firstCluster);
			for (ulong i = 0; i < count && first + i < dataSpace.ClusterCount; i++)
				__Clusters.Add(first + i);
		}

		public uint ClusterSize
		{
			get { return __Target.ClusterSize; }
		}

		public ulong ClusterCount
		{
			get { return (ulong)__Clusters.Count; }
		}

		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			if (Destination == null)
				throw new ArgumentNullException("Destination");
			if ((ulong)ClusterCount * ClusterSize > Destination.Size)
				throw new SpaceException("Invalid destination buffer size");

			for (uint i = 0; i < ClusterCount; i++)
			{
				ulong index = StartCluster + i;
				if (index < (ulong)__Clusters.Count)
					__Target.ReadClusters(__Clusters[(int)index], 1, new Segment(Destination, i * ClusterSize, ClusterSize));
				else
					Destination.FillZero(i * ClusterSize, ClusterSize);
			}
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
			for (uint i = 0; i < ClusterCount; i++)
				__Target.WriteClusters(__Clusters[(int)(StartCluster + i)], 1, new Segment(DataToWrite, i * ClusterSize, ClusterSize));
		}
	}
}
