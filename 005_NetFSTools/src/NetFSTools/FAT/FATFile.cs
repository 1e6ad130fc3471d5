/*
 * Represents one file found on a FAT volume as a single data stream. The constructor records the
 * file system, the name info and the first cluster, and the cluster space is built lazily the
 * first time the data streams are enumerated. GetUsedSectors does not use that space; it reads the
 * FAT chain again on its own and maps each cluster to an extent.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools.FAT
{
	public class FATFile : IFSFile
	{
		#region IFSFile Members

		private IFileNameInfo __FileNameInfo;
		private FATDescriptor __Descriptor;
		private FATClusterSpace __ObjectSpace;
		private UInt32 __FirstCluster;
		private FATFileSystem __FileSystem;

		/// <summary>
		/// The name info's Descriptor must be a FATDescriptor, otherwise the cast throws
		/// InvalidCastException.
		/// </summary>
		public FATFile(FATFileSystem fileSystem, FATFileNameInfo fileNameInfo, UInt32 firstCluster)
		{
			if (fileSystem == null) throw new ArgumentNullException("FATFile.FATFileSystem");
			if (fileNameInfo == null) throw new ArgumentNullException("FATFile.FATFileNameInfo");
			__Descriptor = (FATDescriptor)fileNameInfo.Descriptor;
			__FirstCluster = firstCluster;
			__FileNameInfo = fileNameInfo;
			__FileSystem = fileSystem;
			__ObjectSpace = null;
		}

		public Common.IClusterSpace ObjectSpace
		{
			get { return __ObjectSpace; }
		}

		public UInt32 FirstCluster
		{
			get { return __FirstCluster; }
		}

		/// <summary>
		/// Builds the cluster space only once. Deleted files that are not directories use the first
		/// cluster and the file size instead of a FAT chain, because FAT deletion frees the file's
		/// chain entries.
		/// </summary>
		protected void Initialize()
		{
			if (__ObjectSpace == null)
			{
				FATFileNameInfo fileInfo = (__FileNameInfo as FATFileNameInfo);
				if (fileInfo.IsDeleted && !fileInfo.IsDirectory)
				{
					__ObjectSpace = new FATClusterSpace(__FileSystem.DataSpace, __FileSystem, __FirstCluster, fileInfo.FileSize);
				}
				else
				{
					__ObjectSpace = new FATClusterSpace(__FileSystem.DataSpace, new FATChain(__FileSystem, __FirstCluster));
				}
			}
		}

		public object Descriptor
		{
			get { return __FileNameInfo.Descriptor; }
		}

		/// <summary>
		/// This is an iterator, so Initialize runs on the first MoveNext rather than when the
		/// method is called. ObjectSpace stays null until then.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Common.ILinearSpace> EnumDataStreams(Common.IClusterSpace Space)
		{
			Initialize();

			Common.ILinearSpace fileLinearSpace = new ClusterLinearizer(__ObjectSpace, ((FATFileNameInfo)__FileNameInfo).FileSize);
			yield return fileLinearSpace;
		}

		public System.Collections.Generic.IEnumerable<IFileNameInfo> EnumFileNames()
		{
            yield return __FileNameInfo;	
		}

		public override bool Equals(object obj)
		{
			FATFile OtherFile = (FATFile)obj;
			if (!OtherFile.Descriptor.Equals(this.Descriptor)) return false;
			return true;
		}

		public ExtentList GetUsedSectors(FSFileAbortHelper abortHelper)
		{
			FATChain chain = new FATChain(__FileSystem, __FirstCluster);
			chain.ReadClustersChain(abortHelper);
			if (abortHelper.IsAborted) return new ExtentList();

			ExtentList mapping = new ExtentList();
			UInt64 extentNumber = 0;
			UInt32 rootDirectoryCluster = 2;
			foreach (UInt32 c in chain.Chain)
			{
				if (abortHelper.IsAborted) return new ExtentList();
				// FAT cluster numbers start at 2. A chain of 5, 6, 9 maps extents 0, 1 and 2 to
				// units 3, 4 and 7, each one unit long; an abort returns an empty list.
				mapping.AddMapping(extentNumber++, c - rootDirectoryCluster, 1);
			}

			return mapping;
		}
		#endregion

	}
}
