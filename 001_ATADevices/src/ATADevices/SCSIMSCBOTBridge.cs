/*
 * Adapts SCSI block commands to a mass-storage bulk-only transport device. Each method builds a
 * command block in a 16-byte array and sends it through MSCBOTDevice.BotCommand. Inquiry and
 * ReadCapacity throw on any result other than bcOk. Reads and writes in PIO mode, or ones whose
 * end passes the 32-bit LBA range, go through ATASpecification instead, and verify always does.
 * The two timeout properties feed the write, verify and fallback paths.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace ATADevices
{
    public class SCSIMSCBOTBrige : ISCSI
    {
        public SCSIMSCBOTBrige(MSCBOTDevice Device)
        {
            __MSCBOTDevice = Device;
        }

        private MSCBOTDevice __MSCBOTDevice;
        /// <summary>
        /// The read default is the data timeout for writes and the timeout for verify and the write
        /// fallback. The command default is the command timeout for READ(10) and WRITE(10).
        /// </summary>
        uint __DefaultReadTimeout = 40000;
        uint __DefaultCommandWriteTimeout = 1000;

        #region Properties

        public uint DefaultReadTimeout
        {
            get
            {
                return __DefaultReadTimeout;
            }
            set
            {
                __DefaultReadTimeout = value;
            }
        }

        public uint DefaultCommandWriteTimeout
        {
            get
            {
                return __DefaultCommandWriteTimeout;
            }
            set
            {
                __DefaultCommandWriteTimeout = value;
            }
        }


        #endregion

        /// <summary>
        /// Reverses the byte order of the big-endian READ CAPACITY fields. For example, 0x00020000
        /// becomes 0x00000200, which is 512.
        /// </summary>
        private UInt32 bswap(UInt32 V)
        {
            UInt32 b0 = V & 0xff;
            UInt32 b1 = (V >> 8) & 0xff;
            UInt32 b2 = (V >> 16) & 0xff;
            UInt32 b3 = (V >> 24) & 0xff;
            return b0 << 24 | b1 << 16 | b2 << 8 | b3;
        }

        private static SCSIResult BotCommandToScsiResult(BotCommandResult bResult)
        {
            switch (bResult)
            {
                case BotCommandResult.bcAborted:                
                    return SCSIResult.scsiAborted;
                case BotCommandResult.bcError:
                    return SCSIResult.scsiError;
                case BotCommandResult.bcOk:
                    return SCSIResult.scsiOk;
                case BotCommandResult.bcTimeout:
                    return SCSIResult.scsiTimeout;
                // Any result not listed is reported as a plain error.
                default:
                    return SCSIResult.scsiError;
            }
        }

        #region ISCSI Members

        public SCSI_BaseInquiryResult Inquiry(ATAChannel channel, byte LUN, ATADeviceLocation location, byte pageCode, ushort allocationLength, byte control)
        {
            UInt32 bytesCount = 0;
            Segment seg = new Segment(36);
            byte [] cbdb = new byte [16];
            // INQUIRY opcode. The allocation length is written big-endian into bytes 3 and 4, but
            // the buffer and the transfer size passed to BotCommand stay fixed at 36 bytes.
            cbdb[0] = 0x12;
            cbdb[1] = 0;
            cbdb[2] = pageCode;
            cbdb[3] = (byte)(allocationLength >> 8);
            cbdb[4] = (byte)(allocationLength & 0xff);
            cbdb[5] = control;
            // 0x80 sets the data-in direction bit of the bulk-only command flags; 1000 and 2000
            // are the command and data timeouts.
            BotCommandResult result = __MSCBOTDevice.BotCommand(channel, cbdb, 0x80, LUN, 36, 1000, 2000, seg, ref bytesCount, location);
            if (result != BotCommandResult.bcOk)
                throw new MSCBOTDevice.MSCBOTDeviceException("INQUIRY failed: " + result);
            return (SCSI_BaseInquiryResult)Marshal.PtrToStructure(seg.Data, typeof(SCSI_BaseInquiryResult));
        }

        public void ReadCapacity(ATAChannel channel, byte LUN, ATADeviceLocation location, byte Control, UInt64 LBA, out uint BlockSize, out uint BlockCount)
        {
            Segment capacitySeg = new Segment(8);
            UInt32 bytesCount = 0;
            byte[] cbdb = new byte[16];

            // READ CAPACITY(10). Bytes 2 to 5 hold the LBA big-endian, and the byte casts drop any
            // bits above 32; for example, 0x01020304 becomes 01 02 03 04.
            cbdb[0] = 0x25;
            cbdb[1] = 0;
            cbdb[2] = (byte)(LBA >> 24);
            cbdb[3] = (byte)((LBA >> 16) & 0xff);
            cbdb[4] = (byte)((LBA >> 8) & 0xff);
            cbdb[5] = (byte)(LBA & 0xff);
            cbdb[6] = 0;
            cbdb[7] = 0;
            cbdb[8] = 0;
            cbdb[9] = Control;

            BotCommandResult result = __MSCBOTDevice.BotCommand(channel, cbdb, 0x80, LUN, 8, 1000, 2000, capacitySeg, ref bytesCount, location);
            if (result != BotCommandResult.bcOk)
                throw new MSCBOTDevice.MSCBOTDeviceException("READ CAPACITY failed: " + result);
            // Both reply fields arrive big-endian. A last-block address of 0x0000FFFF therefore
            // gives a BlockCount of 65536.
            SCSI_ReadCapacityResult res = (SCSI_ReadCapacityResult)Marshal.PtrToStructure(capacitySeg.Data, typeof(SCSI_ReadCapacityResult));
            BlockCount = bswap(res.beLBA) + 1; // the device answers the last block's address
            BlockSize = bswap(res.beBlockSizeInBytes);
        }

        public SCSIResult ReadSectorsTimeout(ATADisk disk, int Timeout, byte LUN, ATADeviceLocation location, ulong LBA, ushort LBCount, byte Control, Segment Buffer, uint BytesPerLB, IOMode mode, out uint bytesCount)
        {
            // READ(10) carries only a 4-byte LBA, so a request like LBA 0xFFFFFFF0 with 0x20
            // blocks ends past 0xffffffff and takes the ATA path.
            if ((mode == IOMode.PIO) || (LBA + LBCount > 0xffffffff))
            {
                // MSC BOT hasn't any DMA support on common level
                ATAResult ataRes = ATASpecification.ReadSectors(disk, LBA, LBCount, Buffer, (uint)Timeout, mode);
                bytesCount = 0;
                if (ataRes != ATAResult.ataOk)
                    return ATADevicesHelper.ConvertToSCSIResult(ataRes);

                // On this path the count uses disk.SectorSize rather than BytesPerLB. It stays 0
                // when the ATA read fails.
                bytesCount = LBCount * disk.SectorSize;
                return SCSIResult.scsiOk;
            }

            byte[] cbdb = new byte[16];
            // READ(10) opcode. The block count goes big-endian into bytes 7 and 8, and the
            // expected transfer is LBCount * BytesPerLB; for example, 8 * 512 = 4096 bytes.
            cbdb[0] = 0x28;
            cbdb[1] = 0;
            cbdb[2] = (byte)(LBA >> 24);
            cbdb[3] = (byte)((LBA >> 16) & 0xff);
            cbdb[4] = (byte)((LBA >> 8) & 0xff);
            cbdb[5] = (byte)(LBA & 0xff);
            cbdb[6] = 0;
            cbdb[7] = (byte)(LBCount >> 8);
            cbdb[8] = (byte)(LBCount & 0xff);
            cbdb[9] = Control;

            bytesCount = 0;
            // The caller's Timeout serves as the data-phase timeout, and bytesCount receives what
            // BotCommand reports as moved.
            BotCommandResult res = __MSCBOTDevice.BotCommand(disk.Channel, cbdb, 0x80, LUN, LBCount * BytesPerLB, __DefaultCommandWriteTimeout, (uint)Timeout, Buffer, ref bytesCount, location);
            return BotCommandToScsiResult(res);
        }

        public SCSIResult WriteSectors(ATADisk disk, byte LUN, ATADeviceLocation Location, ulong LBA, ushort LBCount, byte Control, Segment Buffer, uint BytesPerLB, IOMode mode, out uint BytesWritten)
        {
            if ((mode == IOMode.PIO) || (LBA + LBCount > 0xffffffff))
            {
                // MSC BOT hasn't any DMA support on common level
                BytesWritten = 0;
                // The fallback write uses the default read timeout, because this method takes no
                // timeout argument.
                ATAResult ataRes = ATASpecification.WriteSectors(disk, LBA, Buffer, LBCount, __DefaultReadTimeout, mode);
                if (ataRes != ATAResult.ataOk)
                    return ATADevicesHelper.ConvertToSCSIResult(ataRes);

                BytesWritten = LBCount * disk.SectorSize;
                return SCSIResult.scsiOk;
            }

            byte[] cbdb = new byte[16];
            // WRITE(10) opcode, laid out like READ(10); direction 0x00 marks a data-out transfer
            // to the device.
            cbdb[0] = 0x2A;
            cbdb[1] = 0;
            cbdb[2] = (byte)(LBA >> 24);
            cbdb[3] = (byte)((LBA >> 16) & 0xff);
            cbdb[4] = (byte)((LBA >> 8) & 0xff);
            cbdb[5] = (byte)(LBA & 0xff);
            cbdb[6] = 0;
            cbdb[7] = (byte)(LBCount >> 8);
            cbdb[8] = (byte)(LBCount & 0xff);
            cbdb[9] = Control;

            BytesWritten = 0;
            BotCommandResult res = __MSCBOTDevice.BotCommand(disk.Channel, cbdb, 0x00, LUN, LBCount * BytesPerLB, __DefaultCommandWriteTimeout, __DefaultReadTimeout, Buffer, ref BytesWritten, Location);

            return BotCommandToScsiResult(res);
        }

        public SCSIResult VerifySectors(ATADisk disk, byte LUN, ATADeviceLocation location, ulong LBA, ushort LBCount, byte Control)
        {
            // Verification always goes through ATASpecification.ReadVerify, and any ATA result
            // other than ataOk collapses to scsiError.
            if (ATASpecification.ReadVerify(disk, LBA, LBCount, DefaultReadTimeout) != ATAResult.ataOk)
                return SCSIResult.scsiError;
            return SCSIResult.scsiOk;
        }

        #endregion
    }
}
