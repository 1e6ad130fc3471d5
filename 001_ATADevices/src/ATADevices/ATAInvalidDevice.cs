/*
 * Adds nothing to ATADevice; only forwards channel and location to the base constructor.
 */
namespace ATADevices
{
    public class ATAInvalidDevice : ATADevice
    {
        public ATAInvalidDevice(ATAChannel AChannel, ATADeviceLocation ALocation)
            : base(AChannel, ALocation)
        {
            
        }
    }
}
