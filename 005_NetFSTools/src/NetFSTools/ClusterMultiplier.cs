/*
 * Presents a target cluster space as one whose clusters are Multiplier times larger, scaling start
 * and count on each read and write. With 512-byte target clusters and Multiplier 8, clusters are
 * 4096 bytes, and reading 2 clusters from cluster 3 reads 16 target clusters from cluster 24.
 */
using Common;

namespace NetFSTools
{
	public class ClusterMultiplier : IClusterSpace
	{
		private IClusterSpace __Target;
		private uint								__Multiplier;

		public ClusterMultiplier(IClusterSpace Target, uint Multiplier)
		{
			__Target = Target;
			__Multiplier = Multiplier;
		}


		#region IClusterSpace Members

		public uint ClusterSize
		{
			get 
			{
				return __Target.ClusterSize * __Multiplier;
			}
		}

		public ulong ClusterCount
		{
			get 
			{
				// Integer division drops trailing target clusters that don't fill a whole cluster:
				// 100 target clusters with Multiplier 8 give 12.
				return __Target.ClusterCount / __Multiplier;
			}
		}

		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
			__Target.ReadClusters(StartCluster * __Multiplier, ClusterCount * __Multiplier, Destination);
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
			__Target.WriteClusters(StartCluster * __Multiplier, ClusterCount * __Multiplier, DataToWrite);
		}

		#endregion
	}
}
