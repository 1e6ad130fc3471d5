/*
 * Locates and parses an ext superblock, either from a cluster space or from a buffer the caller
 * supplies. It keeps the common fields, the extended fields that follow them, and the block size
 * derived from them. The space constructor reads two candidate positions, keeps whichever one
 * ExtBootSector.IsExtBootSector accepts, and records which position matched. Both constructors
 * reject a block-size exponent above 6 before shifting. Both read the extended fields from byte 84
 * of the chosen buffer. The properties then return the parsed values without reading the space
 * again.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.Ext
{
    public class ExtSuperblock
    {
        private ExtSuperblockFields __CommonFields;
        private ExtSuperblockExtendedFields __ExtendedFields;
        private uint __BlockSize;

        /// <summary>
        /// True when the superblock matched at cluster 0 of the space, false when it matched at
        /// cluster 2.
        /// </summary>
        private bool __SpaceForBootRecordDataSkipped;

        // ext block sizes range from 1 KiB (log 0) to 64 KiB (log 6)
        private const uint MaxLogBlockSize = 6;
        #region __public methods
        public ExtSuperblock(IClusterSpace space)
        {
            if (space == null)
            {
                throw new ArgumentNullException("ExtSuperblock.IClusterSpace is null");
            }

            Segment firstBlock = new Segment(1024);
            Segment secondBlock = new Segment(1024);
            Segment bootRecord = new Segment(1024);

            // Each candidate is two clusters read into a 1024-byte segment. The one at cluster 2
            // is tested first, so a space with a superblock at both positions is taken from
            // cluster 2.
            space.ReadClusters(2, 2, bootRecord);
            space.ReadClusters(0, 2, secondBlock);


            ExtSuperblockFields bootRecordCommonFields = (ExtSuperblockFields)Marshal.PtrToStructure(bootRecord.Data, typeof(ExtSuperblockFields));
            ExtSuperblockFields secondBlockCommonFields = (ExtSuperblockFields)Marshal.PtrToStructure(secondBlock.Data, typeof(ExtSuperblockFields));

            if(ExtBootSector.IsExtBootSector(bootRecordCommonFields))
            {
                firstBlock = bootRecord;
                __CommonFields = bootRecordCommonFields;
                __SpaceForBootRecordDataSkipped = false;
            }
            else if (ExtBootSector.IsExtBootSector(secondBlockCommonFields))
            {
                firstBlock = secondBlock;
                __CommonFields = secondBlockCommonFields;
                __SpaceForBootRecordDataSkipped = true;
            }
            else
            {
                throw new Exception("File system is not valid.");
            }

            // The extended fields start 84 bytes into the same buffer as the common fields, so
            // their address is the chosen segment's pointer plus 84.
            Int64 fieldsStartAddress =  (Int64)firstBlock.Data + 84;
            // The exponent is checked before the shift so a corrupt value cannot produce a huge or
            // wrapped size. For example, s_log_block_size 2 gives 1024 << 2 = 4096.
            if (__CommonFields.s_log_block_size > MaxLogBlockSize)
            {
                throw new Exception("File system is not valid.");
            }
            __BlockSize = (uint)(1024 << (int)__CommonFields.s_log_block_size);
            __ExtendedFields = (ExtSuperblockExtendedFields)Marshal.PtrToStructure(new IntPtr(fieldsStartAddress), typeof(ExtSuperblockExtendedFields));
        }

        public bool SpaceForBootRecordDataSkipped
        {
            get 
            {
                return __SpaceForBootRecordDataSkipped;
            }
        }

        /// <summary>
        /// Parses an already loaded buffer with no signature check, so the segment must begin at
        /// the superblock itself.
        /// </summary>
        public ExtSuperblock(Segment data)
        {
            __CommonFields = (ExtSuperblockFields)Marshal.PtrToStructure(data.Data, typeof(ExtSuperblockFields));

            Int64 fieldsStartAddress = (Int64)data.Data + 84;
            if (__CommonFields.s_log_block_size > MaxLogBlockSize)
            {
                throw new Exception("File system is not valid.");
            }
            __BlockSize = (uint)(1024 << (int)__CommonFields.s_log_block_size);
            __ExtendedFields = (ExtSuperblockExtendedFields)Marshal.PtrToStructure(new IntPtr(fieldsStartAddress), typeof(ExtSuperblockExtendedFields));
        }
        #endregion

        #region __properties
        public ExtSuperblockFields CommonFields
        {
            get
            {
                return __CommonFields;
            }
        }
        public ExtSuperblockExtendedFields ExtendedFields
        {
            get
            {
                return __ExtendedFields;
            }
        }
        public uint RevisionLevel
        {
            get
            {
                return __CommonFields.s_rev_level;
            }
        }
        public UInt16 InodeSize
        {
            get
            {
                // A zero field falls back to 128 bytes, the fixed inode size of revision 0 file
                // systems.
                if (__ExtendedFields.s_inode_size != 0)
                {
                    return __ExtendedFields.s_inode_size;
                }
                else
                {
                    return 128;
                }
            }
        }
        public UInt32 BlockSize
        {
            get
            {
                return __BlockSize;
            }
        }
        #endregion
    }
}
