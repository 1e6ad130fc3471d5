/*
 * Parses one MFT record. The constructor accepts only a FILE record and restores each sector's
 * tail from the update sequence array. When the caller passes the unknown marker, it takes the
 * record number from the header. It then splits the attribute area into resident and non-resident
 * transports that read their data in place from the record's segment. The header properties read
 * fixed offsets on each call, and the Determine methods scan the parsed attributes for a name, a
 * cluster size or a starting cluster. ApplyFixups is also used for index blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// An MFT record (FILE): header, update-sequence fixups and the attributes it holds.
    /// </summary>
    public class NTFSFileEntry
    {
        private const ushort FLAG_IN_USE = 0x0001;
        private const ushort FLAG_DIRECTORY = 0x0002;
        private const int XP_HEADER_SIZE = 48;
        private const string INDEX_NAME = "$I30";
        private const int FIXUP_STRIDE = 512;

        private readonly Segment __Segment;
        private readonly ulong __MFTRef;
        private readonly List<NTFSTransport> __Attributes = new List<NTFSTransport>();

        public NTFSFileEntry(Segment Data, uint SectorSize, bool CloneData, ulong MFTRef)
        {
            if (Data == null)
                throw new ArgumentNullException("Data");
            if (!is_valid_mft_magic((NTFS_RECORD_TYPES)Marshal.ReadInt32(Data.Data)) || (NTFS_RECORD_TYPES)Marshal.ReadInt32(Data.Data) != NTFS_RECORD_TYPES.magic_FILE)
                throw new NTFSException("Not an MFT record");

            // Without a clone, the fixups below rewrite the caller's buffer in place, and the
            // transports point into that buffer.
            __Segment = CloneData ? (Segment)Data.Clone() : Data;
            // Fixups must run before any header or attribute read, because until they are restored
            // the last two bytes of each 512-byte stride hold the sequence number instead of
            // record data.
            ApplyFixups(__Segment, SectorSize);

            // When the update sequence array starts at offset 48 or later, the header holds the
            // record number at offset 44. Only its low 32 bits are read.
            if (MFTRef == NetFSConstants.NTFS_MFT_REF_UNKNOWN && UpdateSequenceOffset >= XP_HEADER_SIZE)
                MFTRef = (uint)Marshal.ReadInt32(__Segment.Data, 44);
            __MFTRef = MFTRef;

            uint offset = AttributesOffset;
            // The walk is bounded by BytesInUse clipped to the segment size, so an oversized
            // BytesInUse cannot push reads past the buffer.
            uint used = Math.Min(BytesInUse, __Segment.Size);
            // Eight bytes cover the type and length fields read next.
            while (offset + 8 <= used)
            {
                ATTR_TYPES type = (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)offset);
                if (type == ATTR_TYPES.AT_END)
                    break;
                uint length = (uint)Marshal.ReadInt32(__Segment.Data, (int)offset + 4);
                // A zero length would loop forever, and a length past the used area would let the
                // attribute run out of the record.
                if (length == 0 || length > used - offset)
                    throw new NTFSException("Invalid attribute length in MFT record " + __MFTRef);
                // The byte at offset 8 of an attribute is zero for resident attributes and nonzero
                // for non-resident ones.
                bool resident = Marshal.ReadByte(__Segment.Data, (int)offset + 8) == 0;
                __Attributes.Add(resident ? new NTFSResidentTransport(__Segment, offset) : new NTFSNonResidentTransport(__Segment, offset));
                offset += length;
            }
        }

        /// <summary>
        /// True for the magic of any known NTFS record type.
        /// </summary>
        public static bool is_valid_mft_magic(NTFS_RECORD_TYPES Magic)
        {
            // Enum.IsDefined accepts only the enum's named values, so any other magic fails.
            return Enum.IsDefined(typeof(NTFS_RECORD_TYPES), Magic);
        }

        /// <summary>
        /// Puts back the last two bytes of every 512-byte stride of a multi-sector record from its update sequence
        /// array, after checking that each still holds the update sequence number.
        /// </summary>
        internal static void ApplyFixups(Segment Record, uint SectorSize)
        {
            ushort usaOffset = (ushort)Marshal.ReadInt16(Record.Data, 4);
            ushort usaCount = (ushort)Marshal.ReadInt16(Record.Data, 6);
            // Example: a 1024-byte record has usaCount 3, meaning one sequence number plus two
            // saved tails, for the strides ending at 510 and 1022. These checks keep the array and
            // every stride end inside the record.
            if (usaCount < 2 || usaOffset + 2u * usaCount > Record.Size || (usaCount - 1) * FIXUP_STRIDE > Record.Size)
                throw new NTFSException("Invalid update sequence array");
            ushort sequence = (ushort)Marshal.ReadInt16(Record.Data, usaOffset);
            for (int i = 1; i < usaCount; i++)
            {
                int end = i * FIXUP_STRIDE - 2;
                // A stride that does not end in the sequence number was not written together with
                // the rest of the record.
                if ((ushort)Marshal.ReadInt16(Record.Data, end) != sequence)
                    throw new NTFSException("Update sequence mismatch: the record is torn or damaged");
                // Entry i of the array holds the original last two bytes of stride i.
                Marshal.WriteInt16(Record.Data, end, Marshal.ReadInt16(Record.Data, usaOffset + 2 * i));
            }
        }

        public object Tag { get; set; }

        public Segment Segment
        {
            get { return __Segment; }
        }

        public ulong MFTRef
        {
            get { return __MFTRef; }
        }

        public ushort UpdateSequenceOffset
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 4); }
        }

        public ushort SequenceNumber
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 16); }
        }

        public ushort AttributesOffset
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 20); }
        }

        public ushort Flags
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 22); }
        }

        public uint BytesInUse
        {
            get { return (uint)Marshal.ReadInt32(__Segment.Data, 24); }
        }

        /// <summary>
        /// The base record of an extension record (0 for a base record).
        /// </summary>
        public ulong BaseMFTRef
        {
            // The field at offset 32 is masked with NTFS_MFT_REF_MASK, so IsBaseEntry tests only
            // the masked bits.
            get { return (ulong)Marshal.ReadInt64(__Segment.Data, 32) & NetFSConstants.NTFS_MFT_REF_MASK; }
        }

        public bool IsBaseEntry
        {
            get { return BaseMFTRef == 0; }
        }

        public bool IsDeleted
        {
            get { return (Flags & FLAG_IN_USE) == 0; }
        }

        public bool IsDirectoryEntry
        {
            get { return (Flags & FLAG_DIRECTORY) != 0; }
        }

        public IEnumerable<NTFSTransport> Attributes
        {
            get { return __Attributes; }
        }

        public IEnumerable<NTFSResidentTransport> Residents
        {
            get
            {
                foreach (NTFSTransport t in __Attributes)
                    if (t is NTFSResidentTransport)
                        yield return (NTFSResidentTransport)t;
            }
        }

        public IEnumerable<NTFSNonResidentTransport> NonResidents
        {
            get
            {
                foreach (NTFSTransport t in __Attributes)
                    if (t is NTFSNonResidentTransport)
                        yield return (NTFSNonResidentTransport)t;
            }
        }

        public IEnumerable<NTFSFileNameAttr> EnumFileNames()
        {
            foreach (NTFSResidentTransport t in Residents)
                if (t.Type == ATTR_TYPES.AT_FILE_NAME)
                    yield return new NTFSFileNameAttr(__Segment, t.Offset + t.ValueOffset, t.ValueLength, __MFTRef);
        }

        /// <summary>
        /// The $DATA attribute of the stream ("" or null: the unnamed stream), or null.
        /// </summary>
        public NTFSTransport DataAttrForName(string StreamName)
        {
            foreach (NTFSTransport t in __Attributes)
                if (t.Type == ATTR_TYPES.AT_DATA && t.Name == (StreamName ?? ""))
                    return t;
            return null;
        }

        public IEnumerable<NTFSIndexRootAttr> EnumIndexRoots()
        {
            foreach (NTFSResidentTransport t in Residents)
                if (t.Type == ATTR_TYPES.AT_INDEX_ROOT)
                    yield return new NTFSIndexRootAttr(__Segment, t.Offset + t.ValueOffset, t.ValueLength);
        }

        public IEnumerable<NTFSIndexBlockAttr> EnumIndexBlocks()
        {
            foreach (NTFSNonResidentTransport t in NonResidents)
                if (t.Type == ATTR_TYPES.AT_INDEX_ALLOCATION)
                    yield return new NTFSIndexBlockAttr(t);
        }

        /// <summary>
        /// The cluster size that a non-resident attribute starting at VCN 0 implies (allocated size over clusters),
        /// or CLUSTER_SIZE_UNKNOWN.
        /// </summary>
        public uint DetermineClusterSize()
        {
            foreach (NTFSNonResidentTransport t in NonResidents)
            {
                // Only a piece starting at VCN 0 is used, and one whose HighestVCN + 1 would
                // overflow is skipped.
                if (t.LowestVCN != 0 || t.HighestVCN == ulong.MaxValue)
                    continue;
                ulong size = t.AllocatedSize / (t.HighestVCN + 1);
                // Example: AllocatedSize 40960 with HighestVCN 9 gives 4096, a power of two in
                // range that divides evenly, so it is returned. With HighestVCN 6 the result is
                // 5851, so that piece is passed over.
                if (size >= 512 && size <= 65536 && (size & (size - 1)) == 0 && size * (t.HighestVCN + 1) == t.AllocatedSize)
                    return (uint)size;
            }
            return NetFSConstants.CLUSTER_SIZE_UNKNOWN;
        }

        /// <summary>
        /// The file's long name (Win32, else POSIX, else DOS); "" when the record holds no name.
        /// </summary>
        public string DetermineFileName()
        {
            string result = "";
            int rank = -1;
            foreach (NTFSFileNameAttr name in EnumFileNames())
            {
                // Ranks are Win32 2, POSIX 1, and 0 for any other name. A strict comparison keeps
                // the first name of equal rank.
                int r = name.IsWin32FileName ? 2 : name.IsPosixFileName ? 1 : 0;
                if (r > rank)
                {
                    rank = r;
                    result = name.FileName;
                }
            }
            return result;
        }

        /// <summary>
        /// First cluster of the unnamed $DATA, or ulong.MaxValue.
        /// </summary>
        public ulong DetermineDataStartCluster()
        {
            NTFSNonResidentTransport data = DataAttrForName("") as NTFSNonResidentTransport;
            // Only the first unnamed $DATA in this record is looked at. If it is resident or does
            // not start at VCN 0, the result is ulong.MaxValue.
            return data == null || data.LowestVCN != 0 ? ulong.MaxValue : data.FirstLCN;
        }

        /// <summary>
        /// First cluster of the directory index ($I30 $INDEX_ALLOCATION), or ulong.MaxValue.
        /// </summary>
        public ulong DetermineINDXStartCluster()
        {
            foreach (NTFSNonResidentTransport t in NonResidents)
                if (t.Type == ATTR_TYPES.AT_INDEX_ALLOCATION && t.Name == INDEX_NAME && t.LowestVCN == 0)
                    return t.FirstLCN;
            return ulong.MaxValue;
        }
    }
}
