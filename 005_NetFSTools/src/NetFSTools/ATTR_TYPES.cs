/*
 * Lists the NTFS attribute type codes as stored in an attribute record's type field.
 */
namespace NetFSTools
{
    /// <summary>
    /// NTFS attribute types.
    /// </summary>
    public enum ATTR_TYPES : int
    {
        AT_UNUSED = 0,
        AT_STANDARD_INFORMATION = 0x10,
        AT_ATTRIBUTE_LIST = 0x20,
        AT_FILE_NAME = 0x30,
        AT_OBJECT_ID = 0x40,
        AT_SECURITY_DESCRIPTOR = 0x50,
        AT_VOLUME_NAME = 0x60,
        AT_VOLUME_INFORMATION = 0x70,
        AT_DATA = 0x80,
        AT_INDEX_ROOT = 0x90,
        AT_INDEX_ALLOCATION = 0xA0,
        AT_BITMAP = 0xB0,
        AT_REPARSE_POINT = 0xC0,
        AT_EA_INFORMATION = 0xD0,
        AT_EA = 0xE0,
        AT_PROPERTY_SET = 0xF0,
        AT_LOGGED_UTILITY_STREAM = 0x100,
        AT_FIRST_USER_DEFINED_ATTRIBUTE = 0x1000,
        /// <summary>
        /// AT_END is -1, all bits set, and marks the end of a record's attributes.
        /// </summary>
        AT_END = -1
    }
}
