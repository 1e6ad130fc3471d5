namespace ATADevices
{
    /// <summary>
    /// bmRequestType recipient bits of a USB control request (ORed with the type and direction bits).
    /// </summary>
    public static class USBCONTROL_RECIPIENT
    {
        /// <summary>
        /// Low bits of bmRequestType, combined by OR with the type and direction bits.
        /// </summary>
        public const byte DEVICE = 0x00;
        public const byte INTERFACE = 0x01;
    }
}
