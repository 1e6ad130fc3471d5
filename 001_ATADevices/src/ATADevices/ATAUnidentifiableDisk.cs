/*
 * Subclass of ATAUnknownDevice that only forwards channel and location upward.
 */
namespace ATADevices
{
  public class ATAUnidentifiableDisk : ATAUnknownDevice
  {
        public ATAUnidentifiableDisk(ATAChannel AChannel, ATADeviceLocation ALocation)
      : base(AChannel, ALocation)
    {
    }
  }
}
