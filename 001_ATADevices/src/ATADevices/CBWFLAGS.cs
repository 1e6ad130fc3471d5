namespace ATADevices
{
    /// <summary>
    /// Flags of a Bulk-Only Transport command block wrapper: the data stage direction.
    /// </summary>
    public enum CBWFLAGS : byte
    {
        OUT = 0x00,
        /// <summary>
        /// Bit 7 set means the device sends data to the host.
        /// </summary>
        IN = 0x80
    }
}
