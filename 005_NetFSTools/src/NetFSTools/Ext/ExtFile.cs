/*
 * Presents one inode as an IFSFile. The inode's block map is built once, on the first use of
 * ObjectSpace, EnumDataStreams or GetUsedSectors, and those members then share it. EnumDataStreams
 * yields a single stream cut to the file size, while GetUsedSectors turns the block runs into
 * sector runs of the volume's space.
 */
using System;
using System.Collections.Generic;

using Common;

namespace NetFSTools.Ext
{
	/// <summary>
	/// A file of an ext2/3/4 volume: its inode's blocks as a cluster space.
	/// </summary>
	public class ExtFile : IFSFile
	{
		private readonly ExtFileSystem __FileSystem;
		private readonly ExtFileNameInfo __FileNameInfo;
		private ExtClusterSpace __ObjectSpace;

		public ExtFile(ExtFileSystem fileSystem, ExtFileNameInfo fileNameInfo)
		{
			if (fileSystem == null) throw new ArgumentNullException("ExtFile.ExtFileSystem");
			if (fileNameInfo == null) throw new ArgumentNullException("ExtFile.ExtFileNameInfo");
			__FileSystem = fileSystem;
			__FileNameInfo = fileNameInfo;
		}

		protected void Initialize()
		{
			// The block map is built on the first call and reused after that.
			if (__ObjectSpace == null)
				__ObjectSpace = new ExtClusterSpace(__FileSystem, __FileNameInfo.InodeNumber);
		}

		public IClusterSpace ObjectSpace
		{
			get
			{
				Initialize();
				return __ObjectSpace;
			}
		}

		public object Descriptor
		{
			get { return __FileNameInfo.Descriptor; }
		}

		public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
		{
			Initialize();
			yield return new ClusterLinearizer(__ObjectSpace, __FileNameInfo.FileSize);
		}

		public IEnumerable<IFileNameInfo> EnumFileNames()
		{
			yield return __FileNameInfo;
		}

		/// <summary>
		/// The blocks of the file, as 512-byte sectors of the volume.
		/// </summary>
		public ExtentList GetUsedSectors(FSFileAbortHelper abortHelper)
		{
			Initialize();
			ExtentList result = new ExtentList();
			// With 4096-byte blocks this gives 8 sectors per block.
			ulong sectorsPerBlock = __FileSystem.Superblock.BlockSize / ExtFileSystem.SECTOR_SIZE;
			ExtentList blocks = __ObjectSpace.ExtentList;
			for (int i = 0; i < blocks.Count; i++)
			{
				// An abort returns an empty list, not the runs collected so far.
				if (abortHelper.IsAborted)
					return new ExtentList();
				Extent e = blocks[i];
				// Sparse runs have no place on disk and are skipped. For a mapped run, Tag is
				// taken as a block of DataSpace: with 8 sectors per block and FirstClusterSector
				// 8, Tag 10 gives sector 8 + 80 = 88.
				if (e.Tag != Extent.SPARSE)
					result.AddMapping(e.VCN * sectorsPerBlock, __FileSystem.FirstClusterSector + e.Tag * sectorsPerBlock, e.Length * sectorsPerBlock);
			}
			return result;
		}
	}
}
