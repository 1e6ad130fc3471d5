/*
 * Looks up the extra data-fork extents of a file in an HFS or HFS Plus extents overflow B-tree
 * held in an IClusterSpace. The constructor reads node 0 once to get the header record, whose root
 * node number and node size every later read uses. GetAdditionalDataStream descends from the root
 * through index nodes to the leaf where the file's records start, walks leaves along their forward
 * links, and yields each matching extent record with its starting block. The public overload turns
 * these into one ExtentList. Key and record layouts are generic type parameters chosen by HFSType,
 * and key fields are read by reflection.
 */
using System;
using System.Collections.Generic;
using Common;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;
using OSServices;
namespace NetFSTools.HFS
{
    public class HFSExtentOverflowBTree
    {
        private IClusterSpace __Space;
        private BTNodeDescriptor __HeaderNodeDescriptor;
        private BTHeaderRec __HeaderRecord;
        private UInt16 __NodeSize;
        private HFSType __Type;
        public HFSExtentOverflowBTree(IClusterSpace treeSpace, HFSType type)
        {
            if (treeSpace == null) throw new ArgumentNullException("HFSExtentsOverflowBTree c-tor. TreeSpace is null.");

            __Space = treeSpace;
            // Node 0 is the header node; only its first cluster is read, so the descriptor and
            // header record must fit inside one cluster.
            Segment headerNodeData = new Segment(__Space.ClusterSize);
            __Space.ReadClusters(0, 1, headerNodeData);
            __HeaderNodeDescriptor = (BTNodeDescriptor)CustomMarshaler.PtrToStructure(headerNodeData.Data, typeof(BTNodeDescriptor));
            // The header record starts at offset 14, right after the node descriptor at the start
            // of the node.
            __HeaderRecord = (BTHeaderRec)CustomMarshaler.PtrToStructure(headerNodeData.Data, typeof(BTHeaderRec), 14);
            __NodeSize = __HeaderRecord.nodeSize;
            __Type = type;
        }
        /// <summary>
        /// Returns an empty list when no overflow records match or when the volume type is neither
        /// HFS nor HFS Plus/HFSX.
        /// </summary>
        public ExtentList GetAdditionalDataStream(uint fileID)
        {
            /*
             First two Extent reocrds are for data and resource fork of file. Additional data stream therefore starts with ID equal to 2.
            */
            if (fileID < 2) throw new ArgumentException("HFSExtentOverflowBTree.GetAdditionalDataStream method. fileID cannot be less than 2.");
            ExtentList additionalDataStream = new ExtentList();
            switch (__Type)
            {
                case HFSType.HFS:
                    foreach (KeyValuePair<UInt32, HFSExtentRecord> pair in GetAdditionalDataStream<HFSExtentKey, HFSExtentRecord>(__HeaderRecord.rootNode, fileID))
                    {
                        foreach (HFSExtentDescriptor extent in pair.Value.extents)
                        {
                            if (extent.blockCount == 0 && extent.startBlock == 0) break;

                            // The first mapping starts at the key's startBlock, the block within
                            // the file where that overflow record begins; later extents follow on,
                            // so a key startBlock of 8 with extents of 4 and 6 blocks maps blocks
                            // 8–11 and 12–17.
                            additionalDataStream.AddMapping((additionalDataStream.Count == 0) ? pair.Key : additionalDataStream.HighestVCN + 1, extent.startBlock, extent.blockCount);
                        } //foreach
                    } //foreach
                    return additionalDataStream;
                case HFSType.HFSPlus:
                // HFSX uses the same key and record layout as HFS Plus.
                case HFSType.HFSX:
                    foreach (KeyValuePair<UInt32, HFSPlusExtentRecord> pair in GetAdditionalDataStream<HFSPlusExtentKey, HFSPlusExtentRecord>(__HeaderRecord.rootNode, fileID))
                    {
                        foreach (HFSPlusExtentDescriptor extent in pair.Value.extents)
                        {
                            if (extent.blockCount == 0 && extent.startBlock == 0) break;

                            additionalDataStream.AddMapping((additionalDataStream.Count == 0) ? pair.Key : additionalDataStream.HighestVCN + 1, extent.startBlock, extent.blockCount);
                        } //foreach
                    } //foreach
                    return additionalDataStream;
                default:
                    return additionalDataStream;
            } //switch
        }
        private BTNodeDescriptor ReadNodeDescriptor(Segment nodeData)
        {
            if (nodeData == null) throw new ArgumentNullException("HFSExtentOverflowBTree.ReadNodeDescriptor method. Segment is null.");
            return (BTNodeDescriptor)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(BTNodeDescriptor));
        }
        /// <summary>
        /// Node n spans nodeSize bytes starting at byte n * nodeSize; with nodeSize 4096 and
        /// 512-byte clusters, node 3 starts at cluster 24 and takes 8 clusters.
        /// </summary>
        private Segment ReadNode(UInt32 nodeNumber)
        {
            UInt32 startCluster = nodeNumber * __HeaderRecord.nodeSize / __Space.ClusterSize;
            Segment nodeData = new Segment(__HeaderRecord.nodeSize);
            __Space.ReadClusters(startCluster, __HeaderRecord.nodeSize / __Space.ClusterSize, nodeData);
            return nodeData;
        }
        private List<UInt16> ReadOffsetsToRecords(Segment nodeData)
        {
            if (nodeData == null) throw new ArgumentNullException("HFSExtentOverflowBTree.ReadOffsetsToRecords method. Segment is null.");

            List<UInt16> offsetsToRecords = new List<UInt16>();
            BTNodeDescriptor nodeDesc = ReadNodeDescriptor(nodeData);
            // The record offset table sits at the end of the node and runs backwards: j drops by 2
            // before each read, so record 0's offset is at nodeSize - 2 and record 1's at nodeSize
            // - 4.
            for (int i = 0, j = __HeaderRecord.nodeSize; i < nodeDesc.numRecords; ++i)
            {
                UInt16 entry = (UInt16)CustomMarshaler.ReadInt16(nodeData.Data, j -= 2);
                // The scan ends early at a zero entry, so the list can hold fewer than numRecords
                // offsets.
                if (entry == 0) break;
                offsetsToRecords.Add(entry);
            } //for

            return offsetsToRecords;
        }
        /// <summary>
        /// An iterator: no node is read until the result is enumerated, and each recursive call
        /// reads its own node.
        /// </summary>
        private IEnumerable<KeyValuePair<UInt32, ExtentObject>> GetAdditionalDataStream<ExtentKey, ExtentObject>(UInt32 startNode, UInt32 fileID)
        {
            UInt32 currentNode = startNode;
            Segment nodeData = ReadNode(currentNode);
            BTNodeDescriptor nodeDesc = ReadNodeDescriptor(nodeData);
            List<UInt16> recordsOffsets = ReadOffsetsToRecords(nodeData);


            #region IndexNode
            if (nodeDesc.kind == BTNodeKind.Index)
            {
                /*
                 Go through all entries inside index record of IndexNode to find the child node
                 in which reccord describing stream of fork fileID lies or should lie.
                */
                bool isFileIDFound = false;
                // Each index record is a key followed by a 4-byte child node number; currentNode
                // starts as the first child so that a first key already at or past fileID descends
                // there.
                ExtentKey key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentKey), recordsOffsets[0]);
                currentNode = Convert.ToUInt32(CustomMarshaler.ReadInt32(nodeData.Data, recordsOffsets[0] + CustomMarshaler.SizeOf(key)));
                // With keys for file IDs 5, 20 and 40 over children A, B and C, fileID 25 moves to
                // A, then to B, and descends into B at key 40; fileID 20 descends into A at key
                // 20, and the leaf walk reaches B through forward links.
                foreach (UInt16 recordOffset in recordsOffsets)
                {
                    key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentKey), recordOffset);
                    UInt32 nextNode = Convert.ToUInt32(CustomMarshaler.ReadInt32(nodeData.Data, recordOffset + CustomMarshaler.SizeOf(key)));
                    // Only the file ID and fork type are compared; startBlock in the key plays no
                    // part in choosing a child.
                    int cmp = CompareKeys<ExtentKey>(key, fileID);
                    if (cmp == 1 || cmp == 0)
                    {
                        //key of IndexRecord either goes after fileID or it equals to fileID, therefore the previous child node is searched
                        foreach (KeyValuePair<UInt32, ExtentObject> pair in GetAdditionalDataStream<ExtentKey, ExtentObject>(currentNode, fileID)) yield return pair;
                        isFileIDFound = true;
                        break;
                    }
                    else currentNode = nextNode; //keep searching
                } //foreach

                if (isFileIDFound) yield break;

                //every key of this node goes before fileID: the stream starts in its last child (the leaves link on)
                foreach (KeyValuePair<UInt32, ExtentObject> pair in GetAdditionalDataStream<ExtentKey, ExtentObject>(currentNode, fileID)) yield return pair;
            } //if
            #endregion
            #region LeafNode
            else if (nodeDesc.kind == BTNodeKind.Leaf)
            {
                // Set when a key past fileID is met, meaning no later leaf can hold matching
                // records.
                bool stop = false;

                foreach (UInt16 recordOffset in recordsOffsets) //go through all records. Extension reccord should contain it's FileID
                {
                    ExtentKey recordKey = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentKey), recordOffset);
                    int cmp = CompareKeys<ExtentKey>(recordKey, fileID);
                    if (cmp == 0) //we've found the key with requested extent record
                    {
                        // The key's startBlock tells where in the file this record's extents
                        // begin; GetAdditionalDataStream uses it as the first virtual block.
                        UInt32 startBlock = Convert.ToUInt32(recordKey.GetType().GetField("startBlock").GetValue(recordKey));
                        // The extent record lies directly after its key, at the record offset plus
                        // the key struct's size.
                        ExtentObject extent = (ExtentObject)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentObject), recordOffset + CustomMarshaler.SizeOf(recordKey));
                        yield return new KeyValuePair<uint, ExtentObject>(startBlock, extent);
                    }
                    else if (cmp == 1) { stop = true; break; } //We've passed through all extents present in stream of fork fileID
                } //foreach
                
                if (stop || nodeDesc.fLink == 0) yield break; //Since matching key was not found and there is no other node to look on 

                // When a leaf ends without passing fileID, matching records may continue in the
                // next leaf, reached through fLink.
                foreach (KeyValuePair<UInt32, ExtentObject> pair in GetAdditionalDataStream<ExtentKey, ExtentObject>(nodeDesc.fLink, fileID)) yield return pair;
            } //else if
            #endregion
            else yield break;
        }
        /// <summary>
        /// Returns -1 for a smaller file ID and 1 for a larger one; only a data-fork key (forkType
        /// 0) with an equal ID returns 0, so resource-fork records are never yielded and end a leaf
        /// scan.
        /// </summary>
        private Int32 CompareKeys<ExtentKey>(ExtentKey originalKey, UInt32 fileID)
        {
            UInt32 originalFileID = Convert.ToUInt32(originalKey.GetType().GetField("fileID").GetValue(originalKey));
            byte forkType = Convert.ToByte(originalKey.GetType().GetField("forkType").GetValue(originalKey));
            if (originalFileID < fileID) return -1;
            else if (originalFileID > fileID) return 1;
            else if (forkType != 0) return 1; //the resource fork follows the data fork of the same file
            else return 0;
        }
    } //class
}
