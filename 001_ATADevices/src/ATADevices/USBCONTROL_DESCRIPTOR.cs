namespace ATADevices
{
    /// <summary>
    /// USB descriptor types.
    /// </summary>
    public enum USBCONTROL_DESCRIPTOR : byte
    {
        /// <summary>
        /// The descriptor type goes in the high byte of wValue for GET_DESCRIPTOR.
        /// </summary>
        DEVICE = 0x01
    }
}
