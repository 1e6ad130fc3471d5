namespace ATADevices
{
    /// <summary>
    /// bmRequestType type bits of a USB control request.
    /// </summary>
    public static class USBCONTROL_TYPE
    {
        /// <summary>
        /// Bits 5-6 of bmRequestType. CLASS | IN | INTERFACE gives 0x20 | 0x80 | 0x01 = 0xA1.
        /// </summary>
        public const byte STANDARD = 0x00;
        public const byte CLASS = 0x20;
        public const byte VENDOR = 0x40;
    }
}
