/*
 * Opens an ext volume. The constructor reads the superblock, works out the sector where the data
 * area starts, builds DataSpace over that area in block-sized clusters, and opens the root
 * directory from its inode. Files and directories come from descriptors, which must be
 * ExtDescriptor; a directory gets an ExtDirectory, anything else an ExtFile. Turning Cached on
 * wraps the space in a cache and rebuilds DataSpace on it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Common;

namespace NetFSTools.Ext
{
	/// <summary>
	/// An ext2/3/4 volume on a space of 512-byte sectors. DataSpace holds the volume's blocks from the first group
	/// descriptor block on; on-disk block numbers less ReadBlockOffset index it. The root directory is inode 2.
	/// </summary>
	public class ExtFileSystem : IFileSystem
	{
		public const uint SECTOR_SIZE = 512;
		private const uint SUPERBLOCK_OFFSET = 1024;

		private IClusterSpace __Space;
		private IClusterSpace __DataSpace;
		private readonly ExtSuperblock __Superblock;
		private readonly uint __ReadBlockOffset;
		private readonly ulong __DataStartSector;
		private readonly ExtDirectory __RootDirectory;
		private ExtBitmap __Bitmap;
		private Encoding __Encoding;

		public ExtFileSystem(IClusterSpace space)
		{
			if (space == null)
				throw new ArgumentNullException("ExtFileSystem.IClusterSpace");

			__Space = space;
			__Superblock = new ExtSuperblock(space);
			__Encoding = Encoding.UTF8;
			// Gives the block after the superblock's block. With 1024-byte blocks
			// s_first_data_block is 1, so the offset is 2. With 4096-byte blocks it is 0, so the
			// offset is 1.
			__ReadBlockOffset = __Superblock.CommonFields.s_first_data_block + 1;

			// Byte offset of the first group descriptor block in the space (the space may start at the superblock).
			ulong dataStart = (ulong)__ReadBlockOffset * __Superblock.BlockSize - (__Superblock.SpaceForBootRecordDataSkipped ? SUPERBLOCK_OFFSET : 0);
			// For 4096-byte blocks, dataStart is 4096 bytes (sector 8), or 3072 bytes (sector 6)
			// when the space begins at the superblock.
			__DataStartSector = dataStart / SECTOR_SIZE;
			__DataSpace = MakeDataSpace(space);
			// The root is built straight from its inode rather than found through a directory
			// entry.
			__RootDirectory = new ExtDirectory(this, new ExtFileNameInfo(this, 0, new ExtClusterSpace(this, ExtDefines.ROOT_INO), 0));
		}

		private IClusterSpace MakeDataSpace(IClusterSpace space)
		{
			// Takes the smaller of the block count the superblock declares and the count that fits
			// in the space, so a short image gives a short DataSpace. For example, a space of
			// 100000 sectors with data starting at sector 8 and 4096-byte blocks fits 99992 * 512
			// / 4096 = 12499 blocks.
			ulong blocks = Math.Min(__Superblock.CommonFields.s_blocks_count - __ReadBlockOffset,
				(space.ClusterCount - __DataStartSector) * SECTOR_SIZE / __Superblock.BlockSize);
			uint sectorsPerBlock = __Superblock.BlockSize / SECTOR_SIZE;
			// The bounded space covers the data area in sectors, and the multiplier turns each
			// sectorsPerBlock sectors into one cluster.
			return new ClusterMultiplier(new BoundedClusterSpace(space, __DataStartSector, blocks * sectorsPerBlock), sectorsPerBlock);
		}

		public ExtSuperblock Superblock
		{
			get { return __Superblock; }
		}

		public IClusterSpace DataSpace
		{
			get { return __DataSpace; }
		}

		/// <summary>
		/// The on-disk number of DataSpace's block 0.
		/// </summary>
		public uint ReadBlockOffset
		{
			get { return __ReadBlockOffset; }
		}

		/// <summary>
		/// The sector of the space where DataSpace's block 0 starts.
		/// </summary>
		public ulong FirstClusterSector
		{
			get { return __DataStartSector; }
		}

		public IFSDirectory RootDirectory
		{
			get { return __RootDirectory; }
		}

		public IFSDirectory SystemDirectory
		{
			get { return null; }
		}

		public IClusterSpace Space
		{
			get { return __Space; }
		}

		public string FSTypeName
		{
			get
			{
				Segment superblock = new Segment(SUPERBLOCK_OFFSET);
				// Reads two sectors, the 1024 bytes of the superblock. These are at sector 2 when
				// the space starts at the volume and at sector 0 when it starts at the superblock.
				__Space.ReadClusters(__Superblock.SpaceForBootRecordDataSkipped ? 0UL : 2UL, 2, superblock);
				return ExtBootSector.GetPartitionType(superblock).ToString();
			}
		}

		public string FSVersion
		{
			// A revision of 1 and a minor level of 0 give "1.0".
			get { return __Superblock.RevisionLevel + "." + __Superblock.CommonFields.s_minor_rev_level; }
		}

		public bool IsFSCaseSensitive
		{
			get { return true; }
		}

		public IFileSystemBitmap Bitmap
		{
			get
			{
				if (__Bitmap == null)
					__Bitmap = new ExtBitmap(this);
				return __Bitmap;
			}
		}

		public ulong SectorsPerCluster
		{
			get { return __Superblock.BlockSize / SECTOR_SIZE; }
		}

		public Encoding Encoding
		{
			get { return __Encoding; }
			set { __Encoding = value; }
		}

		/// <summary>
		/// Reads of the volume go through a block cache.
		/// </summary>
		public bool Cached
		{
			get { return __Space is CachedSpace; }
			set
			{
				// The setting only switches caching on; setting false has no effect.
				if (value && !(__Space is CachedSpace))
				{
					__Space = new CachedSpace(__Space, 7, 128);
					// DataSpace has to be rebuilt here, or it would keep reading the uncached
					// space.
					__DataSpace = MakeDataSpace(__Space);
				}
			}
		}

		public bool IsDirectory(object descriptor)
		{
			return DescriptorInfo(descriptor).IsDirectory;
		}

		public IFSFile FileForDescriptor(object descriptor)
		{
			return FSObjectForDescriptor(descriptor);
		}

		public IFSDirectory DirectoryForDescriptor(object descriptor)
		{
			ExtFileNameInfo info = DescriptorInfo(descriptor);
			if (!info.IsDirectory)
				throw new ArgumentException("'" + info.FileName + "' is not a directory");
			return new ExtDirectory(this, info);
		}

		public IFSFile FSObjectForDescriptor(object descriptor)
		{
			ExtFileNameInfo info = DescriptorInfo(descriptor);
			return info.IsDirectory ? new ExtDirectory(this, info) : new ExtFile(this, info);
		}

		public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
		{
			if (directory == null)
				throw new ArgumentNullException("ExtFileSystem.EnumDirContents");
			return directory.EnumDirContents(this);
		}

		public bool IsRootDirDescriptor(object descriptor)
		{
			// Compares only the inode number, so any name that refers to the root inode counts.
			return DescriptorInfo(descriptor).InodeNumber == ExtDefines.ROOT_INO;
		}

		private static ExtFileNameInfo DescriptorInfo(object descriptor)
		{
			if (descriptor == null)
				throw new ArgumentNullException("descriptor");
			// The descriptor must be an ExtDescriptor; any other type makes the cast throw.
			return ((ExtDescriptor)descriptor).FileNameInfo;
		}
	}
}
