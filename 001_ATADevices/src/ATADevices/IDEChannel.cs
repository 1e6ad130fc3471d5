/*
 * Drives an ATA channel through raw I/O ports by way of an IDEDriver. Register reads and writes go
 * to the base port plus the register's offset, except irAlt, which has its own alternate port.
 * Identify, status, command and verify calls hand the driver both ports, and command and verify
 * calls also pack SleepAfterCmd into a flags word. Reset pulses the soft-reset bit through the
 * alternate port. The direct sector methods move a buffer through the data register one 16-bit
 * word at a time.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using OSServices.SetupAPI;
using NetFSTools;

namespace ATADevices
{
    public class IDEChannel : ATAChannel
    {
        public IDEChannel(ATAController AController, UInt16 ABasePort, UInt16 AAltPort, DevInfo ADevInfo, IDEDriver ADriver)
            : base(AController)
        {
            __BasePort = ABasePort;
            __AltPort = AAltPort;
            __DevInfo = ADevInfo;
            __Driver = ADriver;
        }

        private UInt16 __BasePort;
        private UInt16 __AltPort;
        private DevInfo __DevInfo;
        private IDEDriver __Driver;
        /// <summary>
        /// Zero means the command and verify calls send flags 0. Any other value is shifted left by
        /// 3 and OR-ed with bit 0; for example, 5 gives 1 | 40 = 41.
        /// </summary>
        private uint __SleepAfterCmd = 0;

        public UInt16 BasePort
        {
            get { return __BasePort; }
        }

        public UInt16 AltPort
        {
            get { return __AltPort; }
        }

        public DevInfo DevInfo
        {
            get { return __DevInfo; }
        }

        public IDEDriver Driver
        {
            get { return __Driver; }
        }

        public uint SleepAfterCmd
        {
            get { return __SleepAfterCmd; }
            set { __SleepAfterCmd = value; }
        }

        #region Channel implementation

        /// <summary>
        /// The channel always reports IDE, and the setter discards whatever is assigned.
        /// </summary>
        public override PortCommutation Port
        {
            get
            {
                return PortCommutation.IDE;
            }
            set
            {
            }
        }

        public override void WriteB(IDERegister reg, byte value)
        {
            // The register's enum value is added to the base port, and the sum is cast back to
            // UInt16. For example, base 0x1F0 with a register value of 7 gives 0x1F7. irAlt is not
            // an offset from the base, so it goes to the separate alternate port.
            if (reg != IDERegister.irAlt)
                __Driver.WritePortB((UInt16)(__BasePort + (UInt16)reg), value);
            else
                __Driver.WritePortB(__AltPort, value);
        }

        public override void WriteW(IDERegister reg, UInt16 value)
        {
            if (reg != IDERegister.irAlt)
                __Driver.WritePortW((UInt16)(__BasePort + (UInt16)reg), value);
            else
                __Driver.WritePortW(__AltPort, value);
        }

        public override byte ReadB(IDERegister reg)
        {
            if (reg != IDERegister.irAlt)
                return __Driver.ReadPortB((UInt16)(__BasePort + (UInt16)reg));
            else
                return __Driver.ReadPortB(__AltPort);
        }

        public override UInt16 ReadW(IDERegister reg, ATADeviceLocation location)
        {
            if (reg != IDERegister.irAlt)
                return __Driver.ReadPortW((UInt16)(__BasePort + (UInt16)reg));
            else
                return __Driver.ReadPortW(__AltPort);
        }

        public override ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location, ref ATADeviceInfo DeviceInfo)
        {
            return IdentifyDevice(Location, DEFAULT_IDENTIFY_TIMEOUT, ref DeviceInfo);
        }

        public override ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location, int timeout, ref ATADeviceInfo DeviceInfo)
        {
            NetFSTools.IdSector res;
            // DeviceInfo is built from the driver's IdSector whatever code comes back, so callers
            // must check the returned status before trusting the info.
            ATAIdentifyStatus code = Driver.IdentifyDevice(Location, __BasePort, __AltPort, out res);
            DeviceInfo = new ATADeviceInfo(res);
            return code;
        }

        public override ATAStatus ReadStatus(ATADeviceLocation location)
        {
            // If the device is not ready within the 20000 limit, the channel is reset and waited
            // on once more. The status is then read even if that second wait also timed out.
            if(WaitRDY(location, 20000) == ATAResult.ataRDYTimeout)
            {
                Reset();
                WaitRDY(location, 20000);
            }
            return (__Driver.ReadStatus((byte)location, __BasePort, __AltPort));
        }

        public override ATAStatus ReadStatusImmediate(ATADeviceLocation location)
        {
            // No ready wait and no reset recovery, unlike ReadStatus, so the result may show a
            // busy device.
            return (__Driver.ReadStatus((byte)location, __BasePort, __AltPort));
        }

        #endregion

        public override ATAResult ProcessATACommand(ATARegisters Regs, Segment Data, DataDirection Direction, uint RDYTimeout, uint TransferSize, ref uint TransferredBytes, bool udma = false)
        {
            // Same flag packing as the verify methods: bit 0 marks a post-command sleep, and its
            // length starts at bit 3.
            uint flags = 0;
            if (SleepAfterCmd != 0)
                flags = 1 | (SleepAfterCmd << 3);
            return Driver.ProcessATACommand(BasePort, AltPort, Regs, Data, Direction, RDYTimeout, flags, TransferSize, ref TransferredBytes);
        }

        #region Sector IO

        public ATAResult VerifySectorsLBA28(byte DeviceNo, uint TimeoutMs, uint Lba, int SectorsCount)
        {
            uint flags = 0;
            if (SleepAfterCmd != 0)
                flags = 1 | (SleepAfterCmd << 3);

            return Driver.VerifySectorsLBA28(BasePort, AltPort, DeviceNo, TimeoutMs, Lba, SectorsCount, flags);
        }

        public ATAResult VerifySectorsLBA48(byte DeviceNo, uint TimeoutMs, Int64 Lba, int SectorsCount)
        {
            uint flags = 0;
            if (SleepAfterCmd != 0)
                flags = 1 | (SleepAfterCmd << 3);
            return Driver.VerifySectorsLBA48(BasePort, AltPort, DeviceNo, TimeoutMs, Lba, SectorsCount, flags);
        }

        #endregion

        #region Monitoring and control of status

        public override void AbortCurrentOperation()
        {
            // The base class is notified first, then the driver. CancelAbortCurrentOperation keeps
            // the same order.
            base.AbortCurrentOperation();
            Driver.AbortCurrentOperation();
        }

        public override void CancelAbortCurrentOperation(ATADeviceLocation location)
        {
            base.CancelAbortCurrentOperation(location);
            Driver.CancelAbortCurrentOperation();
        }

        /// <summary>
        /// Immediately reads status WITHOUT waiting for busy to clear.
        /// </summary>
        public override ATAStatus GetStatusForMonitor(ATADeviceLocation Location)
        {
            return Driver.GetStatusForIDEMonitor(this.BasePort, this.AltPort);
        }

        #endregion
        #region Channel control

        /// <summary>
        /// Reset controller and force both drives to low level (PIO Mode 0)
        /// </summary>
        public void Reset()
        {
            // The sleeps hold SRST asserted and then give the devices time to come out of reset
            // before nIEN (0x02) is set.
            WriteB(IDERegister.irAlt, 0x04);    // SRST = 1
            System.Threading.Thread.Sleep(400);
            WriteB(IDERegister.irAlt, 0x00);    // SRST = 0, interrupts enabled
            System.Threading.Thread.Sleep(600);
            WriteB(IDERegister.irAlt, 0x02);    // interrupts disabled
        }

        public override void Reset(ATADeviceLocation location)
        {
            Reset();
            // 0xA0 and 0xB0 differ only in bit 4 (0x10), which selects the second device. Any
            // location other than dlMaster selects it.
            if (location == ATADeviceLocation.dlMaster)
                WriteB(IDERegister.ir6, (0xA0));
            else
                WriteB(IDERegister.ir6, (0xB0));
        }

        public override void InitChannel(ATADeviceLocation location)
        {
            if (location == ATADeviceLocation.dlMaster)
                WriteB(IDERegister.ir6, (0xA0));
            else
                WriteB(IDERegister.ir6, (0xB0));

            // Unlike Reset(location), this only reselects the device and masks interrupts, and
            // does not reset the channel.
            WriteB(IDERegister.irAlt, 0x02);    // interrupts disabled
        }
        #endregion

        #region FS Support

        public override uint ReadSectorDirect(Segment Sector)
        {
            // Reads Size / 2 words, so 512 bytes take 256 reads. Each word is stored low byte
            // first. An odd final byte is never filled, yet Size is still returned.
            for (int i = 0; i < (int)Sector.Size / 2; i++)
            {
                ushort w = ReadW(IDERegister.ir0, ATADeviceLocation.dlMaster);
                Marshal.WriteByte(Sector.Data, i*2, (byte)(w & 0xff));
                Marshal.WriteByte(Sector.Data, i*2 + 1, (byte)((w >> 8) & 0xff));
            }
            return Sector.Size;
        }

        public override uint WriteSectorDirect(Segment sector)
        {
            ushort w;
            for (int i = 0; i < (int)(sector.Size / 2); i++)
            {
                // Rebuilds each word low byte first, mirroring ReadSectorDirect, so a buffer read
                // and then written back goes out unchanged.
                w = Marshal.ReadByte(sector.Data, i * 2);
                w += (ushort)(Marshal.ReadByte(sector.Data, i * 2 + 1) << 8);
                WriteW(IDERegister.ir0, w);
            }

            return sector.Size;
        }

        #endregion
    }
}
