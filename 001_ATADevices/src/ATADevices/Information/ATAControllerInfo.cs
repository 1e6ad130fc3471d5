/*
 * Holds a controller's description, friendly name and channel-info array, all set only by the
 * three-argument constructor. The parameterless constructor leaves all three null. Channels
 * returns the array that was passed in, so any change through it is shared with the creator.
 */
namespace ATADevices.Information
{
	public class ATAControllerInfo
	{
		#region ---- Внутреннее состояние сервиса обнаружения устройств ----

		ATAChannelInfo[] __Channels;
		string __Description;
		string __FriendlyName;

		#endregion

		public ATAControllerInfo()
		{}

		public ATAControllerInfo(string Description, string FriendlyName, ATAChannelInfo[] Channels)
		{
			__Description = Description;
			__FriendlyName = FriendlyName;
			__Channels = Channels;
		}

		#region ---- Открытые интерфейсы ----

		public ATAChannelInfo[] Channels
		{
			get { return __Channels; }
		}

		public string Description
		{
			get { return __Description; }
		}

		public string FriendlyName
		{
			get { return __FriendlyName; }
		}


		#endregion

	}
}
