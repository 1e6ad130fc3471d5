using System;

namespace NetFSTools
{
    /// <summary>
    /// File attribute flags of a $FILE_NAME attribute, as stored on disk. DIRECTORY is the 0x10000000 bit
    /// ("duplicate file name index present") that marks directories.
    /// </summary>
    [Flags]
    public enum FILE_ATTR_FLAGS : uint
    {
        /// <summary>
        /// The values combine, so a read-only directory has both FILE_ATTR_READONLY and
        /// FILE_ATTR_DIRECTORY set.
        /// </summary>
        FILE_ATTR_READONLY = 0x00000001,
        FILE_ATTR_HIDDEN = 0x00000002,
        FILE_ATTR_SYSTEM = 0x00000004,
        FILE_ATTR_ARCHIVE = 0x00000020,
        FILE_ATTR_TEMPORARY = 0x00000100,
        FILE_ATTR_DIRECTORY = 0x10000000
    }
}
