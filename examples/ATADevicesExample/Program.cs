/*
 * Command-line tour of the ATADevices library. Each path opens one kind of controller and hands it
 * to PrintDisks, which rescans and prints only the devices that are ATADisk. In Main the optional
 * Ethernet unit comes first, then the USB DriveMate units, each disposed once its disks are
 * printed, then the IDE driver, where a failed open ends the run early. The exit code is 0 when at
 * least one DriveMate or IDE controller was found and 1 otherwise; the Ethernet unit does not
 * count toward it.
 */
using System;
using System.Runtime.InteropServices;
using ATADevices;
using ATADevices.Ethernet;
using ATADevices.Information;
using Common;
using Communication;

namespace ATADevicesExample
{
    /// <summary>
    /// Finds the DriveMate units on USB, prints each unit's firmware version (the stamp FwUpdate reads) and the
    /// model, serial and capacity of the disks on its channels; then opens the affhdd driver and lists the IDE/SATA
    /// controllers and their disks the same way. Given a unit's IP, it also opens that DriveMate unit over Ethernet
    /// (source and target SATA ports, IDE bridge) and lists its version and disks.
    /// Usage: ATADevicesExample [UNIT-IP]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Offset passed to ReadFirmware at which the FirmwareStamp structure is read.
        /// </summary>
        const uint FIRMWARE_STAMP_OFFSET = 0x3EF0;

        public static int Main(string[] args)
        {
            if (args.Length > 0)
                PrintEthernetUnit(args[0]);

            var controllers = HDCRecognizer.DetectDRMateControllers();
            Console.WriteLine("DriveMate units found: " + controllers.Count);
            foreach (DRMateController controller in controllers)
            {
                // The firmware is read through the first channel only; the cast throws if that
                // channel is not a DRMateChannel.
                var channel = (DRMateChannel)controller.Channels[0];
                var stamp = new Segment(Marshal.SizeOf(typeof(FirmwareStamp)));
                uint read;
                channel.ReadFirmware(stamp, FIRMWARE_STAMP_OFFSET, (int)stamp.Size, out read);
                // A short read leaves part of the buffer unfilled, so the stamp is parsed only
                // when read equals the structure size.
                if (read == stamp.Size)
                {
                    var fw = Marshal.PtrToStructure<FirmwareStamp>(stamp.Data);
                    // Version holds the major number in its high byte and the minor in its low
                    // byte: 0x0203 prints as 2.03.
                    Console.WriteLine("Firmware version {0:X}.{1:X2}, build {2}", fw.Version >> 8, fw.Version & 0xFF, fw.Build);
                }
                else
                    Console.WriteLine("Firmware stamp not readable");

                PrintDisks(controller);
                controller.DriveMate.Dispose();
            }

            // InitDriver must come before Driver.Open. An IDEDriverException from Open ends Main,
            // which still returns 0 if any USB unit was found.
            IDEDriver.InitDriver();
            try
            {
                IDEDriver.Driver.Open();
            }
            catch (IDEDriverException e)
            {
                Console.WriteLine("IDE driver: " + e.Message);
                return controllers.Count > 0 ? 0 : 1;
            }
            var ideControllers = HDCRecognizer.DetectIDEControllers();
            Console.WriteLine("IDE/SATA controllers found: " + ideControllers.Count);
            foreach (ATAController controller in ideControllers)
            {
                Console.WriteLine(controller.FriendlyName);
                PrintDisks(controller);
            }
            return controllers.Count + ideControllers.Count > 0 ? 0 : 1;
        }

        static void PrintEthernetUnit(string ip)
        {
            // Stop in finally runs only if the router got connected, both on success and after a
            // CommunicationException.
            var router = new CommandPacketRouter(ip);
            try
            {
                router.ConnectToServer();
                DSEthernetModule module = DSEthernetModule.Instance;
                module.Initialize(router);
                string version = module.GetServerVersion();
                // An incompatible version only marks the output; the configuration and listing
                // still go ahead.
                Console.WriteLine("Ethernet unit {0}: server {1}{2}", ip, version, DSEthernetModule.IsCompatible(version) ? "" : " (not compatible)");
                // The same master-only device list serves both SATA ports, while the IDE bridge
                // channel gets both a master and a slave.
                var master = new[] { new ATADeviceInfo(ATADeviceLocation.dlMaster) };
                module.SetupDeviceConfiguration(new[]
                {
                    new ATAControllerInfo("SATA", "SATA Controller", new[] { new ATAChannelInfo(0, PortCommutation.SATA, master), new ATAChannelInfo(1, PortCommutation.SATA, master) }),
                    new ATAControllerInfo("IDE", "IDE Bridge Controller", new[] { new ATAChannelInfo(0, PortCommutation.IDE,
                        new[] { new ATADeviceInfo(ATADeviceLocation.dlMaster), new ATADeviceInfo(ATADeviceLocation.dlSlave) }) })
                });
                foreach (ATAController controller in module.Controllers)
                    PrintDisks(controller);
            }
            catch (CommunicationException e)
            {
                // Only CommunicationException is caught here, so Main goes on to the USB and IDE
                // listings after a unit that cannot be reached.
                Console.WriteLine("Ethernet unit {0}: {1}", ip, e.Message);
            }
            finally
            {
                if (router.IsConnected)
                    router.Stop();
            }
        }

        static void PrintDisks(ATAController controller)
        {
            controller.RescanDevices();
            foreach (ATAChannel ch in controller.Channels)
                foreach (ATADevice device in ch.Devices)
                {
                    var disk = device as ATADisk;
                    // Devices that are not ATADisk are skipped without any output.
                    if (disk == null)
                        continue;
                    Console.WriteLine("{0} {1}: {2}, serial {3}, {4} sectors of {5} bytes ({6:N0} bytes)", ch.Port, disk.Location,
                        disk.Model, disk.Serial, disk.SectorCount, disk.SectorSize, disk.Capacity);
                }
        }
    }
}
