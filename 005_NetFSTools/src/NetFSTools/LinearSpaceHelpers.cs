/*
 * Bridges a managed byte array to the Segment-based reads of an ILinearSpace, and defines an NTFS
 * directory whose listing keeps only entries with low MFT references.
 */
using System;
using Common;

namespace NetFSTools
{
    public static class LinearSpaceHelpers
    {
        /// <summary>
        /// Files should be read compeletely. Specifies that [0...(2^64 - 1)] area must be readed
        /// </summary>
        public const UInt64 LINEAR_SIZE_NO_LIMIT = UInt64.MaxValue;

        /// <summary>
        /// Block reader
        /// </summary>
        /// <param name="space">Linear space to work with</param>
        /// <param name="StartPos">Starting pos</param>
        /// <param name="Size">Bytes to read</param>
        /// <param name="Destination">Destination buffer</param>
        public static unsafe void ReadData(ILinearSpace space, UInt64 StartPos, UInt32 Size, byte[] Destination)
        {
            // Pinning stops the array from moving while the space writes through the raw pointer.
            // An empty array throws IndexOutOfRangeException here, before any read.
            fixed (byte * p = &Destination[0])
            {
                // The wrapper spans the whole array, while Size bounds the read.
                Segment DestinationSegment = new Segment(new IntPtr(p), (uint)Destination.Length, false);
                try
                {
                    space.ReadData(StartPos, Size, DestinationSegment);
                }
                finally
                {
                    // This stops the Segment's finalizer from running later for this temporary
                    // wrapper over pinned memory, whether or not the read succeeded.
                    GC.SuppressFinalize(DestinationSegment);
                }
            }
        }
    }

    public class NTFSSystemDirectory : NTFSBaseDirectory
    {
        public NTFSSystemDirectory(uint IndexBlockSize, uint SectorSize)
            : base(IndexBlockSize, SectorSize)
        {
        }

        public override System.Collections.Generic.IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
        {
            foreach (NTFSFileNameAttr fna in EnumDirContents(FileSystem.Space))
            {
                // A file system that is not an NTFS_FS makes fs null, and the next line then
                // throws NullReferenceException.
                NTFS_FS fs = FileSystem as NTFS_FS;
                NTFSFileEntry fe = fs.MFT.ReadMFTEntry(fna.MFTRef);
                // Only names whose entry has an MFT reference below 24 are yielded, and each name
                // costs one MFT entry read.
                if (fe.MFTRef < 24ul)
                    yield return fna;              
            }
        }
    }
}
