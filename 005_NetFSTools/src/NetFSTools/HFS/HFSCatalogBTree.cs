/*
 * Finds catalog records by parent folder ID in a cluster space that holds the catalog file. The
 * constructor reads the header record from node 0 and checks the node size. Each lookup then goes
 * through FindLeaf, which walks the index nodes from rootNode down to a leaf, and through
 * EnumLeafRecordsFrom, which follows the fLink chain and yields each key with its record offset.
 * EnumChildRecords keeps the keys of one parent, and Parse turns folder and file records into
 * HFSCatalogRecord values. HFS and HFS+/HFSX differ only in the key and record types that IsPlus
 * selects.
 */
using System;
using System.Collections.Generic;
using Common;
using NetFSTools.HFS.DataStructures;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS
{
    /// <summary>
    /// The catalog B-tree of an HFS or HFS+/HFSX volume: records are keyed by parent folder ID and name. The tree is
    /// descended through its index nodes to the first leaf of a parent, then read along the leaf chain.
    /// </summary>
    public class HFSCatalogBTree
    {
        /// <summary>
        /// The root folder's own key has parent ID 1, so the root is found among the children of 1.
        /// </summary>
        private const uint ROOT_PARENT_ID = 1;
        /// <summary>
        /// The header record starts right after the 14-byte node descriptor at the start of node 0.
        /// </summary>
        private const int NODE_DESCRIPTOR_SIZE = 14;
        private const short FOLDER_RECORD = 1;
        private const short FILE_RECORD = 2;

        private readonly IClusterSpace __Space;
        private readonly HFSType __Type;
        private readonly HFSExtentOverflowBTree __Overflow;
        private readonly uint __BlockSize;
        private readonly BTHeaderRec __Header;

        public HFSCatalogBTree(IClusterSpace treeSpace, HFSType type, HFSExtentOverflowBTree extentsOverflow, uint blockSize)
        {
            if (treeSpace == null) throw new ArgumentNullException("treeSpace");
            if (extentsOverflow == null) throw new ArgumentNullException("extentsOverflow");
            __Space = treeSpace;
            __Type = type;
            __Overflow = extentsOverflow;
            __BlockSize = blockSize;

            Segment headerNode = new Segment(__Space.ClusterSize);
            __Space.ReadClusters(0, 1, headerNode);
            __Header = (BTHeaderRec)CustomMarshaler.PtrToStructure(headerNode.Data, typeof(BTHeaderRec), NODE_DESCRIPTOR_SIZE);
            // ReadNode divides nodeSize by ClusterSize, so a node must be made of whole clusters:
            // nodeSize 4096 on 512-byte clusters gives 8 clusters per node.
            if (__Header.nodeSize < 512 || __Header.nodeSize % __Space.ClusterSize != 0)
                throw new CustomMarshalerException("Invalid catalog node size " + __Header.nodeSize);
        }

        private bool IsPlus
        {
            get { return __Type != HFSType.HFS; }
        }

        private Type KeyType
        {
            get { return IsPlus ? typeof(HFSPlusCatalogKey) : typeof(HFSCatalogKey); }
        }

        /// <summary>
        /// The root folder: the folder record whose parent is the root's parent (ID 1).
        /// </summary>
        public HFSCatalogRecord GetRootDirectory()
        {
            // Takes the first folder record under parent 1 and passes over the file records there.
            foreach (HFSCatalogRecord record in EnumChildRecords(ROOT_PARENT_ID))
                if (record.IsDirectory)
                    return record;
            throw new CustomMarshalerException("The catalog has no root folder");
        }

        /// <summary>
        /// The folders and files whose parent folder is parentID (thread records are passed over).
        /// </summary>
        public IEnumerable<HFSCatalogRecord> EnumChildRecords(uint parentID)
        {
            foreach (var entry in EnumLeafRecordsFrom(parentID))
            {
                uint entryParent = ParentOf(entry.Key);
                // FindLeaf can land on a leaf that starts with lower parent IDs, so those are
                // skipped. Leaves are sorted by parent, so the first higher one ends the scan and
                // no further nodes are read. For parentID 16, records of 15 are skipped, records
                // of 16 are returned, and the first 17 stops.
                if (entryParent < parentID)
                    continue;
                if (entryParent > parentID)
                    yield break;
                // Parse returns null for record types other than folder and file, such as thread
                // records.
                HFSCatalogRecord record = Parse(entry.Key, entry.Value, entry.Offset);
                if (record != null)
                    yield return record;
            }
        }

        /// <summary>
        /// The record of a catalog key (as descriptors hold it).
        /// </summary>
        public HFSCatalogRecord GetCatalogRecord(object descriptor)
        {
            if (descriptor == null) throw new ArgumentNullException("descriptor");
            uint parentID = ParentOf(descriptor);
            string name = NameOf(descriptor);
            // Names are compared with exact, case-sensitive string equality. If no name matches,
            // ArgumentException is thrown.
            foreach (HFSCatalogRecord record in EnumChildRecords(parentID))
                if (NameOf(record.Descriptor) == name)
                    return record;
            throw new ArgumentException("No catalog record for '" + name + "' in folder " + parentID);
        }

        /// <summary>
        /// Value is the whole node buffer, and Offset points at the record data just after the key,
        /// which is where Parse starts reading.
        /// </summary>
        private struct LeafEntry
        {
            public object Key;
            public Segment Value;
            public int Offset;
        }

        private IEnumerable<LeafEntry> EnumLeafRecordsFrom(uint parentID)
        {
            uint node = FindLeaf(parentID);
            // visited stops the walk if fLink links loop back to a node already read. An fLink of
            // 0 ends the chain, and an empty tree with rootNode 0 yields nothing.
            var visited = new HashSet<uint>();
            while (node != 0 && visited.Add(node))
            {
                Segment data = ReadNode(node);
                BTNodeDescriptor descriptor = (BTNodeDescriptor)CustomMarshaler.PtrToStructure(data.Data, typeof(BTNodeDescriptor));
                // A node in the chain that is not a leaf ends the enumeration with an exception.
                if (descriptor.kind != BTNodeKind.Leaf)
                    throw new CustomMarshalerException("Catalog node " + node + " is not a leaf");
                foreach (int offset in RecordOffsets(data, descriptor.numRecords))
                {
                    int keyOffset = offset;
                    object key = CustomMarshaler.PtrToStructure(data.Data, KeyType, ref keyOffset);
                    yield return new LeafEntry { Key = key, Value = data, Offset = offset + CustomMarshaler.SizeOf(key) };
                }
                node = descriptor.fLink;
            }
        }

        /// <summary>
        /// Descends the index: in every index node, the child of the last key whose parent ID is less than parentID
        /// (or the first child).
        /// </summary>
        private uint FindLeaf(uint parentID)
        {
            uint node = __Header.rootNode;
            // At most treeDepth levels are read. A node that is not an index node is returned as
            // the leaf, and with treeDepth 0 rootNode is returned without being read.
            for (int depth = 0; depth < __Header.treeDepth; depth++)
            {
                Segment data = ReadNode(node);
                BTNodeDescriptor descriptor = (BTNodeDescriptor)CustomMarshaler.PtrToStructure(data.Data, typeof(BTNodeDescriptor));
                if (descriptor.kind != BTNodeKind.Index)
                    return node;
                uint child = 0;
                bool first = true;
                foreach (int offset in RecordOffsets(data, descriptor.numRecords))
                {
                    int keyOffset = offset;
                    object key = CustomMarshaler.PtrToStructure(data.Data, KeyType, ref keyOffset);
                    uint pointer = (uint)CustomMarshaler.ReadInt32(data.Data, offset + CustomMarshaler.SizeOf(key));
                    // The first record's child is kept as a fallback, then replaced by each later
                    // key whose parent is below parentID; names are not compared. With index keys
                    // of parents 1, 5, 16 and 20 and parentID 16, the child of key 5 is chosen,
                    // because records of parent 16 can begin inside that subtree.
                    if (first || ParentOf(key) < parentID)
                        child = pointer;
                    first = false;
                }
                node = child;
            }
            return node;
        }

        private Segment ReadNode(uint node)
        {
            uint clustersPerNode = __Header.nodeSize / __Space.ClusterSize;
            Segment data = new Segment(__Header.nodeSize);
            // Node n starts at cluster n * clustersPerNode, computed in 64 bits. With 8192-byte
            // nodes and 4096-byte clusters, node 3 takes clusters 6 and 7.
            __Space.ReadClusters((ulong)node * clustersPerNode, clustersPerNode, data);
            return data;
        }

        private IEnumerable<int> RecordOffsets(Segment node, ushort count)
        {
            // Record offsets form a table of 16-bit values at the end of the node: record 0 is in
            // the last two bytes and record i at nodeSize - 2*(i+1). The ushort cast keeps offsets
            // above 32767 positive.
            for (int i = 0; i < count; i++)
                yield return (ushort)CustomMarshaler.ReadInt16(node.Data, __Header.nodeSize - 2 * (i + 1));
        }

        private HFSCatalogRecord Parse(object key, Segment node, int offset)
        {
            // HFS stores the record type as one byte and HFS+ as a 16-bit value.
            short recordType = IsPlus ? CustomMarshaler.ReadInt16(node.Data, offset) : System.Runtime.InteropServices.Marshal.ReadByte(node.Data, offset);
            if (recordType == FOLDER_RECORD)
                return HFSCatalogRecord.ParseFolder(CustomMarshaler.PtrToStructure(node.Data, IsPlus ? typeof(HFSPlusCatalogFolder) : typeof(HFSCatalogFolder), ref offset), key);
            if (recordType == FILE_RECORD)
                return HFSCatalogRecord.ParseFile(CustomMarshaler.PtrToStructure(node.Data, IsPlus ? typeof(HFSPlusCatalogFile) : typeof(HFSCatalogFile), ref offset), key, __BlockSize, __Overflow);
            return null;
        }

        private static uint ParentOf(object key)
        {
            // Uses reflection so one method serves whichever key struct KeyType selects.
            // Convert.ToUInt32 accepts any integer width for parentID.
            return Convert.ToUInt32(key.GetType().GetField("parentID").GetValue(key));
        }

        private static string NameOf(object key)
        {
            return (string)key.GetType().GetField("nodeName").GetValue(key);
        }
    }
}
