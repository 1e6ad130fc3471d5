/*
 * Word layout of the 512-byte ATA IDENTIFY block. Pack = 1 and a total of 256 ushort words, fixed
 * by each array's SizeConst, keep every field at its word position, so changing any count moves
 * every later field.
 */
using System.Runtime.InteropServices;

namespace NetFSTools
{
	/// <summary>
	/// The 512-byte IDENTIFY DEVICE data (256 words, ATA/ATAPI-8 layout).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct IdSector
	{
		public ushort GeneralConfiguration;                 // word 0
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
		public ushort[] wReserved1;                         // words 1-9
		/// <summary>
		/// ATA strings hold two characters per word with the first in the high byte, so the bytes
		/// must be swapped within each word before decoding.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public ushort[] SerialNumber;                       // words 10-19
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public ushort[] wReserved20;                        // words 20-22
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public ushort[] FirmwareRevision;                   // words 23-26
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
		public ushort[] ModelNumber;                        // words 27-46
		public ushort wReserved47;
		public ushort wReserved48;
		/// <summary>
		/// LBA support is the 0x0200 mask, which is bit 9.
		/// </summary>
		public ushort Capabilities;                         // word 49: bit 9 LBA
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public ushort[] wReserved50;                        // words 50-59
		/// <summary>
		/// The 28-bit count is Low + (High &lt;&lt; 16). High 2 and Low 5 give 131077 sectors.
		/// </summary>
		public ushort UserAddressableSectorsLow;            // words 60-61: LBA28 sectors
		public ushort UserAddressableSectorsHigh;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
		public ushort[] wReserved62;                        // words 62-81
		public ushort CommandSetSupported82;
		/// <summary>
		/// When bit 10 (0x0400) is set, MaxUserLBA48 holds a 64-bit count with the least
		/// significant word first.
		/// </summary>
		public ushort CommandSetSupported83;                // word 83: bit 10 48-bit addressing
		public ushort CommandSetSupported84;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public ushort[] CommandSetEnabled;                  // words 85-87
		public ushort UltraDMA;                             // word 88: high byte = selected mode
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
		public ushort[] wReserved89;                        // words 89-99
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public ushort[] MaxUserLBA48;                       // words 100-103
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
		public ushort[] wReserved104;                       // words 104-105
		public ushort PhysicalLogicalSectorSize;            // word 106
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public ushort[] wReserved107;                       // words 107-116
		/// <summary>
		/// Logical sector size counted in 16-bit words, with the High word above the Low word. The
		/// size in bytes is twice the value.
		/// </summary>
		public ushort LogicalSectorWordsLow;                // words 117-118
		public ushort LogicalSectorWordsHigh;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
		public ushort[] wReserved119;                       // words 119-127
		public ushort SecurityStatus;                       // word 128
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 77)]
		public ushort[] wReserved129;                       // words 129-205
		public ushort SCTCommandTransport;                  // word 206: bit 0 SCT, bit 1 long sector access
		/// <summary>
		/// Index 10 is word 217, because the array starts at word 207.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 49)]
		public ushort[] wReserved207;                       // words 207-255 ([10] = word 217, rotation rate)
	}
}
