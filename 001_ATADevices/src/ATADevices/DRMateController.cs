/*
 * ATA controller built from a DriveMate, taking its description and friendly name from the
 * DriveMate's device interface info and keeping it for callers.
 */
namespace ATADevices
{
  public class DRMateController : ATAController
  {
    private DriveMate __DriveMate;

    public DRMateController(DriveMate ADriveMate) : base(ADriveMate.DeviceInterfaceInfo.DevInfo.Description, ADriveMate.DeviceInterfaceInfo.DevInfo.FriendlyName)
    {
      __DriveMate = ADriveMate;
    }

    public DriveMate DriveMate
    {
      get { return __DriveMate; }
    }
  }
}
