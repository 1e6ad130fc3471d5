namespace NetFSTools.HFS.DataStructures.Native
{
    /// <summary>
    /// B-tree node kinds (the values stand in HFSConstants).
    /// </summary>
    public static class BTNodeKind
    {
        /// <summary>
        /// These are compared with BTNodeDescriptor.kind, so they stay byte constants.
        /// </summary>
        public const byte Index = HFSConstants.BT_INDEX_NODE;
        public const byte Header = HFSConstants.BT_HEADER_NODE;
        public const byte Map = HFSConstants.BT_MAP_NODE;
        public const byte Leaf = HFSConstants.BT_LEAF_NODE;
    }
}
