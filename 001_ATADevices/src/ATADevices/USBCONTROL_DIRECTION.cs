namespace ATADevices
{
    /// <summary>
    /// bmRequestType direction bit of a USB control request.
    /// </summary>
    public static class USBCONTROL_DIRECTION
    {
        /// <summary>
        /// Bit 7 of bmRequestType: 0 is host-to-device, and 0x80 is device-to-host.
        /// </summary>
        public const byte OUT = 0x00;
        public const byte IN = 0x80;
    }
}
