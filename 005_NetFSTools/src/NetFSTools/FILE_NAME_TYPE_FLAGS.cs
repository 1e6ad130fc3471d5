using System;

namespace NetFSTools
{
    /// <summary>
    /// The name space of a $FILE_NAME attribute.
    /// </summary>
    [Flags]
    public enum FILE_NAME_TYPE_FLAGS : byte
    {
        /// <summary>
        /// POSIX is zero, so HasFlag(FILE_NAME_POSIX) is always true. Test it by equality instead.
        /// </summary>
        FILE_NAME_POSIX = 0,
        FILE_NAME_WIN32 = 1,
        FILE_NAME_DOS = 2
    }
}
