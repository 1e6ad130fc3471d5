/*
 * Lists the kinds of partition that can be reported. UNKPartition is 0, the default value.
 */
namespace NetFSTools
{
    public enum EPartitionType
    {
        UNKPartition,
        FAT12Partition,
        FAT16Partition,
        FAT32Partition,
        NTFSPartition,
        Ext2Partition,
        Ext3Partition,
        Ext4Partition,
        HFSPartition,
        HFSPlusPartition,
        HFSXPartition,
        exFATPartition,
        ExtendedPartition
    }
}
