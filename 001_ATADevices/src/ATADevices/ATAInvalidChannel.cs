using Common;

namespace ATADevices
{
    public class ATAInvalidChannel : ATAChannel
    {
        public ATAInvalidChannel(ATAController AController)
            :
            base(AController)
        {
        }

        #region ATAChannel Members

        /// <summary>
        /// The setter ignores the value, so Port reads None whatever is assigned.
        /// </summary>
        public override PortCommutation Port
        {
            get { return PortCommutation.None; }
            set { return; }
        }

        public override void WriteB(IDERegister reg, byte value)
        {
            return;
        }

        public override void WriteW(IDERegister reg, ushort value)
        {
            return;
        }

        public override byte ReadB(IDERegister reg)
        {
            return 0;
        }

        public override ushort ReadW(IDERegister reg, ATADeviceLocation location)
        {
            return 0;
        }

        public override ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location, int timeout, ref NetFSTools.ATADeviceInfo DeviceInfo)
        {
            return ATAIdentifyStatus.idsNotDetected;
        }

        /// <summary>
        /// An all-false ATAStatus matches the all-zero pattern that ATAStatus.IsValid rejects, so
        /// this status is invalid, suspicious and never ready.
        /// </summary>
        public override ATAStatus ReadStatus(ATADeviceLocation location)
        {
            return new ATAStatus();
        }

        public override ATAStatus ReadStatusImmediate(ATADeviceLocation location)
        {
            return new ATAStatus();
        }

        public override ATAResult ProcessATACommand(ATARegisters Regs, Segment Data, DataDirection Direction, uint RDYTimeout, uint TransferSize, ref uint TransferredBytes, bool udma = false)
        {
            // Reports failure without touching Data or TransferredBytes.
            return ATAResult.ataERR;
        }

        public override void Reset(ATADeviceLocation location)
        {
        }

        public override ATAStatus GetStatusForMonitor(ATADeviceLocation Location)
        {
            return new ATAStatus();
        }

        public override uint ReadSectorDirect(Segment Sector)
        {
            return 0;
        }

        public override uint WriteSectorDirect(Segment sector)
        {
            return 0;
        }



        #endregion
    }
}
