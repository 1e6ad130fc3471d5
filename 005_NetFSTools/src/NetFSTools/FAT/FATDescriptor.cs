/*
 * Identifies a FAT directory entry by its parent directory's cluster, the entry's offset there and
 * its own first cluster, and carries its file name info; Equals compares only the three numbers.
 * FATFileSystem treats a parent cluster of uint.MaxValue as the root.
 */
namespace NetFSTools.FAT
{
    public struct FATDescriptor
    {      
        public uint ParentDirectoryClusterNumber;
        public uint DirectoryEntryOffset;

        public uint ClusterNumber;

        public FATFileNameInfo FileNameInfo;

        public override bool Equals(object obj)
        {
            if (!(obj is FATDescriptor))
                return false;

            if (
                (((FATDescriptor)obj).ClusterNumber == this.ClusterNumber) && 
                (((FATDescriptor)obj).DirectoryEntryOffset == this.DirectoryEntryOffset) &&
                (((FATDescriptor)obj).ParentDirectoryClusterNumber == this.ParentDirectoryClusterNumber)
               )
                    return true;

            return false;
        }
    }
}
