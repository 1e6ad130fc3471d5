/*
 * Exception whose message combines the given text, the device's DeviceNumber and the error code.
 */
using System;
using Logger;

namespace ATADevices
{
	public class USBExpressException:Exception
	{
		public USBExpressException(string message, USBExpressDevice Device, uint Code)
			:base(String.Format("GPIO device error: {0} device {1} error code: {2}", message, Device.DeviceNumber, Code))
		{
		}
	}

	
}
