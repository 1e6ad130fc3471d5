/*
 * Validates an ext superblock and classifies it as Ext2, Ext3 or Ext4 from its revision level and
 * feature flags. The static GetPartitionType and the constructor apply the same flag tests. The
 * constructor also rejects a superblock that fails IsExtBootSector and derives the volume's sector
 * count.
 */
namespace NetFSTools.Ext
{
	using System;
	using Common;

	public class ExtBootSector
	{
		long __NumberOfSectors;
		ExtType   __EXTType;

		public long NumberOfSectors
		{
			get { return __NumberOfSectors; }
		}

		public ExtType ExtType
		{
			get { return __EXTType; }
		}


		public static EPartitionType GetPartitionType(Segment seg)
		{
			var sb = new ExtSuperblock(seg);
			// The old revision is classed as Ext2 without reading any feature flags.
			if (sb.RevisionLevel == SuperblockFieldsConstants.EXT2_GOOD_OLD_REV)
			{
				return EPartitionType.Ext2Partition;
			}
			else if (sb.RevisionLevel == SuperblockFieldsConstants.EXT2_DYNAMIC_REV)
			{
				// Ext4 is chosen only when bit 0x0008 of s_feature_incompat is clear and both the
				// read-only and the incompatible feature sets hold bits outside the Ext3-supported
				// masks.
				bool isExt4 = (sb.ExtendedFields.s_feature_incompat & 0x0008) == 0x0008;
				isExt4 = !isExt4;
				isExt4 &= (sb.ExtendedFields.s_feature_ro_compat & ~(SuperblockFieldsConstants.EXT3_FEATURE_RO_COMPAT_SUPP)) != 0;
				isExt4 &= (sb.ExtendedFields.s_feature_incompat & ~(SuperblockFieldsConstants.EXT3_FEATURE_INCOMPAT_SUPP)) != 0;
				if (isExt4)
				{
					return EPartitionType.Ext4Partition;
				}

				// Ext3 needs the journal flag and no feature bits outside the Ext3-supported
				// masks.
				bool isExt3 = (sb.ExtendedFields.s_feature_compat & SuperblockFieldsConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL) == SuperblockFieldsConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL;
				isExt3 &= (sb.ExtendedFields.s_feature_ro_compat & ~(SuperblockFieldsConstants.EXT3_FEATURE_RO_COMPAT_SUPP)) == 0;
				isExt3 &= (sb.ExtendedFields.s_feature_incompat & ~(SuperblockFieldsConstants.EXT3_FEATURE_INCOMPAT_SUPP)) == 0;
				if (isExt3)
				{
					return EPartitionType.Ext3Partition;
				}
			}

			// Dynamic-revision volumes that match neither test, and every other revision level,
			// fall back to Ext2.
			return EPartitionType.Ext2Partition;
		}

		public static bool IsExtBootSector(Segment seg)
		{
			if (seg == null)
			{
				throw new System.ArgumentNullException("IsExtBootSector() method. Segment is null");				
			}

			ExtSuperblock extSB;
			try
			{
				extSB = new ExtSuperblock(seg);
			}
			catch (Exception)
			{
				// Not a superblock: its block size is out of range.
				return false;
			}
			return IsExtBootSector(extSB.CommonFields);
		}

		public static bool IsExtBootSector(ExtSuperblockFields superblock)
		{
			var blockGroupCount = superblock.s_blocks_count / (double)superblock.s_blocks_per_group;
			// Block size is the minimum block size shifted left by s_log_block_size, so a log of 2
			// gives four times the minimum.
			var blockSize = SuperblockFieldsConstants.EXT2_MIN_BLOCK_SIZE << (int)superblock.s_log_block_size;

			if (superblock.s_blocks_count > superblock.s_blocks_per_group * blockGroupCount)
			{
				return false;
			}

			// A block size equal to the minimum requires the first data block to be 1, and any
			// larger size requires 0.
			if (blockSize == SuperblockFieldsConstants.EXT2_MIN_BLOCK_SIZE)
			{
				if (superblock.s_first_data_block != 1)
				{
					return false;
				}
			}
			else if (blockSize > SuperblockFieldsConstants.EXT2_MIN_BLOCK_SIZE)
			{
				if (superblock.s_first_data_block != 0)
				{
					return false;
				}
			}

			if (superblock.s_magic != SuperblockFieldsConstants.EXT2_Signature)
			{
				return false;
			}

			return true;
		}
		
		public ExtBootSector(Segment seg)
		{
			if (seg == null)
			{
				throw new System.ArgumentNullException("ExtBootSector.Segment is null");
			}

			var extSB = new ExtSuperblock(seg);
			if (!IsExtBootSector(extSB.CommonFields))
			{
				throw new System.Exception("Boot sector of the Ext partition is not valid.");
			}

			// Blocks times block size, divided by 512: 1000 blocks of 4096 bytes give 8000
			// sectors.
			__NumberOfSectors = (long)((UInt64)extSB.CommonFields.s_blocks_count * (SuperblockFieldsConstants.EXT2_MIN_BLOCK_SIZE << (int)extSB.CommonFields.s_log_block_size)) / 512;



			// Revision levels other than the two handled here leave __EXTType at its enum default.
			if (extSB.RevisionLevel == SuperblockFieldsConstants.EXT2_GOOD_OLD_REV)
			{
				__EXTType = ExtType.Ext2;
			}
			else if (extSB.RevisionLevel == SuperblockFieldsConstants.EXT2_DYNAMIC_REV)
			{
				bool isExt4 = (extSB.ExtendedFields.s_feature_incompat & 0x0008) == 0x0008;
				isExt4 = !isExt4;
				isExt4 &= (extSB.ExtendedFields.s_feature_ro_compat & ~(SuperblockFieldsConstants.EXT3_FEATURE_RO_COMPAT_SUPP)) != 0;
				isExt4 &= (extSB.ExtendedFields.s_feature_incompat & ~(SuperblockFieldsConstants.EXT3_FEATURE_INCOMPAT_SUPP)) != 0;
				if (isExt4)
				{
					__EXTType = ExtType.Ext4;
					return;
				}

				bool isExt3 = (extSB.ExtendedFields.s_feature_compat & SuperblockFieldsConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL) == SuperblockFieldsConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL;
				isExt3 &= (extSB.ExtendedFields.s_feature_ro_compat & ~(SuperblockFieldsConstants.EXT3_FEATURE_RO_COMPAT_SUPP)) == 0;
				isExt3 &= (extSB.ExtendedFields.s_feature_incompat & ~(SuperblockFieldsConstants.EXT3_FEATURE_INCOMPAT_SUPP)) == 0;
				if (isExt3)
				{
					__EXTType = ExtType.Ext3;
					return;
				}

				__EXTType = ExtType.Ext2;
			}
		}
	}
}
