/*
 * Maps the superblock's leading fields byte for byte. The sequential layout with Pack = 1 keeps
 * each field at its on-disk offset, so the struct can be marshaled straight from a buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.Ext
{
    /// <summary>
    /// The first 84 bytes of the ext2/3/4 superblock (the fields of every revision).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtSuperblockFields
    {
        public uint s_inodes_count;
        public uint s_blocks_count;
        public uint s_r_blocks_count;
        public uint s_free_blocks_count;
        public uint s_free_inodes_count;
        /// <summary>
        /// ExtFileSystem adds 1 to this value to get the first group descriptor block.
        /// </summary>
        public uint s_first_data_block;
        /// <summary>
        /// The block size is 1024 shifted left by this value, so 2 gives 4096.
        /// </summary>
        public uint s_log_block_size;
        public uint s_log_frag_size;
        public uint s_blocks_per_group;
        public uint s_frags_per_group;
        public uint s_inodes_per_group;
        public uint s_mtime;
        public uint s_wtime;
        public ushort s_mnt_count;
        public ushort s_max_mnt_count;
        /// <summary>
        /// Holds the ext signature, which is checked against ExtConstants.EXT2_SUPER_MAGIC.
        /// </summary>
        public ushort s_magic;
        public ushort s_state;
        public ushort s_errors;
        public ushort s_minor_rev_level;
        public uint s_lastcheck;
        public uint s_checkinterval;
        public uint s_creator_os;
        public uint s_rev_level;
        public ushort s_def_resuid;
        public ushort s_def_resgid;
    }
}
