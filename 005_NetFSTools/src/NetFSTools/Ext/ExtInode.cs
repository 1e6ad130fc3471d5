using System;
using System.Runtime.InteropServices;


using Common;

namespace NetFSTools.Ext
{
    /// <summary>
    ///     Представляет класс, описывающий ext inode-ы.
    /// <see href="http://www.nongnu.org/ext2-doc/ext2.html#inode-table"/>
    /// </summary>
    public class ExtInode 
    {
        /// <summary>
        /// Поля inode-а.
        /// </summary>
        private ExtInodeFields __InodeFields;

        /// <summary>
        /// <see cref="ExtFileSystem"/>, к которой принадлежит данный inode.
        /// </summary>
        private ExtFileSystem __FileSystem;

        /// <summary>
        /// Сегмент, описывающий блок, в котором лежит inode.
        /// </summary>
        private Segment __InodeBlockSegment;

        /// <summary>
        ///     Создает новый пустой <see cref="ExtInode"/>.
        /// </summary>
        /// <param name="fileSystem"><see cref="ExtFileSystem"/>, к которой принадлежит данный inode.</param>
        /// <param name="inodeNumber">Номер inode.</param>
        public ExtInode(ExtFileSystem fileSystem, uint inodeNumber)
        {
            if (fileSystem == null)
            {
                throw new ArgumentNullException("ExtInode.ExtFileSystem is null.");
            }
            // Inode numbers below ExtDefines.ROOT_INO are rejected; the message gives that bound
            // as 2.
            if (inodeNumber < ExtDefines.ROOT_INO)
            {
                throw new ArgumentException("ExtInode.uint cannot be less than 2.");
            }

            __FileSystem = fileSystem;

            // Inode numbers start at 1, so 1 is subtracted before dividing. For example, with 8192
            // inodes per group, inode 8193 falls in group 1.
            uint rtableBlockGroup = (inodeNumber - 1) / __FileSystem.Superblock.CommonFields.s_inodes_per_group;
            // The group's descriptor position is split into a block and a byte offset. For
            // example, group 40 with 32-byte descriptors and 1024-byte blocks is at byte 1280,
            // which is block 1, offset 256.
            uint relGdBlockNumber = rtableBlockGroup * ExtDefines.EXT2_GROUP_DESCRIPTOR_SIZE / __FileSystem.Superblock.BlockSize;
            uint relGdBlockOffset = rtableBlockGroup * ExtDefines.EXT2_GROUP_DESCRIPTOR_SIZE % __FileSystem.Superblock.BlockSize;

            var bgdBlockSegment = new Segment(__FileSystem.Superblock.BlockSize);

            __FileSystem.DataSpace.ReadClusters(relGdBlockNumber, 1, bgdBlockSegment);

            // Byte 8 of a group descriptor is the first block of that group's inode table.
            uint inodeTableOffset = (uint)Marshal.ReadInt32(bgdBlockSegment.Data, (int)relGdBlockOffset + 8);
            

            // This is the block within the inode table. For example, index 5 with 128-byte inodes
            // and 1024-byte blocks is in block 0.
            uint relInodeBlockNumber = (inodeNumber - 1) % __FileSystem.Superblock.CommonFields.s_inodes_per_group * __FileSystem.Superblock.InodeSize / __FileSystem.Superblock.BlockSize;
            
            uint inodesInBlock = __FileSystem.Superblock.BlockSize / __FileSystem.Superblock.InodeSize;
            // This gives the right slot only while s_inodes_per_group is a multiple of
            // inodesInBlock. For example, 1024-byte blocks hold 8 inodes of 128 bytes, so inode 10
            // is slot 1 at byte 128.
            uint relInodeOffset = (inodeNumber - 1) % inodesInBlock * __FileSystem.Superblock.InodeSize;

            var inodeBlockSegment = new Segment(__FileSystem.Superblock.BlockSize);


            // The inode table position is an absolute block number; ReadBlockOffset is subtracted
            // to get the DataSpace block index.
            __FileSystem.DataSpace.ReadClusters(inodeTableOffset + relInodeBlockNumber - __FileSystem.ReadBlockOffset, 1, inodeBlockSegment);

            Segment segment = new Segment(inodeBlockSegment, relInodeOffset);
            __InodeFields = (ExtInodeFields)Marshal.PtrToStructure(segment.Data, typeof(ExtInodeFields));
            // Offset 40 is where i_block starts in the inode, so InodeDataSegment begins at the
            // block map.
            __InodeBlockSegment = new Segment(segment, 40u);
        }

        /// <summary>
        /// Является ли inode линком.
        /// </summary>
        public bool IsLink {
            get
            {
                return (__InodeFields.i_mode & ExtDefines.EXT2_S_IFLNK) == ExtDefines.EXT2_S_IFLNK;
            }
        }

        /// <summary>
        /// Является ли inode блочным устройством.
        /// </summary>
        public bool IsBlockDevice
        {
            get
            {
                return (__InodeFields.i_mode & ExtDefines.EXT2_S_IFBLK) == ExtDefines.EXT2_S_IFBLK;
            }
        }

        /// <summary>
        /// Является ли inode символьным устройсвом.
        /// </summary>
        public bool IsCharacterDevice
        {
            get
            {
                return (__InodeFields.i_mode & 0xF000) == ExtDefines.EXT2_S_IFCHR; // the whole type field
            }
        }

        /// <summary>
        /// Является ли inode обычным файлом.
        /// </summary>
        public bool IsRegularFile 
        {
            get
            {
                return (__InodeFields.i_mode & 0xF000) == ExtDefines.EXT2_S_IFREG; // the whole type field
            }
        }

        /// <summary>
        /// Является ли inode директорией.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                // The file type is a 4-bit code, not a set of flags. Block devices and sockets
                // also carry the directory bit, so the mask test below would report them as
                // directories without this check.
                if (IsBlockDevice || IsCharacterDevice || IsSocket)
                {
                    return false;
                }

                return (__InodeFields.i_mode & ExtDefines.EXT2_S_IFDIR) == ExtDefines.EXT2_S_IFDIR;
            }
        }

        /// <summary>
        /// Является ли inode сокетом.
        /// </summary>
        public bool IsSocket
        {
            get
            {
                return (__InodeFields.i_mode & ExtDefines.EXT2_S_IFSOCK) == ExtDefines.EXT2_S_IFSOCK;
            }
        }

        /// <summary>
        /// Указывает, использует inode eхтенты.
        /// </summary>
        public bool IsUsingExtents
        {
            get
            {
                return (__InodeFields.i_flags & ExtDefines.EXT4_EXTENTS_FL) == ExtDefines.EXT4_EXTENTS_FL;
            }
        }

        /// <summary>
        /// <see cref="ExtFileSystem"/>, к которой принадлежит данный <see cref="ExtInode"/>.
        /// </summary>
        public ExtFileSystem FileSystem { get { return __FileSystem; } }

        /// <summary>
        /// Поля <see cref="ExtInode"/>.
        /// </summary>
        public ExtInodeFields InodeFields
        {
            get
            {
                return __InodeFields;
            }
        }

        /// <summary>
        /// Данные, связанные с <see cref="ExtInode"/>.
        /// </summary>
        public Segment InodeDataSegment
        {
            get
            {
                return __InodeBlockSegment;
            }
        }

        /// <summary>
        /// Возвращает номер блока, в котором лежат данные, связанные с <see cref="ExtInode"/>.
        /// </summary>
        /// <param name="number">Индекс блока inode.</param>
        /// <returns></returns>
        public uint GetInodeDataBlock(uint number)
        {
            // The index is 1-based: 1 maps to i_block[0] and EXT2_N_BLOCKS to the last slot.
            if (number < 1 || number > ExtDefines.EXT2_N_BLOCKS)
            {
                throw new ArgumentException("ExtInode.GetInodeDataBlock.uint should be in range from 1 to 15.");
            }

            return (__InodeFields.i_block[number - 1]);
        }
    }
}
