using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// An $INDEX_ALLOCATION attribute: the index blocks it maps.
    /// </summary>
    public class NTFSIndexBlockAttr
    {
        private readonly NTFSNonResidentTransport __Transport;

        public NTFSIndexBlockAttr(NTFSNonResidentTransport ATransport)
        {
            __Transport = ATransport;
        }

        public string Name
        {
            get { return __Transport.Name; }
        }

        /// <summary>
        /// Reads the index blocks in order; slots that hold no INDX record are passed over.
        /// </summary>
        public IEnumerable<NTFSIndexBlock> EnumIndexBlocks(IClusterSpace Space, uint IndexBlockSize, uint SectorSize)
        {
            // Blocks are read over the attribute's runs, cut to DataSize. A trailing piece shorter
            // than a block is not read.
            var data = new ClusterLinearizer(new MappedClusterSpace(Space, __Transport.Extents), __Transport.DataSize);
            for (ulong pos = 0; pos + IndexBlockSize <= data.Size; pos += IndexBlockSize)
            {
                var block = new Segment(IndexBlockSize);
                data.ReadData(pos, IndexBlockSize, block);
                // A slot without INDX magic is skipped, but it still advances pos, so Number stays
                // the slot index.
                if ((NTFS_RECORD_TYPES)Marshal.ReadInt32(block.Data) != NTFS_RECORD_TYPES.magic_INDX)
                    continue;
                // Fixups change only the fresh buffer just read.
                NTFSFileEntry.ApplyFixups(block, SectorSize);
                yield return new NTFSIndexBlock(block, pos / IndexBlockSize);
            }
        }
    }
}
