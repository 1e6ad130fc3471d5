/*
 * Drives one simulated disk through the IDE driver the way a real caller does. The constructor
 * opens the driver, requires exactly one controller with one channel, rescans it, and initialises
 * the master position, so each test gets that channel and its master ATADisk. The tests then issue
 * commands at three levels: the disk's own read, write and verify methods, the ATACommandsDMA and
 * ATASpecification helpers, and raw register blocks through ProcessATACommand. The disk keeps its
 * state between tests, so any test that sets a limit, overlay or password undoes it before it
 * ends.
 */
using System;
using System.Linq;
using ATADevices;
using Common;
using NetFSTools;
using Xunit;

namespace Tests.ATADevices
{
    /// <summary>
    /// The simulated machine's SATA controller (legacy primary channel) through the affhdd driver, found, identified,
    /// read, written and commanded as a caller of IDEDriver and HDCRecognizer does it. The driver and its disk are
    /// one for the whole process, so these tests run alone.
    /// </summary>
    [Collection(FixedPortsCollection.NAME)]
    public class IDETests
    {
        /// <summary>
        /// Timeout handed to the command-level helpers and channel calls; the disk-level
        /// ReadSectors and WriteSectors calls take their own 5000 instead.
        /// </summary>
        const uint TIMEOUT = 10000;
        readonly IDEChannel __Channel;
        readonly ATADisk __Disk;

        /// <summary>
        /// xUnit builds a new instance for each fact, so InitDriver and Open run again before every
        /// test. This also brings the driver back after the test that points it at another file
        /// name.
        /// </summary>
        public IDETests()
        {
            IDEDriver.InitDriver();
            IDEDriver.Driver.Open();
            // Single throws unless detection finds exactly one controller, and the cast fails if
            // that controller is not an IDEController.
            var controller = (IDEController)HDCRecognizer.DetectIDEControllers().Single();
            Assert.Equal("Standard Serial ATA AHCI Controller", controller.FriendlyName);
            __Channel = (IDEChannel)controller.Channels.Single();
            // 0x1F0 and 0x3F6 are the legacy primary channel's command block and alternate status
            // ports.
            Assert.Equal((0x1F0, 0x3F6), (__Channel.BasePort, __Channel.AltPort));
            controller.RescanDevices();
            // RescanDevices must run before the device slots are read; the test expects nothing
            // usable behind the slave position.
            Assert.IsType<ATAUnknownDevice>(__Channel.SlaveDevice);
            // The master slot becomes an ATADisk only after InitChannel; Assert.IsType returns it
            // already typed.
            __Channel.InitChannel(ATADeviceLocation.dlMaster);
            __Disk = Assert.IsType<ATADisk>(__Channel.MasterDevice);
        }

        [Fact]
        public void DriverOpenFailsWhenItsServiceCannotStart()
        {
            // Stopping the driver's service means the next Open has to start it again, and that
            // start then fails with the file name changed below.
            new OSServices.Service(IDEDriver.DRIVER_FILENAME, "AffHdd").Stop();
            string driverFile = IDEDriver.DRIVER_FILENAME;
            // DRIVER_FILENAME is a static field for the whole process, so the finally block puts
            // the old name back whatever the asserts do.
            IDEDriver.DRIVER_FILENAME = "missing.sys";
            try
            {
                // InitDriver is run again after the name change, before Open is tried.
                IDEDriver.InitDriver();
                Assert.Throws<IDEDriverException>(() => IDEDriver.Driver.Open());
                Assert.False(IDEDriver.Driver.IsOpened);
                // With the driver not open, detection returns an empty sequence rather than
                // throwing.
                Assert.Empty(HDCRecognizer.DetectIDEControllers());
            }
            finally
            {
                IDEDriver.DRIVER_FILENAME = driverFile;
            }
        }

        [Fact]
        public void DiskIsIdentifiedReadWrittenAndVerified()
        {
            // Identity of the simulated disk: 262144 sectors of 512 bytes, with no security
            // password set.
            Assert.Equal("Simulated SATA Disk", __Disk.Model);
            Assert.Equal("IDESIM0001", __Disk.Serial);
            Assert.Equal(262144UL, __Disk.SectorCount);
            Assert.Equal(LockedStatus.Disabled, __Disk.LockedStatus);

            // Eight sectors, 8 * 512 = 4096 bytes.
            var data = new Segment(8 * 512);
            data.FillRandomly();
            var back = new Segment(8 * 512);
            // Written by PIO through the disk object and read back through ATACommandsDMA, so the
            // two paths are checked against each other.
            Assert.Equal(ReadWriteResult.OK, __Disk.WriteSectors(1000, 8, data, 5000, IOMode.PIO));
            Assert.Equal(ATAResult.ataOk, ATACommandsDMA.ReadSectors(__Disk, 1000, 8, back, TIMEOUT));
            Assert.Equal(Helper.CopyBytesFromSegment(data), Helper.CopyBytesFromSegment(back));
            data.FillRandomly();
            // The reverse pairing: a DMA write through the disk object, then a read through the
            // disk object.
            Assert.Equal(ReadWriteResult.OK, __Disk.WriteSectors(2000, 8, data, 5000, IOMode.DMA));
            Assert.Equal(ReadWriteResult.OK, __Disk.ReadSectors(2000, 8, back, 5000));
            Assert.Equal(Helper.CopyBytesFromSegment(data), Helper.CopyBytesFromSegment(back));
            // A 48-bit transfer (more than 256 sectors) by DMA.
            var big = new Segment(300 * 512);
            // The buffer is left unfilled because only the 300-sector length matters here.
            Assert.Equal(ATAResult.ataOk, ATACommandsDMA.WriteSectors(__Disk, 4000, 300, big, TIMEOUT));

            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadVerify(__Disk, 0, 200, TIMEOUT));
            // 262000 + 144 ends exactly at sector count 262144, so the last sector, 262143, is
            // included and the verify succeeds.
            Assert.Equal(ATAResult.ataOk, __Channel.VerifySectorsLBA48(0, TIMEOUT, 262000, 144));
            // 262100 + 100 reaches 262200, beyond the end of the disk, so the device reports an
            // error.
            Assert.Equal(ATAResult.ataERR, __Channel.VerifySectorsLBA28(0, TIMEOUT, 262100, 100));
            // 262140 + 8 = 262148 also runs past the end; the disk-level read reports Error and
            // the DMA write below reports ataERR.
            Assert.Equal(ReadWriteResult.Error, __Disk.ReadSectors(262140, 8, back, 5000));
            Assert.Equal(ATAResult.ataERR, ATACommandsDMA.WriteSectors(__Disk, 262140, 8, data, TIMEOUT));
        }

        [Fact]
        public void HostProtectedAreaAndConfigurationOverlayLimitTheDisk()
        {
            ulong native;
            // The native max address is the last LBA, one less than the 262144 sectors.
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadNativeMaxAddressExt(__Disk, out native));
            Assert.Equal(262143UL, native);
            // The driver hands back the registers as the device left them.
            var regs = new ATARegisters();
            // A raw command with no data buffer and direction ddNone; only the registers travel.
            regs[IDERegister.ir6] = 0xE0;
            regs[IDERegister.ir7] = 0xF8; // READ NATIVE MAX ADDRESS
            uint transferred = 0;
            Assert.Equal(ATAResult.ataOk, __Channel.ProcessATACommand(regs, null, DataDirection.ddNone, TIMEOUT, 0, ref transferred));
            // The three address bytes, low first, form 0x03FFFF = 262143, the same value the
            // helper returned.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x03 }, new[] { regs[IDERegister.ir3], regs[IDERegister.ir4], regs[IDERegister.ir5] });
            // Sets a protected area so that 200000 becomes the last addressable sector; the sector
            // count is refreshed only after ReIdentify.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SetMaxAddress(__Disk, 200000, true));
            __Disk.ReIdentify();
            // The last LBA is 200000, so there are 200001 sectors.
            Assert.Equal(200001UL, __Disk.SectorCount);
            // Two sectors from 200000 reach 200001, which the protected area now hides.
            Assert.Equal(ATAResult.ataERR, ATASpecification.ReadVerify(__Disk, 200000, 2, TIMEOUT));
            ulong native28;
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadNativeMaxAddress(__Disk, out native28));
            // The 28-bit form still reports the native limit, unchanged by the protected area.
            Assert.Equal(native, native28);
            // An overlay cannot be set while a protected area hides part of the disk.
            DeviceConfigurationIdentifySector dco;
            Assert.Equal(ATAResult.ataOk, ATASpecification.DeviceConfigurationIdentify(__Channel, ATADeviceLocation.dlMaster, out dco));
            // The refused set returns something other than the -1 that the accepted set further
            // down returns.
            Assert.NotEqual(-1, ATASpecification.DeviceConfigurationSet(__Channel, ATADeviceLocation.dlMaster, dco));
            // Raises the limit back to native, removing the protected area before the overlay is
            // tried again.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SetMaxAddress(__Disk, native, true));

            // MaximumLBA holds the limit as a low word then a high word: 0xFFFF | 3 << 16 =
            // 0x3FFFF = 262143.
            Assert.Equal(native, dco.MaximumLBA[0] | (ulong)dco.MaximumLBA[1] << 16);
            dco.MaximumLBA[0] = 0xFFFF;
            dco.MaximumLBA[1] = 0x0002; // 0x2FFFF
            Assert.Equal(-1, ATASpecification.DeviceConfigurationSet(__Channel, ATADeviceLocation.dlMaster, dco));
            // The overlay now caps even the native limit at 0x2FFFF = 196607.
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadNativeMaxAddressExt(__Disk, out native));
            Assert.Equal(0x2FFFFUL, native);
            // Restoring the overlay brings the native limit back to 262143, leaving the disk as
            // the other tests expect it.
            Assert.Equal(ATAResult.ataOk, ATASpecification.DeviceConfigurationRestore(__Channel, ATADeviceLocation.dlMaster));
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadNativeMaxAddressExt(__Disk, out native));
            Assert.Equal(262143UL, native);
        }

        [Fact]
        public void SecurityPasswordsGuardTheDiskAndEraseIt()
        {
            var data = new Segment(512);
            data.FillRandomly();
            Assert.Equal(ReadWriteResult.OK, __Disk.WriteSectors(10, 1, data, 5000, IOMode.PIO));

            // Setting a password turns security on, but the current session stays unlocked until
            // ReIdentify shows it.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SecurityLock(__Channel, ATADeviceLocation.dlMaster, "secret", false, ATASpecification.SecurityLevel.High));
            __Disk.ReIdentify();
            Assert.Equal(LockedStatus.Unlocked, __Disk.LockedStatus);
            // A wrong password fails both unlock and disable, and the password stays in force.
            Assert.Equal(ATAResult.ataERR, ATASpecification.SecurityUnlock(__Channel, ATADeviceLocation.dlMaster, "wrong", false));
            Assert.Equal(ATAResult.ataOk, ATASpecification.SecurityUnlock(__Channel, ATADeviceLocation.dlMaster, "secret", false));
            Assert.Equal(ATAResult.ataERR, ATASpecification.SecurityDisPwd(__Channel, ATADeviceLocation.dlMaster, "wrong", false));

            // Erasing needs the prepare command right before it.
            Assert.Equal(ATAResult.ataERR, ATASpecification.SecurityEraseUnit(__Channel, ATADeviceLocation.dlMaster, "secret", false));
            Assert.Equal(ATAResult.ataOk, ATASpecification.SecurityErasePrepare(__Channel, ATADeviceLocation.dlMaster));
            // After the prepare command, the erase with the right password succeeds.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SecurityEraseUnit(__Channel, ATADeviceLocation.dlMaster, "secret", false));
            var back = new Segment(512);
            // Filled randomly first so that the all-zero check proves the read really returned
            // zeros.
            back.FillRandomly();
            Assert.Equal(ReadWriteResult.OK, __Disk.ReadSectors(10, 1, back, 5000));
            Assert.All(Helper.CopyBytesFromSegment(back), b => Assert.Equal(0, b));
            __Disk.ReIdentify();
            // The erase also clears the password, so security goes back to Disabled.
            Assert.Equal(LockedStatus.Disabled, __Disk.LockedStatus);

            // At the Maximum level, disabling with the right password still returns the disk to
            // Disabled, so later tests find it without a password.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SecurityLock(__Channel, ATADeviceLocation.dlMaster, "again", false, ATASpecification.SecurityLevel.Maximum));
            Assert.Equal(ATAResult.ataOk, ATASpecification.SecurityDisPwd(__Channel, ATADeviceLocation.dlMaster, "again", false));
            __Disk.ReIdentify();
            Assert.Equal(LockedStatus.Disabled, __Disk.LockedStatus);
        }

        [Fact]
        public void SmartSctLongSectorsAndFeatures()
        {
            int smart;
            // The test expects a status of 0 from the SMART query.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SmartReturnStatus(__Disk, out smart));
            Assert.Equal(0, smart);
            Assert.True(__Disk.DeviceInfo.SCT_LongSectorSupported);
            // The SCT status page, read once through SMART and once through the general purpose
            // log, reports the same format version, 2.
            Assert.Equal(2, ATASpecification.SCTReadStatus_SMART(__Disk, TIMEOUT).Value.FormatVersion);
            Assert.Equal(2, ATASpecification.SCTReadStatus_GPL(__Disk, TIMEOUT).Value.FormatVersion);

            var data = new Segment(512);
            data.FillRandomly();
            Assert.Equal(ReadWriteResult.OK, __Disk.WriteSectors(50, 1, data, 5000, IOMode.PIO));
            var sector = new Segment(512);
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadLong(__Disk, 50, sector, TIMEOUT));
            Assert.Equal(Helper.CopyBytesFromSegment(data), Helper.CopyBytesFromSegment(sector));
            // Zeroed so that the SCT read must refill the buffer for the comparison to pass.
            sector.FillZero();
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadLongSCT(__Disk, 50, sector, TIMEOUT));
            Assert.Equal(Helper.CopyBytesFromSegment(data), Helper.CopyBytesFromSegment(sector));

            // A sector made bad (WRITE LONG) cannot be read nor verified until it is written again.
            Assert.Equal(ReadWriteResult.OK, __Disk.VerifySectors(55, 10));
            Assert.Equal(ATAResult.ataOk, ATASpecification.MakeBad(__Disk, 60, TIMEOUT));
            Assert.Equal(ReadWriteResult.Error, __Disk.ReadSectors(60, 1, sector, 5000));
            Assert.Equal(ReadWriteResult.Error, __Disk.VerifySectors(55, 10));
            // Writing the sector normally again makes it readable.
            Assert.Equal(ReadWriteResult.OK, __Disk.WriteSectors(60, 1, data, 5000, IOMode.PIO));
            Assert.Equal(ReadWriteResult.OK, __Disk.ReadSectors(60, 1, sector, 5000));

            // Subcommand 0x03 carries a transfer mode value in its second argument; here that is
            // PIO4, and the device accepts it.
            Assert.Equal(ATAResult.ataOk, ATASpecification.SetFeature(__Channel, ATADeviceLocation.dlMaster, 0x03, (byte)TransferMode.tmPIO4));
            // The device rejects an unsupported subcommand value with ataERR.
            Assert.Equal(ATAResult.ataERR, ATASpecification.SetFeature(__Channel, ATADeviceLocation.dlMaster, 0x77, 0));
            Assert.Equal(ATAResult.ataOk, ATASpecification.SetReadLookAhead(__Disk, false));
            Assert.Equal(ATAResult.ataOk, ATASpecification.SpinDown(__Disk, TIMEOUT));
        }
    }
}
