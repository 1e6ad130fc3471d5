using System;

namespace NetFSTools
{
	public static class NetFSConstants
	{
		/// <summary>
		/// Non-root NTFS references are 8-byte numbers used inside isideways lists, MFT records and B-trees.
		/// It looks like: SEQ.ENTRY.
		/// SEQ is a 2-byte value incremented each time MFT entry containing the attribute is recycled (deleted).
		/// ENTRY is MFT index, taken from __00000000.FILE number
		/// Root record (__00000000.FILE) looks simply a zero - UINT64
		/// </summary>
		public static UInt64 NTFS_MFT_REF_MASK = 0xFFFFFFFFFFFF;
		/// <summary>
		/// All 64 bits set, so it never equals a reference masked by NTFS_MFT_REF_MASK, which keeps
		/// only the low 48 bits.
		/// </summary>
		public static UInt64 NTFS_MFT_REF_UNKNOWN = 0xFFFFFFFFFFFFFFFF;

		public static UInt64 UNKNOWN_SIZE = 0xFFFFFFFFFFFFFFFF;

		public static UInt32 CLUSTER_SIZE_UNKNOWN = 0;

		public static UInt32 NTFS_DEFAULT_MFT_ENTRY_SIZE = 1024;
		public static UInt32 NTFS_DEFAULT_CLUSTER_SIZE = 4096;

		/// <summary>
		/// Stored as a power of two: 2^4 = 16 clusters, or 64 KiB with 4096-byte clusters.
		/// </summary>
		public static Byte NTFS_DEFAULT_COMPRESSION_UNIT = 4;
	}
}
