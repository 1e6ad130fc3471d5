using OSServices;
using ATADevices;

namespace ATADevices.Information
{
	/// <summary>
	/// Channel description
	/// </summary>
	public sealed class ATAChannelInfo
	{
		public ATAChannelInfo()
		{}

		public ATAChannelInfo(byte ChannelIndex, PortCommutation Port, ATADeviceInfo[] Devices)
		{
			__ChannelIndex = ChannelIndex;
			__Port = Port;
			// The array is kept as passed, so later changes by the caller show through Devices.
			__Devices = Devices;
		}

		private ATADeviceInfo[] __Devices;
		/// <summary>
		/// Channels devices collection
		/// </summary>
		public ATADeviceInfo[] Devices
		{
			get 
			{
				return __Devices;
			}
		}

		private byte __ChannelIndex;
		/// <summary>
		/// Channel index
		/// </summary>
		public byte ChannelIndex
		{
			get 
			{
				return __ChannelIndex;
			}
		}

		private PortCommutation __Port;
		/// <summary>
		/// Channel port
		/// </summary>
		public PortCommutation Port
		{
			get
			{
				return __Port;
			}
		}
	}
}
