namespace NetFSTools {
using System;
using Common;

	/// <summary>
	/// Helpers for Cluster space linearization
	/// </summary>
	public static class ClusterSpaceHelpers
	{
		/// <summary>
		/// Read clusters from a cluster space to a byte array
		/// </summary>
		/// <param name="space">Space</param>
		/// <param name="StartCluster">Start cluster</param>
		/// <param name="ClusterCount">Count of clusters</param>
		/// <param name="Destination">Destination buffer</param>
		public static unsafe void ReadClusters(IClusterSpace space, UInt64 StartCluster, UInt32 ClusterCount, byte[] Destination)
		{
			// Pinning keeps the array from moving while ReadClusters writes through the pointer;
			// an empty array throws here on index 0.
			fixed (byte* dest = &Destination[0])
			{
				var segment = new Segment(new IntPtr(dest), (UInt32) Destination.Length, false);
				try
				{
					space.ReadClusters(StartCluster, ClusterCount, segment);
				}
				finally
				{
					// Runs even if the read throws, so no finalizer runs for this segment.
					GC.SuppressFinalize(segment);
				}
			}
		}
	}
}
