using System;

namespace NetFSTools
{
    /// <summary>
    /// File attribute flags of a $FILE_NAME attribute, in the byte-swapped form NTFSFileNameAttr.FileAttrFlags
    /// produces (raw 0x00000001 read-only becomes 0x01000000). DIRECTORY is the raw 0x10000000 bit
    /// ("duplicate file name index present") that marks directories.
    /// </summary>
    [Flags]
    public enum FILE_ATTR_FLAGS : uint
    {
        FILE_ATTR_READONLY = 0x01000000,
        FILE_ATTR_HIDDEN = 0x02000000,
        FILE_ATTR_SYSTEM = 0x04000000,
        FILE_ATTR_ARCHIVE = 0x20000000,
        FILE_ATTR_TEMPORARY = 0x00010000,
        FILE_ATTR_DIRECTORY = 0x00000010
    }
}
