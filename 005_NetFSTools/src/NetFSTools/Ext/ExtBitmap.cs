/*
 * Presents the ext block allocation bitmap as one byte range, one bit per block. ReadData maps
 * each requested byte to its block group and calls ReadBlockBitmap only when that group differs
 * from __CurrentBlockGroup, so runs of bytes within one group reuse the bitmap already loaded.
 */
namespace NetFSTools.Ext
{
	using System;
	using System.Runtime.InteropServices;
	using Common;

	public class ExtBitmap : IFileSystemBitmap
	{
		ExtFileSystem __FileSystem;
		UInt64 __BlockGroupDescriptorTableSize = 0;
		Int64 __CurrentBlockGroup;
		Segment __BlockBitmap;

		public ExtBitmap(ExtFileSystem fileSystem)
		{
			__FileSystem = fileSystem;

			// BlockGroupDescriptorTableSize = Ceil(32 * (s_blocks_count / s_blocks_per_group) / BLOCK_SIZE)
			__BlockGroupDescriptorTableSize = (UInt64)Math.Round(Math.Ceiling((32*(__FileSystem.Superblock.CommonFields.s_blocks_count / (double)__FileSystem.Superblock.CommonFields.s_blocks_per_group))/ __FileSystem.Superblock.BlockSize), MidpointRounding.AwayFromZero);
			// -1 matches no group, so the first read always loads a bitmap.
			__CurrentBlockGroup = -1;
		}

		public void ReadData(UInt64 startPos, UInt32 size, Segment destination)
		{
			if (!__FileSystem.Cached)
			{
				__FileSystem.Cached = true;
			}

			int index = 0;
			UInt64 destPos = 0;
			UInt64 endPos = startPos + size;
			for (UInt64 pos = startPos; pos < endPos; pos++)
			{
				// With 8192 blocks per group, byte 1500 falls in group 1 and, when that group is
				// loaded, gets index 1500 % 1024 = 476.
				UInt64 blockGroupNumber = (pos*8)/__FileSystem.Superblock.CommonFields.s_blocks_per_group;
				if (blockGroupNumber != (UInt64)__CurrentBlockGroup)
				{
					ReadBlockBitmap(blockGroupNumber);
					index = (int)(pos % (__FileSystem.Superblock.CommonFields.s_blocks_per_group / 8));
				}

				byte b = Marshal.ReadByte(__BlockBitmap.Data, index);
				Marshal.WriteByte(destination.Data, (int)destPos, b);
				index++;
				destPos++;
			}
		}

		void ReadBlockBitmap(UInt64 blockGroupNumber)
		{
			var bgdt = new Segment((UInt32)(__BlockGroupDescriptorTableSize * __FileSystem.Superblock.BlockSize));
			__FileSystem.DataSpace.ReadClusters(0, (UInt32)__BlockGroupDescriptorTableSize, bgdt);
			// Descriptors are 32 bytes each, and the first 4 bytes of one hold the block number of
			// that group's bitmap.
			int index = (int)(32 * blockGroupNumber);

			UInt64 blockBitmapStart = (UInt32)Marshal.ReadInt32(bgdt.Data, index);
			__BlockBitmap = new Segment(__FileSystem.Superblock.CommonFields.s_blocks_per_group / 8);
			__FileSystem.DataSpace.ReadClusters(blockBitmapStart - __FileSystem.ReadBlockOffset, __FileSystem.Superblock.CommonFields.s_blocks_per_group / 8 / __FileSystem.Superblock.BlockSize, __BlockBitmap);

			__CurrentBlockGroup = (Int64)blockGroupNumber;
		}


		public UInt64 Size
		{
			// One byte per 8 blocks, counting the ReadBlockOffset blocks and rounding up: 1001
			// blocks give 126 bytes.
			get { return (UInt64)Math.Ceiling((__FileSystem.DataSpace.ClusterCount + __FileSystem.ReadBlockOffset) / 8.0); }
		}
	}
}
