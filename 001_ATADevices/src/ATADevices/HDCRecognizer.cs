/*
 * Detects disk controllers. When the IDE driver is open, DetectIDEControllers builds an
 * IDEController for each SetupAPI disk or SCSI controller whose friendly name matches the accepted
 * SATA patterns. It links child controllers to parents through CM_Get_Parent, builds IDEChannels
 * from pairs of I/O port ranges, and returns only controllers with no parent in the list.
 * DetectDRMateControllers and DetectUSBWellaLin open a DriveMate for each bulk USB interface with
 * the listed vendor and product IDs. Each accepted device becomes a DRMateController with a SATA
 * channel and an IDE channel.
 */
using System;
using ATADevices.Information;
using System.Collections.Generic;
using OSServices;
using OSServices.SetupAPI;
using ATADevices.Ethernet;
using System.Linq;
using Communication;

namespace ATADevices
{
    /// <summary>
    /// Provides services for system hard disk controllers detection.
    /// </summary>
    public static class HDCRecognizer
    {
        /// <summary>
        /// Enumerates system's
        /// </summary>
        public static List<ATAController> DetectIDEControllers()
        {
            // Without an opened IDE driver, the result is an empty list, not null.
            if (!IDEDriver.Driver.IsOpened)
                return new List<ATAController>();

            List<DevInfo> rawHDCs = new List<DevInfo>(SetupAPI.EnumHDCs());
            // SCSI controllers are appended after the disk controllers and pass through the same
            // name filters.
            rawHDCs.InsertRange(rawHDCs.Count, SetupAPI.EnumSCSIs());

            List<ATAController> Result = new List<ATAController>();
            Dictionary<ATAController, ATAController> parentMap = new Dictionary<ATAController, ATAController>();

            foreach (var eh in rawHDCs)
            {
                if (eh.FriendlyName == null)
                    continue;
                // These two names are dropped first, even though they would also match the accept
                // list below.
                if (eh.FriendlyName.Contains("SATA AHCI Controller") || eh.FriendlyName.Contains("SATA RAID Controller"))
                    continue;

                // A controller is kept only if its name contains one of these four substrings.
                if (!eh.FriendlyName.Contains("Serial ATA AHCI") && !eh.FriendlyName.Contains("SATA AHCI") && !eh.FriendlyName.Contains("SATA RAID") &&
                   !eh.FriendlyName.Contains("Serial ATA RAID Controller"))
                    continue;

                ATAController ac = new IDEController(eh);
                Result.Add(ac);
            }

            // Checks every ordered pair. When CM_Get_Parent succeeds and another controller's
            // parent instance is this one, that controller joins this one's SubControllers and is
            // mapped to it as parent.
            foreach (ATAController hdc in Result)
            {
                IDEController thisController = (IDEController)hdc;
                bool iAmAChild = false;
                foreach (ATAController anotherHdc in Result)
                {
                    IDEController anotherController = (IDEController)anotherHdc;
                    uint parentId = 0;
                    if (SetupAPI.Native.CM_Get_Parent(ref parentId, anotherController.DevInfo.DevInst, 0) == 0 && parentId == thisController.DevInfo.DevInst)
                    {
                        thisController.SubControllers.Add(anotherController);
                        parentMap[anotherController] = thisController;
                        iAmAChild = true;                        
                    }

                    // A null entry marks a controller as top level. It is added only while the
                    // current outer controller has found no child, never replaces an existing
                    // entry, and is overwritten if a parent is found later.
                    if (!iAmAChild && !parentMap.ContainsKey(anotherController))
                        parentMap[anotherController] = null;
                }
            }

            //Then it scans at all possible channels
            foreach (ATAController hdc in Result)
            {
                IDEController ic = (IDEController)hdc;


                ushort basesc = 0, baseep = 0;
                // Walks the controller's resources, keeping only I/O ranges. It pairs an 8-byte
                // range (the base) with a 4- or 2-byte range, builds a channel once both are set,
                // then clears both for the next pair.
                foreach (object res in ic.DevInfo.Resources.Value)
                {
                    if (res is IOResource == false)
                        continue;
                    IOResource iorange = (IOResource)res;
                    // Ranges based below 0x900 are skipped unless the base is one of the four
                    // listed addresses.
                    if (iorange.IO_Header.IOD_Alloc_Base < 0x900 && iorange.IO_Header.IOD_Alloc_Base != 0x1f0 && iorange.IO_Header.IOD_Alloc_Base != 0x170 && iorange.IO_Header.IOD_Alloc_Base != 0x376 && iorange.IO_Header.IOD_Alloc_Base != 0x3f6)
                        continue;

                    ushort b = (ushort)iorange.IO_Header.IOD_Alloc_Base;
                    ushort e = (ushort)iorange.IO_Header.IOD_Alloc_End;
                    // End minus base of 7 means 8 ports, 3 means 4 and 1 means 2; any other length
                    // is skipped. For example, 0x1f0 to 0x1f7 becomes basesc.
                    if (e - b != 7 && e - b != 3 && e - b != 1)
                        continue;

                    if (e - b == 7)//8 bytes - basic address
                        basesc = b;
                    else
                        baseep = b;

                    if (basesc != 0 && baseep != 0)
                    {
                        IDEChannel chn;
                        // Tested on the range that completes the pair. If the 4-byte range comes
                        // second and the base is not listed, baseep + 2 is used: ranges
                        // 0xD000-0xD007 then 0xD100-0xD103 give 0xD000 with 0xD102. If the 8-byte
                        // range comes second, no offset is added.
                        if ((e - b) == 3 && (basesc != 0x01f0 && basesc != 0x0170 && basesc != 0x03f6 && basesc != 0x0376))
                            chn = new IDEChannel(hdc, basesc, (ushort)(baseep + 2), ic.DevInfo, IDEDriver.Driver);
                        else
                            chn = new IDEChannel(hdc, basesc, baseep, ic.DevInfo, IDEDriver.Driver);
                        basesc = 0; baseep = 0;
                        hdc.Channels.Add(chn);
                    }
                }
            }

            List<ATAController> FilteredResult = new List<ATAController>();
            // Only controllers mapped to null are returned. Child controllers stay reachable
            // through their parent's SubControllers and received their own channels above.
            foreach (ATAController ac in parentMap.Keys)
                if (parentMap[ac] == null)
                    FilteredResult.Add(ac);

            return FilteredResult;
        }

        /// <summary>
        /// Наиболее используемый тип контроллера. Может определить:
        /// - контроллеры SATA
        /// - контроллеры PATA card readers
        /// - контроллеры PATA Bridge (USB-ATA)
        /// - контроллеры PATA системной материнской платы
        /// </summary>
        public static List<ATAController> DetectDRMateControllers()
        {
            List<ATAController> res = new List<ATAController>();

            foreach (DevInterfaceInfo atadev in SetupAPI.EnumInterfaces(SetupAPI.GUID_DEVINTERFACE_I82930_BULK, 0x2))
            {
                DevInterfaceInfo target = atadev;
                // IDs are compared as strings; any other device is skipped.
                if (target.DevInfo.VendorId != "A71A")
                    continue;

                if (target.DevInfo.ProductId != "6830")
                    continue;

                DriveMate Driv;
                try
                {
                    // Any exception from the DriveMate constructor, such as a failed GPIO ping,
                    // skips the device.
                    Driv = new DriveMate(target);
                }
                catch
                {
                    continue;
                }

                // A device without exactly one bridge is disposed and skipped.
                if (Driv.Briges.Count != 1)
                {
                    Driv.Dispose();
                    continue;
                }
                DRMateController DRMC = new DRMateController(Driv);
                // Both channels are created with 0 and differ only in their port commutation.
                DRMC.Channels.Add(new DRMateChannel(DRMC, 0, PortCommutation.SATA));
                DRMC.Channels.Add(new DRMateChannel(DRMC, 0, PortCommutation.IDE));
                res.Add(DRMC);
            }

            return res;
        }

        /// <summary>
        /// Same selection as DetectDRMateControllers, but returns the first controller that
        /// IsBadController accepts, or null.
        /// </summary>
        public static DRMateController DetectUSBWellaLin()
        {
            foreach (DevInterfaceInfo atadev in SetupAPI.EnumInterfaces(SetupAPI.GUID_DEVINTERFACE_I82930_BULK, 0x2))
            {
                DevInterfaceInfo target = atadev;
                if (target.DevInfo.VendorId != "A71A" ||
                    target.DevInfo.ProductId != "6830")
                    continue;

                DriveMate Driv;
                try
                {
                    Driv = new DriveMate(target);
                }
                catch
                {
                    continue;
                }

                if (Driv.Briges.Count != 1)
                {
                    Driv.Dispose();
                    continue;
                }
                DRMateController DRMC = new DRMateController(Driv);
                DRMC.Channels.Add(new DRMateChannel(DRMC, 0, PortCommutation.SATA));
                DRMC.Channels.Add(new DRMateChannel(DRMC, 0, PortCommutation.IDE));

                // A rejected controller's DriveMate is disposed and the search continues.
                if (IsBadController(DRMC))
                {
                    Driv.Dispose();
                    continue;
                }
                return DRMC;
            }

            return null;
        }

        /// <summary>
        /// Returns true for a null controller or channel list, a channel that is not a
        /// DRMateChannel, or a channel lacking a DriveMate or default GPIO. An empty channel list
        /// returns false.
        /// </summary>
        private static bool IsBadController(DRMateController newController)
        {
            if (newController == null)
                return true;

            if (newController.Channels == null)
                return true;


            for (int i = 0; i < newController.Channels.Count; i++)
            {
                DRMateChannel ch = newController.Channels[i] as DRMateChannel;
                if (ch == null)
                    return true;

                if (ch.DriveMate == null)
                    return true;

                if (ch.DriveMate.DefaultGPIO == null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Специализированный тип контроллера Bridge, являющихся USB-CDROM-ами
        /// </summary>
        public static UnflashedBridge DetectUnflashedBridges()
        {
            foreach (DevInterfaceInfo atadev in SetupAPI.EnumInterfaces(SetupAPI.GUID_DEVINTERFACE_I82930_BULK, 0x2))
            {
                DevInterfaceInfo target = atadev;
                if (target.DevInfo.VendorId != "04B4" ||
                    target.DevInfo.ProductId != "8613")
                    break;

                try
                {
                    return null;
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Raised by ATADiskSpace when a sector read or write returns nonzero.
    /// </summary>
    public class DiskException : Exception
    {
        public DiskException(string message) : base(message)
        { }
    }
}
