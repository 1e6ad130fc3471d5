using System;

namespace NetFSTools
{
    /// <summary>
    /// NTFS attribute flags (the 16-bit field at offset 12 of an attribute record).
    /// </summary>
    [Flags]
    public enum ATTR_FLAGS : int
    {
        ATTR_IS_COMPRESSED = 0x0001,
        /// <summary>
        /// The mask spans the whole low byte, ATTR_IS_COMPRESSED included.
        /// </summary>
        ATTR_COMPRESSION_MASK = 0x00FF,
        ATTR_IS_ENCRYPTED = 0x4000,
        ATTR_IS_SPARSE = 0x8000
    }
}
