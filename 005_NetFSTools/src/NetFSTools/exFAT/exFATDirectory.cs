/*
 * Enumerates an exFAT directory by scanning its cluster chain one cluster at a time. It yields an
 * exFATFileNameInfo for each file entry set and stops at the end-of-directory record or after the
 * last cluster.
 */
namespace NetFSTools.exFAT
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using Common;

	public class exFATDirectory : exFATFile, IFSDirectory
	{
		public exFATDirectory(Segment entryData, exFATFileSystem fileSystem) : base(entryData, fileSystem) {}

		public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
		{
			var fileSystem = FileSystem as exFATFileSystem;
			var fat = fileSystem.FATTable;
			var space = FileNameInfo.GetUsedSpace(fat, fileSystem.DataSpace);
			uint cluster = 0;
			uint offset = 0;
			var buffer = new Segment(space.ClusterSize);
			space.ReadClusters(cluster, 1, buffer);

			while (offset < space.ClusterSize)
			{
				byte entryType = Marshal.ReadByte(buffer.Data, (int)offset);
				if (entryType == exFATConstants.Standard_Record)
				{
					byte secondaryCount = Marshal.ReadByte(buffer.Data, (int)offset+1);
					// A set is the primary entry plus its secondaries, 32 bytes each, so 2
					// secondaries give 96 bytes.
					UInt32 entrySize = (UInt32)(secondaryCount+1)*32;
					Segment entryData = null;
					// A set that crosses the end of the cluster is stitched together from both
					// clusters, and scanning resumes right after its end in the next cluster.
					if (offset + entrySize > buffer.Size)
					{
						UInt32 first = buffer.Size - offset;
						
						entryData = new Segment(entrySize);
						entryData.FillFrom(buffer, offset, 0, first);
						
						cluster++;
						space.ReadClusters(cluster, 1, buffer);

						var second = entrySize - first;
						entryData.FillFrom(buffer, 0, first, second);

						offset = second;
					}
					else
					{
						entryData = new Segment(buffer, offset, entrySize);
						offset += entrySize;
					}

					var nameInfo = new exFATFileNameInfo(entryData);

					yield return nameInfo;
				}
				else if (entryType == exFATConstants.EOD_Record)
				{
					break;
				}
				else
				{
					// Other entry types are skipped one record at a time.
					offset += exFATConstants.Record_Size;
				}

				// Reaching ClusterCount ends the scan even without an end-of-directory record.
				if (offset >= space.ClusterSize)
				{
					cluster++;
					if (cluster == space.ClusterCount)
					{
						break;
					}

					space.ReadClusters(cluster, 1, buffer);
					offset = 0;
				}
			}
		}
	}
}
