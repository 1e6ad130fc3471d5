using System;
using System.Runtime.InteropServices;

namespace ATADevices
{
    /// <summary>
    /// What the DriveMate bridge is told about the drive behind one of its LUNs (vendor request VRQ_LUNINFO, 12 bytes):
    /// whether a drive is there, whether it takes 48-bit commands, the DMA mode and PIO modes to use, and its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LUNData
    {
        public byte Present;
        public byte Lba48;
        public byte UdmaTransferMode;
        public byte MaxPIO;
        public ulong SectorCount;

        public static LUNData NoDevice(ATADeviceLocation Location)
        {
            return new LUNData { UdmaTransferMode = (byte)UsbTransferMode.UTM_NO_TRANSFER, MaxPIO = (byte)MaxPIOCapability.PIO_NONE };
        }

        /// <summary>
        /// The fastest modes the bridge and the drive share: UDMA 0-2 (word 88), else multiword DMA 0-2 (word 63);
        /// PIO 3 and 4 from word 64.
        /// </summary>
        public static LUNData FromIdSector(ATADeviceLocation Location, NetFSTools.ATADeviceInfo DeviceInfo)
        {
            NetFSTools.IdSector id = DeviceInfo.IdSector;
            var result = new LUNData
            {
                Present = 1,
                Lba48 = (byte)(DeviceInfo.LBA48Supported ? 1 : 0),
                UdmaTransferMode = (byte)UsbTransferMode.UTM_NO_TRANSFER,
                MaxPIO = (byte)(id.wReserved62 == null ? 0 : id.wReserved62[64 - 62] & 0x03),
                SectorCount = DeviceInfo.SectorCount
            };
            int udma = id.UltraDMA & 0x07, mwdma = id.wReserved62 == null ? 0 : id.wReserved62[63 - 62] & 0x07;
            if (udma != 0)
                result.UdmaTransferMode = (byte)((int)UsbTransferMode.UTM_UDMA_MODE_0 + HighestBit(udma));
            else if (mwdma != 0)
                result.UdmaTransferMode = (byte)((int)UsbTransferMode.UTM_DMA_MODE_0 + HighestBit(mwdma));
            return result;
        }

        private static int HighestBit(int Mask)
        {
            int bit = 0;
            while ((Mask >>= 1) != 0)
                bit++;
            return bit;
        }
    }
}
