namespace ATADevices
{
    /// <summary>
    /// Advanced PIO modes a drive supports (IDENTIFY word 64).
    /// </summary>
    public enum MaxPIOCapability : byte
    {
        PIO_NONE = 0,
        PIO_3 = 1,
        PIO_4 = 2
    }
}
