using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// A directory as a user sees it: the names of its files, without the NTFS system files (MFT records below 24,
    /// which NTFSSystemDirectory lists) and without the root's "." entry.
    /// </summary>
    public class NTFSDirectory : NTFSBaseDirectory
    {
        /// <summary>
        /// Records 0 to 23 belong to NTFS system files; the root is record 5 and lists itself, so
        /// this also drops its "." entry.
        /// </summary>
        private const ulong FIRST_USER_MFT_REF = 24;

        public NTFSDirectory(uint IndexBlockSize, uint SectorSize)
            : base(IndexBlockSize, SectorSize)
        {
        }

        public override IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
        {
            foreach (NTFSFileNameAttr name in EnumDirContents(FileSystem.Space))
                if (name.MFTRef >= FIRST_USER_MFT_REF)
                    yield return name;
        }
    }
}
