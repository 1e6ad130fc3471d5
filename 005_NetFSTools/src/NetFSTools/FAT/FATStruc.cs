using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools.FAT
{
	/// <summary>
	/// FAT boot sector layouts and the FAT type rule.
	/// </summary>
	public static class FATStruc
	{
		const ushort BOOT_SIGNATURE = 0xAA55;
		const int BOOT_SIGNATURE_OFFSET = 510;
		const uint MAX_FAT12_CLUSTERS = 4084;
		const uint MAX_FAT16_CLUSTERS = 65524;

		/// <summary>
		/// The part common to every FAT boot sector: jump, OEM name and BPB.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SCommonBootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] jump;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] oem_name;
			public BIOS_PARAMETER_BLOCK bpb;
		}

		/// <summary>
		/// FAT12/FAT16 boot sector up to the volume label and file system type.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT16BootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] jump;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] oem_name;
			public BIOS_PARAMETER_BLOCK bpb;
			public byte drive_number;
			public byte reserved1;
			public byte boot_signature;
			public uint volume_id;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
			public byte[] volume_label;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] fs_type;
		}

		/// <summary>
		/// The FAT32 part that follows the BPB (at offset 0x24).
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT32ExtendedBPB
		{
			public uint fat_size_in_sectors;
			public ushort ext_flags;
			public ushort fs_version;
			public uint root_cluster;
			public ushort fs_info_sector;
			public ushort backup_boot_sector;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
			public byte[] reserved;
			public byte drive_number;
			public byte reserved1;
			public byte boot_signature;
			public uint volume_id;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
			public byte[] volume_label;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] fs_type;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT32BootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] jump;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] oem_name;
			public BIOS_PARAMETER_BLOCK bpb;
			public SFAT32ExtendedBPB ebpb;
		}

		/// <summary>
		/// Tells whether the sector is a FAT boot sector and which FAT type its geometry gives
		/// (by the number of data clusters, as the FAT specification defines it).
		/// </summary>
		public static bool DetermineFatType(Segment BootSector, ref FATType Type)
		{
			if (BootSector == null || BootSector.Size < 512)
				return false;
			if ((ushort)Marshal.ReadInt16(BootSector.Data, BOOT_SIGNATURE_OFFSET) != BOOT_SIGNATURE)
				return false;

			SFAT32BootSector boot = (SFAT32BootSector)Marshal.PtrToStructure(BootSector.Data, typeof(SFAT32BootSector));
			BIOS_PARAMETER_BLOCK bpb = boot.bpb;
			if (!IsPowerOfTwo(bpb.bytes_per_sector) || bpb.bytes_per_sector < 512 || bpb.bytes_per_sector > 4096)
				return false;
			if (!IsPowerOfTwo(bpb.sectors_per_cluster) || bpb.reserved_sectors == 0 || bpb.fats == 0)
				return false;

			uint rootDirSectors = ((uint)bpb.root_entries * 32 + bpb.bytes_per_sector - 1) / bpb.bytes_per_sector;
			uint fatSize = bpb.sectors_per_fat != 0 ? bpb.sectors_per_fat : boot.ebpb.fat_size_in_sectors;
			uint totalSectors = bpb.sectors != 0 ? bpb.sectors : bpb.large_sectors;
			ulong systemSectors = bpb.reserved_sectors + (ulong)bpb.fats * fatSize + rootDirSectors;
			if (fatSize == 0 || totalSectors <= systemSectors)
				return false;

			ulong clusters = (totalSectors - systemSectors) / bpb.sectors_per_cluster;
			if (clusters <= MAX_FAT12_CLUSTERS)
				Type = FATType.FAT12;
			else if (clusters <= MAX_FAT16_CLUSTERS)
				Type = FATType.FAT16;
			else
				Type = FATType.FAT32;
			return true;
		}

		static bool IsPowerOfTwo(uint value)
		{
			return value != 0 && (value & (value - 1)) == 0;
		}
	}
}
