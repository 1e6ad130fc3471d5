/*
 * Layout of the B-tree header record. CustomMarshaler fills it from big-endian bytes one field
 * after another, so the field order has to follow the bytes on disk. HFSCatalogBTree walks the
 * tree with rootNode, treeDepth and nodeSize.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    /// <summary>
    /// The header record of a B-tree (after the descriptor of node 0).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BTHeaderRec
    {
        public ushort treeDepth;
        public uint rootNode;
        public uint leafRecords;
        public uint firstLeafNode;
        public uint lastLeafNode;
        public ushort nodeSize;
        public ushort maxKeyLength;
        public uint totalNodes;
        public uint freeNodes;
        public ushort reserved1;
        public uint clumpSize;
        public byte btreeType;
        public byte keyCompareType;
        public uint attributes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] reserved3;
    }
}
