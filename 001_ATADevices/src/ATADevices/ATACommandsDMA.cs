/*
 * Moves whole sectors between a disk and a buffer with the DMA read and write commands. Both
 * public methods pass their opcodes to Transfer. Transfer shrinks the count to fit the buffer and
 * picks the 28-bit or the 48-bit form. It then loads the registers and runs one data command on
 * the disk's channel. A result of ok with fewer bytes than requested becomes ataERR.
 */
using Common;

namespace ATADevices
{
    /// <summary>
    /// Sector transfers with the DMA commands (READ/WRITE DMA, and their EXT forms for 48-bit addresses).
    /// A 48-bit command loads the high-order register bytes first, then the low-order bytes with the command.
    /// </summary>
    public static class ATACommandsDMA
    {
        /// <summary>
        /// Highest address a 28-bit command can hold.
        /// </summary>
        private const ulong LBA28_LIMIT = 0x0FFFFFFF;
        /// <summary>
        /// 256 sectors are sent as 0 in the 8-bit count register.
        /// </summary>
        private const uint LBA28_MAX_SECTORS = 256;
        /// <summary>
        /// 65536 sectors are encoded as 0 in both count bytes: 65536 &gt;&gt; 8 is 256, which casts
        /// to 0.
        /// </summary>
        private const uint LBA48_MAX_SECTORS = 65536;

        public static ATAResult ReadSectors(ATADisk Disk, ulong LBA, uint Count, Segment Buffer, uint Timeout)
        {
            return Transfer(Disk, LBA, Count, Buffer, Timeout, DataDirection.ddIn, ATACommands.atacReadDMALBA28, ATACommands.atacReadDMALBA48);
        }

        public static ATAResult WriteSectors(ATADisk Disk, ulong LBA, uint Count, Segment Buffer, uint Timeout)
        {
            return Transfer(Disk, LBA, Count, Buffer, Timeout, DataDirection.ddOut, ATACommands.atacWriteDMALBA28, ATACommands.atacWriteDMALBA48);
        }

        private static ATAResult Transfer(ATADisk Disk, ulong LBA, uint Count, Segment Buffer, uint Timeout, DataDirection Direction,
            ATACommands Command28, ATACommands Command48)
        {
            // The product is computed in 64 bits. With 512-byte sectors and a 4096-byte buffer, a
            // Count of 100 becomes 8.
            if ((ulong)Count * Disk.SectorSize > Buffer.Size)
                Count = Buffer.Size / Disk.SectorSize;
            // 0xE0 sets the LBA bit 6 along with bits 7 and 5. A Location of 0 or 1, shifted left
            // by 4, lands in the drive-select bit.
            byte device = (byte)(((byte)Disk.Location << 4) | 0xE0);
            ATARegisters regs = new ATARegisters();
            uint transferred = 0;

            // Example: LBA 0x0FFFFFF0 with Count 16 sums to 0x10000000, above the limit, so the
            // 48-bit form is taken if the drive supports it.
            if (Disk.IsLBA48Supported && (LBA + Count > LBA28_LIMIT || Count > LBA28_MAX_SECTORS))
            {
                if (Count > LBA48_MAX_SECTORS)
                    return ATAResult.ataERR;
                regs[IDERegister.ir2] = (byte)(Count >> 8);
                regs[IDERegister.ir3] = (byte)(LBA >> 24);
                regs[IDERegister.ir4] = (byte)(LBA >> 32);
                regs[IDERegister.ir5] = (byte)(LBA >> 40);
                regs[IDERegister.ir6] = device;
                // The high-order bytes go first, in a call with no data stage. Under the ATA
                // standard, the second write to each register then pushes them into the high half
                // of the register.
                Disk.Channel.ProcessATACommand(regs, Buffer, DataDirection.ddNone, Timeout, 0, ref transferred, true);

                regs[IDERegister.ir2] = (byte)Count;
                regs[IDERegister.ir3] = (byte)LBA;
                regs[IDERegister.ir4] = (byte)(LBA >> 8);
                regs[IDERegister.ir5] = (byte)(LBA >> 16);
                regs[IDERegister.ir6] = device;
                regs[IDERegister.ir7] = (byte)Command48;
            }
            else
            {
                // Without 48-bit support, a count over 256 or a range ending past LIMIT + 1 fails
                // before anything is sent.
                if (Count > LBA28_MAX_SECTORS || LBA + Count > LBA28_LIMIT + 1)
                    return ATAResult.ataERR;
                ATASpecification.PutLBA28TORegs((uint)LBA, (byte)Disk.Location, ref regs);
                regs[IDERegister.ir2] = (byte)(Count == LBA28_MAX_SECTORS ? 0 : Count);
                regs[IDERegister.ir7] = (byte)Command28;
            }

            // Reset because the first call for the 48-bit form may have changed it through ref.
            transferred = 0;
            ATAResult result = Disk.Channel.ProcessATACommand(regs, Buffer, Direction, Timeout, Count * Disk.SectorSize, ref transferred, true);
            if (result == ATAResult.ataOk && transferred != Count * Disk.SectorSize)
                result = ATAResult.ataERR;
            return result;
        }
    }
}
