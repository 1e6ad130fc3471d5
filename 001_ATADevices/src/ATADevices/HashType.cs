namespace ATADevices
{
    /// <summary>
    /// The checksum a disk-to-disk copy calculates over the data it reads.
    /// </summary>
    public enum HashType
    {
        /// <summary>
        /// NONE means no checksum is calculated during the copy.
        /// </summary>
        NONE,
        MD5,
        SHA1
    }
}
