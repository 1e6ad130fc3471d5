using System.Runtime.InteropServices;

namespace NetFSTools
{
	/// <summary>
	/// Sector 0 of a disk: boot code, the four primary partition entries and the 0xAA55 signature.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MasterBootRecord
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 446)]
		public byte[] code;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public PartitionEntry[] entries;
		public ushort signature;
	}
}
