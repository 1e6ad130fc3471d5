namespace ATADevices
{
    /// <summary>
    /// Feature register values of the DEVICE CONFIGURATION OVERLAY and SMART commands.
    /// </summary>
    public enum ATAFeatures : byte
    {
        /// <summary>
        /// These values go into ir1 as the feature byte of the command.
        /// </summary>
        atafDeviceConfigurationRestore = 0xC0,
        atafDeviceConfigurationIdentify = 0xC2,
        atafDeviceConfigurationSet = 0xC3,
        atafSmartReadLog = 0xD5,
        atafSmartWriteLog = 0xD6
    }
}
