using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// The value of an $INDEX_ROOT attribute: the indexed attribute type, the index block size and the root node.
    /// </summary>
    public class NTFSIndexRootAttr
    {
        private const uint INDEX_HEADER_OFFSET = 16;

        private readonly Segment __Segment;
        private readonly uint __Offset;

        public NTFSIndexRootAttr(Segment ASegment, uint AOffset, uint AValueLength)
        {
            // The value must hold the root head plus a 16-byte node header and lie inside the
            // segment. The later reads rely on both.
            if (AValueLength < INDEX_HEADER_OFFSET + 16 || AOffset + AValueLength > ASegment.Size)
                throw new NTFSException("Invalid $INDEX_ROOT attribute");
            __Segment = ASegment;
            __Offset = AOffset;
        }

        /// <summary>
        /// The type of the indexed attribute (AT_FILE_NAME for a directory).
        /// </summary>
        public ATTR_TYPES AttrTypes
        {
            get { return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)__Offset); }
        }

        public uint IndexBlockSize
        {
            get { return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 8); }
        }

        public IEnumerable<NTFSIndexEntry> EnumEntries()
        {
            return NTFSIndexEntry.EnumNode(__Segment, __Offset + INDEX_HEADER_OFFSET);
        }
    }
}
