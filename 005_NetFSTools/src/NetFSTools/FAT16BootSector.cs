/*
 * Parses a FAT16 boot sector. The constructor validates the raw sector and copies it into the
 * native SFAT16BootSector layout. Initialize then passes the volume's total sector count to the
 * base class.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.FAT;

namespace NetFSTools
{
    public class FAT16BootSector : FATBootSector
    {
        private FATStruc.SFAT16BootSector __FAT16BootSector;

        public FAT16BootSector(Segment bootSector)
            : base(FATType.FAT16)
        {
            if (!IsValid(bootSector))
                throw new Exception("Boot sector is not a valid FAT16 boot sector");

            __FAT16BootSector = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT16BootSector));
        }

        public static bool IsValid(Segment bootSector)
        {
            // Only an Invalid verdict rejects the sector; any other status, such as LooksLike, is
            // accepted. No scanner context is given and the reported length is ignored.
            FAT16BootSectorValidator validator = new FAT16BootSectorValidator();
            uint dummy = 0;

            if (validator.Validate(bootSector, null, ref dummy) ==
                EStructureValidationStatus.Invalid)
                return false;

            return true;
        }

        public override void Initialize()
        {
            // A 16-bit sector count of 0 means the total is held in large_sectors, as the FAT
            // layout defines for volumes too large for the short field.
            if (__FAT16BootSector.bpb.sectors != 0)
            {
                SetGeneralParameters(__FAT16BootSector.bpb.sectors);
            }
            else
            {
                SetGeneralParameters(__FAT16BootSector.bpb.large_sectors);
            }
        }
    }
}
