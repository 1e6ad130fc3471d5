using System;
using System.Linq;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// The cluster allocation bitmap of an NTFS volume: the data of $Bitmap (MFT record 6).
    /// </summary>
    public class NTFSBitmap : IFileSystemBitmap
    {
        private const ulong BITMAP_MFT_REF = 6;

        private readonly ILinearSpace __Data;

        public NTFSBitmap(NTFS_FS FileSystem)
        {
            if (FileSystem == null)
                throw new ArgumentNullException("FileSystem");
            // Uses the first data stream of record 6; Enumerable.First throws
            // InvalidOperationException when there is none.
            __Data = FileSystem.FileForDescriptor(BITMAP_MFT_REF).EnumDataStreams(FileSystem.Space).First();
        }

        public ulong Size
        {
            get { return __Data.Size; }
        }

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            __Data.ReadData(StartPos, Size, Destination);
        }
    }
}
