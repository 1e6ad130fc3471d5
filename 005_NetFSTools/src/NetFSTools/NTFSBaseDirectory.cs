/*
 * Lists a directory's names from its $I30 index. EnumIndexEntries first yields the entries of the
 * index root. It then reads the INDX blocks of the index allocation and skips those the index
 * bitmap marks as free. Each entry becomes an NTFSFileNameAttr.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// A directory: its $I30 index, the $INDEX_ROOT node and the INDX blocks of $INDEX_ALLOCATION that the
    /// index bitmap marks in use.
    /// </summary>
    public class NTFSBaseDirectory : NTFSFile, IFSDirectory
    {
        private const string INDEX_NAME = "$I30";

        private readonly uint __IndexBlockSize;
        private readonly uint __SectorSize;

        public NTFSBaseDirectory(uint IndexBlockSize, uint SectorSize)
        {
            __IndexBlockSize = IndexBlockSize;
            __SectorSize = SectorSize;
        }

        /// <summary>
        /// Every name in the directory's index (aliases included).
        /// </summary>
        public virtual IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
        {
            foreach (NTFSFileNameAttr name in EnumDirContents(FileSystem.Space))
                yield return name;
        }

        public IEnumerable<NTFSFileNameAttr> EnumDirContents(IClusterSpace Space)
        {
            foreach (NTFSIndexEntry entry in EnumIndexEntries(Space))
                yield return new NTFSFileNameAttr(entry.Key, 0, entry.KeyLength, entry.IndexedFileMFTRef);
        }

        private IEnumerable<NTFSIndexEntry> EnumIndexEntries(IClusterSpace Space)
        {
            byte[] bitmap = null;
            var allocations = new List<NTFSIndexBlockAttr>();
            // All records in Entries are scanned, so the root, allocation and bitmap are found
            // even when they sit in different records. Root entries indexing file names are
            // yielded at once; block entries only after the scan.
            foreach (NTFSFileEntry record in Entries.Values)
            {
                foreach (NTFSIndexRootAttr root in record.EnumIndexRoots())
                    if (root.AttrTypes == ATTR_TYPES.AT_FILE_NAME)
                        foreach (NTFSIndexEntry entry in root.EnumEntries())
                            yield return entry;
                foreach (NTFSIndexBlockAttr allocation in record.EnumIndexBlocks())
                    if (allocation.Name == INDEX_NAME)
                        allocations.Add(allocation);
                // Only a resident bitmap is picked up. If none is found, bitmap stays null and
                // every block is read.
                foreach (NTFSResidentTransport t in record.Residents)
                    if (t.Type == ATTR_TYPES.AT_BITMAP && t.Name == INDEX_NAME)
                        bitmap = t.Value;
            }

            foreach (NTFSIndexBlockAttr allocation in allocations)
                foreach (NTFSIndexBlock block in allocation.EnumIndexBlocks(Space, __IndexBlockSize, __SectorSize))
                {
                    // Block n is in use when bit n % 8 of byte n / 8 is set, so block 10 checks
                    // bit 2 of byte 1. Blocks past the end of the bitmap are skipped.
                    if (bitmap != null && (block.Number / 8 >= (ulong)bitmap.Length || (bitmap[block.Number / 8] & (1 << (int)(block.Number % 8))) == 0))
                        continue;
                    foreach (NTFSIndexEntry entry in block.EnumEntries())
                        yield return entry;
                }
        }
    }
}
