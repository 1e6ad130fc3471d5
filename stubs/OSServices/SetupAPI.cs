// Stand-in for the Windows device setup API (setupapi.dll / cfgmgr32.dll): it lists the devices of the simulated
// machine that the LLHelpers stand-in answers for: one DriveMate unit on USB (its bridge, VID A71A / PID 6830, and its
// GPIO, VID A71A / PID F320, as bulk interfaces) and one SATA controller in legacy mode whose I/O ranges are the
// primary channel 0x1F0-0x1F7 / 0x3F6. The environment variable OSSERVICES_NO_DEVICES=1 unplugs every device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OSServices.SetupAPI
{
    public static class SetupAPI
    {
        /// <summary>
        /// The interface class of USB bulk devices (the DDK "bulkusb" driver).
        /// </summary>
        public static Guid GUID_DEVINTERFACE_I82930_BULK = new Guid("873fdf61-61a8-11d1-aa5e-00c04fb1728b");

        internal const int DIGCF_PRESENT = 0x2;
        private const uint PCI_ROOT_DEVINST = 1;
        private const uint SATA_CONTROLLER_DEVINST = 2;
        private const uint USB_HOST_DEVINST = 3;

        private static bool Plugged
        {
            get { return Environment.GetEnvironmentVariable("OSSERVICES_NO_DEVICES") != "1"; }
        }

        private static DevInterfaceInfo UsbDevice(string vid, string pid, string serial, string description, uint devInst)
        {
            var info = new DevInfo(description, description, vid, pid, devInst, new List<object>());
            return new DevInterfaceInfo(info, "\\\\?\\usb#vid_" + vid.ToLowerInvariant() + "&pid_" + pid.ToLowerInvariant() + "#" + serial + "#{" + GUID_DEVINTERFACE_I82930_BULK + "}");
        }

        /// <summary>
        /// The present interfaces of an interface class.
        /// </summary>
        public static IEnumerable<DevInterfaceInfo> EnumInterfaces(Guid InterfaceClass, int Flags)
        {
            // Flags is ignored, so only present devices are listed, as with DIGCF_PRESENT; without
            // that flag the setup API also lists devices that are not plugged in.
            if (!Plugged || InterfaceClass != GUID_DEVINTERFACE_I82930_BULK)
                return Enumerable.Empty<DevInterfaceInfo>();
            return new[]
            {
                UsbDevice("A71A", "6830", "drivemate0", "DriveMate USB bridge", 10),
                UsbDevice("A71A", "F320", "drivemategpio0", "DriveMate GPIO", 11)
            };
        }

        /// <summary>
        /// The hard disk controllers.
        /// </summary>
        public static IEnumerable<DevInfo> EnumHDCs()
        {
            if (!Plugged)
                return Enumerable.Empty<DevInfo>();
            var resources = new List<object>
            {
                new IOResource(0x1F0, 0x1F7),
                new IOResource(0x3F6, 0x3F6 + 3)
            };
            return new[] { new DevInfo("Standard Serial ATA AHCI Controller", "Standard Serial ATA AHCI Controller", "8086", "2922", SATA_CONTROLLER_DEVINST, resources) };
        }

        /// <summary>
        /// The SCSI and RAID controllers.
        /// </summary>
        public static IEnumerable<DevInfo> EnumSCSIs()
        {
            return Enumerable.Empty<DevInfo>();
        }

        public static class Native
        {
            private const int CR_SUCCESS = 0;
            private const int CR_NO_SUCH_DEVNODE = 0x0D;

            /// <summary>
            /// The parent device node: the controllers hang on the PCI root.
            /// </summary>
            public static int CM_Get_Parent(ref uint Parent, uint DevInst, int Flags)
            {
                if (!Plugged || (DevInst != SATA_CONTROLLER_DEVINST && DevInst != USB_HOST_DEVINST && DevInst < 10))
                    return CR_NO_SUCH_DEVNODE;
                Parent = DevInst >= 10 ? USB_HOST_DEVINST : PCI_ROOT_DEVINST;
                return CR_SUCCESS;
            }
        }
    }
}
