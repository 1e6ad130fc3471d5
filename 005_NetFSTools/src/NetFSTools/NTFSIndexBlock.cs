using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// An index block (INDX record, fixups applied).
    /// </summary>
    public class NTFSIndexBlock
    {
        /// <summary>
        /// The node header starts this many bytes into the INDX record.
        /// </summary>
        private const uint INDEX_HEADER_OFFSET = 24;

        private readonly Segment __Segment;
        private readonly ulong __Number;

        public NTFSIndexBlock(Segment ABlock, ulong ANumber)
        {
            __Segment = ABlock;
            __Number = ANumber;
        }

        /// <summary>
        /// The block's place in the index allocation (its bit in the index bitmap).
        /// </summary>
        public ulong Number
        {
            get { return __Number; }
        }

        public IEnumerable<NTFSIndexEntry> EnumEntries()
        {
            // Yields this block's keyed entries only; subnodes are not followed.
            return NTFSIndexEntry.EnumNode(__Segment, INDEX_HEADER_OFFSET);
        }
    }
}
