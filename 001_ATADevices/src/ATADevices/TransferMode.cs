namespace ATADevices
{
    /// <summary>
    /// PIO flow control transfer modes (SET FEATURES "set transfer mode" codes 08h+n).
    /// </summary>
    public enum TransferMode : byte
    {
        tmPIO3 = 0x0B,
        tmPIO4 = 0x0C
    }
}
