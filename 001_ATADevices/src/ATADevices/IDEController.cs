/*
 * ATAController for a SetupAPI device: passes the device's description and friendly name to the
 * base and keeps the DevInfo, which HDCRecognizer uses for parent lookup and I/O resources.
 */
using OSServices.SetupAPI;
using OSServices;
using Logger;

namespace ATADevices
{
	public class IDEController : ATAController
    {
		#region ---- Внутреннее состояине контроллера ----

		DevInfo __DevInfo;

		#endregion

		#region ---- Констуркторы ----

		public IDEController(DevInfo ADevInfo): base(ADevInfo.Description, ADevInfo.FriendlyName)
		{
			__DevInfo=ADevInfo;
		}

		#endregion

		#region ---- Открытые интерфейсы ----

		public DevInfo DevInfo
		{
			get { return __DevInfo; }
		}


		#endregion
	}
}
