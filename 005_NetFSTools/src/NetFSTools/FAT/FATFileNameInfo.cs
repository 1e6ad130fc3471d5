/*
 * Decodes one FAT directory entry, plus any VFAT long-name records in front of it, from a
 * directory's cluster space at a given byte offset. The constructor reads the cluster holding that
 * offset and gathers long-name pieces, reading on into following clusters if the run crosses a
 * boundary. It then maps the 32-byte short entry onto FATDirectoryEntry and derives the name,
 * deleted flag, timestamps, size and a descriptor for the file's first cluster. A parent cluster
 * number of UInt32.MaxValue is treated as the root directory. It turns on a corruption check and
 * turns off the end-of-directory and deleted tests.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.FAT
{
    public class FATFileNameInfo : IFileNameInfo, IFileAttributes
    {
        private FATDescriptor __Descriptor;

        private string __FileName = null;
        private string __LongFileName = null;
        private DateTime __AccessTime;
        private DateTime __CreateTime;
        private DateTime __ModifyTime;
        private FATFileAttibutes __FATAttributes = 0;
        private bool __IsDeleted = false;
        /// <summary>
        /// Counts the bytes this entry consumed: 32 per long-name record plus 32 for the short
        /// entry. So offset + UsedOffset is where the next entry begins.
        /// </summary>
        private ulong __UsedOffset = 0;

        private ulong __FileSize;

        private FATDirectoryEntry __DirectoryEntry;

        /// <summary>
        /// Index, within the directory space, of the cluster loaded in the segment. ReadLongName
        /// advances it when a long-name run crosses a cluster boundary.
        /// </summary>
        private ulong __LogicalClusterNumber = 0;

        private Common.IClusterSpace __DirectoryInfoSpace;

        public FATFileNameInfo(uint dirInfoClusterNumber, Common.IClusterSpace dirInfoSpace, ulong offset,
            bool parentDirectoryIsDeleted)
        {
            if (dirInfoSpace == null)
            {
                throw new ArgumentNullException("FATFileNameInfo.IClusterSpace");
            }

            // ReadLongName prepends pieces with Insert, which needs a non-null string, and the
            // field starts out null.
            __LongFileName = "";
            __IsDeleted = false;

            __DirectoryInfoSpace = dirInfoSpace;

            // The field is still 0, so this sets it to the cluster index. For example, offset 4160
            // with 4096-byte clusters gives cluster 1 and segmentOffset 64.
            __LogicalClusterNumber += offset/dirInfoSpace.ClusterSize;

            Common.Segment segment = new Common.Segment(dirInfoSpace.ClusterSize);
            ulong segmentOffset = offset%dirInfoSpace.ClusterSize;

            __DirectoryInfoSpace.ReadClusters(__LogicalClusterNumber, 1, segment);

            // IsFilesystemCorrupted inspects the first entry of the loaded cluster, not the one at
            // segmentOffset. When it matches it has already filled every field, so construction
            // stops here.
            if ((dirInfoClusterNumber == UInt32.MaxValue) && (IsFilesystemCorrupted(segment)))
            {
                return;
            }

            // Attribute byte 11 equal to 0x0F marks a long-name record; after the run,
            // segmentOffset points at the short entry that follows it.
            if (Marshal.ReadByte(segment.Data, (int) segmentOffset + 11) == 0x0F)
            {
                segmentOffset = ReadLongName(segmentOffset, segment);
            }

            long address = segment.Data.ToInt64() + (long) segmentOffset;
            // Maps 32 bytes at the current position onto the struct. The entry must lie wholly
            // inside the one-cluster buffer, which holds when offsets are multiples of 32.
            __DirectoryEntry = (FATDirectoryEntry) Marshal.PtrToStructure(new IntPtr(address), typeof (FATDirectoryEntry));

            // Both values now sit past the short entry, so segmentOffset - 32 below addresses its
            // first name byte.
            segmentOffset += 32;
            __UsedOffset += 32;

            __FileName = new string(__DirectoryEntry.DIR_Name);
            __FATAttributes = (FATFileAttibutes) __DirectoryEntry.DIR_Attr;

            // The root directory's own entry is never the end of a directory, nor deleted.
            if (Marshal.ReadByte(segment.Data, (int) segmentOffset - 32) == 0 && dirInfoClusterNumber != UInt32.MaxValue)
            {
                // A first name byte of 0 ends the listing. The object keeps only the raw name and
                // attributes, with no times, size or descriptor, and UsedOffset already counts the
                // entry.
                return;
            }

            // A live name starting with 0xE5 is stored with 0x05.
            if (Marshal.ReadByte(segment.Data, (int) segmentOffset - 32) == 0xE5 && dirInfoClusterNumber != UInt32.MaxValue)
            {
                // This is set before ParseLongName runs, so a deleted entry with no long name gets
                // '?' in place of its first character.
                __IsDeleted = true;
            }

            if (string.IsNullOrEmpty(__LongFileName))
            {
                ParseLongName();
            }

            // Applies only to the first record of a non-root directory. When that record is not
            // '.' and the parent is marked deleted, parsing stops with an exception.
            if ((__LogicalClusterNumber == 0) && (offset == 0))
            {
                if (__LongFileName != ".")
                {
                    if (dirInfoClusterNumber != UInt32.MaxValue)
                    {
                        if (parentDirectoryIsDeleted)
                        {
                            throw new FATParseDirectoryInfoException(
                                "Directory entry cannot be parsed. It seems that there is a deleted entry.");
                        }
                    }
                }
            }
            
            ParseCreateTime();
            ParseModifyTime();
            ParseAccessTime();
            __FileSize = __DirectoryEntry.DIR_FileSize;

            // The first cluster is split across two 16-bit fields; DIR_FstClusHI 0x0001 and
            // DIR_FstClusLO 0x0002 give 0x10002.
            __Descriptor.ClusterNumber = __DirectoryEntry.DIR_FstClusHI;
            __Descriptor.ClusterNumber *= 0x10000;
            __Descriptor.ClusterNumber += __DirectoryEntry.DIR_FstClusLO;
            __Descriptor.ParentDirectoryClusterNumber = dirInfoClusterNumber;
            // This is the offset where parsing began, so when long-name records precede the short
            // entry it points at the first of them.
            __Descriptor.DirectoryEntryOffset = (uint) offset;
            __Descriptor.FileNameInfo = this;
        }

        public ulong FileSize
        {
            get { return __FileSize; }
        }

        public bool IsDeleted
        {
            get { return __IsDeleted; }
        }

        public FATFileAttibutes FATAttributes
        {
            get { return __FATAttributes; }
        }

        public string LongFileName
        {
            get { return __LongFileName; }
        }

        public ulong UsedOffset
        {
            get { return __UsedOffset; }
        }

        /// <summary>
        /// Matches when the file size is all ones and the six listed date, time and cluster-high
        /// fields are all 0xFFFF. It then sets the name and attributes, zero size and default
        /// times. The descriptor gets cluster 0 and entry offset 32. On no match, the constructor
        /// overwrites the __DirectoryEntry written here.
        /// </summary>
        private bool IsFilesystemCorrupted(Common.Segment segment)
        {
            __DirectoryEntry =
                (FATDirectoryEntry) Marshal.PtrToStructure(segment.Data, typeof (FATDirectoryEntry));

            if (__DirectoryEntry.DIR_FileSize == 0xFFFFFFFF && __DirectoryEntry.DIR_WrtDate == 0xFFFF
                && __DirectoryEntry.DIR_WrtTime == 0xFFFF && __DirectoryEntry.DIR_FstClusHI == 0xFFFF
                && __DirectoryEntry.DIR_LstAccDate == 0xFFFF && __DirectoryEntry.DIR_CrtDate == 0xFFFF
                && __DirectoryEntry.DIR_CrtTime == 0xFFFF)
            {
                __UsedOffset += 32;
                __FileName = new string(__DirectoryEntry.DIR_Name);
                __FATAttributes = (FATFileAttibutes) __DirectoryEntry.DIR_Attr;

                if (string.IsNullOrEmpty(__LongFileName))
                {
                    ParseLongName();
                }

                __CreateTime = new DateTime();
                __AccessTime = new DateTime();
                __ModifyTime = new DateTime();

                __FileSize = 0;

                __Descriptor.ClusterNumber = 0;
                __Descriptor.ParentDirectoryClusterNumber = UInt32.MaxValue;
                __Descriptor.DirectoryEntryOffset = 32;
                __Descriptor.FileNameInfo = this;

                return true;
            }

            return false;
        }

        /// <summary>
        /// FAT dates pack day in bits 0-4, month in 5-8 and years since 1980 in 9-15; times pack
        /// seconds/2 in 0-4, minutes in 5-10 and hours in 11-15. Time 0x6AAB is 13:21:22, and a
        /// tenths byte of 150 adds 1 s and 500 ms. A zero day or month keeps the default DateTime,
        /// and so does any out-of-range value, whose exception the empty catch absorbs.
        /// </summary>
        private void ParseCreateTime()
        {
            try
            {
                int month = GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 5, 4);
                int day = GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 0, 5);

                if (day <= 0 || month <= 0)
                {
                    return;
                }

                __CreateTime = new DateTime(
                    GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 9, 7) + 1980,
                    month,
                    day,
                    GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 11, 5),
                    GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 5, 6),
                    GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 0, 5)*2 + __DirectoryEntry.DIR_CrtTimeTenth / 100,
                    __DirectoryEntry.DIR_CrtTimeTenth % 100 * 10); // the tenths field counts 10 ms units
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same packing as ParseCreateTime but with no sub-second byte, so results have
        /// two-second resolution.
        /// </summary>
        private void ParseModifyTime()
        {
            try
            {
                int month = GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 5, 4);
                int day = GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 0, 5);

                if (day <= 0 || month <= 0)
                {
                    return;
                }

                __ModifyTime = new DateTime(
                    GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 9, 7) + 1980,
                    month,
                    day,
                    GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 11, 5),
                    GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 5, 6),
                    GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 0, 5)*2); // write times have no tenths
            }
            catch
            {
            }
        }

        /// <summary>
        /// The last-access field is a date only, so the stored time of day is midnight.
        /// </summary>
        private void ParseAccessTime()
        {
            try
            {
                int month = GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 5, 4);
                int day = GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 0, 5);

                if (day <= 0 || month <= 0)
                {
                    return;
                }

                __AccessTime = new DateTime(
                    GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 9, 7) + 1980,
                    month,
                    day);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the 11-character 8.3 field backwards, dropping space padding and inserting a dot
        /// before the extension once index 8 is reached with text. "README  TXT" becomes ".TXT" and
        /// then "README.TXT". "FOO        " gets no dot. For a deleted entry the first character,
        /// whatever it is, becomes '?'.
        /// </summary>
        private void ParseLongName()
        {
            string longName = "";
            for (int i = __FileName.Length - 1; i >= 0; i--)
            {
                if ((__IsDeleted) && (i == 0))
                {
                    longName = longName.Insert(0, "?");
                }
                else if (__FileName[i] != 0x20)
                {
                    longName = longName.Insert(0, __FileName[i].ToString());
                }

                if (i == 8 && longName.Length > 0)
                {
                    longName = longName.Insert(0, ".");
                }
            }

            __LongFileName = longName;
        }

        /// <summary>
        /// Each long-name record holds 13 UTF-16 units at bytes 1-10, 14-25 and 28-31; the ordinal,
        /// attribute, type, checksum and cluster bytes are skipped. 0x0000 terminators and 0xFFFF
        /// padding are dropped. Records are stored last part first, so each piece goes in front.
        /// Returns the short entry's offset within the segment.
        /// </summary>
        private ulong ReadLongName(ulong currentOffset, Common.Segment segment)
        {
            ulong tmpOffset = currentOffset;
            while (Marshal.ReadByte(segment.Data, (int) tmpOffset + 11) == 0x0F)
            {
                string name = "";
                for (int i = 1; i < 11; i += 2)
                {
                    ushort tmp = (ushort) Marshal.ReadInt16(segment.Data, (int) tmpOffset + i);

                    if (tmp != 0xFFFF && tmp != 0)
                    {
                        name += (Convert.ToChar(tmp));
                    }
                }

                for (int i = 14; i < 26; i += 2)
                {
                    ushort tmp = (ushort) Marshal.ReadInt16(segment.Data, (int) tmpOffset + i);

                    if (tmp != 0xFFFF && tmp != 0)
                    {
                        name += (Convert.ToChar(tmp));
                    }
                }

                for (int i = 28; i < 32; i += 2)
                {
                    ushort tmp = (ushort) Marshal.ReadInt16(segment.Data, (int) tmpOffset + i);

                    if (tmp != 0xFFFF && tmp != 0)
                    {
                        name += (Convert.ToChar(tmp));
                    }
                }

                __LongFileName = __LongFileName.Insert(0, name);
                __UsedOffset += 32;

                tmpOffset += 32;
                // At the end of the buffer, the next logical cluster of the directory space
                // replaces the segment's contents, so the caller then reads the short entry from
                // that cluster.
                if (tmpOffset == segment.Size)
                {
                    __LogicalClusterNumber++;
                    __DirectoryInfoSpace.ReadClusters(__LogicalClusterNumber, 1, segment);
                    tmpOffset = 0;
                }
            }
            return tmpOffset;
        }

        private int GetDataFromBits(UInt16 data, int offset, int count)
        {
            // Shifts the field down and keeps count bits; 0x6AAB with offset 5 and count 6 gives
            // 21.
            return (data >> offset) & ((1 << count) - 1);
        }

        #region IFileNameInfo Members

        public object ParentDirectoryDescriptor
        {
            get { throw new NotSupportedException(); }
        }

        public object Descriptor
        {
            get { return __Descriptor; }
        }

        public DateTime AccessTime
        {
            get { return __AccessTime; }
        }

        /// <summary>
        /// Only Archive, Hidden, ReadOnly and System carry over, plus Deleted from IsDeleted; the
        /// directory bit is reported through IsDirectory.
        /// </summary>
        public NetFSTools.FileAttributes Attributes
        {
            get
            {
                FileAttributes attributes = 0;
                if ((__FATAttributes & FATFileAttibutes.Archive) == FATFileAttibutes.Archive)
                {
                    attributes |= NetFSTools.FileAttributes.Archive;
                }

                if (IsDeleted)
                {
                    attributes |= NetFSTools.FileAttributes.Deleted;
                }

                if ((__FATAttributes & FATFileAttibutes.Hidden) == FATFileAttibutes.Hidden)
                {
                    attributes |= NetFSTools.FileAttributes.Hidden;
                }

                if ((__FATAttributes & FATFileAttibutes.ReadOnly) == FATFileAttibutes.ReadOnly)
                {
                    attributes |= NetFSTools.FileAttributes.ReadOnly;
                }

                if ((__FATAttributes & FATFileAttibutes.System) == FATFileAttibutes.System)
                {
                    attributes |= NetFSTools.FileAttributes.System;
                }

                return attributes;
            }
        }

        public DateTime CreateTime
        {
            get { return __CreateTime; }
        }

        public string FileName
        {
            // Falls back to the raw 11-character short name, padding included, when no long name
            // was built, as after an end-of-directory entry.
            get { return string.IsNullOrEmpty(__LongFileName) ? __FileName : __LongFileName; }
        }

        public bool IsAlias
        {
            // True for the '.' and '..' entries, which ParseLongName reduces to exactly these
            // strings.
            get { return __LongFileName == "." || __LongFileName == ".."; }
        }

        public bool IsDirectory
        {
            get { return (__FATAttributes & FATFileAttibutes.Directory) == FATFileAttibutes.Directory; }
        }

        public DateTime ModifyTime
        {
            get { return __ModifyTime; }
        }

        #endregion
    }
}
