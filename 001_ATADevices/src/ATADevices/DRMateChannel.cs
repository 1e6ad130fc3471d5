/*
 * Drives an ATA device behind a USB mass-storage bridge. Every operation builds a 16-byte command
 * block and sends it through the bridge's `BotCommand`. Register reads and writes, sector and
 * firmware transfers, pin access, IDENTIFY, and generic taskfile commands all follow this pattern,
 * with a direction flag, a LUN or device location, and two timeouts. Status reads update a pair of
 * "real" register copies and a pair of latched "monitor" copies. `GetStatusForMonitor` consumes
 * the monitor copies, and a performance-counter timestamp decides whether it may issue a fresh
 * read instead. Reset runs in a fixed order: abort, synchronized bridge reset and soft reset, then
 * channel re-initialisation.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools;
using Logger;

namespace ATADevices
{
    public class DRMateChannel : ATAChannel
    {
        /// <summary>
        /// Bridge command flag bits, one bit each so they can be OR-combined; of these, only
        /// `ATACB_IdentifyPacketDevice` is passed anywhere here, as the flags argument of the first
        /// `ReadFirmware`.
        /// </summary>
        private const byte ATACB_TaskFileRead = 0x01;
        private const byte ATACB_DeviceSelectionOverride = 0x02;
        private const byte ATACB_PollAltStatOverride = 0x04;
        private const byte ATACB_PErrorOverride = 0x08;
        private const byte ATACB_DErrorOverride = 0x10;
        private const byte ATACB_DEVOverride = 0x20;
        private const byte ATACB_UDMACommand = 0x40;
        private const byte ATACB_IdentifyPacketDevice = 0x80;

        /// <summary>
        /// Milliseconds a cached status stays fresh for `GetStatusForMonitor`; past this, it asks
        /// the device again if the bridge is idle.
        /// </summary>
        private const int MONITOR_REREAD_INTERVAL = 500;

        /// <summary>
        /// Port that `InitChannel` pushes to the GPIO selector; changed only through the `Port`
        /// setter.
        /// </summary>
        private PortCommutation __Port;
        private MSCBridge      __MSCBOTDevice;

        /// <summary>
        /// Latched copies for the monitor: error bits are OR-accumulated across reads and a busy
        /// bit can be held, until `GetStatusForMonitor` consumes them and reloads them from the
        /// real copies.
        /// </summary>
        private byte __RegMonitorError;
        private byte __RegMonitorStatus;

        /// <summary>
        /// Raw status/error from the most recent successful status read, zeroed when a read fails.
        /// </summary>
        private byte __RegRealError;
        private byte __RegRealStatus;

        /// <summary>
        /// Performance-counter value of the last status read; zero means no read yet, which forces
        /// a fresh read in `GetStatusForMonitor`.
        /// </summary>
        private long __LastATAStatusRetrieved;
        /// <summary>
        /// Milliseconds passed as the first timeout argument of almost every `BotCommand` here;
        /// `WriteFirmware` uses a fixed 20000 instead.
        /// </summary>
        private uint __WriteCommandTimeout = 10000;

        /// <summary>
        /// Set from the bridge's `EPStalled` event and only cleared by `ClearStallFlag`, so callers
        /// can poll whether a stall happened since their last clear.
        /// </summary>
        private bool __IsStalled;

        /// <summary>
        /// Native abort hooks, paired with the base-class abort logic in `AbortCurrentOperation`
        /// and `CancelAbortCurrentOperation`.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void AffAbortCurrentOperation();
        [DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void AffCancelAbortCurrentOperation();

        public DRMateChannel(DRMateController DMController, int BrigeIndex, PortCommutation Port)
            : base(DMController)
        {
            // The index selects one bridge from the controller's list; out-of-range values fail
            // here rather than at first use.
            if ((BrigeIndex >= DMController.DriveMate.Briges.Count) ||
                (BrigeIndex < 0))
                throw new Exception("Invalid brige index");

            __Port          = Port;
            __MSCBOTDevice  = DMController.DriveMate.Briges[BrigeIndex];
            // Subscribing ties this channel to bridge resets and endpoint stalls; the reset
            // handler filters by channel because the event carries the target channel.
            __MSCBOTDevice.AfterMSCReset += __MSCBOTDevice_AfterMSCReset;
            __MSCBOTDevice.EPStalled     += __MSCBOTDevice_EPStalled;
        }

        void __MSCBOTDevice_EPStalled(object sender, EventArgs e)
        {
            __IsStalled = true;
        }

        public override DriveMateGPIO DeviceGPIO
        {
            get { return DriveMate.DefaultGPIO; }
        }

        internal override ISCSI SCSI
        {
            get { return __MSCBOTDevice.SCSI; }
        }

        public void ResetLunInfo()
        {
            // Marks both master and slave LUNs of the secondary slot as empty, so the bridge stops
            // treating either as a configured disk until `ConfigureBridge` runs again.
            __MSCBOTDevice.UpdateLunInfo((byte) ATAControllerSLOT.ATA_SECONDARY_CONTROLLER_SLOT, 
                (byte) ATADeviceLocation.dlMaster, LUNData.NoDevice(ATADeviceLocation.dlMaster));
            __MSCBOTDevice.UpdateLunInfo((byte)ATAControllerSLOT.ATA_SECONDARY_CONTROLLER_SLOT,
                (byte)ATADeviceLocation.dlSlave, LUNData.NoDevice(ATADeviceLocation.dlSlave));
        }

        void __MSCBOTDevice_AfterMSCReset(MSCBOTDevice sender, ATAChannel channel, object param)
        {
            // Ignores resets aimed at other channels. For this channel, an IDE-port reset also
            // toggles the bridge port, and re-initialisation happens only when the event parameter
            // carries a device location.
            if (channel == this)
            {
                if(Port == PortCommutation.IDE)
                    ResetSATABridge();
                if (param is ATADeviceLocation)
                    InitChannel((ATADeviceLocation)param);
            }
        }

        public void ResetSATABridge()
        {
            // Order matters: switching to IDE and then back to SATA leaves the selector on SATA.
            // `InitChannel` afterwards reselects whatever `Port` holds.
            DriveMate.DefaultGPIO.SelectedPort = PortCommutation.IDE;
            DriveMate.DefaultGPIO.SelectedPort = PortCommutation.SATA;
        }

        public DriveMate DriveMate
        {
            get { return ((DRMateController) Controller).DriveMate; }
        }

        public override PortCommutation Port
        {
            get
            {
                return __Port;
            }

            set
            {
                __Port = value;
            }
        }

        public uint WriteCommandTimeout
        {
            get { return __WriteCommandTimeout; }
            set { __WriteCommandTimeout = value; }
        }

        public MSCBridge MSCBOTDevice
        {
            get { return __MSCBOTDevice; }
        }

        public override void   WriteB           (IDERegister reg,
                                                 Byte value)
        {
            // Byte writes go through the per-register path, which rejects register 0; 16-bit
            // data-register traffic uses `WriteW`.
            WriteAT2LPRegister(reg, value);
        }

        public override void   WriteW           (IDERegister reg,
                                                 UInt16 value)
        {
            // Only the data register can take a word write.
            if (reg != IDERegister.ir0)
                throw new Exception("Cannot write word to register > 0");

            Segment Seg1 = new Segment(2);
            // Packed little-endian: 0x1234 is sent as 0x34 then 0x12.
            Marshal.WriteByte(Seg1.Data, 0, (Byte) (value & 0xFF));
            Marshal.WriteByte(Seg1.Data, 1, (Byte) ((value >> 8) & 0xFF));

            // Send commnad..
            Byte[]   Command = new byte[16];
            Command[0]  = 0x24;
            Command[1]  = 0x24;                 // ATA Bridge command
            Command[2]  = 0x16;                 // Direct access to taskfile::Command register
            Command[3]  = 0x40;                 // Select command register
            Command[4]  = 0x00;
            Command[5]  = 0x00;
            Command[6]  = 0x00;
            Command[7]  = 0x00;
            Command[8]  = 0x00;
            Command[9]  = 0x00;
            Command[10] = 0x00;
            Command[11] = 0x00;
            Command[12] = 0x00;
            Command[13] = 0x00;
            Command[14] = 0x00;
            Command[15] = 0x00;

            // Failures are swallowed; the caller gets no indication that the word was not written.
            try
            {
                UInt32 TBytes = 0;
                MSCBOTDevice.BotCommand(this,
                                        Command, 
                                        (byte)CBWFLAGS.OUT,
                                        0,
                                        2,
                                        WriteCommandTimeout,
                                        2000,
                                        Seg1,
                                        ref TBytes);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Sends the whole segment (`data.Size` bytes) as a data-out phase with a 40 s second
        /// timeout; returns the transferred count reported by `BotCommand`, or 0 if it throws.
        /// </summary>
        private UInt32 WriteDataDirect(Segment data)
        {
            // Send commnad..
            Byte[] Command = new byte[16];
            Command[0]  = 0x24;
            Command[1]  = 0x24;                 // ATA Bridge command
            Command[2]  = 0x16;                 // Direct access to taskfile::Command register
            Command[3]  = 0x40;                 // Select command register
            Command[4]  = 0x00;
            Command[5]  = 0x00;
            Command[6]  = 0x00;
            Command[7]  = 0x00;
            Command[8]  = 0x00;
            Command[9]  = 0x00;
            Command[10] = 0x00;
            Command[11] = 0x00;
            Command[12] = 0x00;
            Command[13] = 0x00;
            Command[14] = 0x00;
            Command[15] = 0x00;

            try
            {
                UInt32 TBytes = 0;
                MSCBOTDevice.BotCommand(this, 
                                        Command, 
                                        (byte)CBWFLAGS.OUT, 
                                        0,
	                                    data.Size,
                                        WriteCommandTimeout,
                                        40000,
                                        data,
                                        ref TBytes); 
                return TBytes;
            }
            catch (Exception)
            { return 0; }
        }

        /// <summary>
        /// Same command block and timeouts as `WriteDataDirect`, exposed as the override; a return
        /// of 0 covers both nothing transferred and an exception.
        /// </summary>
        public override uint WriteSectorDirect(Segment sector)
        {
            byte[] WriteCommand = new byte[16];

            WriteCommand[0] = 0x24; WriteCommand[1] = 0x24;

            WriteCommand[2] = 0x16;                 // Direct access to taskfile::Command register

            WriteCommand[3] = 0x40;                 // Select command register

            WriteCommand[4] = 0x00;
            WriteCommand[5] = 0x00;
            WriteCommand[6] = 0x00;
            WriteCommand[7] = 0x00;
            WriteCommand[8] = 0x00;
            WriteCommand[9] = 0x00;
            WriteCommand[10] = 0x00;
            WriteCommand[11] = 0x00;
            WriteCommand[12] = 0x00;
            WriteCommand[13] = 0x00;
            WriteCommand[14] = 0x00;
            WriteCommand[15] = 0x00;

            try
            {
                UInt32 TBytes = 0;
                MSCBOTDevice.BotCommand(this,
                                        WriteCommand,
                                        (byte)CBWFLAGS.OUT,
                                        0,
                                        sector.Size,
                                        WriteCommandTimeout,
                                        40000,
                                        sector,
                                        ref TBytes);
                return TBytes;
            }
            catch (Exception)
            { return 0; }
        }

        /// <summary>
        /// Reads firmware starting at a 16-bit address carried big-endian in bytes 1–2. For
        /// example, 0x1A2B gives CMD[1]=0x1A and CMD[2]=0x2B; address bits above 16 are dropped.
        /// </summary>
        public uint ReadFirmware(Segment firmware, uint start_addr)
        {
            byte[] WriteCommand = new byte[16];

            WriteCommand[0] = 0xfb; 

            WriteCommand[1] = (byte)((start_addr >> 8) & 0xff);
            WriteCommand[2] = (byte)(start_addr & 0xff);

            WriteCommand[3] = 0x00;
            WriteCommand[4] = 0x00;
            WriteCommand[5] = 0x00;
            WriteCommand[6] = 0x00;
            WriteCommand[7] = 0x00;
            WriteCommand[8] = 0x00;
            WriteCommand[9] = 0x00;
            WriteCommand[10] = 0x00;
            WriteCommand[11] = 0x00;
            WriteCommand[12] = 0x00;
            WriteCommand[13] = 0x00;
            WriteCommand[14] = 0x00;
            WriteCommand[15] = 0x00;

            UInt32 WrittenSectors = 0;
            try
            {
                // Length is the segment's full size; the return value is the count reported
                // through `ref`, or 0 on exception.
                MSCBOTDevice.BotCommand(this, WriteCommand, ATACB_IdentifyPacketDevice, 0, firmware.Size, WriteCommandTimeout, 20000, firmware, ref WrittenSectors); 
            }
            catch (Exception E)
            {
                WrittenSectors = 0;
            }

            return WrittenSectors;
        }

        /// <summary>
        /// Writes `len` bytes from `firmware` at the same 16-bit address encoding as
        /// `ReadFirmware`; both timeouts are fixed at 20000 ms regardless of `WriteCommandTimeout`.
        /// </summary>
        public uint WriteFirmware(Segment firmware, uint start_addr, uint len)
        {
            byte[] WriteCommand = new byte[16];

            WriteCommand[0] = 0xfb;

            WriteCommand[1] = (byte)((start_addr >> 8) & 0xff);
            WriteCommand[2] = (byte)(start_addr & 0xff);

            WriteCommand[3] = 0x00;
            WriteCommand[4] = 0x00;
            WriteCommand[5] = 0x00;
            WriteCommand[6] = 0x00;
            WriteCommand[7] = 0x00;
            WriteCommand[8] = 0x00;
            WriteCommand[9] = 0x00;
            WriteCommand[10] = 0x00;
            WriteCommand[11] = 0x00;
            WriteCommand[12] = 0x00;
            WriteCommand[13] = 0x00;
            WriteCommand[14] = 0x00;
            WriteCommand[15] = 0x00;

            UInt32 WrittenSectors = 0;
            try
            {
                MSCBOTDevice.BotCommand(this, WriteCommand, (byte)CBWFLAGS.OUT, 0, len, 20000, 20000, firmware, ref WrittenSectors); 
            }
            catch (Exception E)
            {
                WrittenSectors = 0;
            }

            return WrittenSectors;
        }

        /// <summary>
        /// Variant that reads `Length` bytes into `rom` with an explicit IN direction. Exceptions
        /// are swallowed, so callers learn the outcome only from `TB`, which starts at 0.
        /// </summary>
        public void ReadFirmware(Segment rom, uint Offset, int Length, out uint TB)
        {
            TB = 0;
            byte[] CMD = new byte[16];

            CMD[0] = 0xfb;

            CMD[1] = (byte)((Offset & 0xFF00) >> 8);
            CMD[2] = (byte)(Offset & 0xFF);

            CMD[3] = 0x00;
            CMD[4] = 0x00;

            //Zero
            CMD[5] = 0x00;
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;

            CMD[14] = CMD[15] = 0x0;
            try
            {
                MSCBOTDevice.BotCommand(this,
                                        CMD,
                                        (byte)CBWFLAGS.IN,
                                        0,
                                        (uint)Length,
                                        WriteCommandTimeout,
                                        20000,
                                        rom,
                                        ref TB);

            }
            catch (Exception E)
            {
            }
        }

        /// <summary>
        /// Reads a 4-byte pin image into `pins`; `WritePins` sends the same command block with OUT
        /// direction. The return is the reported count, or 0 on exception.
        /// </summary>
        public uint ReadPins(Segment pins)
        {
            byte[] WriteCommand = new byte[16];
            WriteCommand[0] = 0x24;
            WriteCommand[1] = 0x27;
            WriteCommand[2] = 0x00;
            WriteCommand[3] = 0x00;
            WriteCommand[4] = 0x00;
            WriteCommand[5] = 0x00;
            WriteCommand[6] = 0x00;
            WriteCommand[7] = 0x00;
            WriteCommand[8] = 0x00;
            WriteCommand[9] = 0x00;
            WriteCommand[10] = 0x00;
            WriteCommand[11] = 0x00;
            WriteCommand[12] = 0x00;
            WriteCommand[13] = 0x00;
            WriteCommand[14] = 0x00;
            WriteCommand[15] = 0x00;

            UInt32 WrittenSectors = 0;
            try
            {
                MSCBOTDevice.BotCommand(this, WriteCommand, (byte)CBWFLAGS.IN, 0, 4, WriteCommandTimeout, 20000, pins, ref WrittenSectors);
            }
            catch (Exception E)
            {
                WrittenSectors = 0;
            }

            return WrittenSectors;
        }

        public uint WritePins(Segment pins)
        {
            byte[] WriteCommand = new byte[16];
            WriteCommand[0] = 0x24;
            WriteCommand[1] = 0x27;
            WriteCommand[2] = 0x00;
            WriteCommand[3] = 0x00;
            WriteCommand[4] = 0x00;
            WriteCommand[5] = 0x00;
            WriteCommand[6] = 0x00;
            WriteCommand[7] = 0x00;
            WriteCommand[8] = 0x00;
            WriteCommand[9] = 0x00;
            WriteCommand[10] = 0x00;
            WriteCommand[11] = 0x00;
            WriteCommand[12] = 0x00;
            WriteCommand[13] = 0x00;
            WriteCommand[14] = 0x00;
            WriteCommand[15] = 0x00;

            UInt32 WrittenSectors = 0;
            try
            {
                MSCBOTDevice.BotCommand(this, WriteCommand, (byte)CBWFLAGS.OUT, 0, 4, WriteCommandTimeout, 20000, pins, ref WrittenSectors);
            }
            catch (Exception E)
            {
                WrittenSectors = 0;
            }

            return WrittenSectors;
        }

        public override byte   ReadB            (IDERegister reg)
        {
            // Register 0 is rejected by `ReadAT2LPRegister`; the data register is read with
            // `ReadW` instead.
            byte value = ReadAT2LPRegister(reg);
            return value;
        }

        /// <summary>
        /// Reads exactly 512 bytes into `Sector` with a 2 s second timeout; 0 is returned on
        /// exception.
        /// </summary>
        public override UInt32 ReadSectorDirect (Segment Sector)
        {
            Segment Trasher = new Segment(512);

            // Send commnad..
            Byte[] Command = new byte[16];
            Command[0]  = 0x24;
            Command[1]  = 0x24;                 // ATA Bridge command
            Command[2]  = 0x16;                 // Direct access to taskfile::Command register
            Command[3]  = 0x40;                 // Select command register
            Command[4]  = 0x00;
            Command[5]  = 0x00;
            Command[6]  = 0x00;
            Command[7]  = 0x00;
            Command[8]  = 0x00;
            Command[9]  = 0x00;
            Command[10] = 0x00;
            Command[11] = 0x00;
            Command[12] = 0x00;
            Command[13] = 0x00;
            Command[14] = 0x00;
            Command[15] = 0x00;

            try
            {
                UInt32 TBytes = 0;
                MSCBOTDevice.BotCommand(this,
                                        Command, 
                                        (byte)CBWFLAGS.IN,
                                        0,
                                        512,
                                        WriteCommandTimeout,
                                        2000,
                                        Sector,
                                        ref TBytes);
                return TBytes;
            }
            catch (Exception)
            { return 0; }
        }

        public override UInt16 ReadW(IDERegister reg, ATADeviceLocation location)
        {
            // Only the data register supports word reads.
            if (reg != IDERegister.ir0)
                throw new Exception("The method or operation is not implemented for registers other the Reg0.");

            Segment Seg2 = new Segment(2);

            // Send commnad..
            Byte[]   Command = new byte[16];
            Command[0]  = 0x24;
            Command[1]  = 0x24;                 // ATA Bridge command
            Command[2]  = 0x16;                 // Direct access to taskfile::Command register
            Command[3]  = 0x40;                 // Select command register
            Command[4]  = 0x00;
            Command[5]  = 0x00;
            Command[6]  = 0x00;
            Command[7]  = 0x00;
            Command[8]  = 0x00;
            Command[9]  = 0x00;
            Command[10] = 0x00;
            Command[11] = 0x00;
            Command[12] = 0x00;
            Command[13] = 0x00;
            Command[14] = 0x00;
            Command[15] = 0x00;

            UInt32 TBytes;

            try
            {
                TBytes = 0;
                MSCBOTDevice.BotCommand(this,
                                        Command, 
                                        (byte)CBWFLAGS.IN, 
                                        (byte)location,
                                        2,
                                        WriteCommandTimeout,
                                        2000,
                                        Seg2,
                                        ref TBytes); 
                // A zero-length transfer returns 0, the same value an exception produces, so 0
                // cannot be told apart from a real data word of 0.
                if (TBytes == 0)
                        return 0;
            }
            catch (Exception)
            { return 0; }

            // Reassembled little-endian: bytes 0x34, 0x12 give 0x1234.
            UInt16 val = Marshal.ReadByte(Seg2.Data, 0);
            val += (UInt16)((Marshal.ReadByte(Seg2.Data, 1) << 8));
            return val;
        }

        public override ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location,
                                                            int timeout,
                                                            ref ATADeviceInfo DeviceInfo)
        {
            return IdentifyDevice(Location, ref DeviceInfo, false, timeout);
        }

        public override ATAIdentifyStatus IdentifyDevice(ATADeviceLocation   Location, 
                                                         ref ATADeviceInfo   DeviceInfo)
        {
            return IdentifyDevice(Location, DEFAULT_IDENTIFY_TIMEOUT, ref DeviceInfo);
        }

        /// <summary>
        /// Runs IDENTIFY DEVICE for one location and optionally configures the bridge from the
        /// result. Possible outcomes: timeout or abort, not detected, or detected with `deviceInfo`
        /// filled in. Any exception, including one from the status read after the transfer, is
        /// logged and reported as not detected.
        /// </summary>
        public ATAIdentifyStatus IdentifyDevice(ATADeviceLocation   location,
                                                ref ATADeviceInfo   deviceInfo,
                                                bool configureBridge,
                                                int timeout = 20000)
        {
            Segment IdSec = new Segment(512);

            // Send commnad..
            Byte[] Command = new byte[16];
            Command[0]  = 0x24;
            Command[1]  = 0x24;                 // ATA Bridge command
            Command[2]  = 0x30;                 // Direct access to taskfile::Command register
            Command[3]  = 0xC0;                 // Select DEVICE and Command register
            Command[4]  = 0x00;
            Command[5]  = 0x00;
            Command[6]  = 0x00;
            Command[7]  = 0x00;
            Command[8]  = 0x00;
            Command[9]  = 0x00;
            Command[10] = 0x00;

            if (location == ATADeviceLocation.dlMaster)
                Command[11] = 0xA0;             // Master device
            else
                Command[11] = 0xB0;             // Slave device

            Command[12] = 0xEC;                 // Identify Device command
            Command[13] = 0x00;
            Command[14] = 0x00;
            Command[15] = 0x00;

            try
            {
                // The LUN is cleared before the probe, so a failed identify leaves it marked as no
                // device rather than keeping stale data.
                MSCBOTDevice.UpdateLunInfo((byte)ATAControllerSLOT.ATA_SECONDARY_CONTROLLER_SLOT,
                                           (byte)location, LUNData.NoDevice(location));

                UInt32 TB = 0;
                BotCommandResult RC = MSCBOTDevice.BotCommand(this,
                                                              Command, 
                                                              (byte)CBWFLAGS.IN, 
                                                              (byte)location,
                                                              512, 
                                                              WriteCommandTimeout,
                                                              (uint)timeout,
                                                              IdSec,
                                                              ref TB,
                                                              location);

                if ((RC == BotCommandResult.bcTimeout) || (RC == BotCommandResult.bcAborted))
                    return ATAIdentifyStatus.idsTimeoutOrAbort;

                // Status is checked after the data phase because a full 512-byte transfer can
                // still come with DRQ and fault both set, which is treated as no device.
                var ataStatus = ReadStatusImmediate(location);

                if (TB == 0 || (TB == 512 && ataStatus.dreq && ataStatus.fault))
                    return ATAIdentifyStatus.idsNotDetected;

                // The 512-byte buffer is reinterpreted in place as an `IdSector` structure.
                IdSector oldId                  = (IdSector)Marshal.PtrToStructure(IdSec.Data, typeof(IdSector));

                deviceInfo = new ATADeviceInfo(oldId);

                Log.WriteLine("DRMateChannel", LogSeverity.lsSpecial, @"Detected: " + deviceInfo.Model);

                if (configureBridge)
                    ConfigureBridge(location, deviceInfo);

                return ATAIdentifyStatus.idsDiskDetected;
            }
            catch (Exception E)
            {
                Log.WriteLine("DRMateChannel", LogSeverity.lsError, "Exception\n {0}", E.ToString());
                return ATAIdentifyStatus.idsNotDetected;
            }
        }

        /// <summary>
        /// Builds LUN data from the identify result, then negotiates transfer modes, which may
        /// downgrade the LUN data, and only then pushes it to the bridge. This way the bridge
        /// receives modes the device has accepted.
        /// </summary>
        public void ConfigureBridge(ATADeviceLocation Location, ATADeviceInfo DeviceInfo)
        {
            LUNData LunData = LUNData.FromIdSector(Location, DeviceInfo);

            SetMaxTransferMode(Location, DeviceInfo, ref LunData);

            Log.WriteLine("DRMateChannel", LogSeverity.lsSpecial, "Updating LUN...");
            MSCBOTDevice.UpdateLunInfo((byte)ATAControllerSLOT.ATA_SECONDARY_CONTROLLER_SLOT, (byte)Location, LunData);
        }

        /// <summary>
        /// Tries the UDMA mode first. A success returns at once, skipping PIO setup. A failure
        /// clears the UDMA mode and falls through to PIO. If the device already reports the
        /// requested mode, no SET FEATURES is sent and PIO setup still runs.
        /// </summary>
        private void SetMaxTransferMode(ATADeviceLocation location, ATADeviceInfo deviceInfo, ref LUNData lunData)
        {
            const string CHANNEL_NAME = "DRMateChannel";
            if(lunData.UdmaTransferMode != (byte)UsbTransferMode.UTM_NO_TRANSFER)
                if (!DMAModeInSync(deviceInfo.IdSector.UltraDMA >> 8, lunData.UdmaTransferMode))
                {
                    if (ATASpecification.SetFeature(this, location,(int)SetFeaturesSubcommand.SetTransferMode, lunData.UdmaTransferMode) != ATAResult.ataOk)
                    {
                        lunData.UdmaTransferMode = (byte) UsbTransferMode.UTM_NO_TRANSFER;
                    }
                    else
                    {
                        Log.WriteLine(CHANNEL_NAME, LogSeverity.lsSpecial, "UDMA mode set.");
                        return;
                    }
                }

            // The PIO capability byte is checked for bit 1 (PIO4) before bit 0 (PIO3), so the
            // highest advertised mode is tried once; a rejection clears PIO capability rather than
            // trying the lower mode.
            if ((lunData.MaxPIO & 2) != 0)
            {
                if (ATASpecification.SetFeature(this, location, (int)SetFeaturesSubcommand.SetTransferMode, (byte)TransferMode.tmPIO4) != ATAResult.ataOk)
                {
                    lunData.MaxPIO = (byte)MaxPIOCapability.PIO_NONE;
                }
                else
                    Log.WriteLine(CHANNEL_NAME, LogSeverity.lsSpecial, "PIO4 mode set.");
            }
            else
                if ((lunData.MaxPIO & 1) != 0)
                {
                    if (ATASpecification.SetFeature(this, location, (int)SetFeaturesSubcommand.SetTransferMode, (byte)TransferMode.tmPIO3) != ATAResult.ataOk)
                    {
                        lunData.MaxPIO = (byte)MaxPIOCapability.PIO_NONE;
                    }
                    else
                        Log.WriteLine(CHANNEL_NAME, LogSeverity.lsSpecial, "PIO3 mode set.");
                }
        }

        /// <summary>
        /// Compares the single "selected" bit from the high byte of the identify UltraDMA word with
        /// the bridge's mode code. For example, word 0x0820 &gt;&gt; 8 = 0x08 matches only
        /// `UTM_UDMA_MODE_0`. Any mode not listed returns false.
        /// </summary>
        bool DMAModeInSync(int dmaModeInIdSector, byte usbTransferMode)
        {
            if (usbTransferMode == (byte)UsbTransferMode.UTM_DMA_MODE_0 && dmaModeInIdSector == 1)
                return true;

            if (usbTransferMode == (byte)UsbTransferMode.UTM_DMA_MODE_1 && dmaModeInIdSector == 2)
                return true;

            if (usbTransferMode == (byte)UsbTransferMode.UTM_DMA_MODE_2 && dmaModeInIdSector == 4)
                return true;

            if (usbTransferMode == (byte)UsbTransferMode.UTM_UDMA_MODE_0 && dmaModeInIdSector == 8)
                return true;

            if (usbTransferMode == (byte)UsbTransferMode.UTM_UDMA_MODE_1 && dmaModeInIdSector == 16)
                return true;

            if (usbTransferMode == (byte)UsbTransferMode.UTM_UDMA_MODE_2 && dmaModeInIdSector == 32)
                return true;

            return false;
        }

        /// <summary>
        /// Like `ReadAT2LPRegister`, but addresses an explicit LUN and uses a different subcommand
        /// byte. The byte is taken from the 8-byte register image even if the command fails.
        /// </summary>
        public byte ReadBAt(IDERegister Reg, byte LUN)
        {
            if (Reg == IDERegister.ir0)
                throw new Exception("Register 0 not supported");

            UInt32 TB = 0;

            // Send commnad..
            Byte[] CMD = new byte[16];
            CMD[0] = 0x24;
            CMD[1] = 0x24;                      // ATA Bridge command
            CMD[2] = 0x01;                      // Direct access to taskfile command register
            CMD[3] = 0xff;                      // Select all possible registers
            CMD[4] = 0x00;
            CMD[5] = 0x00;                      // Alt. status
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;
            CMD[14] = 0x00;
            CMD[15] = 0x00;


            Segment Tmp = new Segment(512);
            MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.IN, LUN, 8, WriteCommandTimeout, 2000, Tmp, ref TB);
            // The 8-byte image has alt status at offset 0 and other registers at their own index;
            // reading `(int)Reg` assumes the register enum value equals that offset.
            if (Reg != IDERegister.irAlt)
                return Marshal.ReadByte(Tmp.Data, (int)Reg);
            else
                return Marshal.ReadByte(Tmp.Data, 0);

        }

        /// <summary>
        /// Reads the 8-byte register image on LUN 0 and returns one byte of it. The result of
        /// `BotCommand` is not checked.
        /// </summary>
        private byte ReadAT2LPRegister(IDERegister Reg)
        {
            if(Reg == IDERegister.ir0)
                throw new Exception("Register 0 not supported");

            UInt32 TB = 0;

            // Send commnad..
            Byte[] CMD = new byte[16];
            CMD[0] = 0x24;
            CMD[1] = 0x24;                      // ATA Bridge command
            CMD[2] = 0x07;                      // Direct access to taskfile command register
            CMD[3] = 0xff;                      // Select all possible registers
            CMD[4] = 0x00;
            CMD[5] = 0x00;                      // Alt. status
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;
            CMD[14] = 0x00;
            CMD[15] = 0x00;


            Segment Tmp = new Segment(512);
            MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.IN, 0, 8, WriteCommandTimeout, 2000, Tmp, ref TB);
            if (Reg != IDERegister.irAlt)
                return Marshal.ReadByte(Tmp.Data, (int)Reg);
            else
                return Marshal.ReadByte(Tmp.Data, 0);
        }

        /// <summary>
        /// Writes one taskfile register by setting a one-bit select mask in CMD[3] and placing the
        /// value at 5 + register index. This matches the layout `ProcessATACommand` uses, where
        /// CMD[5] holds the control byte. For example, if `(int)Reg` is 2, the mask is 0x04 and the
        /// value goes into CMD[7]. No data phase follows.
        /// </summary>
        private void WriteAT2LPRegister(IDERegister Reg, byte value)
        {
            if (Reg == IDERegister.ir0)
                throw new Exception("Register 0 not supported");

            UInt32 TB = 0;

            // Send commnad..
            Byte[] CMD = new byte[16];
            CMD[0] = 0x24;
            CMD[1] = 0x24;                      // ATA Bridge command

            CMD[2] = 0x3E;


            CMD[4] = 0x00;
            CMD[5] = 0x00;                      // Alt. status
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;
            CMD[14] = 0x00;
            CMD[15] = 0x00;

            // CMD[3] is assigned only in this branch pair; every path through it sets a mask.
            if (Reg == IDERegister.irAlt)
            {
                CMD[3] = 0x01;                      // Select alt. status register
                CMD[5] = value;
            }
            else
            {
                CMD[3] = (byte)((1 << (int)Reg));     // Select regular taskfile register
                CMD[5 + (int)Reg] = value;
            }

            Segment Tmp = new Segment(512);
            MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.OUT, 0, 0, WriteCommandTimeout, 2000, Tmp, ref TB);

        }

        /// <summary>
        /// Fetches alt status, register 1 and register 6 from the 8-byte image at offsets 0, 1 and
        /// 6. The bridge result is not checked, so failed reads yield whatever the fresh buffer
        /// holds.
        /// </summary>
        public void ReadStatusAtLUN(byte LUN, out byte RegAlt, out byte Reg1, out byte Reg6, uint Timeout)
        {
            UInt32 TB = 0;

            // Send command..
            byte[] CMD = new byte[16];
            CMD[0] = 0x24;
            CMD[1] = 0x24;                      // ATA Bridge command
            CMD[2] = 0x01;                      // Direct access to taskfile command register
            CMD[3] = 0x43;                      // Select Alt. Status, Cylinder low (1) and Device (6) registers
            CMD[4] = 0x00;
            CMD[5] = 0x00;
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;
            CMD[14] = 0x00;
            CMD[15] = 0x00;


            Segment Tmp = new Segment(512);
            MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.IN, LUN, 8, WriteCommandTimeout, Timeout, Tmp, ref TB);
            RegAlt = Marshal.ReadByte(Tmp.Data, 0);
            Reg1 = Marshal.ReadByte(Tmp.Data, 1);
            Reg6 = Marshal.ReadByte(Tmp.Data, 6);
        }

        /// <summary>
        /// Timestamps before sending, so even a failed attempt defers the monitor's next re-read.
        /// On success it refreshes both real and monitor copies. On failure it zeroes the real
        /// copies and falls back to `ReadStatusImmediate`, which can throw.
        /// </summary>
        public ATAStatus   ReadStatus(ATADeviceLocation location, uint Timeout)
        {
            UInt32 TB = 0;

            // Send commnad..
            Byte[] CMD = new byte[16];
            CMD[0] = 0x24;
            CMD[1] = 0x24;                      // ATA Bridge command
            CMD[2] = 0x23;                      // Direct access to taskfile command register
            CMD[3] = 0x43;                      // Select Alt. Status, Cylinder low (1) and Device (6) registers
            CMD[4] = 0x00;
            CMD[5] = 0x00;
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;
            CMD[14] = 0x00;
            CMD[15] = 0x00;

            Timers.QueryPerformanceCounter(out __LastATAStatusRetrieved);
            Segment Tmp = new Segment(512);  
            var botResult = MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.IN, 0, 8, WriteCommandTimeout, Timeout, Tmp, ref TB, location); 
            if (botResult == BotCommandResult.bcOk)
            {
                __RegRealStatus = Marshal.ReadByte(Tmp.Data, 0);
                __RegRealError = Marshal.ReadByte(Tmp.Data, 1);

                // Error bits accumulate so the monitor sees any error reported since its last
                // poll, not only the latest.
                __RegMonitorError |= __RegRealError;
                // Bit 0 of the previous monitor status is kept set across this refresh.
                UInt32 PrevBusy = (UInt32)(__RegMonitorStatus & 0x01);
                __RegMonitorStatus = __RegRealStatus;
                if (PrevBusy != 0)
                    __RegMonitorStatus |= 0x01;

                return new ATAStatus(__RegRealStatus, __RegRealError);
            }

            __RegRealStatus = 0;
            __RegRealError = 0;
            return ReadStatusImmediate(location);
        }

        /// <summary>
        /// Retries up to 100 times, each with a 1 s second timeout and a 1 s sleep after a failure,
        /// so a dead bridge can block for well over 100 s before the exception. Failures are
        /// printed to the console. `requestOK` only records that a failure line was printed, so a
        /// closing newline is written.
        /// </summary>
        public override ATAStatus ReadStatusImmediate(ATADeviceLocation location)
        {
            UInt32 TB = 0;

            // Send commnad..
            Byte[] CMD = new byte[16];
            CMD[0] = 0x24;
            CMD[1] = 0x24;                      // ATA Bridge command
            CMD[2] = 0x27;                      // Direct access to taskfile command register
            CMD[3] = 0x43;                      // Select Alt. Status, Cylinder low (1) and Device (6) registers
            CMD[4] = 0x00;
            CMD[5] = 0x00;
            CMD[6] = 0x00;
            CMD[7] = 0x00;
            CMD[8] = 0x00;
            CMD[9] = 0x00;
            CMD[10] = 0x00;
            CMD[11] = 0x00;
            CMD[12] = 0x00;
            CMD[13] = 0x00;
            CMD[14] = 0x00;
            CMD[15] = 0x00;


            Segment Tmp = new Segment(512);
            bool requestOK = false;
            for(int sCount = 0; sCount < 100; sCount++)
            {
                var botCommandResult = MSCBOTDevice.BotCommand(this,
                                                               CMD,
                                                               (byte)CBWFLAGS.IN,
                                                               (byte)location,
                                                               8,
                                                               WriteCommandTimeout,
                                                               1000,
                                                               Tmp,
                                                               ref TB,
                                                               location);

                if (botCommandResult == BotCommandResult.bcOk)
                {
                    __RegRealStatus = Marshal.ReadByte(Tmp.Data, 0);
                    __RegRealError = Marshal.ReadByte(Tmp.Data, 1);

                    __RegMonitorError |= __RegRealError;
                    // Keeps the busy bit (0x80) latched if the monitor had it set, so a busy state
                    // is not lost before the monitor reads it.
                    UInt32 PrevBusy = (UInt32)(__RegMonitorStatus & 0x80);
                    __RegMonitorStatus = __RegRealStatus;
                    if (PrevBusy != 0)
                        __RegMonitorStatus |= 0x80;
                    Timers.QueryPerformanceCounter(out __LastATAStatusRetrieved);
                    if(requestOK)
                        Console.WriteLine();
                    return new ATAStatus(__RegRealStatus, __RegRealError);
                }

                Console.WriteLine("Read status immediate check failed: {0}", 
                    botCommandResult);
                requestOK = true;
                System.Threading.Thread.Sleep(1000);
            }
            if (requestOK)
                Console.WriteLine();
            __RegRealStatus = 0;
            __RegRealError = 0;
            throw new Exception("Internal error (status cannot be read from device)");            
        }

        /// <summary>
        /// Default 10 s second timeout for `ReadStatus`.
        /// </summary>
        public override ATAStatus ReadStatus(ATADeviceLocation location)
        {
            return this.ReadStatus(location, 10000);
        }

        /// <summary>
        /// Sends an arbitrary taskfile as a bridge command. Byte 2 has 0x40 added for UDMA, byte 3
        /// holds the register-select mask, and bytes 5–12 hold control, the seven taskfile
        /// registers and the command. The data phase direction follows `Direction`, with a null
        /// segment when there is no data. Afterwards, the status of the addressed device decides
        /// between ok and error.
        /// </summary>
        public override ATAResult  ProcessATACommand(
                                                ATARegisters Regs,
                                                Segment Data,
                                                DataDirection Direction,
                                                UInt32 RDYTimeout,
                                                UInt32 TransferSize,
                                                ref UInt32 TransferredBytes,
                                                bool udma = false)
        {
            UInt32 TB = 0;

            // Send commnad..
            Byte[] CMD = new byte[16];
            CMD[0]  = 0x24;
            CMD[1]  = 0x24;                     // ATA Bridge command
            CMD[2]  = 0x30;
            if (udma)
                CMD[2] |= (0x40);

            CMD[3]  = Regs.DriveMateCompatibleRegMask;
            CMD[4]  = 0x00;
            CMD[5]  = Regs[IDERegister.irAlt];    // Control
            CMD[6]  = Regs[IDERegister.ir1];      // Feature
            CMD[7]  = Regs[IDERegister.ir2];      // Sector count
            CMD[8]  = Regs[IDERegister.ir3];      // Sector no
            CMD[9]  = Regs[IDERegister.ir4];      // Cylinder low
            CMD[10] = Regs[IDERegister.ir5];      // Cylinder high
            CMD[11] = Regs[IDERegister.ir6];      // Device
            CMD[12] = Regs[IDERegister.ir7];      // Command
            CMD[13] = 0x00;
            CMD[14] = 0x00;                     // LSB
            CMD[15] = 0x00;                     // MSB
            try
            {
                ATADeviceLocation location = ATADeviceLocation.dlMaster;
                // Bit 4 (0x10) of the device register selects the slave; the bridge call receives
                // the matching location.
                if ((Regs[IDERegister.ir6] & 0x10) == 0x10)
                    location = ATADeviceLocation.dlSlave;

                BotCommandResult RC;
                if (Direction == DataDirection.ddIn)
                {
                    RC = MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.IN, 0,
                                                    TransferSize, WriteCommandTimeout,  RDYTimeout,
                                                    Data, ref TB, location);
                }
                else
                if (Direction == DataDirection.ddOut)
                {
                    RC = MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.OUT, 0,
                                                    TransferSize, WriteCommandTimeout,  RDYTimeout,
                                                    Data, ref TB, location);
                }
                else
                {
                    RC = MSCBOTDevice.BotCommand(this, CMD, (byte)CBWFLAGS.OUT, 0,
                                                TransferSize, WriteCommandTimeout, RDYTimeout,
                                                null, ref TB, location);
                }
	            // The transferred count is reported even when the command then ends in timeout,
	            // abort or error.
	            TransferredBytes = TB;
                if (RC == BotCommandResult.bcTimeout)
                    return ATAResult.ataRDYTimeout;
                else
                if (RC == BotCommandResult.bcAborted)
	                return ATAResult.ataUserAborted;
                
                // The status read can throw after its retries, which the catch below turns into
                // `ataERR`.
                ATAStatus Status = ReadStatusImmediate((ATADeviceLocation)((Regs[IDERegister.ir6] & 0x10)>>4));
	            if(Status.error)
		            return ATAResult.ataERR;
                return ATAResult.ataOk;

            }
            catch (Exception)
            {
                return ATAResult.ataERR;
            }
        }

        /// <summary>
        /// Abort first, so any in-flight command on the bridge is cut short. The reset then runs
        /// through the bridge's synchronized delegate runner, and the channel is re-initialised
        /// last.
        /// </summary>
        public override void Reset(ATADeviceLocation location)
        {
            AbortCurrentOperation();
            MSCBOTDevice.RunDelegateInSync(SyncReset, location);
            InitChannel(location);
        }

        private void SyncReset(object param)
        {
            ATADeviceLocation location = (ATADeviceLocation)param;

            // After the bridge-level reset, the abort is cancelled so the control-register writes
            // below are not refused as aborted.
            MSCBOTDevice.MassStorageReset(this, location);
            CancelAbortCurrentOperation(location);
            // Pulses bit 0x04 of the device-control register, the ATA software-reset bit, then
            // clears it.
            WriteB(IDERegister.irAlt, 0x04);
            System.Threading.Thread.Sleep(400); // Wait 400(0.4s) ms 
            WriteB(IDERegister.irAlt, 0x00);
            System.Threading.Thread.Sleep(600); // Wait 600(.6) sec (to make total 1000ms)
        }

        /// <summary>
        /// Refreshes from the device only when no status has been read yet or the last read is over
        /// 500 ms old, and only if the bridge is idle. Otherwise it returns the latched monitor
        /// values, marking busy while the bridge is occupied. It then reloads the latches from the
        /// real copies, so each latched error or busy is reported once.
        /// </summary>
        public override ATAStatus GetStatusForMonitor(ATADeviceLocation Location)
        {
            if ((__LastATAStatusRetrieved == 0) ||
                (Timers.PerformanceDifferenceMs(__LastATAStatusRetrieved) > MONITOR_REREAD_INTERVAL))
            {
                if (!MSCBOTDevice.IsBusy)
                return ReadStatusImmediate(Location);
            }

            if (MSCBOTDevice.IsBusy)
                __RegMonitorStatus |= 0x80;
            ATAStatus Stat = new ATAStatus(__RegMonitorStatus, __RegMonitorError);
            __RegMonitorStatus = __RegRealStatus;
            __RegMonitorError = __RegRealError;

            return Stat;
        }

        /// <summary>
        /// Sets the base-class abort state and signals the native helper; `Reset` relies on both
        /// before resetting.
        /// </summary>
        public override void AbortCurrentOperation()
        {
            base.AbortCurrentOperation();
            AffAbortCurrentOperation();
        }

        public override void CancelAbortCurrentOperation(ATADeviceLocation location)
        {
            base.CancelAbortCurrentOperation(location);
            AffCancelAbortCurrentOperation();
        }

        /// <summary>
        /// The GPIO port is reselected before any base initialisation, which undoes the IDE/SATA
        /// toggle of `ResetSATABridge`. The base step is skipped while an abort is pending.
        /// </summary>
        public override void InitChannel(ATADeviceLocation location)
        {
            DriveMate.DefaultGPIO.SelectedPort = Port;
            if (!IsAborted)
                base.InitChannel(location);
        }

        public void ClearStallFlag()
        {
            __IsStalled = false;
        }

        public bool WasStalled
        {
            get { return __IsStalled; }
        }
    }
}
