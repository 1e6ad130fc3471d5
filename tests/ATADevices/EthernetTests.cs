using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ATADevices;
using ATADevices.Ethernet;
using ATADevices.Information;
using Common;
using Communication;
using DSEthernetUnit;
using Xunit;

namespace Tests.ATADevices
{
    /// <summary>
    /// A DriveMate unit over Ethernet (the stand-in on 127.0.0.1), driven through DSEthernetModule as a client does it.
    /// </summary>
    [Collection(FixedPortsCollection.NAME)]
    public class EthernetTests : IDisposable
    {
        readonly EthernetUnit __Unit = new EthernetUnit();
        readonly CommandPacketRouter __Router = new CommandPacketRouter("127.0.0.1");
        readonly DSEthernetModule __Module = DSEthernetModule.Instance;

        public EthernetTests()
        {
            __Unit.Start();
            __Router.ConnectToServer();
            __Module.Initialize(__Router);
            var master = new[] { new ATADeviceInfo(ATADeviceLocation.dlMaster) };
            __Module.SetupDeviceConfiguration(new[]
            {
                new ATAControllerInfo("SATA", "SATA Controller", new[] { new ATAChannelInfo(0, PortCommutation.SATA, master), new ATAChannelInfo(1, PortCommutation.SATA, master) }),
                new ATAControllerInfo("IDE", "IDE Bridge Controller", new[] { new ATAChannelInfo(0, PortCommutation.IDE,
                    new[] { new ATADeviceInfo(ATADeviceLocation.dlMaster), new ATADeviceInfo(ATADeviceLocation.dlSlave) }) })
            });
            __Module.RescanDevices();
        }

        public void Dispose()
        {
            __Module.Stop();
            __Unit.Stop();
        }

        DSEthernetDisk Source
        {
            get { return Assert.IsType<DSEthernetDisk>(__Module.SourceSATAChannel.MasterDevice); }
        }

        static byte[] Bytes(Segment segment)
        {
            return Helper.CopyBytesFromSegment(segment);
        }

        [Fact]
        public void RescanFindsTheConfiguredDisksAndVersionsAreChecked()
        {
            Assert.Equal("Unit Source Disk", Source.Model);
            Assert.Equal("UNITSRC01", Source.Serial);
            Assert.Equal(2097152UL, Source.SectorCount);
            Assert.Equal("Unit Target Disk", __Module.TargetDisk.Model);
            Assert.True(__Module.Controllers[1].UsesIDEBridge);
            Assert.Equal("Unit IDE Disk", ((ATADisk)__Module.SourceIDEChannel.MasterDevice).Model);
            Assert.IsType<ATAUnknownDevice>(__Module.SourceIDEChannel.SlaveDevice);

            Assert.Equal(new[] { "127.0.0.1" }, __Module.GetServerIPS());
            Assert.True(DSEthernetModule.IsCompatible(__Module.GetServerVersion()));
            __Unit.ServerVersion = "2.5.3";
            Assert.False(DSEthernetModule.IsCompatible(__Module.GetServerVersion()));
            Assert.True(DSEthernetModule.ServerHasOlderVersion(__Module.GetServerVersion()));
        }

        [Fact]
        public void SectorsAreWrittenReadVerifiedAndReadThroughTheLargePort()
        {
            DSEthernetDisk disk = Source;
            var data = new Segment(8 * 512);
            data.FillRandomly();
            Assert.Equal(ReadWriteResult.OK, disk.WriteSectors(5000, 8, data, 5000));
            var back = new Segment(8 * 512);
            Assert.Equal(ReadWriteResult.OK, disk.ReadSectors(5000, 8, back, 5000));
            Assert.Equal(Bytes(data), Bytes(back));
            Assert.Equal(ReadWriteResult.OK, disk.VerifySectors(5000, 8));
            Assert.Equal(ReadWriteResult.Error, disk.VerifySectors(2097150, 8));
            Assert.Equal(ReadWriteResult.Error, disk.ReadSectors(2097150, 8, back, 5000));

            // The task-file path: READ NATIVE MAX ADDRESS EXT through the channel's registers.
            ulong max;
            Assert.Equal(ATAResult.ataOk, ATASpecification.ReadNativeMaxAddressExt(disk, out max));
            Assert.Equal(2097151UL, max);

            __Module.SetupLargeDataHandler(disk);
            back.FillZero();
            Assert.True(disk.PlanReadingInCache(true, 5000, 8, 0, 512, IOMode.DMA, 5000, true));
            SCSIResultWithData local = disk.ReadSectorsLocally(5000, 8, back);
            Assert.Equal(SCSIResult.scsiOk, local.Result);
            Assert.Equal(Bytes(data), Bytes(back));
        }

        static T[] Collect<T>(Func<T[]> flush, int expected)
        {
            var all = new System.Collections.Generic.List<T>();
            Assert.True(SpinWait.SpinUntil(() => { all.AddRange(flush()); return all.Count >= expected; }, 10000));
            return all.ToArray();
        }

        [Fact]
        public void ErasingScanningAndFillingWork()
        {
            DSEthernetDisk disk = Source;
            SCSIWritingResult erased = disk.EraseWithPattern(100, 16, FillType.Pattern, "DEADBEEF");
            Assert.Equal(SCSIResult.scsiOk, erased.Result);
            Assert.Equal(-1, disk.CompareBlockWithPattern(100, 16, "DEADBEEF"));
            Assert.Equal(99, disk.CompareBlockWithPattern(99, 4, "DEADBEEF"));
            var sector = new Segment(512);
            Assert.Equal(ReadWriteResult.OK, disk.ReadSectors(115, 1, sector, 5000));
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0xDE }, Bytes(sector).Take(5));

            disk.MediaScanStart(0, 4095, MediaScanType.Linear);
            ATAResultWithData[] scanned = Collect(disk.MediaScanFlushResults, 16);
            disk.MediaScanEnd();
            Assert.Equal(16, scanned.Length);
            Assert.All(scanned, r => Assert.Equal(ATAResult.ataOk, r.Result));
            Assert.Equal(3840, scanned.Last().LBA);
            Assert.Equal(ATAResult.ataOk, disk.MediaScanRead(10));
            Assert.Equal(ATAResult.ataERR, disk.MediaScanRead(2097152));

            disk.StartErasingAtServer(1024, 2047, FillType.LBANumber, "");
            SCSIWritingResult[] filled = Collect(disk.FlushServerErasingResults, 4);
            disk.StopErasingAtServer();
            Assert.Equal(new long[] { 1024, 1280, 1536, 1792 }, filled.Select(r => r.LBA));
            Assert.Equal(ReadWriteResult.OK, disk.ReadSectors(1500, 1, sector, 5000));
            Assert.Equal(1500L, BitConverter.ToInt64(Bytes(sector), 8));
        }

        [Fact]
        public void DiskToDiskCopyTakesTheSourceAndItsChecksum()
        {
            var data = new Segment(8 * 512);
            data.FillRandomly();
            Assert.Equal(ReadWriteResult.OK, Source.WriteSectors(64, 8, data, 5000));

            DSEthernetDisk target = __Module.TargetDisk;
            target.InitializeDiskToDiskCopyMode("00", true, HashType.MD5);
            Assert.True(target.DiskToDiskCopyModeEnabled);
            Assert.Equal(ReadWriteResult.OK, target.WriteSectors(64, 8, new Segment(8 * 512), 5000));
            SCSIWritingResult[] writes;
            Assert.True(target.FlushDiskToDiskCopyModeState(out writes));
            Assert.Equal(64, writes.Single().LBA);
            Assert.Equal(SCSIResult.scsiOk, writes.Single().Result);
            Assert.Equal(MD5.HashData(Bytes(data)), target.SetStandardMode());

            var back = new Segment(8 * 512);
            Assert.Equal(ReadWriteResult.OK, target.ReadSectors(64, 8, back, 5000));
            Assert.Equal(Bytes(data), Bytes(back));
        }

        [Fact]
        public void GpioAnswersAndATargetPowerLossUnregistersTheTarget()
        {
            DriveMateGPIO gpio = __Module.GPIO;
            Assert.Equal(DriveMateGPIOStatus.gsOK, gpio.Ping());
            Assert.True(__Unit.GpioOperations > 0);
            Assert.True(gpio.HDDPower);
            gpio.PlaySound(DriveMateGPIO.SoundShortBeep);
            Assert.Equal(DriveMateGPIO.SoundShortBeep, __Unit.LastSound);

            DSEthernetDisk target = __Module.TargetDisk;
            Assert.True(target.RegisterEthernetDiskAsScsi());
            __Unit.TargetPower = false;
            Assert.Equal(DriveMateGPIOStatus.gsOK, gpio.Ping());
            Assert.False(gpio.HDDPower);
            Assert.False(target.IsRegisteredInOS());
        }

        [Fact]
        public void ShortCircuitIsRaisedWhenASecondReportConfirmsIt()
        {
            byte reported = 0;
            ShortCircuitStatusNotificationDelegate handler = status => reported = status;
            __Module.ShortCircuit += handler;
            try
            {
                __Unit.ShortCircuit = 3;
                Assert.Equal(3, __Module.GPIO.ShortCircuit);
                Assert.Equal(0, reported);
                Assert.Equal(3, __Module.GPIO.ShortCircuit);
                Assert.Equal(3, reported);
            }
            finally
            {
                __Module.ShortCircuit -= handler;
            }
        }

        [Fact]
        public void SerialPortRoundTrip()
        {
            var port = new DSEthernetSerialPort();
            __Router.SetNotificationHandler(new DSEthernetNotificationHandler(port));
            var received = new ManualResetEventSlim(false);
            port.DataReceived += (sender, e) => received.Set();
            port.BaudRate = 115200;
            Assert.Equal(115200, port.BaudRate);
            port.ReceivedBytesThreshold = 3;
            port.Open();
            Assert.True(port.IsOpen);
            port.Write("AT");
            Assert.False(received.Wait(200));
            port.Write("\r");
            Assert.True(received.Wait(5000));
            Assert.Equal("AT\r", port.ReadExisting());
            port.Close();
            Assert.False(port.IsOpen);
            Assert.Throws<CommunicationException>(() => port.Write("x"));
        }
    }
}
