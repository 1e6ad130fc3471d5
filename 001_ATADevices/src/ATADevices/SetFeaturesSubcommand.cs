namespace ATADevices
{
    /// <summary>
    /// SET FEATURES subcommands.
    /// </summary>
    public enum SetFeaturesSubcommand
    {
        /// <summary>
        /// SET FEATURES subcommand 03h, which sets the transfer mode.
        /// </summary>
        SetTransferMode = 0x03
    }
}
