/*
 * Finds where the data of an NTFS file item lies, so that it can be read back during recovery.
 * Each call reads the item's MFT entry from the cluster stored in its tag and picks the data
 * attribute for the item's stream name. Resident data becomes a slice of the entry's segment, and
 * non-resident data becomes an extent list read through a compressed cluster space.
 * PrepareRecoverContext must run first, because GetFileSpace casts its context argument to the
 * struct that method builds. Gaps in an extent list are filled from other recovered data bulks
 * whose VCN ranges fit exactly, or, when that is ambiguous, from the MFT.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    public class NTFSProvider : FSProvider
    {
        /// <summary>
        /// Holds the state for one recovery run: every item that carries NTFS data-bulk
        /// information, and an MFT reader that stays null when the boot sector could not be used.
        /// </summary>
        internal struct NTFSRecoverContext
        {
            public List<FSFileItem> DataBulks;
            public NTFSMFT MFTTable;
        };

        public NTFSProvider()
        {

        }

        /// <summary>
        /// The item's tag is used as the cluster that holds its MFT record. When a cluster is
        /// larger than an MFT entry, the division gives zero, so one whole cluster is read instead.
        /// </summary>
        private NTFSFileEntry ReadEntryFor(FSFileItem Item, FileSystemBlock Blk)
        {
            uint MFTRec = (uint)Item.FSDependedTag;
            uint ClusterSize = Blk.DiskSpace.ClusterSize;
            uint clusters = NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE / ClusterSize;
            uint len = NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;
            if (clusters == 0)
            {
                len = ClusterSize;
                clusters = 1;
            }
            Segment seg = new Segment(len);
            Blk.DiskSpace.ReadClusters(MFTRec, clusters, seg);
            NTFSFileEntry E = new NTFSFileEntry(seg, ClusterSize, false, NetFSConstants.NTFS_MFT_REF_UNKNOWN);
            E.Tag = MFTRec;
            return E;
        }

        private NTFSTransport GetDataAttr(NTFSFileEntry E, FSFileItem Item, FileSystemBlock Blk)
        {
            return E.DataAttrForName(Item.StreamName);
        }

        /// <summary>
        /// Resident data has no clusters of its own, so null is returned for it.
        /// </summary>
        public ExtentList GetFileMapping(FSFileItem Item, FileSystemBlock FSBlock)
        {
            NTFSFileEntry E = ReadEntryFor(Item, FSBlock);

            NTFSTransport Data = GetDataAttr(E, Item, FSBlock);
            if (Data is NTFSNonResidentTransport)
                return (Data as NTFSNonResidentTransport).Extents;

            return null;
        }

        /// <summary>
        /// A list is full only when it is a single fragment that starts at VCN 0 and covers
        /// DataSize. For example, with 4096-byte clusters, HighestVCN 2 covers 12,288 bytes, enough
        /// for a 10,000-byte file. A list split into several fragments never counts as full.
        /// </summary>
        private bool IsExtentListFull(ExtentList E, uint ClusterSize, ulong DataSize)
        {
            if (E.LowestVCN == 0)
            {
                if ((E.HighestVCN + 1) * ClusterSize >= DataSize)
                {
                    if (E.FragmentCount == 1)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lazily yields the starting VCN of each attribute-list entry that describes a data
        /// attribute with this item's stream name.
        /// </summary>
        private IEnumerable<ulong> __EnumLowestVCNs(NTFSFileEntry E, FileSystemBlock FSBlk, FSFileItem Item)
        {
            NTFSFile F = new NTFSFile();
            F.InitializeWithEntry(E, FSBlk.ClusterSpace, true); 
            // enum EntryAlists
            foreach (NTFSAttrListAttr AL in F.EnumAttrLists())
                foreach (NTFSAttrListEntry Al in AL)
                {
                    // get AlEntry
                    if (Al.Type == ATTR_TYPES.AT_DATA && Al.Name == Item.StreamName)
                    {
                        yield return Al.LowestVCN;
                    }
                }
        }

        /// <summary>
        /// Every chunk that the base list does not map must be matched by exactly one data bulk;
        /// otherwise the file's extents are rebuilt from its MFT entries.
        /// </summary>
        private ExtentList __BuildBaseExtentList(List<FSFileItem> DataBulks, FileSystemBlock FSBlk,
            FSFileItem Item, ExtentList BaseExtentList, NTFSFileEntry RelatedEntry, NTFSRecoverContext Context)
        {
            if (IsExtentListFull(BaseExtentList, FSBlk.ClusterSpace.ClusterSize, Item.SizeValue))
                return BaseExtentList;
            // This check comes after the fullness test, so an unknown size fails only when the
            // list needs completing.
            if (Item.SizeValue == NetFSConstants.UNKNOWN_SIZE)
                throw new Exception("File " + Item.Name + " cannot be automatually-recovered: size for this file not detected");
            ulong FileTotalClusters;
            // The size is rounded up to whole clusters; for example, 10,000 bytes at 4096 per
            // cluster give 2 + 1 = 3 clusters.
            FileTotalClusters = Item.SizeValue / FSBlk.ClusterSpace.ClusterSize;
            if (Item.SizeValue % FSBlk.ClusterSpace.ClusterSize != 0)
                FileTotalClusters++;
            List<ulong> AttrLowestVCNs = new List<ulong>();
            // enum EntryAlists
            foreach (ulong Lowest in __EnumLowestVCNs(RelatedEntry, FSBlk, Item))
                AttrLowestVCNs.Add(Lowest);
            // Sorting puts each chunk's successor at i + 1, which the end check below relies on.
            AttrLowestVCNs.Sort();
            // map all extent lists, and try to pinpoint appropriate blocks 
            Dictionary<ulong, List<FSFileItem>> FoundExtents = new Dictionary<ulong, List<FSFileItem>>();
            bool AmbigousResult = false;
            for (int i = 0; i < AttrLowestVCNs.Count; i++)
            {
                ulong LowVCN = AttrLowestVCNs[i];
                if (BaseExtentList.MappingIndexFor(LowVCN) >= 0)
                    continue;
                var E = FoundExtents[LowVCN] = new List<FSFileItem>();
                NTFSBlockBuilder.NTFSDataBulkInformation CompareInfo;
                foreach (var Bulk in DataBulks)
                {
                    CompareInfo = (NTFSBlockBuilder.NTFSDataBulkInformation)Bulk.RecoverInformation;
                    // 1. check LowestVCN
                    if (CompareInfo.LowestVCN == LowVCN)
                    {
                        // 2. check request-to-read
                        if (i < AttrLowestVCNs.Count - 1)
                        {  // if there is a next extent in the list
                            // A bulk must end just before the next chunk starts; for example, a
                            // next LowestVCN of 100 requires HighestVCN 99. The last chunk must
                            // end at the file's last cluster.
                            if (CompareInfo.HighestVCN != AttrLowestVCNs[i + 1] - 1)
                                continue; // RTR fault
                        }
                        else if ((i == AttrLowestVCNs.Count - 1) && (CompareInfo.HighestVCN != (FileTotalClusters - 1)))
                            continue; // RTR fault
                        // pinpoint extent
                        E.Add(Bulk);
                    }
                }

                // A chunk with no candidate aborts the whole recovery, while several candidates
                // only mark the result ambiguous and send it down the MFT path.
                if (E.Count == 0)
                    throw new Exception("File cannot be completelly recovered: cannot find some file blocks");
                else if (E.Count > 1)
                    AmbigousResult = true;
            }

            // On this path every found chunk has exactly one bulk. Its own MFT entry is read
            // again, and its extents are appended to the base list.
            if (!AmbigousResult)
            {
                foreach (ulong R in FoundExtents.Keys)
                {
                    var Bulks = FoundExtents[R];
                    if (Bulks.Count == 1)
                    {
                        NTFSFileEntry BulkEntry = ReadEntryFor(Bulks[0], FSBlk);
                        var BulkData = GetDataAttr(BulkEntry, Bulks[0], FSBlk);
                        if (BulkData is NTFSNonResidentTransport)
                            BaseExtentList.Extend((BulkData as NTFSNonResidentTransport).Extents);
                        else throw new Exception("Cannot recover file: data attribute read error #1");
                    }
                }
                return BaseExtentList;
            }
            else
            {
                // try to do a hard work
                if (Context.MFTTable == null)
                    throw new Exception("File " + Item.Name + " cannot be automatually-recovered: not enough data descriptors");

                NTFSFile File = new NTFSFile();
                // Starting from the base entry gives the file every MFT reference its attribute
                // lists name. Each reference not yet loaded is read, and only non-base entries are
                // added.
                if (!RelatedEntry.IsBaseEntry)
                {
                    NTFSFileEntry BaseEntry = Context.MFTTable.ReadMFTEntry(RelatedEntry.BaseMFTRef);
                    File.InitializeWithEntry(BaseEntry, FSBlk.ClusterSpace, false);
                }
                else File.InitializeWithEntry(RelatedEntry, FSBlk.ClusterSpace, false);
                // now try to read some of MFT entries to find some information about that
                foreach (ulong L in File.MFTRefs)
                    if (L != NetFSConstants.NTFS_MFT_REF_UNKNOWN && !File.Entries.ContainsKey(L))
                    {
                        NTFSFileEntry E = Context.MFTTable.ReadMFTEntry(L);
                        if (!E.IsBaseEntry)
                            File.InitializeWithEntry(E, FSBlk.ClusterSpace, false);
                    }

                NTFSDataStreamDescriptor D = File.DataDescriptorForName(Item.StreamName);
                if (D is NTFSBigDataStreamDescriptor)
                {
                    ExtentList RetList = (D as NTFSBigDataStreamDescriptor).ExtentList;
                    // The rebuilt list must pass the same single-fragment test; anything less
                    // throws.
                    if (IsExtentListFull(RetList, FSBlk.ClusterSpace.ClusterSize, Item.SizeValue))
                        return RetList;
                    else throw new Exception("File " + Item.Name + " cannot be automatually-recovered: not enough system data");
                }
                else throw new Exception("File " + Item.Name + " cannot be automatually-recovered: internal error");
            }
        }

        public ILinearSpace GetFileSpace(FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext)
        {
            // Unboxing throws InvalidCastException for any other type and NullReferenceException
            // for null.
            NTFSRecoverContext RC = (NTFSRecoverContext)RecoverContext;
            List<FSFileItem> DataBulks = RC.DataBulks;
            NTFSFileEntry E = ReadEntryFor(Item, FSBlock);
            NTFSTransport Data = GetDataAttr(E, Item, FSBlock);
            if (Data is NTFSResidentTransport)
            {
                NTFSResidentTransport Res = Data as NTFSResidentTransport;
                // A resident value lives inside the MFT entry, at the attribute offset plus the
                // value offset.
                return new Segment(Res.Segment, Res.Offset + Res.ValueOffset, Res.ValueLength);
            }

            ExtentList EList;
            // An item that is itself a data bulk is read only through its own extents, limited to
            // its VCN range; for example, VCNs 100 to 199 give 100 clusters.
            if (Item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation)
            {
                NTFSNonResidentTransport NRT = (Data as NTFSNonResidentTransport);
                if(NRT == null)
                    throw new Exception("Internal error: RecoverInformation conflicts with data description attribute.");
                EList = NRT.Extents;
                NTFSCompressedSpace CLinear = new NTFSCompressedSpace(FSBlock.ClusterSpace, EList, NetFSConstants.NTFS_DEFAULT_COMPRESSION_UNIT);
                BoundedClusterSpace BND = new BoundedClusterSpace(CLinear, EList.LowestVCN, EList.HighestVCN - EList.LowestVCN + 1);
                return new ClusterLinearizer(BND, Item.SizeValue);
            }

            // A missing data attribute starts from an empty list, which __BuildBaseExtentList then
            // tries to fill.
            if (Data != null)
                EList = (Data as NTFSNonResidentTransport).Extents;
            else EList = new ExtentList();
            EList = __BuildBaseExtentList(DataBulks, FSBlock, Item, EList, E, RC);
            NTFSCompressedSpace CSpace = new NTFSCompressedSpace(FSBlock.ClusterSpace, EList, 4);
            return new ClusterLinearizer(CSpace, Item.SizeValue);
        }

        /// <summary>
        /// Returns true only for non-resident data; a resident attribute gives false.
        /// </summary>
        public bool HasFileMapping(FSFileItem Item, FileSystemBlock FSBlock)
        {
            NTFSFileEntry E = ReadEntryFor(Item, FSBlock);

            NTFSTransport Data = GetDataAttr(E, Item, FSBlock);
            if (Data is NTFSNonResidentTransport)
                return true;

            return false;
        }

        /// <summary>
        /// Collects the recoverable data bulks from every file item in the block, then tries to
        /// open the MFT. Failures in the MFT step never leave this method.
        /// </summary>
        public object PrepareRecoverContext(FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover)
        {
            NTFSRecoverContext Ret = new NTFSRecoverContext();
            Ret.DataBulks = new List<FSFileItem>();
            Ret.MFTTable = null;
            // 1. Collect blocks
            foreach (var Item in FSBlk.EnumFileItems())
            {
                if (Item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation)
                {   // Eligible file or data block
                    Ret.DataBulks.Add(Item);
                }
            }
            // 2. Read boot sector to get MFT
            try
            {
                Segment BootSec = new Segment(FSBlk.DiskSpace.ClusterSize);
                // The boot sector is read from cluster 0 of the partition and trimmed to 512 bytes
                // when a cluster is larger.
                FSBlk.PartitionSpace.ReadClusters(0, 1, BootSec);
                if (BootSec.Size > 512)
                    BootSec = new Segment(BootSec, 0, 512);
                NTFSBootSector BS = null;
                try
                {
                    BS = new NTFSBootSector(BootSec);
                }
                catch
                {
                    // If parsing fails, a second copy is read from the disk at StartingSector +
                    // SectorCount, just past the partition's last sector. A failure there goes to
                    // the outer catch.
                    BootSec = new Segment(FSBlk.DiskSpace.ClusterSize);
                    FSBlk.DiskSpace.ReadClusters(FSBlk.PartitionInfo.StartingSector + FSBlk.PartitionInfo.SectorCount, 1, BootSec);
                    if (BootSec.Size > 512)
                        BootSec = new Segment(BootSec, 0, 512);
                    BS = new NTFSBootSector(BootSec);
                }

                // A cluster size that disagrees with the one in use aborts the MFT setup.
                if (BS.ClusterSize != FSBlk.ClusterSpace.ClusterSize)
                    throw new Exception("Cluster sizes mismatch: boot_sector=" + BS.ClusterSize + " preferred CS=" + FSBlk.ClusterSpace.ClusterSize);
                Ret.MFTTable = new NTFSMFT(FSBlk.ClusterSpace, NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, BS.MFTlcn, BS.MFTMirrLcn, FSBlk.DiskSpace.ClusterSize, false);
            }
            catch (Exception) { }
            // ready
            return Ret;
        }
    }
}
