using System;
using System.Runtime.InteropServices;
using ATADevices;
using Common;

namespace ATADevicesExample
{
    /// <summary>
    /// Finds the DriveMate units on USB, prints each unit's firmware version (the stamp FwUpdate reads) and the
    /// model, serial and capacity of the disks on its channels.
    /// </summary>
    public static class Program
    {
        const uint FIRMWARE_STAMP_OFFSET = 0x3EF0;

        public static int Main()
        {
            var controllers = HDCRecognizer.DetectDRMateControllers();
            Console.WriteLine("DriveMate units found: " + controllers.Count);
            foreach (DRMateController controller in controllers)
            {
                var channel = (DRMateChannel)controller.Channels[0];
                var stamp = new Segment(Marshal.SizeOf(typeof(FirmwareStamp)));
                uint read;
                channel.ReadFirmware(stamp, FIRMWARE_STAMP_OFFSET, (int)stamp.Size, out read);
                if (read == stamp.Size)
                {
                    var fw = Marshal.PtrToStructure<FirmwareStamp>(stamp.Data);
                    Console.WriteLine("Firmware version {0:X}.{1:X2}, build {2}", fw.Version >> 8, fw.Version & 0xFF, fw.Build);
                }
                else
                    Console.WriteLine("Firmware stamp not readable");

                controller.RescanDevices();
                foreach (ATAChannel ch in controller.Channels)
                    foreach (ATADevice device in ch.Devices)
                    {
                        var disk = device as ATADisk;
                        if (disk == null)
                            continue;
                        Console.WriteLine("{0} {1}: {2}, serial {3}, {4} sectors of {5} bytes ({6:N0} bytes)", ch.Port, disk.Location,
                            disk.Model, disk.Serial, disk.SectorCount, disk.SectorSize, disk.Capacity);
                    }
                controller.DriveMate.Dispose();
            }
            return controllers.Count > 0 ? 0 : 1;
        }
    }
}
