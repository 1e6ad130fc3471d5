/*
 * ATADevice subclass whose constructor only forwards channel and location to the base.
 */
namespace ATADevices
{
  public class ATAUnknownDevice: ATADevice
  {
    public ATAUnknownDevice(ATAChannel AChannel, ATADeviceLocation ALocation):base(AChannel, ALocation)
    {
    }
  }
}
