namespace NetFSTools {
using System;
using Common;

	/// <summary>
	/// Treats a given IClusterSpace as an ILinearSpace. No write operations.
	/// </summary>
	public class ClusterLinearizer : ILinearSpace
	{
		private IClusterSpace __Target;
		private Segment       __TmpBuffer;
		private UInt64        __SizeLimit = UInt64.MaxValue;

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="Target"></param>
		public ClusterLinearizer(IClusterSpace Target)
		{	__Target = Target; __TmpBuffer = new Segment(Target.ClusterSize); }

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="Target"></param>
		public ClusterLinearizer(IClusterSpace Target, UInt64 SizeLimit)
		{
			__Target = Target;
			__SizeLimit = SizeLimit;
			__TmpBuffer = new Segment(Target.ClusterSize);
		}

		/// <summary>
		/// Read data from source
		/// </summary>
		/// <param name="start_pos">Start position in source</param>
		/// <param name="byte_count">Byte count of the request</param>
		/// <param name="Destination">Destination buffer</param>
		public void ReadData(UInt64 start_pos, UInt32 byte_count, Segment Destination)
		{
			// Reads go through one shared temporary cluster buffer, so one instance should not
			// serve concurrent reads.
			SpaceException.AssertParameters(this, start_pos, byte_count, Destination);
			var Size_temp = Size;

			UInt32  clusterSize = __Target.ClusterSize;
			UInt64  invStart	= start_pos / clusterSize;
			UInt32  startOffset = (UInt32) (start_pos % clusterSize);

			// A request that ends inside its first cluster needs only one cluster read, copied
			// from startOffset.
			if (byte_count < clusterSize - startOffset) {
				__Target.ReadClusters(invStart, 1, __TmpBuffer);
				Destination.FillFrom(__TmpBuffer, startOffset, 0, byte_count);
				return;
			}

			// Example with 4096-byte clusters, start 5000 and count 10000: head 3192 bytes from
			// cluster 1, one middle cluster, then a 2712-byte tail.
			UInt32  DestOffset = 0, Temp;
			if (startOffset != 0) {
				__Target.ReadClusters(invStart, 1, __TmpBuffer);
				Temp = clusterSize-startOffset;
				Destination.FillFrom(__TmpBuffer, startOffset, DestOffset, Temp);
				DestOffset += Temp;
				byte_count -= Temp;
				invStart++;
			}

			var midCount = byte_count / clusterSize;
			var endCount = byte_count % clusterSize;

			if (midCount != 0) {
				// Whole clusters are read straight into Destination at DestOffset, with no copy
				// through the temporary buffer.
				__Target.ReadClusters(invStart, midCount, new Segment(Destination, DestOffset));
				DestOffset += clusterSize * midCount;
			}

			if (endCount != 0) {
				__Target.ReadClusters(invStart+midCount, 1, __TmpBuffer);
				Destination.FillFrom(__TmpBuffer, 0, DestOffset, endCount);
			}
		}

		/// <summary>
		/// Size of space
		/// </summary>
		public UInt64 Size {
			get {
				// A size limit replaces the cluster-based size, so slack after the logical end is
				// not reported.
				if (__SizeLimit != UInt64.MaxValue) {
						return __SizeLimit;
				}
				return __Target.ClusterCount * __Target.ClusterSize;
			}
		}
	}
}
