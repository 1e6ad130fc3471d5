/*
 * Ties one device location to an ATA channel and passes abort, status, reset and ready-wait calls
 * on to that channel along with the stored location, so subclasses only add their own behaviour.
 */
namespace ATADevices
{
    public abstract class ATADevice
    {
        /// <summary>
        /// Both fields are set once in the constructor and are read-only, so a device always
        /// addresses the same channel and location.
        /// </summary>
        private readonly ATAChannel __Channel;
        private readonly ATADeviceLocation __Location;

        public ATADevice(ATAChannel AChannel, ATADeviceLocation ALocation)
        {
            this.__Channel = AChannel;
            this.__Location = ALocation;
        }

        /// <summary>
        /// Unlike every other forwarded call here, this passes no location to the channel.
        /// </summary>
        public void AbortCurrentOperation()
        {
            this.__Channel.AbortCurrentOperation();
        }

        public void CancelAbortCurrentOperation()
        {
            this.__Channel.CancelAbortCurrentOperation(this.Location);
        }

        public ATAStatus ReadStatus()
        {
            return this.__Channel.ReadStatus(this.__Location);
        }

        public ATAStatus ReadStatusImmediate()
        {
            return this.__Channel.ReadStatusImmediate(this.__Location);
        }

        public void Reset()
        {
            this.Channel.Reset(this.Location);
        }

        public ATAResult WaitRDY(uint millis)
        {
            return this.__Channel.WaitRDY(this.__Location, millis);
        }

        public ATAChannel Channel
        {
            get
            {
                return this.__Channel;
            }
        }

        public ATADeviceLocation Location
        {
            get
            {
                return this.__Location;
            }
        }
    }
}
