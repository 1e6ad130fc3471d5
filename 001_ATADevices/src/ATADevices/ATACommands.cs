/*
 * Names the ATA command opcodes as byte values. The enum's underlying byte type lets a member be
 * cast straight into a command register, as the DMA transfers do when they load ir7.
 */
namespace ATADevices
{
    /// <summary>
    /// ATA command opcodes.
    /// </summary>
    public enum ATACommands : byte
    {
        atacReadLBA28 = 0x20,
        atacReadLongLBA28 = 0x22,
        atacReadLBA48 = 0x24,
        atacReadLogGPL = 0x2F,
        atacWriteLBA28 = 0x30,
        atacWriteLBA48 = 0x34,
        atacReadVerifyLBA28 = 0x40,
        atacReadVerifyLBA48 = 0x42,
        atacSmart = 0xB0,
        atacDeviceConfigurationOverlay = 0xB1,
        atacReadDMALBA28 = 0xC8,
        atacWriteDMALBA28 = 0xCA,
        /// <summary>
        /// The 48-bit DMA opcodes are listed out of numeric order. Only the assigned values matter,
        /// not the order of the members.
        /// </summary>
        atacReadDMALBA48 = 0x25,
        atacWriteDMALBA48 = 0x35,
        atacSetFeatures = 0xEF,
        atacSecurityLock = 0xF1,
        atacSecurityUnlock = 0xF2,
        atacSecurityErasePrepare = 0xF3,
        atacSecurityEraseUnit = 0xF4,
        atacSecurityDisablePassword = 0xF6,
        atacReadNativeMaxAddress = 0xF8,
        atacSetMaxAddress = 0xF9
    }
}
