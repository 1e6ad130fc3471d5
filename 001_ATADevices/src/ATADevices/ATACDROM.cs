using OSServices;

namespace ATADevices
{
	/// <summary>
	/// Represents ATAPI CD/DVD-ROM device
	/// </summary>
	public class ATACDROM:ATADevice
	{
		/// <summary>
		/// Initialize ATAPI device instance
		/// </summary>
		public ATACDROM(ATAChannel AChannel, ATADeviceLocation ALocation)
			:base(AChannel, ALocation)
		{
			
		}
	}
}
