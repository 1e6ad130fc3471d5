using System;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS.DataStructures
{
    public class HFSConstants
    {
        /// <summary>
        /// Node kinds are stored as a signed byte, so the leaf kind -1 reads as 0xFF here.
        /// </summary>
        public const byte BT_LEAF_NODE = 0xFF; // Leaf
        public const byte BT_INDEX_NODE = 0x00; // Index
        public const byte BT_HEADER_NODE = 0x01; // Header
        public const byte BT_MAP_NODE = 0x02; // Map

        public const UInt32 S_IFLNK = 0xA000; // is a symbolic link
    }
}
