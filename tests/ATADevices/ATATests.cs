using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ATADevices;
using ATADevices.Ethernet;
using Common;
using NetFSTools;
using Xunit;

namespace Tests.ATADevices
{
    public class ATATests
    {
        [Fact]
        public void StatusRegistersDecode()
        {
            var ready = new ATAStatus(0x50, 0x00);
            Assert.True(ready.ready && ready.drsc && !ready.busy);
            Assert.True(ready.IsValid());
            Assert.True(ready.IsReady());
            Assert.False(ready.IsSuspiсious());

            var aborted = new ATAStatus(0x51, 0x04);
            Assert.True(aborted.error && aborted.erabrt && !aborted.erunc);
            Assert.Contains("ERR: 1; ", aborted.ToString());
            Assert.Contains("ERABRT: 1; ", aborted.ToString());

            // RDY without DSC and no BSY is not a real status; all zeros neither.
            Assert.False(new ATAStatus(0x40, 0).IsValid());
            Assert.False(new ATAStatus(0x00, 0).IsValid());
            Assert.True(new ATAStatus(0x00, 0).IsSuspiсious());
            Assert.False(new ATAStatus(0xD0, 0).IsReady());
            Assert.Equal(new ATAStatus(0x58, 0x10), new ATAStatus(0x58, 0x10));
        }

        [Fact]
        public void RegisterMaskFollowsWrittenRegisters()
        {
            var regs = new ATARegisters();
            regs[IDERegister.ir2] = 1;
            regs[IDERegister.ir7] = 0xEC;
            Assert.Equal((ushort)0x84, regs.RegMask);
            Assert.Equal(0xEC, regs.Regs[7]);
            Assert.Equal(0x84, regs.DriveMateCompatibleRegMask);

            // The bridge carries the alternate register (bit 8) in bit 0.
            regs[IDERegister.irAlt] = 0x02;
            Assert.Equal((ushort)0x184, regs.RegMask);
            Assert.Equal(0x85, regs.DriveMateCompatibleRegMask);
        }

        [Fact]
        public void ResultsConvert()
        {
            Assert.Equal(SCSIResult.scsiOk, ATADevicesHelper.ConvertToSCSIResult(ATAResult.ataOk));
            Assert.Equal(SCSIResult.scsiTimeout, ATADevicesHelper.ConvertToSCSIResult(ATAResult.ataDRQTimeout));
            Assert.Equal(SCSIResult.scsiAborted, ATADevicesHelper.ConvertToSCSIResult(ATAResult.ataUserAborted));
            Assert.Equal(ReadWriteResult.Timeout, ATADevicesHelper.ConvertToReadWriteResult(ATAResult.ataRDYTimeout));
            Assert.Equal(ReadWriteResult.ErrorTargetPowerOff, ATADevicesHelper.ConvertToReadWriteResult(SCSIResult.targetPowerOff));
            Assert.Equal(ReadWriteResult.Postponed, ATADevicesHelper.ConvertToReadWriteResult(SCSIResult.Postponed));
            Assert.Throws<NotSupportedException>(() => ATADevicesHelper.ConvertToReadWriteResult((SCSIResult)250));
        }

        static void PutString(byte[] sector, int word, int words, string text)
        {
            text = text.PadRight(words * 2);
            for (int i = 0; i < words * 2; i += 2)
            {
                sector[(word * 2) + i] = (byte)text[i + 1];
                sector[(word * 2) + i + 1] = (byte)text[i];
            }
        }

        static void PutWord(byte[] sector, int word, ushort value)
        {
            BitConverter.GetBytes(value).CopyTo(sector, word * 2);
        }

        static byte[] IdentifySector()
        {
            var sector = new byte[512];
            PutString(sector, 10, 10, "WD-WCC4E1234567");
            PutString(sector, 23, 4, "80.00A80");
            PutString(sector, 27, 20, "WDC WD10EZEX-08M2NA0");
            PutWord(sector, 49, 0x0200);
            PutWord(sector, 60, 0xFFFF);
            PutWord(sector, 61, 0x0FFF);
            PutWord(sector, 83, 0x4400);
            PutWord(sector, 88, 0x207F);
            PutWord(sector, 100, 0x6DB0);
            PutWord(sector, 101, 0x7470);
            PutWord(sector, 128, 0x0007);
            PutWord(sector, 206, 0x0003);
            PutWord(sector, 217, 0x0001);
            return sector;
        }

        [Fact]
        public void IdentifySectorDescribesTheDisk()
        {
            var id = (IdSector)Helper.BytesToStructure(IdentifySector(), typeof(IdSector));
            var disk = new ATADisk(new ATAInvalidChannel(null), ATADeviceLocation.dlMaster, new ATADeviceInfo(id));

            Assert.Equal("WDC WD10EZEX-08M2NA0", disk.Model);
            Assert.Equal("WD-WCC4E1234567", disk.Serial);
            Assert.Equal("WDC WD10EZEX-08M2NA0 80.00A80 WD-WCC4E1234567", disk.ModelFirmwareSerial);
            Assert.True(disk.IsLBA28Supported);
            Assert.True(disk.IsLBA48Supported);
            Assert.True(disk.DeviceInfo.SCT_LongSectorSupported);
            Assert.True(disk.IsSSD);
            Assert.Equal(0x20, disk.DeviceInfo.IdSector.UltraDMA >> 8);
            Assert.Equal(1953525168UL, disk.SectorCount);
            Assert.Equal(1953525168UL * 512, disk.Capacity);
            Assert.Equal(LockedStatus.Locked, disk.LockedStatus);

            // Without 48-bit addressing the count is words 60-61; without security support nothing is locked.
            var old = IdentifySector();
            PutWord(old, 83, 0x4000);
            PutWord(old, 128, 0x0000);
            PutWord(old, 217, 0x0000);
            var info = new ATADeviceInfo((IdSector)Helper.BytesToStructure(old, typeof(IdSector)));
            Assert.False(info.LBA48Supported);
            Assert.Equal(0x0FFFFFFFUL, info.SectorCount);
            Assert.Equal(LockedStatus.NotSupported, info.LockedStatus);
            Assert.False(new ATADisk(null, ATADeviceLocation.dlSlave, info).IsSSD);
        }

        [Fact]
        public void ConfigurationSectorChecksumSumsToZero()
        {
            var sector = new Segment(512);
            sector.FillRandomly();
            Assert.Equal(512, Marshal.SizeOf(typeof(DeviceConfigurationIdentifySector)));
            DeviceConfigurationIdentifySector.CalculateChecksum(sector);
            byte[] bytes = Helper.CopyBytesFromSegment(sector);
            Assert.Equal(0xA5, bytes[510]);
            byte sum = 0;
            foreach (byte b in bytes)
                sum += b;
            Assert.Equal(0, sum);
        }

        [Fact]
        public void MeasureSamplesGiveStatisticsAndDownSample()
        {
            var samples = new MeasureSamples(8);
            for (int i = 1; i <= 6; i++)
                samples.AddSample(i, 10 * i);
            Assert.Equal(3.5, samples.GetAverageI5());
            Assert.Equal(35, samples.GetAverageI12());
            Assert.Equal(2, samples.CountOfMoreThanI12(40));

            double[,] block = samples.DequeueData(4);
            Assert.Equal(4, block.GetLength(1));
            Assert.Equal(10, block[0, 0]);
            Assert.Equal(4, block[1, 3]);
            Assert.Equal(2, samples.TotalSamples);
            Assert.Equal(5, samples.I5(0));

            var curve = new List<double> { 1, 3, 2, 8, 5, 7 };
            Assert.Equal(new List<double> { 2, 5, 6 }, MeasureSamples.DownSample(curve, 3));
            Assert.Equal(new List<double> { 3, 8, 7 }, MeasureSamples.DownSampleMax(curve, 3));
            Assert.Equal(new List<double> { 1, 2, 5 }, MeasureSamples.DownSampleMin(curve, 3));
            Assert.Equal(new List<double> { 2, 5, 6 }, MeasureSamples.DownSampleMidl(curve, 3));
            Assert.Null(MeasureSamples.DownSample(curve, 0));
            Assert.Equal(new List<double> { 1, 2 }, MeasureSamples.DownSample(new List<double> { 1, 2 }, 3)); // fewer samples than points
        }

        [Fact]
        public void ServerVersionsCompare()
        {
            Assert.True(DSEthernetModule.IsCompatible("2.6.9"));
            Assert.False(DSEthernetModule.IsCompatible("2.6.8"));
            Assert.True(DSEthernetModule.IsCompatible("2.7.0"));
            Assert.False(DSEthernetModule.IsCompatible("2.6"));
            Assert.Throws<ArgumentException>(() => DSEthernetModule.IsCompatible(""));

            Assert.True(DSEthernetModule.ServerHasOlderVersion("2.6.8"));
            Assert.False(DSEthernetModule.ServerHasOlderVersion("2.7.0"));
            Assert.True(DSEthernetModule.ServerHasOlderVersion("2.6", "2.6.1"));
            Assert.False(DSEthernetModule.ServerHasOlderVersion("2.6.9", "2.6.9"));
            Assert.True(DSEthernetModule.ServerHasOlderVersion("2.6.10", "2.7.0"));
            Assert.False(DSEthernetModule.ServerHasOlderVersion("2.6.10", "2.6.9"));
        }

        [Fact]
        public void BlocksOfSectorsAreEqualOnlyForTheSameRange()
        {
            Assert.Equal(new BlockOfSectors(1, 0).GetHashCode(), new BlockOfSectors(0, 31).GetHashCode());
            Assert.NotEqual(new BlockOfSectors(1, 0), new BlockOfSectors(0, 31));
            Assert.Equal(new BlockOfSectors(1, 0), new BlockOfSectors(1, 0));
        }
    }
}
