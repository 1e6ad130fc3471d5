/*
 * Represents an identified disk whose identity and geometry come from a cached device-info record.
 * Sector reads, writes and verifies are routed by channel type: DRMate channels go through a SCSI
 * interface reached via the channel, DSEthernet disks act as their own ISCSI, and other channels
 * fall back to ATA commands through ATASpecification. SCSI and ATA outcomes are both folded into
 * ReadWriteResult. Equality and hashing rest on model and serial, so two objects for the same
 * physical disk compare equal. ReIdentify can refresh the cached record.
 */
using System;
using System.Collections.Generic;
using ATADevices.Ethernet;
using Common;
using NetFSTools;

namespace ATADevices
{
    public class ATADisk : ATADevice
    {
        public const uint DefaultSectorSize = 0x200;
        protected NetFSTools.ATADeviceInfo __DeviceInfo;

        public ATADisk(ATAChannel AChannel, ATADeviceLocation ALocation, NetFSTools.ATADeviceInfo ADeviceInfo):base(AChannel, ALocation)
        {
            this.__DeviceInfo = ADeviceInfo;
        }

        public ATAIdentifyStatus ReIdentify()
        {
            // The record is passed by ref, so IdentifyDevice can replace it in place, and every
            // property below then reflects the new identity; 20000 is the fixed value passed for
            // the wait.
            return this.Channel.IdentifyDevice(this.Location, 20000, ref this.__DeviceInfo);
        }

        public override bool Equals(object obj)
        {
            ATADisk disk = obj as ATADisk;
            // Returns false when the other object is not an ATADisk or has no device info;
            // otherwise it returns true only if both model and serial match exactly.
            if (((disk == null) || (disk.DeviceInfo == null)) || ((this.__DeviceInfo.Model != disk.DeviceInfo.Model) || (this.__DeviceInfo.Serial != disk.DeviceInfo.Serial)))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // This stays consistent with Equals by hashing the same two strings, and gives 0 when
            // there is no record.
            return this.__DeviceInfo == null ? 0 : HashHelper.GetHashCode(this.__DeviceInfo.Model, this.__DeviceInfo.Serial);
        }

        public ReadWriteResult ReadSectors(long startSector, int sectorsCount, Segment buffer, int timeout, IOMode ioMode = IOMode.DMA, bool runRecoveryIfTimeout = true)
        {
            uint transferred;
            // The buffer must hold the whole transfer. For example, 8 sectors of 512 bytes need
            // 4096 bytes, so a 4000-byte buffer throws before any device is touched.
            if ((ulong)sectorsCount * this.SectorSize > buffer.Size)
            {
                throw new Exception("Buffer too small to receive requested sectors");
            }
            ISCSI scsiInterface = this.GetSCSIInterface();
            // This test comes before the generic SCSI branch so Ethernet disks use their own
            // timeout read, which also carries the recovery flag.
            if (this is DSEthernetDisk)
            {
                DSEthernetDisk disk = (DSEthernetDisk) this;
                SCSIResult result = disk.ReadSectorsTimeout(timeout, this.Location, (ulong)startSector, (ushort)sectorsCount, buffer, this.SectorSize, ioMode, runRecoveryIfTimeout, out transferred);
                return ATADevicesHelper.ConvertToReadWriteResult(result);
            }
            if (scsiInterface != null)
            {
                SCSIResult result = scsiInterface.ReadSectorsTimeout(this, timeout, (byte) this.Location, this.Location, (ulong) startSector, (ushort) sectorsCount, 0, buffer, this.SectorSize, ioMode, out transferred);
                return ATADevicesHelper.ConvertToReadWriteResult(result);
            }
            // The ATA fallback reads in PIO mode whatever ioMode was given, and maps any result
            // other than ataOk to Error.
            if (ATASpecification.ReadSectors(this, (ulong)startSector, (uint)sectorsCount, buffer, (uint)timeout, IOMode.PIO) == ATAResult.ataOk)
            {
                return ReadWriteResult.OK;
            }
            return ReadWriteResult.Error;
        }

        public ReadWriteResult WriteSectors(long start_sector, int sectors_count, Segment buffer, int timeoutMs, IOMode iomode = IOMode.DMA)
        {
            ISCSI scsiInterface;
            // DRMate writes take the SCSI interface straight from the channel, while reads take it
            // from the channel's MSCBOTDevice.
            if (this.Channel is DRMateChannel)
            {
                scsiInterface = this.Channel.SCSI;
                return this.WriteSectorsInternal(scsiInterface, (ulong) start_sector, (uint) sectors_count, buffer, iomode);
            }
            if (this.Channel is DSEthernetChannel)
            {
                // This cast requires the disk object itself to implement ISCSI; otherwise it
                // throws InvalidCastException.
                scsiInterface = (ISCSI) this;
                return this.WriteSectorsInternal(scsiInterface, (ulong)start_sector, (uint)sectors_count, buffer, iomode);
            }
            ATAResult ataResult = ATASpecification.WriteSectors(this, (ulong)start_sector, buffer, (uint)sectors_count, (uint)timeoutMs, iomode);
            return this.ATAResultToReadWriteResult(ataResult);
        }

        public ReadWriteResult VerifySectors(long startSectors, int sectorsCount)
        {
            ISCSI scsiInterface = this.GetSCSIInterface();
            if (scsiInterface == null)
            {
                // Without a SCSI path the verify goes through ATA with a fixed 10000, and its
                // result is mapped like any other ATA result.
                return this.ATAResultToReadWriteResult(ATASpecification.ReadVerify(this, (ulong)startSectors, (ushort)sectorsCount, 10000));
            }
            SCSIResult result = scsiInterface.VerifySectors(this, 0, this.Location, (ulong)startSectors, (ushort)sectorsCount, 0);

            return ATADevicesHelper.ConvertToReadWriteResult(result);
        }
        /// <summary>
        /// Returns null for any channel that is neither DRMate nor DSEthernet, and callers treat
        /// that null as the signal to use plain ATA commands.
        /// </summary>
        private ISCSI GetSCSIInterface()
        {
            ISCSI scsi = null;
            if (this.Channel is DRMateChannel)
            {
                scsi = ((DRMateChannel)this.Channel).MSCBOTDevice.SCSI;
            }
            else if (this.Channel is DSEthernetChannel)
            {
                scsi = (ISCSI)this;
            }
            return scsi;
        }

        private ReadWriteResult WriteSectorsInternal(ISCSI scsiInterface, ulong start_sector, uint sectors_count, Segment buffer, IOMode mode)
        {
            uint transferred;
            if (scsiInterface.WriteSectors(this, (byte) this.Location, this.Location, start_sector, (ushort) sectors_count, 0, buffer, this.SectorSize, mode, out transferred) != SCSIResult.scsiOk)
            {
                return ReadWriteResult.Error;
            }
            // A command can succeed yet move fewer bytes. For example, 4 sectors of 512 must
            // report 2048 transferred, and anything short counts as Error.
            if (transferred != ((sectors_count * this.SectorSize)))
            {
                return ReadWriteResult.Error;
            }
            return ReadWriteResult.OK;
        }

        private ReadWriteResult ATAResultToReadWriteResult(ATAResult ataResult)
        {
            switch (ataResult)
            {
                case ATAResult.ataOk:
                    return ReadWriteResult.OK;
                // Both RDY and DRQ timeouts collapse into one Timeout, so callers cannot tell
                // which wait expired.
                case ATAResult.ataRDYTimeout:
                case ATAResult.ataDRQTimeout:
                    return ReadWriteResult.Timeout;
                case ATAResult.ataERR:
                case ATAResult.ataHangUp:
                    return ReadWriteResult.Error;
                case ATAResult.ataUserAborted:
                    return ReadWriteResult.Aborted;
            }
            // Any result not listed above, including ones added later to ATAResult, is reported as
            // Error.
            return ReadWriteResult.Error;
        }

        /// <summary>
        /// Replaces each character rejected by Path.GetInvalidPathChars with an underscore, keeping
        /// the length, so a model or serial can be used in a file path.
        /// </summary>
        private static string SafePath(string str)
        {
            string result = "";
            var invalidChars = new List<char>(System.IO.Path.GetInvalidPathChars());
            for (int i = 0; i < str.Length; ++i)
            {
                if (invalidChars.IndexOf(str[i]) != -1) result += "_";
                else result += str[i];
            }
            return result;
        }

        public string SafeModel
        {
            get
            {
                return SafePath(Model);
            }
        }

        public string SafeSerial
        {
            get
            {
                return SafePath(Serial);
            }
        }

        public string Model
        {
            get
            {
                return this.__DeviceInfo.Model;
            }
        }

        public string Serial
        {
            get
            {
                return this.__DeviceInfo.Serial;
            }
        }

        public string Firmware
        {
            get
            {
                return this.__DeviceInfo.Firmware;
            }
        }

        public bool IsLBA28Supported
        {
            get
            {
                return this.__DeviceInfo.LBA28Supported;
            }
        }

        public bool IsLBA48Supported
        {
            get
            {
                return this.__DeviceInfo.LBA48Supported;
            }
        }

        public bool IsSSD
        {
            get
            {
                // True when the lowest bit of element 10 in the identify sector's wReserved207
                // array is set.
                return ((this.__DeviceInfo.IdSector.wReserved207[10] & 1) == 1);
            }
        }

        public NetFSTools.ATADeviceInfo DeviceInfo
        {
            get
            {
                return this.__DeviceInfo;
            }
            set
            {
                this.__DeviceInfo = value;
            }
        }

        public string ModelFirmwareSerial
        {
            get
            {
                // Joins the three fields with single spaces, for example "M F S".
                return (((this.__DeviceInfo.Model + " ") + this.__DeviceInfo.Firmware) + " " + this.__DeviceInfo.Serial);
            }
        }

        public NetFSTools.LockedStatus LockedStatus
        {
            get
            {
                return this.__DeviceInfo.LockedStatus;
            }
        }

        public ulong Capacity
        {
            get
            {
                // This is a product of the cached geometry, for example 1000 sectors × 512 =
                // 512000 bytes, so it changes only when the device info is replaced.
                return (this.SectorCount * this.SectorSize);
            }
        }

        public uint SectorSize
        {
            get
            {
                return this.__DeviceInfo.SectorSize;
            }
        }

        public ulong SectorCount
        {
            get
            {
                return this.__DeviceInfo.SectorCount;
            }
        }

        public ATAStatus LastKnownStatus
        {
            get
            {
                // Comes from the channel's monitor status for this location rather than from
                // ReadStatus.
                return this.Channel.GetStatusForMonitor(this.Location);
            }
        }
    }
}
