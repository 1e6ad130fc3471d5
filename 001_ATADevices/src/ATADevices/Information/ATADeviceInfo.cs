/*
 * Holds a device location fixed at construction. The parameterless constructor leaves Location at
 * the enum's default value, and nothing in the type can change it afterwards.
 */
using OSServices;
using ATADevices.Ethernet;

namespace ATADevices.Information
{
    public sealed class ATADeviceInfo
    {
        #region ---- Внутреннее состояние сервиса обнаружения устройств ----

        ATADeviceLocation __Location;

        #endregion

        public ATADeviceInfo()
        {}

        public ATADeviceInfo(ATADeviceLocation Location)
        {
            __Location = Location;
        }

        #region ---- Открытые интерфейсы ----

        public ATADeviceLocation Location
        {
            get { return __Location; }
        }

        #endregion
    }
}
