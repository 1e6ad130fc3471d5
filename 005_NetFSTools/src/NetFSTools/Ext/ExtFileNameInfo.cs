/*
 * Parses one ext directory entry out of a block and exposes it as a file name with attributes. The
 * constructor reads the whole block and decodes the entry at the given byte offset: its inode
 * number, record length, name length and name bytes. It loads the entry's inode when the inode
 * number is nonzero. The other properties derive times, size and type flags from that inode.
 * UsedOffset holds the record length, which is the step from this entry to the next one in the
 * block.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using Common;


namespace NetFSTools.Ext
{
    /// <summary>
    /// Представляет класс, описывающий обычный <see cref="ExtFileNameInfo"/>.
    /// </summary>
    public class ExtFileNameInfo : IFileNameInfo, IFileAttributes
    {
        /// <summary>
        /// <see cref="ExtInode"/>.
        /// </summary>
        private ExtInode __Inode;

        /// <summary>
        /// Имя файла.
        /// </summary>
        private string __FileName;

        /// <summary>
        /// Бинарное имя файла.
        /// </summary>
        private byte[] __BinaryFileName;

        /// <summary>
        /// Длина пары (length, string).
        /// </summary>
        private ulong __UsedOffset;

        /// <summary>
        /// Номер inode.
        /// </summary>
        private uint __InodeNumber;

        /// <summary>
        /// Структура файлового дискриптора.
        /// </summary>
        private ExtDescriptor __Descriptor;

        /// <summary>
        /// Создает новый <see cref="ExtFileNameInfo"/>.
        /// </summary>
        /// <param name="fileSystem"><see cref="ExtFileSystem"/></param>
        /// <param name="blockNumber">Номер блока.</param>
        /// <param name="space">Основной <see cref="IClusterSpace"/>.</param>
        /// <param name="offset">Смещение до info.</param>
        public ExtFileNameInfo(ExtFileSystem fileSystem, uint blockNumber, IClusterSpace space, ulong offset)
        {
            var blockData = new Segment(space.ClusterSize);
            space.ReadClusters(blockNumber, 1, blockData);

            int relOffset = (int)offset;

            // An offset equal to the block size means the end of the block has been reached.
            // UsedOffset is then 0, and no other field is set.
            if (relOffset == fileSystem.Superblock.BlockSize)
            {
                __UsedOffset = 0;

                return;
            }

            // Entry layout: a 4-byte inode number, a 2-byte record length, a 1-byte name length, a
            // 1-byte file type, then the name bytes.
            __InodeNumber = (uint)Marshal.ReadInt32(blockData.Data, relOffset);
            relOffset += 4;

            ushort recordLength = (ushort)Marshal.ReadInt16(blockData.Data, relOffset);
            relOffset += 2;

            byte fileNameLength = Marshal.ReadByte(blockData.Data, relOffset);
            relOffset += 1;

            byte fileType = Marshal.ReadByte(blockData.Data, relOffset);
            relOffset += 1;

            __BinaryFileName = new byte[fileNameLength];

            for (int index = 0; index < fileNameLength; ++index)
            {
                __BinaryFileName[index] = Marshal.ReadByte(blockData.Data, relOffset + index);
            }

            // The name is decoded with the file system's encoding. The raw bytes are kept as well,
            // in BinaryFileName.
            __FileName = fileSystem.Encoding.GetString(__BinaryFileName);

            // The record length is kept rather than the name length, since ext pads entries and
            // the last entry in a block stretches to the block's end.
            __UsedOffset = recordLength;

            // Inode number 0 marks an unused entry, so no inode is loaded for it.
            if (__InodeNumber != 0)
            {
                __Inode = new ExtInode(fileSystem, __InodeNumber);
            }

            __Descriptor.FileNameInfo = this;
        }
        public uint InodeNumber { get { return __InodeNumber; } }

        #region IFileNameInfo Members
        public object ParentDirectoryDescriptor { get { throw new NotSupportedException(); } }

        public object Descriptor { get { return __Descriptor; } }

        /// <summary>
        /// Inode times are seconds since the Unix epoch, so a stored 86400 yields one day after the
        /// epoch.
        /// </summary>
        public DateTime AccessTime { get { return new DateTime(1970, 1, 1).AddSeconds(__Inode.InodeFields.i_atime); } }

        public FileAttributes Attributes
        {
            // Symbolic links get SymbolicLink and regular files get Archive; any other kind of
            // inode returns no flags.
            get
            {
                FileAttributes result = 0;

                if (__Inode.IsLink)
                {
                    result |= FileAttributes.SymbolicLink;
                }
                if (__Inode.IsRegularFile)
                {
                    result |= FileAttributes.Archive;
                }

                return result;
            }
        }
        public DateTime CreateTime
        {
            get { return new DateTime(1970, 1, 1).AddSeconds(__Inode.InodeFields.i_ctime); }

        }
        public string FileName
        {
            get { return (__FileName); }
        }

        public byte[] BinaryFileName
        {
            get { return __BinaryFileName; }
        }

        public bool IsAlias
        {
            // The self entry "." and the parent entry ".." count as aliases.
            get { return (__FileName == "." || __FileName == ".."); }
        }
        public bool IsDirectory
        {
            get { return __Inode.IsDirectory; }
        }
        public DateTime ModifyTime { get { return new DateTime(1970, 1, 1).AddSeconds(__Inode.InodeFields.i_mtime); } }

        public ulong UsedOffset { get { return (__UsedOffset); } }

        public ulong FileSize
        {
            get
            {
                // From revision 1 on, i_dir_acl holds the upper 32 bits of a regular file's size,
                // so i_dir_acl 1 and i_size 16 give 4294967312. Other non-link types report 0,
                // while revision 0 and links use i_size alone.
                if (__Inode.FileSystem.Superblock.CommonFields.s_rev_level >= 1 && !__Inode.IsLink)
                {
                    if (__Inode.IsRegularFile)
                    {
                        return (((ulong)__Inode.InodeFields.i_dir_acl << 32) + __Inode.InodeFields.i_size);
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return __Inode.InodeFields.i_size;
                }
            }
        }
        #endregion

        
    }
}
