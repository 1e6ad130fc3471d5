using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// An entry of an NTFS index: the indexed file's MFT reference and the key (a $FILE_NAME value for $I30).
    /// </summary>
    public class NTFSIndexEntry
    {
        internal const uint FLAG_SUBNODE = 1;
        internal const uint FLAG_LAST = 2;

        private readonly Segment __Segment;
        private readonly uint __Offset;

        public NTFSIndexEntry(Segment ASegment, uint AOffset)
        {
            __Segment = ASegment;
            __Offset = AOffset;
        }

        public ulong IndexedFileMFTRef
        {
            // The mask drops the sequence number.
            get { return (ulong)Marshal.ReadInt64(__Segment.Data, (int)__Offset) & NetFSConstants.NTFS_MFT_REF_MASK; }
        }

        public ushort Length
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 8); }
        }

        public uint KeyLength
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 10); }
        }

        public uint Flags
        {
            get { return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 12); }
        }

        public Segment Key
        {
            get { return new Segment(__Segment, __Offset + 16, KeyLength); }
        }

        /// <summary>
        /// Walks the entries of an index node (INDEX_HEADER at HeaderOffset) up to its last entry;
        /// yields those that hold a key.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<NTFSIndexEntry> EnumNode(Segment ASegment, uint HeaderOffset)
        {
            // Both header offsets are relative to the header itself. Example: a header at 24 with
            // a first-entry offset of 16 puts the first entry at 40.
            uint offset = HeaderOffset + (uint)Marshal.ReadInt32(ASegment.Data, (int)HeaderOffset);
            uint end = HeaderOffset + (uint)Marshal.ReadInt32(ASegment.Data, (int)HeaderOffset + 4);
            // A node whose end lies past the buffer yields nothing.
            while (offset + 16 <= end && end <= ASegment.Size)
            {
                var entry = new NTFSIndexEntry(ASegment, offset);
                // An entry shorter than its 16-byte head would stall the walk, and one crossing
                // the node end would overrun. Both throw.
                if (entry.Length < 16 || offset + entry.Length > end)
                    throw new NTFSException("Invalid index entry length");
                // The last entry ends the node and is never yielded, even when it holds a key.
                if ((entry.Flags & FLAG_LAST) != 0)
                    yield break;
                // Entries without a key are skipped but still advance the walk.
                if (entry.KeyLength > 0)
                    yield return entry;
                offset += entry.Length;
            }
        }
    }
}
