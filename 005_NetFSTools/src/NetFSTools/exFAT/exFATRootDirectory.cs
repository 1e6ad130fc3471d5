/*
 * Reads an exFAT root directory. The constructor follows the directory's FAT chain from its first
 * cluster into a mapped cluster space. It then scans that space for the allocation bitmap entry
 * (type 0x81) to build a second mapped space over the bitmap's clusters. EnumDirContents walks the
 * directory lazily in 32-byte entries and gathers each file entry set, even one that spans two
 * clusters, into a segment. It yields an exFATFileNameInfo for each set. The IFSFile members throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;


using Common;

namespace NetFSTools.exFAT
{
    public class exFATRootDirectory : IFSDirectory, IFSFile
    {
        private IClusterSpace __DirectorySpace;

        private IClusterSpace __BitmapSpace;

        public exFATRootDirectory(IClusterSpace dataSpace, exFATAllocationTable fatTable, uint firstCluster)
        {
            if (dataSpace == null)
            {
                throw new ArgumentNullException(nameof(dataSpace));
            }
            if (fatTable == null)
            {
                throw new ArgumentNullException(nameof(fatTable));
            }

            // The directory space must be assigned before GetBitmapSpace runs, because that method
            // scans it.
            ExtentList extent = fatTable.GetChainForCluster(firstCluster, FSFileAbortHelper.Infinite);
            __DirectorySpace = new MappedClusterSpace(dataSpace, extent);
            __BitmapSpace = GetBitmapSpace(dataSpace);
        }

        private IClusterSpace GetBitmapSpace(IClusterSpace dataSpace)
        {
            if (dataSpace == null)
            {
                throw new ArgumentNullException();
            }

            uint clusterNumber = 0;
            uint offset = 0;

            Segment directoryCluster = new Segment(__DirectorySpace.ClusterSize);
            __DirectorySpace.ReadClusters(clusterNumber, 1, directoryCluster);

            while (true)
            {
                byte entryType = Marshal.ReadByte(directoryCluster.Data, (int)offset);
                // For a bitmap entry, the first cluster sits at byte 20 (4 bytes) and the data
                // length at byte 24 (8 bytes).
                if (entryType == 0x81)
                {
                    int firstCluster = Marshal.ReadInt32(directoryCluster.Data, (int)(offset + 20));
                    long size = Marshal.ReadInt64(directoryCluster.Data, (int)(offset + 24));
                    // The cluster count is rounded up: 4097 bytes in 4096-byte clusters need 2
                    // clusters.
                    long clusterCount = (long)Math.Ceiling((double)size / dataSpace.ClusterSize);
                    ExtentList extent = new ExtentList();
                    // The first cluster is lowered by 2 because exFAT numbers heap clusters from
                    // 2, while the data space counts from 0.
                    extent.AddMapping(0, (ulong)firstCluster - 2, (ulong)clusterCount);

                    return new MappedClusterSpace(dataSpace, extent);
                }
                else if (entryType == 0x00)
                {
                    // Type 0x00 ends the directory. Leaving the loop here, or after the last
                    // cluster, reaches the throw below.
                    break;
                }
                else
                {
                    offset += 32;
                    // Once the offset passes the cluster end, the next cluster is loaded and
                    // scanning restarts at its first byte.
                    if (offset >= __DirectorySpace.ClusterSize)
                    {
                        ++clusterNumber;
                        if (clusterNumber == __DirectorySpace.ClusterCount)
                        {
                            break;
                        }

                        __DirectorySpace.ReadClusters(clusterNumber, 1, directoryCluster);
                        offset = 0;
                    }
                }
            }

            throw new Exception("Bitmap enty not found in root directory.");
        }

        #region IfsDirectory Members

        public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
        {
            if (FileSystem == null)
            {
                throw new ArgumentNullException();
            }

            // Only an exFATFileSystem is accepted; any other IFileSystem raises ArgumentException.
            if (!(FileSystem is exFATFileSystem))
            {
                throw new ArgumentException();
            }

            var fs = FileSystem as exFATFileSystem;
            var FATTable = fs.FATTable;

            uint clusterNumber = 0;
            uint offset = 0;

            IFileNameInfo result = null;

            Segment directoryCluster = new Segment(__DirectorySpace.ClusterSize);
            __DirectorySpace.ReadClusters(clusterNumber, 1, directoryCluster);

            while (true)
            {
                byte entryType = Marshal.ReadByte(directoryCluster.Data, (int)offset);
                if (entryType == exFATDefines.EXFAT_ENTRY_FILE)
                {
                    // Byte 1 counts the secondary entries that follow the file entry. A count of 2
                    // makes a 96-byte set of three 32-byte entries.
                    byte descriptorCountInSet = Marshal.ReadByte(directoryCluster.Data, (int)offset + 1);
                    uint setSize = (uint)((descriptorCountInSet + 1) * 32);
                    Segment directoryEntrySetCrossCluster = null;
                    // A set that overruns the cluster is copied in two parts. With 4096-byte
                    // clusters, offset 4064 and a 96-byte set, 32 bytes come from this cluster and
                    // 64 from the next, and scanning resumes at offset 64 there.
                    if (offset + setSize > directoryCluster.Size)
                    {
                        uint bytesRemainingInDirectoryCluster = directoryCluster.Size - offset;
                        directoryEntrySetCrossCluster = new Segment(setSize);
                        directoryEntrySetCrossCluster.FillFrom(directoryCluster, offset, 0, bytesRemainingInDirectoryCluster);
                        __DirectorySpace.ReadClusters(++clusterNumber, 1, directoryCluster);
                        uint completeWithBytesFromNextCluster = setSize - bytesRemainingInDirectoryCluster;
                        directoryEntrySetCrossCluster.FillFrom(directoryCluster, 0, bytesRemainingInDirectoryCluster, completeWithBytesFromNextCluster);
                        offset = completeWithBytesFromNextCluster;
                    }
                    else
                    {
                        // A set that fits is taken as a segment over the current cluster at its
                        // offset, and the offset moves past the whole set.
                        directoryEntrySetCrossCluster = new Segment(directoryCluster, offset, setSize);
                        offset += setSize;
                    }

                    result = new exFATFileNameInfo(directoryEntrySetCrossCluster);
                    yield return result;

                }
                else if (entryType == 0x81)
                {
                    // The bitmap entry is not a file, so it is stepped over.
                    offset += 32;
                }
                else if (entryType == exFATDefines.EXFAT_ENTRY_EOD)
                {
                    break;
                }
                else
                {
                    // Every other entry type is skipped one 32-byte slot at a time.
                    offset += 32;
                }

                // Stepping past the cluster end loads the next cluster; the enumeration ends when
                // the directory space has no clusters left.
                if (offset >= __DirectorySpace.ClusterSize)
                {
                    ++clusterNumber;
                    if (clusterNumber == __DirectorySpace.ClusterCount)
                    {
                        break;
                    }

                    __DirectorySpace.ReadClusters(clusterNumber, 1, directoryCluster);
                    offset = 0;
                }
            }
        }

        public object Descriptor { get { return (null); } }

        /// <summary>
        /// This is the bitmap space located once, at construction.
        /// </summary>
        public IClusterSpace BitmapSpace { get { return (__BitmapSpace); } }
        #endregion

        #region IfsFile Members

        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            throw new NotSupportedException();
        }

        public ExtentList GetUsedSectors(FSFileAbortHelper abortHelper)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
