/*
 * Byte codes for the primary (0) and secondary (1) controller slots.
 */
namespace ATADevices
{
    public enum ATAControllerSLOT : byte
    {
        ATA_PRIMARY_CONTROLLER_SLOT = 0,
        ATA_SECONDARY_CONTROLLER_SLOT = 1
    }
}
