namespace NetFSTools.Ext
{
    /// <summary>
    /// Superblock values, under the names the boot sector checks use (the values stand in ExtConstants).
    /// </summary>
    public static class SuperblockFieldsConstants
    {
        public const uint EXT2_GOOD_OLD_REV = ExtConstants.EXT2_GOOD_OLD_REV;
        public const uint EXT2_DYNAMIC_REV = ExtConstants.EXT2_DYNAMIC_REV;
        public const uint EXT2_MIN_BLOCK_SIZE = 1024;
        public const ushort EXT2_Signature = ExtConstants.EXT2_SUPER_MAGIC;
        public const uint EXT3_FEATURE_COMPAT_HAS_JOURNAL = ExtConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL;
        public const uint EXT3_FEATURE_INCOMPAT_SUPP = ExtConstants.EXT3_FEATURE_INCOMPAT_SUPPORTED;
        public const uint EXT3_FEATURE_RO_COMPAT_SUPP = ExtConstants.EXT3_FEATURE_RO_COMPAT_SUPPORTED;
    }
}
