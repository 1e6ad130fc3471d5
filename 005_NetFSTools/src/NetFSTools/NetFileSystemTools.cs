/*
 * Declares the byte layouts and enumerations used to read on-disk structures of several file
 * systems and partition schemes: NTFS, MBR, GPT, ext2/3/4, FAT, HFS/HFS+ and exFAT. There are no
 * methods and no shared state. The structs are data shapes only. Sequential layout with Pack = 1
 * fixes field order and removes padding, and the ByValArray sizes fix inline array lengths, so
 * that a raw sector or record buffer lines up field by field with the struct. The enums name
 * on-disk signatures, format variants and the options chosen by callers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using OSServices;
namespace NetFSTools
{
    /// <summary>
    /// Without padding the fields other than bpb add up to 487 bytes, and end_of_sector_marker is
    /// the last field. The whole struct matches a 512-byte sector only if bpb takes the remaining
    /// 25 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct NTFS_BOOT_SECTOR
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] jump_code;
        /// <summary>
        /// Holds the eight OEM name bytes as one little-endian integer rather than as text.
        /// </summary>
        public ulong oem_id;
        public BIOS_PARAMETER_BLOCK bpb;
        public uint unused;
        public ulong number_of_sectors;
        public ulong mft_lcn;
        public ulong mftmirr_lcn;
        /// <summary>
        /// This field is signed because in NTFS a negative value gives the record size as a power
        /// of two in bytes rather than as a cluster count. For example, -10 means 2^10 = 1024
        /// bytes.
        /// </summary>
        public sbyte clusters_per_mft_record;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] reserved0;
        public sbyte clusters_per_index_record;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] reserved1;
        public ulong volume_serial_number;
        public uint checksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 426)]
        public byte[] bootstrap;
        public ushort end_of_sector_marker;
    }
    /// <summary>
    /// Each value is the four ASCII letters of its name read as a little-endian int, so the first
    /// letter is the low byte. For example, 'F' = 0x46 is the low byte of magic_FILE. The zero
    /// value magic_NULL matches a record whose first four bytes are all zero.
    /// </summary>
    public enum NTFS_RECORD_TYPES : int
    {
        magic_NULL = 0x00000000,
        magic_FILE = 0x454C4946,
        magic_INDX = 0x58444E49,
        magic_HOLE = 0x454C4F48,
        magic_RSTR = 0x52545352,
        magic_RCRD = 0x44524352,
        magic_CHKD = 0x444B4843,
        magic_BAAD = 0x44414142
    }
    /// <summary>
    /// Names the three ways a caller may ask for a file to be opened: read only, read/write on a
    /// file that already exists, or read/write creating a new one.
    /// </summary>
    public enum OSFileOpenMode : int
    {
        ReadOnly,
        ReadWriteExisting,
        ReadWriteCreateNew
    }
    /// <summary>
    /// The eight byte fields plus two 32-bit fields make 16 bytes, which is the size of one MBR
    /// partition-table entry. Because of Pack = 1, starting_sector sits at offset 8. The begin/end
    /// byte triples are the CHS form of the same range that starting_sector and sectors_count give
    /// as LBA values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PartitionEntry
    {
        public byte boot_state;
        public byte begin_head;
        public byte begin_sector;
        public byte begin_cylinder;
        public byte partition_type;
        public byte end_head;
        public byte end_sector;
        public byte end_cylinder;
        public uint starting_sector;
        public uint sectors_count;
    }
    public enum RESIDENT_ATTR_FLAGS : int
    {
        /// <summary>
        /// Flag bit 0x01 in a resident NTFS attribute header marks the attribute as indexed.
        /// </summary>
        RESIDENT_ATTR_IS_INDEXED = 0x01
    }
    /// <summary>
    /// Ordered from the least to the most thorough check, so a numeric comparison such as level
    /// &gt;= Normal selects everything at or above a level.
    /// </summary>
    public enum VerifyLevel : int
    {
        Quick = 0,
        Normal = 1,
        Detailed = 2
    }
}
namespace NetFSTools
{
    namespace Ext
    {
        /// <summary>
        /// This struct and the two below it are each 12 bytes and have no StructLayout attribute,
        /// so they use the default sequential layout of C# structs. The start block is 48 bits
        /// wide: (ee_start_hi &lt;&lt; 32) | ee_start_lo. For example, hi = 1 and lo = 0 gives
        /// block 4294967296. ee_block is the first logical block the extent covers, and ee_len is
        /// the number of blocks.
        /// </summary>
        public struct Ext4Extent
        {
            public uint ee_block;
            public ushort ee_len;
            public ushort ee_start_hi;
            public uint ee_start_lo;
        }
        /// <summary>
        /// In ext4 this header comes before every array of extents or index entries. eh_entries
        /// counts the used slots out of eh_max. eh_depth 0 means the entries that follow are leaf
        /// extents, and a higher depth means they are index entries.
        /// </summary>
        public struct Ext4ExtentHeader
        {
            public ushort eh_magic;
            public ushort eh_entries;
            public ushort eh_max;
            public ushort eh_depth;
            public uint eh_generation;
        }
        /// <summary>
        /// An interior tree entry. Its 48-bit child block is (ei_leaf_hi &lt;&lt; 32) | ei_leaf_lo,
        /// and ei_block is the first logical block the child subtree covers.
        /// </summary>
        public struct Ext4ExtentIdx
        {
            public uint ei_block;
            public uint ei_leaf_lo;
            public ushort ei_leaf_hi;
            public ushort ei_unused;
        }
        public struct ExtDescriptor
        {
            public ExtFileNameInfo FileNameInfo;
        }
        /// <summary>
        /// The packed fields add up to 128 bytes, the size of the classic ext2 inode. i_size holds
        /// only the low 32 bits of the file size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ExtInodeFields
        {
            public ushort i_mode;
            public ushort i_uid;
            public uint i_size;
            public uint i_atime;
            public uint i_ctime;
            public uint i_mtime;
            public uint i_dtime;
            public ushort i_gid;
            public ushort i_links_count;
            public uint i_blocks;
            public uint i_flags;
            public uint i_osd1;
            /// <summary>
            /// The 15 words (60 bytes) hold twelve direct block numbers plus single, double and
            /// triple indirect pointers. When ext4 extents are in use, they hold instead a 12-byte
            /// extent header followed by four 12-byte extents.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public uint[] i_block;
            public uint i_generation;
            public uint i_file_acl;
            public uint i_dir_acl;
            public uint i_faddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] i_osd2;
        }
        /// <summary>
        /// Covers the 120 packed bytes of the ext2 superblock that begin at s_first_ino, not the
        /// whole superblock.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ExtSuperblockExtendedFields
        {
            public uint s_first_ino;
            public ushort s_inode_size;
            public ushort s_block_group_nr;
            /// <summary>
            /// These three feature bit masks are what tell Ext2, Ext3 and Ext4 apart, since all
            /// three share one superblock layout.
            /// </summary>
            public uint s_feature_compat;
            public uint s_feature_incompat;
            public uint s_feature_ro_compat;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] s_uuid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] s_volume_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] s_last_mounted;
            public uint s_algo_bitmap;
        }
        public enum ExtType : int
        {
            Ext2 = 0,
            Ext3 = 1,
            Ext4 = 2
        }
    }
    namespace FAT
    {
        public enum FATFileAttibutes : int
        {
            ReadOnly = 0x01,
            Hidden = 0x02,
            System = 0x04,
            VolumeID = 0x08,
            Directory = 0x10,
            Archive = 0x20,
            /// <summary>
            /// OR-ing the four low attribute bits gives 0x0F. A directory entry whose attribute
            /// byte equals 0x0F is a long-file-name fragment, not a file.
            /// </summary>
            LongName = ReadOnly | Hidden | System | VolumeID,
        }
        /// <summary>
        /// No explicit values follow FAT12, so FAT16 and FAT32 take 1 and 2.
        /// </summary>
        public enum FATType : int
        {
            FAT12 = 0,
            FAT16,
            FAT32
        }
    }
    namespace GPT
    {
        /// <summary>
        /// Two 16-byte Guids, three ulongs and the 72-byte name add up to 128 bytes, the usual GPT
        /// partition entry size. first_lba and last_lba both count as part of the partition, so it
        /// spans last_lba - first_lba + 1 sectors.
        /// </summary>
        public struct GPTEntry
        {
            public Guid type_guid;
            public Guid unique_guid;
            public ulong first_lba;
            public ulong last_lba;
            public ulong attributes;
            /// <summary>
            /// The 72 bytes hold the partition name as 36 UTF-16 code units.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 72)]
            public byte[] name;
        }
    }
    namespace HFS
    {
        public enum HFSType : int
        {
            HFS = 0,
            HFSPlus = 1,
            HFSX = 2
        }
    }
    // The HFS structures keep natural alignment: CustomMarshaler reads their big-endian on-disk layout field by field,
    // and reflection, which HFSCatalogRecord reads them with, faults on unaligned fields on some processors.
    namespace HFS.DataStructures.Native
    {
        /// <summary>
        /// The node header is 14 bytes of data. fLink and bLink chain sibling nodes at the same
        /// height. HFS stores kind as a signed byte, so a leaf node, kind -1, reads here as 255.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BTNodeDescriptor
        {
            public uint fLink;
            public uint bLink;
            public byte kind;
            public byte height;
            public ushort numRecords;
            public ushort reserved;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct ExtendedFileInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public short[] reserved1;
            public ushort extendedFinderFlags;
            public short reserved2;
            public int putAwayFolderID;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct ExtendedFolderInfo
        {
            public Point scrollPosition;
            public int reserved1;
            public ushort extendedFinderFlags;
            public short reserved2;
            public int putAwayFolderID;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct FileInfo
        {
            public uint fileType;
            public uint fileCreator;
            public ushort finderFlags;
            public Point location;
            public ushort reservedField;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct FolderInfo
        {
            public Rect windowBounds;
            public ushort finderFlags;
            public Point location;
            public ushort reservedField;
        }
        /// <summary>
        /// The date fields count seconds from the HFS epoch (1904), so they need conversion before
        /// use as a .NET DateTime.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSCatalogFile
        {
            public byte recordType;
            public byte reserved;
            public byte flags;
            public byte type;
            public FileInfo userInfo;
            public uint ID;
            public ushort firstDataBlock;
            public uint dataForkLogicalEOF;
            public uint dataForkPhysicalEOF;
            public ushort firstResourceBlock;
            public uint resourceForkLogicalEOF;
            public uint resourceForkPhysicalEOF;
            public uint createDate;
            public uint contentModDate;
            public uint accessDate;
            public ExtendedFileInfo finderInfo;
            public ushort clumpSize;
            public HFSExtentRecord dataFork;
            public HFSExtentRecord resourceFork;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSCatalogFolder
        {
            public byte recordType;
            public byte reserved;
            public ushort flags;
            public ushort valence;
            public uint ID;
            public uint createDate;
            public uint contentModDate;
            public uint accessDate;
            public FolderInfo userInfo;
            public ExtendedFolderInfo finderInfo;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSCatalogKey
        {
            /// <summary>
            /// keyLength does not count the length byte itself.
            /// </summary>
            public byte keyLength;
            public byte reserved;
            public uint parentID;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string nodeName;
        }
        /// <summary>
        /// Classic HFS extents use 16-bit block numbers and counts, which caps a volume at 65535
        /// allocation blocks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSExtentDescriptor
        {
            public ushort startBlock;
            public ushort blockCount;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSExtentKey
        {
            public byte keyLength;
            public byte forkType;
            public uint fileID;
            public ushort startBlock;
        }
        /// <summary>
        /// A classic HFS fork lists at most three extents inline. Any further extents live in the
        /// extents overflow file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSExtentRecord
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public HFSExtentDescriptor[] extents;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusBSDInfo
        {
            public uint ownerID;
            public uint groupID;
            public byte adminFlags;
            public byte ownerFlags;
            public ushort fileMode;
            public uint iNodeNum;
        }
        /// <summary>
        /// The signed recordType tells a file record from a folder record, so the type must be
        /// checked before a catalog record is read as either struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusCatalogFile
        {
            public short recordType;
            public ushort flags;
            public uint reserved1;
            public uint ID;
            public uint createDate;
            public uint contentModDate;
            public uint attributeModDate;
            public uint accessDate;
            public uint backupDate;
            public HFSPlusBSDInfo permissions;
            public FileInfo userInfo;
            public ExtendedFileInfo finderInfo;
            public uint textEncoding;
            public uint reserved2;
            public HFSPlusForkData dataFork;
            public HFSPlusForkData resourceFork;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusCatalogFolder
        {
            public short recordType;
            public ushort flags;
            /// <summary>
            /// valence counts the direct children of the folder.
            /// </summary>
            public uint valence;
            public uint ID;
            public uint createDate;
            public uint contentModDate;
            public uint attributeModDate;
            public uint accessDate;
            public uint backupDate;
            public HFSPlusBSDInfo permissions;
            public FolderInfo userInfo;
            public ExtendedFolderInfo finderInfo;
            public uint textEncoding;
            public uint reserved;
        }
        /// <summary>
        /// HFS+ widens the start block and the block count to 32 bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusExtentDescriptor
        {
            public uint startBlock;
            public uint blockCount;
        }
        /// <summary>
        /// The data bytes add up to 12. forkType selects the data or resource fork, and startBlock
        /// is the first file-relative block that the record describes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusExtentKey
        {
            public ushort keyLength;
            public byte forkType;
            public byte pad;
            public uint fileID;
            public uint startBlock;
        }
        /// <summary>
        /// HFS+ lists up to eight extents inline, compared with three in classic HFS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusExtentRecord
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public HFSPlusExtentDescriptor[] extents;
        }
        /// <summary>
        /// The data bytes add up to 80: one ulong, two uints and eight 8-byte extents. logicalSize
        /// is the byte length of the fork, and totalBlocks counts its allocated blocks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSPlusForkData
        {
            public ulong logicalSize;
            public uint clumpSize;
            public uint totalBlocks;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public HFSPlusExtentDescriptor[] extents;
        }
        /// <summary>
        /// These fields mirror the classic HFS master directory block. volumeName is a Pascal
        /// string: one length byte followed by up to 27 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFSVolumeHeaderFields
        {
            public short signature;
            public int createDate;
            public int modDate;
            public short attributes;
            public short filesInRootDirectory;
            public short volumeBitmapFirstBlock;
            public short nextAllocationSearchStart;
            /// <summary>
            /// Being a ushort, this field caps a classic HFS volume at 65535 allocation blocks. A
            /// bigger disk therefore needs a larger blockSize.
            /// </summary>
            public ushort totalBlocks;
            public uint blockSize;
            public int defaultClumpSize;
            public ushort firstAllocationBlock;
            public int nextCatalogNodeID;
            public short unusedAllocationBlocks;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            public byte[] volumeName;
            public int backupDate;
            public short backupSequenceNumber;
            public int writeCount;
            public int extentsClumpSize;
            public int catalogClumpSize;
            public short directoriesInRootDirectory;
            public int filesInVolume;
            public int directoriesInVolume;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public int[] finderInfo;
            public short volumeCache;
            public short volumeBitmapCache;
            public short commonVolumeCache;
            public int extentsOverflowFileSize;
            public HFSExtentRecord extentsOverflowFile;
            public int catalogFileSize;
            public HFSExtentRecord catalogFile;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public short v;
            public short h;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public short top;
            public short left;
            public short bottom;
            public short right;
        }
    }
    namespace exFAT
    {
        /// <summary>
        /// The packed fields add up to exactly 512 bytes, with bootSignature at offset 510. The
        /// 53-byte unused1 run keeps partition data at offset 64 onwards.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct exFATBootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] jump;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] oemName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 53)]
            public byte[] unused1;
            public ulong startSector;
            public ulong sectorCount;
            public uint FATSectorStart;
            public uint FATSectorCount;
            public uint firstClusterSector;
            public uint clusterCount;
            public uint rootDirectoryCluster;
            public uint volumeSerial;
            public byte versionMinor;
            public byte versionMajor;
            public ushort volumeState;
            /// <summary>
            /// Both bytes are base-2 exponents, not counts. For example, sectorSize 9 with
            /// sectorsPerCluster 3 means 512-byte sectors and 4096-byte clusters.
            /// </summary>
            public byte sectorSize;
            public byte sectorsPerCluster;
            public byte FATCount;
            public byte driveNo;
            public byte allocatedPercent;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 397)]
            public byte[] unused2;
            public ushort bootSignature;
        }
        /// <summary>
        /// The packed fields add up to 32 bytes, the size of one exFAT directory entry.
        /// continuations gives the number of secondary entries that follow this one in the same
        /// set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct exFATFileEntry
        {
            public byte type;
            public byte continuations;
            public ushort checksum;
            public ushort attributes;
            public ushort unknown1;
            public ushort createTime;
            public ushort createDate;
            public ushort modifyTime;
            public ushort modifyDate;
            public ushort accessTime;
            public ushort accessDate;
            public byte createTimeCentiseconds;
            public byte modifyTimeCentiseconds;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] unknown2;
        }
        /// <summary>
        /// This secondary entry is also 32 bytes. nameLength counts UTF-16 characters, which are
        /// stored in later name entries. realSize is the valid data length and may be less than
        /// size, the allocated length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct exFATFileInfo
        {
            public byte type;
            public byte flags;
            public byte unknown1;
            public byte nameLength;
            public ushort nameHash;
            public ushort unknown2;
            public ulong realSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] unknown3;
            /// <summary>
            /// startCluster is the first cluster of the file data. Whether later clusters come from
            /// the FAT chain or are contiguous is decided by flags.
            /// </summary>
            public uint startCluster;
            public ulong size;
        }
    }
}
