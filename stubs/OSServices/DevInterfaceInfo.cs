// Stand-in for the Windows device setup API: one interface of a device and the path that opens it.
namespace OSServices.SetupAPI
{
    public class DevInterfaceInfo
    {
        public DevInterfaceInfo(DevInfo DevInfo, string DevicePath)
        {
            this.DevInfo = DevInfo;
            this.DevicePath = DevicePath;
        }

        public DevInfo DevInfo { get; private set; }
        public string DevicePath { get; private set; }
    }
}
