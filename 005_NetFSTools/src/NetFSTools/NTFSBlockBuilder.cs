/*
 * Builds a directory tree of recoverable NTFS items from MFT records found by an earlier scan, in
 * four passes. The first pass reads each MFT record inside the partition, turns file records into
 * file items, queues directory records and tallies cluster-size votes. The winning size then
 * initialises the cluster space and converts anonymous data runs to bytes. The second pass parses
 * the queued records' index roots and index blocks to register directories and fill in unknown
 * file sizes. The last two passes attach directories to their parents, then files to directories,
 * using the lost directory when a parent cannot be found. Each item runs inside a pausable
 * section, and a stop is honoured between items and between passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;

namespace NetFSTools
{
    [ManageableJobPausableAttribute()]
    [ManageableJobStopableAttribute()]
    public class NTFSBlockBuilder: FSBlockBuilder
    {
        /// <summary>
        /// Dictionary key under which two file items count as equal when they share the same parent
        /// MFT reference and name. This lets an index entry find the MFT-derived item it describes.
        /// </summary>
        internal class UniqueFileItem
        {
            private FSFileItem __Item;

            public UniqueFileItem(FSFileItem Item)
            {
                this.__Item = Item;
            }

            #region public overrided methods
            /// <summary>
            /// The unchecked cast relies on this key being compared only with other UniqueFileItem
            /// keys, as happens in __UnknownSizedFiles.
            /// </summary>
            public override bool Equals(object obj)
            {
                UniqueFileItem other = (UniqueFileItem)obj;

                ulong mftRef = (ulong)other.Item.FSDependedParentTag;
                ulong myMftRef = (ulong)__Item.FSDependedParentTag;

                return (mftRef == myMftRef) && (other.Item.Name == __Item.Name);
            }

            /// <summary>
            /// Hashes the same two values that Equals compares, so equal keys hash alike. Changing
            /// Item's name or parent tag while the key sits in a dictionary would make it
            /// unreachable.
            /// </summary>
            public override int GetHashCode()
            {
                return HashHelper.GetHashCode((ulong)__Item.FSDependedParentTag, __Item.Name);
            }
            #endregion

            #region properties
            public FSFileItem Item
            {
                get
                {
                    return __Item;
                }
                set
                {
                    __Item = value;
                }
            }
            #endregion

        }

        /// <summary>
        /// VCN range of a non-resident data run whose owning file is unknown; it is attached to the
        /// item as RecoverInformation.
        /// </summary>
        public struct NTFSDataBulkInformation
        {
            public UInt64 HighestVCN;
            public UInt64 LowestVCN;
        }
        #region private fields
        /// <summary>
        /// Every directory item created from an index entry, mapped to its MFT reference. Its keys
        /// drive the directory-tree pass.
        /// </summary>
        private Dictionary<FSDirectoryItem, UInt64> __MFTRefsByDirItem = new Dictionary<FSDirectoryItem, UInt64>();
        /// <summary>
        /// For each directory MFT reference, the item with the latest modification date. Used to
        /// resolve the parents of other directories.
        /// </summary>
        private Dictionary<UInt64, FSDirectoryItem> __DirItemsByMFTRefs = new Dictionary<UInt64, FSDirectoryItem>();
        // Directories whose parents are being added: a parent among them closes a cycle of damaged references.
        private HashSet<FSDirectoryItem> __ItemsBeingAdded = new HashSet<FSDirectoryItem>();
        /// <summary>
        /// Every file item to be placed in the tree, with the sector of the MFT record that
        /// produced it.
        /// </summary>
        private Dictionary<FSFileItem, UInt32> __FileItems = new Dictionary<FSFileItem, UInt32>();
        /// <summary>
        /// Placeholders for files whose record held no unnamed data stream, found by parent and
        /// name when an index entry supplies a size.
        /// </summary>
        private Dictionary<UniqueFileItem, FSFileItem> __UnknownSizedFiles = new Dictionary<UniqueFileItem, FSFileItem>();
        /// <summary>
        /// Reusable probe key for __UnknownSizedFiles lookups; it holds an item only for the
        /// duration of one lookup.
        /// </summary>
        private UniqueFileItem __TmpUniqueFileItem = new UniqueFileItem(null);
        /// <summary>
        /// Anonymous non-resident runs whose SizeValue holds a cluster count until the cluster size
        /// is chosen.
        /// </summary>
        private List<FSFileItem> __UnknownSizedAnonymousBlocks = new List<FSFileItem>();
        /// <summary>
        /// Sectors of MFT records that describe directories, re-read in the index pass.
        /// </summary>
        private List<UInt32> __SectorsOfMFTRecordsWithIndexBlocks = new List<uint>();
        /// <summary>
        /// Number of MFT records that reported each cluster size.
        /// </summary>
        private Dictionary<UInt32, UInt32> __ClusterSizeStatistics = new Dictionary<uint, uint>();
        #endregion

        #region public methods
        public NTFSBlockBuilder(int ReportingInterval) : base(4, ReportingInterval) { }
        #endregion

        #region private methods
        /// <summary>
        /// Directories and files alike get the entry's own MFT reference as their tag and the
        /// parent's MFT reference as their parent tag. Only files get a size.
        /// </summary>
        private FSItem NTFSFileName2FSItem(NTFSFileNameAttr fna)
        {
            FSItem result;

            if (fna.IsDirectory)
            {
                result = new FSDirectoryItem();
            }
            else
            {
                result = new FSFileItem();
                ((FSFileItem)result).SizeValue = fna.FileSize;

            }

            result.CreateDate = fna.CreateTime;
            result.ModifyDate = fna.ModifyTime;
            result.Name = fna.FileName;
            result.Attributes = fna.Attributes;
            result.FSDependedTag = fna.MFTRef;
            result.FSDependedParentTag = fna.ParentDirectoryMFTRef;

            return result;
        }

        private void __ProcessNTFSFileEntry(NTFSFileEntry fe, UInt32 sector)
        {
            // Тут надо учитывать много случаев:
            // 1. Длина файла уже известна - увеличивать ее не надо, но надо проследить чтобы в __FileItems были только уникальные 
            // 2. Длина файла уже известна, имя файла - алиас - увеличивать не надо и добавлять в __FileItems не надо

            // 3. Точно известно, что на диске хранится только 1 файл - длина файла берется из MFT записи. В __FileItems добавляются имена. 
            //    Длина увеличится в момент просмотра записей индексов
            // 4. Имя файла - алиас - ничего не делаем
            // 5. На диске хранится неизвестно сколько файлов, но MFT запись хранит только одно имя - оно может быть не 2-е - но у файла 
            //    может быть много имен в индексах. В __UnknownSizedFiles надо добавить пару - имя/MFT ref файла. 
            //    Повторное добавление уже добавленного не должно производиться.

            bool HasKnownSizedFile = false;
            // Set once any name's unnamed data stream has produced an item. While it stays false,
            // each non-alias name adds an unknown-size placeholder.
            bool IsDefaultAdded = false;

            foreach (NTFSFileNameAttr fna in fe.EnumFileNames())
            {
                if (!fna.IsAlias)
                {
                    // Тут обрабатываем NonResident аттрибуты
                    foreach (NTFSNonResidentTransport nr in fe.NonResidents)
                    {
                        if (nr.Type == ATTR_TYPES.AT_DATA)
                        {
                            FSFileItem item = new FSFileItem();

                            item.SizeValue = nr.DataSize;
                            item.CreateDate = fna.CreateTime;
                            item.ModifyDate = fna.ModifyTime;
                            item.Name = fna.FileName;

                            // A named stream becomes "name:stream"; an empty attribute name marks
                            // the unnamed data stream.
                            if (nr.Name != "")
                            {
                                item.Name += ":" + nr.Name;
                            }
                            else
                            {
                                IsDefaultAdded = true;
                            }


                            item.Attributes = fna.Attributes;
                            // File items are tagged with the MFT record's sector rather than an
                            // MFT reference. The parent tag still holds the parent directory's MFT
                            // reference.
                            item.FSDependedTag = sector;
                            item.IsDeleted = fe.IsDeleted;
                            item.FSDependedParentTag = fna.ParentDirectoryMFTRef;

                            // The non-resident size is DataSize; the resident size below is the
                            // value length.
                            __FileItems[item] = sector;

                            HasKnownSizedFile = true;

                        }
                    }


                    // Тут обрабатываем Resident аттрибуты
                    foreach (NTFSResidentTransport r in fe.Residents)
                    {

                        if (r.Type == ATTR_TYPES.AT_DATA)
                        {

                            FSFileItem item = new FSFileItem();
                            item.SizeValue = r.ValueLength;
                            item.CreateDate = fna.CreateTime;
                            item.ModifyDate = fna.ModifyTime;
                            item.Name = fna.FileName;

                            if (r.Name != "")
                            {
                                item.Name += ":" + r.Name;
                            }
                            else
                            {
                                IsDefaultAdded = true;
                            }

                            item.Attributes = fna.Attributes;
                            item.FSDependedTag = sector;
                            item.IsDeleted = fe.IsDeleted;
                            item.FSDependedParentTag = fna.ParentDirectoryMFTRef;


                            __FileItems[item] = sector;

                            HasKnownSizedFile = true;
                        }
                    }

                    // This record had no unnamed data attribute, so the size must come from index
                    // entries. The placeholder is registered under parent and name for
                    // __ProcessIndexEntries.
                    if (!IsDefaultAdded)
                    {
                        FSFileItem item = new FSFileItem();

                        item.SizeValue = NetFSConstants.UNKNOWN_SIZE;
                        item.CreateDate = fna.CreateTime;
                        item.ModifyDate = fna.ModifyTime;
                        item.Name = fna.FileName;



                        item.Attributes = fna.Attributes;
                        item.FSDependedTag = sector;
                        item.IsDeleted = fe.IsDeleted;
                        item.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                        __FileItems[item] = sector;


                        HasKnownSizedFile = true;

                        __UnknownSizedFiles[new UniqueFileItem(item)] = item;

                    }

                }
            }


            // Reached when the record has no non-alias name. Its data attributes still become
            // anonymous items under an unknown parent.
            if (!HasKnownSizedFile)
            {
                // Такений вариант может быть, когда есть сверх длинный список имен, занимающий более одной MFT записи.
                // Нам не интересны имена. Однако интересна сама единица данных, которая хранится в этой MFT записи

                // Тут обрабатываем NonResident аттрибуты
                foreach (NTFSNonResidentTransport nr in fe.NonResidents)
                {
                    if (nr.Type == ATTR_TYPES.AT_DATA)
                    {

                        FSFileItem item = new FSFileItem();
                        // This size is a cluster count: VCNs 0 through 9 give 10.
                        // __DeterminePreferredClusterSize later turns it into bytes, for example
                        // 10 × 4096 = 40960.
                        item.SizeValue = nr.HighestVCN - nr.LowestVCN + 1;
                        item.CreateDate = DateTime.Now;
                        item.ModifyDate = DateTime.Now;
                        item.Name = "Unk data bulk at " + sector;

                        if (nr.Name != "")
                        {
                            item.Name += ":" + nr.Name;
                        }
                        item.Attributes = 0;
                        item.FSDependedTag = sector;
                        item.IsDeleted = fe.IsDeleted;
                        item.FSDependedParentTag = NetFSConstants.NTFS_MFT_REF_UNKNOWN;

                        NTFSDataBulkInformation info = new NTFSDataBulkInformation();
                        info.LowestVCN = nr.LowestVCN;
                        info.HighestVCN = nr.HighestVCN;

                        // Keeps the VCN range, since LowestVCN can be non-zero and the run then
                        // covers only part of the stream.
                        item.RecoverInformation = info;

                        __FileItems[item] = sector;
                        __UnknownSizedAnonymousBlocks.Add(item);

                    }
                }


                // Тут обрабатываем Resident аттрибуты
                foreach (NTFSResidentTransport r in fe.Residents)
                {
                    if (r.Type == ATTR_TYPES.AT_DATA)
                    {


                        FSFileItem item = new FSFileItem();
                        // Resident data is already in bytes, so these items are not added to the
                        // list that gets scaled.
                        item.SizeValue = r.ValueLength;
                        item.CreateDate = DateTime.Now;
                        item.ModifyDate = DateTime.Now;
                        item.Name = "Unk small data bulk at " + sector;

                        if (r.Name != "")
                        {
                            item.Name += ":" + r.Name;
                        }
                        item.Attributes = 0;
                        item.FSDependedTag = sector;
                        item.IsDeleted = fe.IsDeleted;
                        item.FSDependedParentTag = NetFSConstants.NTFS_MFT_REF_UNKNOWN;

                        __FileItems[item] = sector;


                    }
                }
            }
        }

        /// <summary>
        /// Registers a directory seen in an index entry. Each call adds a new item to
        /// __MFTRefsByDirItem. In __DirItemsByMFTRefs the newer modification date wins, and on a
        /// tie the earlier item stays.
        /// </summary>
        private void __AddRelation(NTFSFileNameAttr fna)
        {
            // Нужно произвести проверку - если MFT ref каталога уже встречался - то надо оставить в __DirItemsByMFTRefs
            // запись с более старшим датой модификации. Нам это нужно для того, чтобы некоторые каталоги, которые были переименованы
            // отображались правильно в результатах

            FSDirectoryItem dirItem = (FSDirectoryItem)NTFSFileName2FSItem(fna);

            __MFTRefsByDirItem[dirItem] = fna.MFTRef;

            FSDirectoryItem prevValue;

            if (__DirItemsByMFTRefs.TryGetValue(fna.MFTRef, out prevValue))
            {

                if (dirItem.ModifyDate > prevValue.ModifyDate)
                {
                    __DirItemsByMFTRefs[fna.MFTRef] = dirItem;
                }
            }
            else
            {
                __DirItemsByMFTRefs[fna.MFTRef] = dirItem;
            }
        }

        private void __RecursiveAddWithParents(FileSystemBlock FSBlock, FSDirectoryItem Item)
        {
            // The low 48 bits of an MFT reference are the record number, and record 5 is the root
            // directory, which is never added as a child.
            if ((((UInt64)Item.FSDependedTag) & 0xFFFFFFFFFFFFUL) == 5UL)
            {
                // ошибка - в Item был передан корневой каталог
                return;
            }


            // Marks the item as being on the current parent chain while its parents are resolved;
            // it is unmarked at the end.
            __ItemsBeingAdded.Add(Item);
            FSDirectoryItem parent = FSBlock.DirectoryItemByFSDependedTag(Item.FSDependedParentTag);

            if (parent != null)
            {
                // The parent is already in the block, so no recursion is needed.
                FSBlock.AddItem(Item, parent);
            }
            else
            {
                UInt64 tag = (UInt64)(Item.FSDependedParentTag);

                if ((tag & 0xFFFFFFFFFFFFUL) == 5UL)
                {
                    FSBlock.AddItem(Item, FSBlock.RootDirectory);
                }
                else
                {
                    FSDirectoryItem newOne;

                    // The parent is added first so it exists when the child is attached. A parent
                    // already on the chain means a cycle: if A's parent is B and B's parent is A,
                    // starting from A puts B under the lost directory and then A under B.
                    if (__DirItemsByMFTRefs.TryGetValue(tag, out newOne) && !__ItemsBeingAdded.Contains(newOne))
                    {
                        __RecursiveAddWithParents(FSBlock, newOne);
                        FSBlock.AddItem(Item, newOne);
                    }
                    else
                    {
                        // The parent is unknown or is already on the chain, so the directory goes
                        // under the lost directory.
                        FSBlock.AddItem(Item, FSBlock.LostDirectory);
                    }
                }
            }
            __ItemsBeingAdded.Remove(Item);
        }

        /// <summary>
        /// Directories from index entries are registered through __AddRelation. Files are matched
        /// by parent and name against the placeholders from the MFT pass. Alias names are skipped.
        /// </summary>
        private void __ProcessIndexEntries(IEnumerable<NTFSIndexEntry> Entries)
        {
            foreach (NTFSIndexEntry ie in Entries)
            {
                NTFSFileNameAttr fna = new NTFSFileNameAttr(ie.Key, 0, ie.KeyLength, ie.IndexedFileMFTRef);

                if (fna.IsDirectory && !fna.IsAlias)
                {
                    // Каталоги в обязательном порядке должны быть включены в мап дерева каталогов
                    __AddRelation(fna);
                }
                else if (!fna.IsDirectory && !fna.IsAlias)
                {
                    FSFileItem item = (FSFileItem)NTFSFileName2FSItem(fna);
                    __TmpUniqueFileItem.Item = item;

                    FSFileItem found;

                    if (__UnknownSizedFiles.TryGetValue(__TmpUniqueFileItem, out found))
                    {
                        // An unknown size takes the index value outright. A known size is replaced
                        // only when the index entry's modify or create time is not earlier than
                        // the item's.
                        if (found.SizeValue != fna.FileSize)
                        {
                            if (found.SizeValue == NetFSConstants.UNKNOWN_SIZE)
                                found.SizeValue = fna.FileSize;
                            else if (fna.ModifyTime >= found.ModifyDate || fna.CreateTime >= found.CreateDate)
                            {

                                found.SizeValue = fna.FileSize;
                            }
                        }
                    }

                    // Clears the probe so it holds no item between lookups. The temporary file
                    // item is then discarded, with its finalization suppressed.
                    __TmpUniqueFileItem.Item = null;

                    GC.SuppressFinalize(item);

                }
            }

        }

        private void __ProcessMFTEntries(FSBlockBuilderParameters Params)
        {
            PartitionInfo partInfo = Params.FSBlock.PartitionInfo;
            // In-range structures are counted first so progress has a denominator. The division
            // below runs only for in-range structures, so max is at least 1 as long as both
            // enumerations yield the same structures.
            UInt32 max = 0;

            UInt32 minSector = partInfo.StartingSector;
            UInt32 maxSector = minSector + partInfo.SectorCount - 1;

            UInt32 clusterSize = Params.FSBlock.DiskSpace.ClusterSize;

            this.SetupActionAndIncrement("Scanning MFT entries");

            Segment mftEntrySegment = new Segment((int)NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

            UInt32 percent = 0;

            foreach (FSStructure structure in Params.Context.EnumStructures(EStructureClass.NTFS))
            {
                if ((structure.Sector >= minSector) && (structure.Sector <= maxSector))
                {
                    max++;
                }
            }

            foreach (FSStructure structure in Params.Context.EnumStructures(EStructureClass.NTFS))
            {

                if (IsStopping)
                {
                    break;
                }

                // A continue inside the try still runs the finally, so every entered pausable
                // section is left.
                this.EnterPausableSection();

                try
                {
                    if (structure.Sector < minSector)
                    {
                        continue;
                    }

                    if (structure.Sector > maxSector)
                    {
                        continue;
                    }


                    NTFSFileEntry entry = null;


                    SetupPercent((100 * percent) / max);
                    percent++;

                    try {
                        FSStructureValidator validator = structure.GetValidator(Params.Context);

                        if (validator is MFTRecordValidator)
                        {
                            // The sector is widened to 64 bits before it is multiplied by the
                            // cluster size, so the read position cannot overflow 32 bits.
                            UInt64 clusterIndex = structure.Sector;
                            clusterIndex *= clusterSize;

                            Params.Context.Space.ReadData(clusterIndex, mftEntrySegment.Size, mftEntrySegment);

                            // Only structures validated as MFT records are parsed. Any other
                            // structure, or a read or parse error, skips the structure.
                            entry = new NTFSFileEntry(mftEntrySegment, clusterSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN);

                            entry.Tag = structure.Sector;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // A failure anywhere in this block drops the rest of the record without
                    // stopping the scan.
                    try
                    {
                        UInt32 ClusterSize = entry.DetermineClusterSize();
                        if (ClusterSize != NetFSConstants.CLUSTER_SIZE_UNKNOWN)
                        {

                            UInt32 counter;

                            if (__ClusterSizeStatistics.TryGetValue(ClusterSize, out counter))
                            {
                                __ClusterSizeStatistics[ClusterSize] = counter + 1;
                            }
                            else
                            {
                                __ClusterSizeStatistics[ClusterSize] = 1;
                            }
                        }

                        // Directory records are only queued here, because their index blocks are
                        // read through the cluster space, which is initialised after all votes are
                        // counted.
                        if (entry.IsDirectoryEntry)
                        {
                            __SectorsOfMFTRecordsWithIndexBlocks.Add(structure.Sector);
                        }
                        else
                        {
                            __ProcessNTFSFileEntry(entry, (UInt32)entry.Tag);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                finally
                {
                    this.LeavePausableSection();
                }
            }
        }

        /// <summary>
        /// Chooses the cluster size for the rest of the build. Without a user choice it starts from
        /// 2048 for partitions under 2^31 bytes, or the NTFS default otherwise. Any vote replaces
        /// that start, and the size with the most votes wins: {4096: 10, 512: 3} gives 4096. On
        /// equal counts, the key enumerated first stays. It then converts anonymous runs from
        /// clusters to bytes, so it must run only once per build.
        /// </summary>
        private UInt32 __DeterminePreferredClusterSize(FSBlockBuilderParameters Params)
        {
            UInt32 result;
            if (Params.UserManuallySelectedClusterSize == NetFSConstants.CLUSTER_SIZE_UNKNOWN)
            {

                if (Params.FSBlock.PartitionSpace.ClusterCount * Params.FSBlock.PartitionSpace.ClusterSize < 2147483648)
                {
                    // Для разделов меньше 2 ГБ по умолчанию берем значение 2048
                    result = 2048;
                }
                else
                {

                    result = NetFSConstants.NTFS_DEFAULT_CLUSTER_SIZE;
                }

                UInt32 counter = 0;
                foreach (UInt32 key in __ClusterSizeStatistics.Keys)
                {
                    UInt32 val = __ClusterSizeStatistics[key];
                    if (val > counter)
                    {
                        result = key;
                        counter = val;
                    }
                }

            }
            else
            {
                result = Params.UserManuallySelectedClusterSize;
            }

            foreach (FSFileItem item in __UnknownSizedAnonymousBlocks)
            {
                item.SizeValue *= result;
            }

            return result;
        }
        private void __ProcessINDXBlocks(FSBlockBuilderParameters Params)
        {
            UInt32 clusterSize = Params.FSBlock.DiskSpace.ClusterSize;
            Segment mftEntrySegment = new Segment((int)NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

            SetupActionAndIncrement("Scanning index blocks");
            UInt32 percent = 0;

            foreach (UInt32 phisicalSector in __SectorsOfMFTRecordsWithIndexBlocks)
            {

                UInt64 sector = phisicalSector;

                if (IsStopping)
                {
                    break;
                }

                EnterPausableSection();
                try
                {

                    UInt64 clusterIndex = sector;
                    clusterIndex *= clusterSize;

                    Params.Context.Space.ReadData(clusterIndex, mftEntrySegment.Size, mftEntrySegment);

                    NTFSFileEntry entry = new NTFSFileEntry(mftEntrySegment, clusterSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN);

                    // The index block size defaults to the NTFS default cluster size unless a
                    // $FILE_NAME index root supplies one.
                    UInt32 NeededClusterSize = NetFSConstants.NTFS_DEFAULT_CLUSTER_SIZE;

                    foreach (NTFSIndexRootAttr ir in entry.EnumIndexRoots())
                    {
                        if (ir.AttrTypes == ATTR_TYPES.AT_FILE_NAME)
                        {
                            // Entries stored directly in the index root are processed before any
                            // index blocks are read.
                            __ProcessIndexEntries(ir.EnumEntries());

                            NeededClusterSize = ir.IndexBlockSize;
                        }
                    }

                    foreach (NTFSIndexBlockAttr ib in entry.EnumIndexBlocks())
                    {
                        foreach (NTFSIndexBlock block in ib.EnumIndexBlocks(Params.FSBlock.ClusterSpace, NeededClusterSize, clusterSize))
                        {
                            __ProcessIndexEntries(block.EnumEntries());
                        }

                    }

                }
                catch (Exception)
                {
                }
                // Errors in a record are swallowed, so that record is skipped and the section is
                // still left here.
                LeavePausableSection();

                // Count is at least 1 inside the loop, so the division is defined. Progress is
                // updated after each record.
                SetupPercent((UInt32)((100.0 * percent) / __SectorsOfMFTRecordsWithIndexBlocks.Count));
                percent++;

            }

        }


        /// <summary>
        /// Attaches every directory item from the index pass. Items that already have a parent, for
        /// example ones added as an ancestor during an earlier recursion, are skipped. The root
        /// record itself is also skipped, and its continue skips the progress update. Children of
        /// record 5 go straight under the root; the rest go through __RecursiveAddWithParents.
        /// </summary>
        private void __BuildDirectoryTree(FSBlockBuilderParameters Params)
        {
            this.SetupActionAndIncrement("Building directory tree");

            UInt32 max = (UInt32)__MFTRefsByDirItem.Keys.Count;

            UInt32 percent = 0;
            foreach (FSDirectoryItem item in __MFTRefsByDirItem.Keys)
            {

                if (IsStopping)
                {
                    break;
                }


                this.EnterPausableSection();
                try
                {
                    if (item.Parent == null)
                    {
                        UInt64 mftRef = (UInt64)item.FSDependedTag & 0xFFFFFFFFFFFFUL;

                        if (mftRef == 5UL)
                        {
                            continue;
                        }

                        mftRef = (UInt64)item.FSDependedParentTag & 0xFFFFFFFFFFFFUL;

                        if (mftRef == 5UL)
                        {
                            Params.FSBlock.AddItem(item, Params.FSBlock.RootDirectory);
                        }
                        else
                        {
                            __RecursiveAddWithParents(Params.FSBlock, item);
                        }
                    }
                }
                finally
                {
                    this.LeavePausableSection();
                }

                SetupPercent((100 * percent) / max);
                percent++;
            }


        }

        /// <summary>
        /// Places every collected file item. It goes under the root when the parent reference is
        /// record 5, under the directory whose tag matches the parent reference, or under the lost
        /// directory otherwise. Lookups only find directories already in the block, so this pass
        /// must follow the directory-tree pass.
        /// </summary>
        private void __BuildFileRelations(FSBlockBuilderParameters Params)
        {
            this.SetupActionAndIncrement("Building file relations");

            UInt32 max = (UInt32)__FileItems.Keys.Count;
            UInt32 percent = 0;

            foreach (FSFileItem item in __FileItems.Keys)
            {

                if (IsStopping)
                {
                    break;
                }

                this.EnterPausableSection();
                try
                {
                    UInt64 parent = (UInt64)item.FSDependedParentTag;

                    FSDirectoryItem parentItem = Params.FSBlock.LostDirectory;

                    if ((parent & 0xFFFFFFFFFFFFUL) == 5UL)
                    {
                        parentItem = Params.FSBlock.RootDirectory;
                    }
                    else
                    {
                        FSDirectoryItem tmpItem = Params.FSBlock.DirectoryItemByFSDependedTag(parent);
                        if (tmpItem != null)
                        {
                            parentItem = tmpItem;
                        }
                    }

                    Params.FSBlock.AddItem(item, parentItem);

                    SetupPercent((100 * percent) / max);
                    percent++;
                }
                finally
                {
                    this.LeavePausableSection();
                }
            }
            // Sets 100 percent even when the loop broke early on a stop request.
            this.SetupPercent(100);
        }
        #endregion

        #region overrided methods
        /// <summary>
        /// The passes run in a fixed order because each one uses state the previous one left. Index
        /// parsing needs the chosen cluster space and the queued sectors, the tree pass needs the
        /// directories it registered, and file placement needs the tree. The cluster space is
        /// initialised even when a stop was requested during the first pass.
        /// </summary>
        protected override void _BuilderThreadProc(FSBlockBuilderParameters Params)
        {
            __ProcessMFTEntries(Params);

            UInt32 preferredClusterSize = __DeterminePreferredClusterSize(Params);

            Params.FSBlock.InitClusterSpace(preferredClusterSize);

            if (IsStopping)
            {
                return;
            }

            __ProcessINDXBlocks(Params);

            if (IsStopping)
            {
                return;
            }

            __BuildDirectoryTree(Params);

            if (IsStopping)
            {
                return;
            }

            __BuildFileRelations(Params);
        }
        #endregion
    }
}
