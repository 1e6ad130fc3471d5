namespace ATADevices
{
    /// <summary>
    /// Standard USB requests.
    /// </summary>
    public enum USBCONTROL_REQUEST : byte
    {
        /// <summary>
        /// The standard bRequest code for reading a descriptor.
        /// </summary>
        GET_DESCRIPTOR = 0x06
    }
}
