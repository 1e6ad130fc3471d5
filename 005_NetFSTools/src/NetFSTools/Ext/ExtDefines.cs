/*
 * Re-exposes inode mode and flag values from ExtConstants under other names, beside fixed ext2
 * layout values: root inode 2, 32-byte group descriptors and 15 block pointers per inode.
 */
namespace NetFSTools.Ext
{
    /// <summary>
    /// Inode and layout values (the mode and flag values stand in ExtConstants).
    /// </summary>
    public static class ExtDefines
    {
        public const uint ROOT_INO = 2;
        public const uint EXT2_GROUP_DESCRIPTOR_SIZE = 32;
        public const int EXT2_N_BLOCKS = 15;
        /// <summary>
        /// Same bit as ExtConstants.EXT2_EXTENTS_FL under its ext4 name.
        /// </summary>
        public const uint EXT4_EXTENTS_FL = ExtConstants.EXT2_EXTENTS_FL;
        public const ushort EXT2_S_IFSOCK = ExtConstants.EXT2_S_IFSOCK;
        /// <summary>
        /// Takes its value from ExtConstants.EXT2_S_IFLINK, whose name is spelled differently.
        /// </summary>
        public const ushort EXT2_S_IFLNK = ExtConstants.EXT2_S_IFLINK;
        public const ushort EXT2_S_IFREG = ExtConstants.EXT2_S_IFREG;
        public const ushort EXT2_S_IFBLK = ExtConstants.EXT2_S_IFBLK;
        public const ushort EXT2_S_IFDIR = ExtConstants.EXT2_S_IFDIR;
        public const ushort EXT2_S_IFCHR = ExtConstants.EXT2_S_IFCHR;
    }
}
