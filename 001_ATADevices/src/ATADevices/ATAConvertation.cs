namespace ATADevices
{
    /// <summary>
    /// Sizes of ATA data blocks.
    /// </summary>
    public static class ATAConvertation
    {
        /// <summary>
        /// Both constants equal 512; callers may use either name.
        /// </summary>
        public const int sATAData512Size = 512;
        public const int sATADataSectorSize = 512;
    }
}
