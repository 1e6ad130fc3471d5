namespace ATADevices
{
    /// <summary>
    /// SET FEATURES subcommands.
    /// </summary>
    public enum LbaRegs5
    {
        Features = 0x03
    }
}
