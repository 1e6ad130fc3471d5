/*
 * Lists a FAT directory's entries lazily. The root directory on non-FAT32 volumes is read through
 * a chain that starts at RootClusterNumber over fileSystem.Space, and every other directory uses
 * ObjectSpace after Initialize. Entries are parsed at successive offsets until one whose name
 * begins with a zero byte.
 */
namespace NetFSTools.FAT {
using System;
using System.Collections.Generic;
using Common;

	/// <summary>
	/// Class to handle FAT folders
	/// </summary>
	public class FATDirectory : FATFile, IFSDirectory
	{
		/// <summary>
		/// See base class.
		/// </summary>
		public FATDirectory( FATFileSystem fileSystem, FATFileNameInfo fileNameInfo, UInt32 firstCluster)
			: base(fileSystem, fileNameInfo, firstCluster)
		{}

		/// <summary>
		/// See base class.
		/// </summary>
		public System.Collections.Generic.IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem)
		{
			// Because this is an iterator, the null check runs only when enumeration starts, not
			// when the method is called.
			if (fileSystem == null)
			{
				throw new System.ArgumentNullException("FATDirectory.EnumDirContents");
			}

			IClusterSpace dirContentsSpace = null;
			if (fileSystem.IsRootDirDescriptor(Descriptor) && ((FATFileSystem)fileSystem).SystemData.FATType != FATType.FAT32)
			{
				var chain = new FATChain(fileSystem as FATFileSystem, (UInt32)((FATFileSystem)fileSystem).SystemData.RootClusterNumber);
				var space = new FATClusterSpace(fileSystem.Space, chain);

				dirContentsSpace = space;
			}
			else
			{
				Initialize();

				dirContentsSpace = ObjectSpace;
			}

			UInt64 pos = 0;
			FATFileNameInfo objectInfo = null;
			while (true)
			{
				objectInfo = new FATFileNameInfo(FirstCluster, dirContentsSpace, pos, ((FATDescriptor)Descriptor).FileNameInfo.IsDeleted);
				if (objectInfo.FileName[0] == 0)
				{
					break;
				}

				// The offset advances by all the bytes the parsed entry used before volume labels
				// are skipped, so skipping one never stalls the loop.
				pos += objectInfo.UsedOffset;

				if (objectInfo.FATAttributes == FATFileAttibutes.VolumeID)
				{
					continue;
				}
		
				yield return objectInfo;
			}
		}
	}
}
