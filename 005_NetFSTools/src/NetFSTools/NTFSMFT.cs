using System;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// The master file table: MFT records read through the $MFT data stream (record 0 describes it).
    /// </summary>
    public class NTFSMFT
    {
        private const ulong ROOT_DIRECTORY_MFT_REF = 5;

        private readonly IClusterSpace __Space;
        private readonly uint __EntrySize;
        private readonly uint __SectorSize;
        private ILinearSpace __Table;

        /// <summary>
        /// Space: the volume in clusters. With ReadFromMirror, record 0 is taken from $MFTMirr.
        /// </summary>
        public NTFSMFT(IClusterSpace Space, uint EntrySize, ulong MFTlcn, ulong MFTMirrLcn, uint SectorSize, bool ReadFromMirror)
        {
            if (Space == null)
                throw new ArgumentNullException("Space");
            __Space = Space;
            __EntrySize = EntrySize;
            __SectorSize = SectorSize;

            // Bootstrap: the first records lie contiguously at the MFT (or mirror) start.
            ulong start = ReadFromMirror ? MFTMirrLcn : MFTlcn;
            var bootstrap = new ExtentList();
            // Covers four records, rounded up to whole clusters, and never less than one. Example:
            // 1024-byte records need one 4096-byte cluster, or eight 512-byte clusters.
            bootstrap.AddMapping(0, start, Math.Max(1, (4UL * EntrySize + Space.ClusterSize - 1) / Space.ClusterSize));
            // No size bound here; only record 0 is read through this map.
            __Table = new ClusterLinearizer(new MappedClusterSpace(Space, bootstrap));

            // Then the part of the table that record 0 itself maps, and the whole table once the records its
            // attribute list names (if it has one) are read.
            NTFSFileEntry mft = ReadMFTEntry(0);
            NTFSNonResidentTransport first = mft.DataAttrForName("") as NTFSNonResidentTransport;
            if (first == null)
                throw new NTFSException("$MFT has no non-resident data");
            // Record 0's own slice is enough to reach the extension records its attribute list
            // names before the full run list is known.
            __Table = new ClusterLinearizer(new MappedClusterSpace(Space, first.Extents));
            var mftFile = new NTFSFile();
            mftFile.Initialize(mft, Space, this);
            NTFSBigDataStreamDescriptor data = mftFile.DataDescriptorForName("") as NTFSBigDataStreamDescriptor;
            if (data == null)
                throw new NTFSException("$MFT has no non-resident data");
            // Bounded by the stream size, so EntryCount covers only records within DataSize.
            __Table = new ClusterLinearizer(new MappedClusterSpace(Space, data.ExtentList), data.Size);
        }

        public uint EntrySize
        {
            get { return __EntrySize; }
        }

        public ulong EntryCount
        {
            // A partial record at the end is not counted.
            get { return __Table.Size / __EntrySize; }
        }

        public NTFSFileEntry ReadMFTEntry(ulong MFTRef)
        {
            // The sequence number is masked off, and the masked number is given to the entry.
            ulong index = MFTRef & NetFSConstants.NTFS_MFT_REF_MASK;
            var record = new Segment(__EntrySize);
            __Table.ReadData(index * __EntrySize, __EntrySize, record);
            return new NTFSFileEntry(record, __SectorSize, false, index);
        }

        public bool IsRootDirEntry(ulong MFTRef)
        {
            return (MFTRef & NetFSConstants.NTFS_MFT_REF_MASK) == ROOT_DIRECTORY_MFT_REF;
        }

        public bool IsRootDirDescriptor(ulong MFTRef)
        {
            return IsRootDirEntry(MFTRef);
        }
    }
}
