using System;
using System.Runtime.InteropServices;
using Common;

namespace ATADevices
{
    /// <summary>
    /// The 512-byte DEVICE CONFIGURATION IDENTIFY data: the modes, size and features a drive may be restricted to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DeviceConfigurationIdentifySector
    {
        private const int INTEGRITY_OFFSET = 510;
        private const byte INTEGRITY_SIGNATURE = 0xA5;

        public ushort Revision;                             // word 0
        public ushort MultiwordDMAModes;                    // word 1
        public ushort UltraDMAModes;                        // word 2
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] MaximumLBA;                         // words 3-6
        public ushort CommandSetFeatureSet;                 // word 7
        public ushort SerialATAFeatureSet;                  // word 8
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 246)]
        public ushort[] Reserved;                           // words 9-254
        public ushort Integrity;                            // word 255: A5h signature, checksum

        /// <summary>
        /// Writes the integrity word: the A5h signature and a checksum that makes all 512 bytes sum to zero.
        /// </summary>
        public static void CalculateChecksum(Segment Sector)
        {
            if (Sector == null) throw new ArgumentNullException("Sector");
            Marshal.WriteByte(Sector.Data, INTEGRITY_OFFSET, INTEGRITY_SIGNATURE);
            byte sum = 0;
            for (int i = 0; i < INTEGRITY_OFFSET + 1; i++)
                sum += Marshal.ReadByte(Sector.Data, i);
            Marshal.WriteByte(Sector.Data, INTEGRITY_OFFSET + 1, (byte)(0x100 - sum));
        }
    }
}
