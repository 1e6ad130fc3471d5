/*
 * Wraps one HFS catalog record as a file whose single data stream is its extent list mapped onto
 * the file system's DataSpace.
 */
namespace NetFSTools.HFS
{
	using System;
	using System.Collections.Generic;


	using Common;
	using HFS.DataStructures;

	public class HFSFile : IFSFile
	{
		private HFSFileNameInfo			__FileNameInfo;
		private HFSFileSystem			__FileSystem;

		public HFSFile(HFSFileSystem fileSystem, HFSCatalogRecord record)
		{
			if(record == null)
			{
				throw new System.ArgumentNullException("HFSFile c-tor. HFSCatalogRecord is null.");
			}

			__FileNameInfo = new HFSFileNameInfo(record);
			__FileSystem = fileSystem;
		}

		public object Descriptor
		{
			get { return __FileNameInfo.Descriptor; }
		}

		public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
		{
			// Because this is an iterator, the check runs only on the first MoveNext.
			if(Space == null)
			{
				throw new System.ArgumentNullException("HFSFile.EnumDataStreams method. IClusterSpace is null.");
			}

			// Passing FileSize makes the stream's Size the file length rather than a whole number
			// of blocks.
			ILinearSpace linearSpace = new ClusterLinearizer(new MappedClusterSpace(__FileSystem.DataSpace, __FileNameInfo.DataStream), __FileNameInfo.FileSize);
			yield return linearSpace;
		}

		public IEnumerable<IFileNameInfo> EnumFileNames()
		{
			yield return __FileNameInfo;
		}

		public ExtentList GetUsedSectors(FSFileAbortHelper abortHelper)
		{
			// Returns the same extent list that backs the data stream.
			return __FileNameInfo.DataStream;
		}
	}
}
