/*
 * Holds the numeric values of the ext2/ext3 on-disk format as compile-time constants: the
 * superblock magic, state and error-behaviour codes, creator-OS codes, revision levels, feature
 * bit masks, and inode mode and flag bits. Nothing here holds state. Callers compare or mask raw
 * superblock and inode fields against these values. Each supported-feature mask is an OR of single
 * feature bits, and each unsupported mask is its bitwise complement. ANDing a feature word with an
 * unsupported mask is nonzero exactly when a bit outside the supported set is present.
 */
namespace NetFSTools.Ext
{
    /// <summary>
    /// Every member is const, so its value is inlined where it is used; other assemblies keep the
    /// old value until they are rebuilt.
    /// </summary>
    public class ExtConstants
    {
        #region Constants

            // Magic number 
            public const ushort EXT2_SUPER_MAGIC =                      0xEF53;

            // FS state 
            public const ushort EXT2_VALID_FS =                          0x0001;     /* Unmounted cleanly */
            /// <summary>
            /// The state codes are separate bits, so one state word can carry both the
            /// clean-unmount and the errors-detected flag.
            /// </summary>
            public const ushort EXT2_ERROR_FS =                          0x0002;     /* Errors detected */

            // Behaviour when detecting errors 
            public const ushort EXT2_ERRORS_CONTINUE =                   0x0001;        /* Continue execution */
            public const ushort EXT2_ERRORS_RO =                         0x0002;        /* Remount fs read-only */
            public const ushort EXT2_ERRORS_PANIC =                      0x0003;        /* Panic */
            
            public const uint EXT2_OS_LINUX =                            0x0;
            public const uint EXT2_OS_HURD =                             0x1;
            public const uint EXT2_OS_MASIX =                            0x2;
            public const uint EXT2_OS_FREEBSD =                          0x3;
            public const uint EXT2_OS_LITES =                            0x4;

            /* Revision levels */
            public const uint EXT2_GOOD_OLD_REV =                        0;
            public const uint EXT2_DYNAMIC_REV =                         1;

            public const ushort EXT2_DEF_RESUID =                        0;
            public const ushort EXT2_DEF_RESGID =                        0;

            /// <summary>
            /// Revision-0 filesystems use these fixed values; with EXT2_DYNAMIC_REV the superblock
            /// stores its own first-inode number and inode size.
            /// </summary>
            public const uint EXT2_GOOD_OLD_FIRST_INO =                  11;
            public const ushort EXT2_GOOD_OLD_INODE_SIZE =               128;

            /* Compatible features */
            public const uint EXT2_FEATURE_COMPAT_DIR_PREALLOC =         0x0001;
            public const uint EXT2_FEATURE_COMPAT_IMAGIC_INODES =        0x0002;
            public const uint EXT3_FEATURE_COMPAT_HAS_JOURNAL =          0x0004;
            public const uint EXT2_FEATURE_COMPAT_EXT_ATTR =             0x0008;
            public const uint EXT2_FEATURE_COMPAT_RESIZE_INO =           0x0010;
            public const uint EXT2_FEATURE_COMPAT_DIR_INDEX =            0x0020;

            /* Incompatible features */
            public const uint EXT2_FEATURE_INCOMPAT_COMPRESSION =        0x0001;
            public const uint EXT2_FEATURE_INCOMPAT_FILETYPE =           0x0002;
            public const uint EXT3_FEATURE_INCOMPAT_RECOVER =            0x0004; /* Needs recovery */
            public const uint EXT3_FEATURE_INCOMPAT_JOURNAL_DEV =        0x0008; /* Journal device */
            public const uint EXT2_FEATURE_INCOMPAT_META_BG =            0x0010;

            /// <summary>
            /// Evaluates to 0x0002 | 0x0004 | 0x0010 = 0x0016, which leaves compression (0x0001)
            /// and journal device (0x0008) outside the set.
            /// </summary>
            public const uint EXT3_FEATURE_INCOMPAT_SUPPORTED =          EXT2_FEATURE_INCOMPAT_FILETYPE | EXT3_FEATURE_INCOMPAT_RECOVER |
                                                                         EXT2_FEATURE_INCOMPAT_META_BG;
            /// <summary>
            /// ~0x0016 is 0xFFFFFFE9 as a uint; an incompat word of 0x0003 ANDed with it gives
            /// 0x0001, which flags compression as unsupported.
            /// </summary>
            public const uint EXT3_FEATURE_INCOMPAT_UNSUPPORTED =        ~EXT3_FEATURE_INCOMPAT_SUPPORTED;

            /* Readonly-compatible features */
            public const uint EXT2_FEATURE_RO_COMPAT_SPARSE_SUPER =      0x0001;
            public const uint EXT2_FEATURE_RO_COMPAT_LARGE_FILE =        0x0002;
            public const uint EXT2_FEATURE_RO_COMPAT_BTREE_DIR =         0x0004;
            
            public const uint EXT3_FEATURE_RO_COMPAT_SUPPORTED =         EXT2_FEATURE_RO_COMPAT_SPARSE_SUPER |
                                                                         EXT2_FEATURE_RO_COMPAT_LARGE_FILE |
                                                                         EXT2_FEATURE_RO_COMPAT_BTREE_DIR;
            /// <summary>
            /// Equals ~0x0007 = 0xFFFFFFF8, so any ro-compat bit from 0x0008 upward shows as
            /// unsupported.
            /// </summary>
            public const uint EXT3_FEATURE_RO_COMPAT_UNSUPPORTED =       ~EXT3_FEATURE_RO_COMPAT_SUPPORTED;

            /// <summary>
            /// The top four mode bits hold one file-type value, not independent flags. Socket
            /// 0xC000 contains the directory bit 0x4000, so isolate the type with (mode &amp;
            /// 0xF000) and compare for equality.
            /// </summary>
            public const ushort EXT2_S_IFSOCK =                          0xC000;
            public const ushort EXT2_S_IFLINK =                          0xA000;
            public const ushort EXT2_S_IFREG =                           0x8000;
            public const ushort EXT2_S_IFBLK =                           0x6000;
            public const ushort EXT2_S_IFDIR =                           0x4000;
            public const ushort EXT2_S_IFCHR =                           0x2000;
            public const ushort EXT2_S_IFIFO =                           0x1000;
            public const ushort EXT2_S_ISUID =                           0x0800;
            public const ushort EXT2_S_ISGID =                           0x0400;
            public const ushort EXT2_S_ISVTX =                           0x0200;
            /// <summary>
            /// The low nine bits are read, write and execute for owner, group and others, three
            /// bits each; 0x01ED is rwxr-xr-x.
            /// </summary>
            public const ushort EXT2_S_IRUSR =                           0x0100;
            public const ushort EXT2_S_IWUSR =                           0x0080;
            public const ushort EXT2_S_IXUSR =                           0x0040;
            public const ushort EXT2_S_IRGRP =                           0x0020;
            public const ushort EXT2_S_IWGRP =                           0x0010;
            public const ushort EXT2_S_IXGRP =                           0x0008;
            public const ushort EXT2_S_IROTH =                           0x0004;
            public const ushort EXT2_S_IWOTH =                           0x0002;
            public const ushort EXT2_S_IXOTH =                           0x0001;

            /// <summary>
            /// This is an inode flags-word bit, not a mode bit. It marks an inode whose block map
            /// is an extent tree instead of direct and indirect block pointers.
            /// </summary>
            public const uint EXT2_EXTENTS_FL =                          0x80000;
        #endregion
    }
}
