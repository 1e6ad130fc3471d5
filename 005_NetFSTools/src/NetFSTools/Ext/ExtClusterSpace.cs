/*
 * Exposes one ext inode's data as a cluster space of file-system blocks by building an ExtentList
 * of virtual-to-physical block runs and handing it to a MappedClusterSpace over the file system's
 * DataSpace. The constructor picks the mapping by inode kind: symbolic links, device and socket
 * inodes, extent trees, or classic direct and indirect pointers. Holes and unmapped tails are
 * entered as runs pointing at INVALID_LBA, so the list has no gaps. Each physical block number is
 * reduced by ReadBlockOffset before it addresses DataSpace. Reads of a symbolic link whose target
 * sits inside the inode bypass the mapping and copy bytes straight from the inode.
 */
namespace NetFSTools.Ext
{
	using System;
	using System.Collections.Generic;
	using Common;
	using System.Runtime.InteropServices;

	public class ExtClusterSpace : IClusterSpace
	{
		/// <summary>
		/// Physical location used for holes, tails and inodes without data blocks.
		/// </summary>
		private const UInt64          INVALID_LBA = 0xFFFFFFFFFFFFFFFE;

		private ExtInode              __Inode;
		private MappedClusterSpace    __MappedClusterSpace;
		private ExtentList            __ExtentList;
		private ExtFileSystem         __FileSystem;

		public ExtClusterSpace(ExtFileSystem fileSystem, UInt32 startInodeNumber)
		{
			if (fileSystem == null)
			{
				throw new System.ArgumentNullException("ExtClusterSpace.ExtFileSystem is null.");
			}
			// Inode numbering starts at 1 and inode 1 is rejected, so the smallest accepted number
			// is 2.
			if (startInodeNumber < 2)
			{
				throw new System.ArgumentException("ExtClusterSpace.uint cannot be less than 2.");
			}

			__ExtentList = new ExtentList();

			__FileSystem = fileSystem;
			__Inode = new ExtInode(fileSystem, startInodeNumber);

			if (__Inode.IsLink)
			{
				 MapSymbolicLink();
			}
			else if (__Inode.IsCharacterDevice || __Inode.IsBlockDevice || __Inode.IsSocket)
			{
				 MapNothing();
			}
			else if (__Inode.IsUsingExtents)
			{
				ReadExtent(__Inode.InodeDataSegment);
			}
			else
			{
				ReadIndirectBlocks();
			}

			// A regular file whose mapped blocks cover less than i_size gets an extra INVALID_LBA
			// run after the highest mapped VCN, so reads up to the file size still find a mapping.
			if (__ExtentList.MappingLength * __FileSystem.Superblock.BlockSize < __Inode.InodeFields.i_size && __Inode.IsRegularFile)
			{
				__ExtentList.AddMapping(__ExtentList.HighestVCN + 1, INVALID_LBA, (__Inode.InodeFields.i_size / __FileSystem.Superblock.BlockSize) - __ExtentList.HighestVCN);
			}

			__MappedClusterSpace = new MappedClusterSpace(__FileSystem.DataSpace, __ExtentList);
		}

		private void MapNothing()
		{
			 __ExtentList.AddMapping(0, INVALID_LBA, 1);
		}

		private void MapSymbolicLink()
		{
			 // A link with no data blocks keeps its target inside the inode; it gets one
			 // placeholder run, and ReadClusters copies the bytes from the inode instead.
			 if (0 == __Inode.InodeFields.i_blocks)
			 {
				 MapNothing();
				 return;
			 }
			 if (__Inode.IsUsingExtents)
			 {
				 ReadExtent(__Inode.InodeDataSegment); // ext4 keeps a long target's block in an extent
				 return;
			 }

			 // Without extents, a link that does use a data block has its target in that single
			 // block, given by the first block pointer.
			 UInt32 physicalCluster = __Inode.InodeFields.i_block[0];
   			 __ExtentList.AddMapping(0, physicalCluster - __FileSystem.ReadBlockOffset, 1);
		}

		/// <summary>
		/// Reads one block and returns it as 32-bit block numbers in native byte order; a 4096-byte
		/// block yields 1024 entries, with zero entries kept so callers can treat them as holes.
		/// </summary>
		private List<UInt32> GetIndirectBlockValues(UInt32 blockNo)
		{
			List<UInt32> list = new List<uint>();
			
			Segment segment = new Segment(__FileSystem.Superblock.BlockSize);
			__FileSystem.DataSpace.ReadClusters(blockNo - __FileSystem.ReadBlockOffset, 1, segment);
			for(int i = 0; i < __FileSystem.Superblock.BlockSize / 4; i++)
			{
				UInt32 blk = (UInt32)Marshal.ReadInt32(segment.Data, i * 4);
				list.Add(blk);
			}
			
			return list;
		}

		/// <summary>
		/// Maps the blocks that the file's size covers through the 12 direct and the single, double and triple
		/// indirect pointers; a zero pointer is a hole (sparse blocks).
		/// </summary>
		private void ReadIndirectBlocks()
		{
			UInt64 vcn = 0;
			// For regular files i_dir_acl supplies the upper 32 bits of the size.
			UInt64 size = __Inode.InodeFields.i_size + (__Inode.IsRegularFile ? (UInt64)__Inode.InodeFields.i_dir_acl << 32 : 0);
			// Rounds up to whole blocks: a 5000-byte file with 4096-byte blocks needs 2 blocks.
			UInt64 blockCount = (size + __FileSystem.Superblock.BlockSize - 1) / __FileSystem.Superblock.BlockSize;

			// GetInodeDataBlock is 1-based here: indexes 1 to 12 are the direct pointers and 13,
			// 14, 15 are the single, double and triple indirect ones, which the loop below passes
			// with depths 1 to 3.
			for (UInt32 i = 1; i < 13 && vcn < blockCount; i++)
			{
				MapBlock(ref vcn, __Inode.GetInodeDataBlock(i));
			}

			for (int depth = 1; depth <= 3; depth++)
			{
				MapIndirectBlock(ref vcn, blockCount, __Inode.GetInodeDataBlock((uint)(12 + depth)), depth);
			}
		}

		private void MapBlock(ref UInt64 vcn, UInt32 block)
		{
			// Maps exactly one block at vcn and advances vcn; a zero pointer becomes a one-block
			// hole.
			__ExtentList.AddMapping(vcn++, 0 == block ? INVALID_LBA : block - __FileSystem.ReadBlockOffset, 1);
		}

		private void MapIndirectBlock(ref UInt64 vcn, UInt64 blockCount, UInt32 block, int depth)
		{
			// Stops once every block the size covers is mapped, so trailing pointers past the end
			// are never read.
			if (vcn >= blockCount)
			{
				return;
			}

			if (0 == block)
			{
				// A zero pointer at depth d stands for (BlockSize/4)^d missing blocks, capped at
				// what remains; with 4096-byte blocks a zero double-indirect pointer covers up to
				// 1024 * 1024 = 1,048,576 blocks.
				UInt64 covered = Math.Min((UInt64)Math.Pow(__FileSystem.Superblock.BlockSize / 4, depth), blockCount - vcn);
				__ExtentList.AddMapping(vcn, INVALID_LBA, covered);
				vcn += covered;
				return;
			}

			// Entries are walked in order so vcn grows in step with the logical block layout;
			// depth 1 entries point to data blocks, deeper ones to the next level of pointer
			// blocks.
			foreach (UInt32 x in GetIndirectBlockValues(block))
			{
				if (vcn >= blockCount)
				{
					return;
				}

				if (1 == depth)
				{
					MapBlock(ref vcn, x);
				}
				else
				{
					MapIndirectBlock(ref vcn, blockCount, x, depth - 1);
				}
			}
		}

		private void ReadExtent(Segment data)
		{
			UInt32 seek = 0;
			// The 12-byte extent header is followed by eh_entries 12-byte entries, so the first
			// entry sits at offset 12; eh_depth 0 means the entries are leaf extents, otherwise
			// index entries.
			Ext4ExtentHeader header = (Ext4ExtentHeader)Marshal.PtrToStructure(data.Data, typeof(Ext4ExtentHeader));
			if (0 == header.eh_depth)
			{
				for(int j = 1; j <= header.eh_entries; j++)
				{
					seek += 12;

					Segment extdata = new Segment(data, seek);
					Ext4Extent extent = (Ext4Extent)Marshal.PtrToStructure(extdata.Data, typeof(Ext4Extent));

					// The physical start is 48 bits split into high and low parts; extents with a
					// zero start are skipped and left to the gap handling.
					UInt64 phy_cluster = ((UInt64)extent.ee_start_hi << 32) + extent.ee_start_lo;
					if (0 != phy_cluster)
					{
						if (__ExtentList.Count != 0)
						{
							Extent previous = __ExtentList[__ExtentList.Count - 1];
							// If this extent starts after the end of the last mapped run, the gap
							// is filled with a hole; this relies on leaves being visited in
							// logical order, which the index order below gives.
							if (previous.VCN + previous.Length < extent.ee_block)
							{
									__ExtentList.AddMapping(previous.VCN + previous.Length, INVALID_LBA, (extent.ee_block - (previous.VCN + previous.Length)));
							}
						}

						__ExtentList.AddMapping(extent.ee_block, phy_cluster - __FileSystem.ReadBlockOffset, extent.ee_len);
					}
				}

				// A first run starting above VCN 0 gets a leading hole covering blocks 0 up to its
				// start.
				if (__ExtentList.Count > 0 && __ExtentList[0].VCN > 0)
				{
					__ExtentList.AddMapping(0, INVALID_LBA, __ExtentList[0].VCN);
				}
			}
			else
			{
				for(int j = 1; j <= header.eh_entries; j++)
				{
					seek += 12;

					Segment extdata = new Segment(data, seek);
					Ext4ExtentIdx extent = (Ext4ExtentIdx)Marshal.PtrToStructure(extdata.Data, typeof(Ext4ExtentIdx));

					// Each index entry names a child block, which is read from DataSpace and
					// parsed recursively as another header with entries.
					UInt64 phy_cluster = ((UInt64)extent.ei_leaf_hi << 32) + extent.ei_leaf_lo;
					Segment blkdata = new Segment(__FileSystem.Superblock.BlockSize);
					__FileSystem.DataSpace.ReadClusters(phy_cluster - __FileSystem.ReadBlockOffset, 1, blkdata);

					ReadExtent(blkdata);
				}
			}
		}

		#region IClusterSpace

		public UInt32 ClusterSize
		{
			get
			{	
				return __MappedClusterSpace.ClusterSize;
			}
		}

		public UInt64 ClusterCount
		{
			get
			{
				return __MappedClusterSpace.ClusterCount;
			}	
        }

		public void ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment Destination)
		{
			// For an in-inode link target, the i_size bytes of the target are copied to the start
			// of Destination, whatever StartCluster and ClusterCount say.
			if (__Inode.IsLink)
			{
				    if (__Inode.InodeFields.i_blocks == 0)
				    {
						for(int i = 0; i < __Inode.InodeFields.i_size; i++)
						{
							Marshal.WriteByte(Destination.Data, i, Marshal.ReadByte(__Inode.InodeDataSegment.Data, i));
						}
						return;
				    }
			}

		    __MappedClusterSpace.ReadClusters(StartCluster, ClusterCount, Destination);
		}

		public void WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment DataToWrite)
		{
			__MappedClusterSpace.WriteClusters(StartCluster, ClusterCount, DataToWrite);
		}

		public ExtentList ExtentList
		{
			get
			{
				return __ExtentList;
			}
		}

		#endregion

	}
}
