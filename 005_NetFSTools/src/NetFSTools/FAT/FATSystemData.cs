/*
 * Reads a FAT boot sector once at construction and keeps the layout values later code needs: FAT
 * type, sectors per FAT, total sectors, cluster size, where the root and the data area start, and
 * per-type cluster limits. Most properties read straight from the stored common boot-sector
 * structure, and the rest return values derived here.
 */
using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools.FAT
{
	public class FATSystemData
	{
		private long __RootClusterNumber;
		private ulong __SectorsPerFAT;
		private ulong __TotalSectorsCount;
		private uint __BytesPerCluster;
		private uint __MaxClusterNumber;
		private uint __FATEntrySize;
		private ulong __StartDataSector;
		private FATStruc.SCommonBootSector __FatCommon;
		private FATType __FATType;

		public FATSystemData(IClusterSpace space, ulong startSector)
		{
			if (space == null)
				throw new ArgumentNullException("FATSytemData.IClusterSpace");

			Segment BootSector = new Segment(512);
			// The sector at startSector is read into a 512-byte segment and overlaid first with
			// the common layout, then with the FAT32 or FAT16 layout chosen by DetermineFatType.
			space.ReadClusters(startSector, 1, BootSector);
			__FatCommon = (FATStruc.SCommonBootSector)Marshal.PtrToStructure(BootSector.Data, typeof(FATStruc.SCommonBootSector));
			FATStruc.DetermineFatType(BootSector, ref __FATType);

			// FAT32 takes its root cluster and its FAT size from the extended BPB, and its total
			// sector count only from the 32-bit field.
			if (__FATType == FATType.FAT32)
			{
				FATStruc.SFAT32BootSector FAT32Boot = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(BootSector.Data, typeof(FATStruc.SFAT32BootSector));
				__RootClusterNumber = FAT32Boot.ebpb.root_cluster;
				__SectorsPerFAT = FAT32Boot.ebpb.fat_size_in_sectors;
				__TotalSectorsCount = FAT32Boot.bpb.large_sectors; //this value sould be non-zero
				__MaxClusterNumber = 268435448;
				__FATEntrySize = 32;
			}
			else
			{
				FATStruc.SFAT16BootSector FAT16Boot = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(BootSector.Data, typeof(FATStruc.SFAT16BootSector));
				__SectorsPerFAT = FAT16Boot.bpb.sectors_per_fat;
				// For FAT12 and FAT16 this holds the first sector of the root directory rather
				// than a cluster: 1 reserved sector plus 2 FATs of 9 sectors gives 19. The product
				// is computed in long.
				__RootClusterNumber = FAT16Boot.bpb.reserved_sectors + (FAT16Boot.bpb.fats * (long)__SectorsPerFAT);
				// The 16-bit count wins when non-zero, and only a zero there falls back to the
				// 32-bit count.
				__TotalSectorsCount = (FAT16Boot.bpb.sectors == 0 ? FAT16Boot.bpb.large_sectors : FAT16Boot.bpb.sectors);
				if (__FATType == FATType.FAT16)
				{
					__MaxClusterNumber = 65528;
					__FATEntrySize = 16;
				}
				else
				{
					__MaxClusterNumber = 4088;
					__FATEntrySize = 12;
				}
			}

			__BytesPerCluster = __FatCommon.bpb.sectors_per_cluster * ((uint)__FatCommon.bpb.bytes_per_sector);
			// Data starts after the reserved sectors and all FATs, and for FAT12/16 also after the
			// fixed root directory of 32-byte entries: 512 root entries with 512-byte sectors add
			// 32 sectors, so 19 becomes 51.
			__StartDataSector = (ulong)(__FATType == FATType.FAT32 ? __FatCommon.bpb.reserved_sectors + (__FatCommon.bpb.fats * (long)__SectorsPerFAT) : __FatCommon.bpb.reserved_sectors + (__FatCommon.bpb.fats * (long)__SectorsPerFAT) + ((__FatCommon.bpb.root_entries * 32) / __FatCommon.bpb.bytes_per_sector));
		}

		#region Properties
		public FATType FATType
		{
			get
			{
				return __FATType;
			}
		}

		public ulong StartDataSector
		{
			get
			{
				return __StartDataSector;
			}
		}

		public uint BytesPerCluster
		{
			get
			{
				return __BytesPerCluster;
			}
		}

		public UInt16 BytesPerSector
		{
			get
			{
				return __FatCommon.bpb.bytes_per_sector;
			}
		}

		public byte SectorsPerCluster
		{
			get
			{
				return __FatCommon.bpb.sectors_per_cluster;
			}
		}

		public UInt16 ReservedSectorsCount
		{
			get
			{
				return __FatCommon.bpb.reserved_sectors;
			}
		}

		public byte FATsCount
		{
			get
			{
				return __FatCommon.bpb.fats;
			}
		}

		public UInt16 DirectoryEntriesInRoot
		{
			get
			{
				return __FatCommon.bpb.root_entries;
			}
		}

		public ulong TotalSectorsCount
		{
			get
			{
				return __TotalSectorsCount;
			}
		}

		public byte MediaType
		{
			get
			{
				return __FatCommon.bpb.media_type;
			}
		}

		public ulong SectorsPerFAT
		{
			get
			{
				return __SectorsPerFAT;
			}
		}

		public UInt16 HeadsCount
		{
			get
			{
				return __FatCommon.bpb.heads;
			}
		}

		public UInt32 HiddenSectorsCount
		{
			get
			{
				return __FatCommon.bpb.hidden_sectors;
			}
		}

		public long RootClusterNumber
		{
			get
			{
				return __RootClusterNumber;
			}
		}

		public UInt16 SectorsPerTrack
		{
			get
			{
				return __FatCommon.bpb.sectors_per_track;
			}
		}

		public uint MaxClusterNumber
		{
			get
			{
				return __MaxClusterNumber;
			}
		}

		public uint FATEntrySize
		{
			get
			{
				return __FATEntrySize;
			}
		} 
		#endregion
	}
}
