namespace NetFSTools {
using System;
using Common;

	/// <summary>
	/// Treats a given ILinear space as a consecutive array of clusters while reading data.
	/// No write operations
	/// </summary>
	public class LinearClusterizer : IClusterSpace
	{
		/*!	Cluster size */
		private UInt32		__ClusterSize;

		/*!		Target space */
		private ILinearSpace	__Target;

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="Target"></param>
		/// <param name="ClusterSize"></param>
		public	LinearClusterizer(ILinearSpace Target, UInt32 ClusterSize)
		{	__Target = Target; __ClusterSize = ClusterSize;
		}

		/// <summary>
		/// Cluster size
		/// </summary>
		public	UInt32	ClusterSize {
			get { return __ClusterSize; }
		}

		/// <summary>
		/// Clusters count
		/// </summary>
		public	UInt64	ClusterCount {
			// Truncates any partial tail: a 10000-byte target with 4096-byte clusters gives 2
			// clusters, and its last 1808 bytes cannot be reached.
			get { return __Target.Size / __ClusterSize; }
		}

		/// <summary>
		/// Read cluster from space
		/// </summary>
		/// <param name="StartCluster">Start cluster address</param>
		/// <param name="ClusterCount">count of clusters to read</param>
		/// <param name="Destination">Buffer to receive data</param>
		public	void	ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment Destination)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
			// The byte count is a 32-bit product. With 4096-byte clusters, one call must ask for
			// fewer than 1048576 clusters, or the count wraps.
			__Target.ReadData(StartCluster*__ClusterSize, ClusterCount*__ClusterSize, Destination);
		}

		/// <summary>
		/// Write cluster to space
		/// </summary>
		/// <param name="StartCluster">Cluster address to write to</param>
		/// <param name="ClusterCount">count of clusters</param>
		/// <param name="DataToWrite">Buffer to get the data</param>
		public	void	WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment DataToWrite)
		{
    		throw new Exception("Not implemented");
		}
	}
}
