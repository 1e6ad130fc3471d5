/*
 * Pack = 1 keeps every field at its on-disk offset within the entry.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.FAT
{
	/// <summary>
	/// A 32-byte FAT directory entry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct FATDirectoryEntry
	{
		/// <summary>
		/// Holds 8 name characters followed by 3 extension characters, padded with spaces.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
		public char[] DIR_Name;
		public byte DIR_Attr;
		public byte DIR_NTRes;
		public byte DIR_CrtTimeTenth;
		public UInt16 DIR_CrtTime;
		public UInt16 DIR_CrtDate;
		public UInt16 DIR_LstAccDate;
		/// <summary>
		/// These bits are joined with DIR_FstClusLO to form the 32-bit first cluster.
		/// </summary>
		public UInt16 DIR_FstClusHI;
		public UInt16 DIR_WrtTime;
		public UInt16 DIR_WrtDate;
		public UInt16 DIR_FstClusLO;
		public UInt32 DIR_FileSize;
	}
}
