/*
 * Reads the exFAT allocation bitmap, one bit per cluster, as bytes from the cluster space that
 * holds it. Size rounds the bit count up to whole bytes, so 20 clusters give 3 bytes. ReadData
 * copies byte by byte and reloads a cluster each time the position crosses a cluster boundary;
 * with 512-byte clusters, reading 4 bytes from position 510 takes 2 bytes from cluster 0 and 2
 * from cluster 1.
 */
namespace NetFSTools.exFAT
{
	using Common;
	using System.Runtime.InteropServices;
	using System;

	public class exFATBitmap : IFileSystemBitmap
	{
		private IClusterSpace __BitmapSpace;
		private UInt32		  __TotalClusters;

		public exFATBitmap(IClusterSpace bitmapSpace, UInt32 totalClusters)
		{
			if(null == bitmapSpace)
			{
				throw new ArgumentNullException();
			}

			__BitmapSpace = bitmapSpace;
			__TotalClusters = totalClusters;
		}

		public void ReadData(UInt64 startPos, UInt32 size, Segment destination)
		{
			if(null == destination)
			{
				throw new System.ArgumentNullException("destination");
			}
			// Only Size is checked against the destination; bytes are written from its offset 0.
			if( size > destination.Size)
			{
				throw new System.ArgumentException("strartPos + size should be <= destination size");
			}

			Segment clusterSeg = new Segment(__BitmapSpace.ClusterSize);

			UInt64 clusterNo = startPos / __BitmapSpace.ClusterSize;
			__BitmapSpace.ReadClusters(clusterNo, 1, clusterSeg);

			for(UInt32 i = 0; i < size; i++)
			{
				// The first cluster was read before the loop, so a reload happens only at
				// boundaries after the first byte.
				if((i + startPos) % __BitmapSpace.ClusterSize == 0 && i > 0)
				{
					clusterNo = (i + startPos) / __BitmapSpace.ClusterSize;
					__BitmapSpace.ReadClusters(clusterNo, 1, clusterSeg);
				}

				byte val = Marshal.ReadByte(clusterSeg.Data, (int)((i + startPos) % __BitmapSpace.ClusterSize));
				Marshal.WriteByte(destination.Data, (int)(i), val);
			}
		}

		public UInt64 Size
		{
			get
			{
				return (__TotalClusters + 7) / 8;
			}
		}
	}
}
