/*
 * Represents an exFAT file whose contents are the clusters its entry describes, read through the
 * file system's FAT table and DataSpace.
 */
namespace NetFSTools.exFAT
{
	using System.Collections.Generic;
	using Common;

	public class exFATFile : IFSFile
	{
		exFATFileNameInfo __FileNameInfo;
		Common.ILinearSpace __UsedSpace;
		exFATFileSystem __FileSystem;

		public exFATFile(Segment entryData, exFATFileSystem fileSystem)
		{
			__FileNameInfo = new exFATFileNameInfo(entryData);
			__FileSystem = fileSystem;
		}

		public exFATFileNameInfo FileNameInfo
		{
			get { return __FileNameInfo; }
		}

		public object Descriptor
		{
			get { return __FileNameInfo.Descriptor; }
		}

		private Common.ILinearSpace GetUsedLinearSpace()
		{
			var clusterSpace = __FileNameInfo.GetUsedSpace(__FileSystem.FATTable, __FileSystem.DataSpace);
			// FileSize limits the linear space's Size to the file length, and a new space is built
			// on each enumeration.
			return new ClusterLinearizer(clusterSpace, __FileNameInfo.FileSize);
		}

		public IEnumerable<ILinearSpace> EnumDataStreams(Common.IClusterSpace Space)
		{
			yield return GetUsedLinearSpace();
		}

		public IEnumerable<IFileNameInfo> EnumFileNames()
		{
			yield return __FileNameInfo;
		}

		public ExtentList GetUsedSectors(FSFileAbortHelper abortHelper)
		{
			// The abort helper is handed on to the cluster chain walk.
			return __FileNameInfo.GetClusterChain(__FileSystem.FATTable, __FileSystem.DataSpace, abortHelper);
		}
	}
}
