// Stand-in for the DriveMate Ethernet unit: its disks. Each port (controller, channel, device) may hold a simulated
// disk: sectors in memory (only the written ones are kept; the rest read as zeros) or an image file. A channel has
// ATA task-file registers over its disks and runs IDENTIFY, READ/WRITE SECTORS (PIO, DMA, 48-bit), READ VERIFY,
// READ NATIVE MAX, SET FEATURES, SMART RETURN STATUS, FLUSH and the power commands; other commands abort.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DSEthernetUnit
{
    public class UnitDisk
    {
        public const int SECTOR_SIZE = 512;
        readonly Dictionary<long, byte[]> __Sectors = new Dictionary<long, byte[]>();
        readonly FileStream __Image;

        public UnitDisk(long sectorCount, string model, string serial)
        {
            SectorCount = sectorCount;
            Model = model;
            Serial = serial;
        }

        public UnitDisk(string imagePath, string model, string serial)
            : this(new FileInfo(imagePath).Length / SECTOR_SIZE, model, serial)
        {
            // No buffer: each write is in the file when Write returns.
            __Image = new FileStream(imagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public long SectorCount { get; }
        public string Model { get; }
        public string Serial { get; }
        public bool RegisteredInOS { get; set; }

        /// <summary>
        /// The sectors, or null past the end of the disk.
        /// </summary>
        public byte[] Read(long lba, int count)
        {
            if (lba < 0 || count < 0 || lba + count > SectorCount)
                return null;
            var data = new byte[count * SECTOR_SIZE];
            lock (this)
            {
                if (__Image != null)
                {
                    __Image.Position = lba * SECTOR_SIZE;
                    __Image.ReadExactly(data);
                }
                else
                    for (int i = 0; i < count; i++)
                        if (__Sectors.TryGetValue(lba + i, out byte[] sector))
                            Buffer.BlockCopy(sector, 0, data, i * SECTOR_SIZE, SECTOR_SIZE);
            }
            return data;
        }

        /// <summary>
        /// Closes the image file, if any.
        /// </summary>
        public void Close()
        {
            lock (this)
                __Image?.Dispose();
        }

        public bool Write(long lba, byte[] data, int count)
        {
            if (lba < 0 || count < 0 || lba + count > SectorCount || data.Length < count * SECTOR_SIZE)
                return false;
            lock (this)
            {
                if (__Image != null)
                {
                    __Image.Position = lba * SECTOR_SIZE;
                    __Image.Write(data, 0, count * SECTOR_SIZE);
                }
                else
                    for (int i = 0; i < count; i++)
                    {
                        var sector = new byte[SECTOR_SIZE];
                        Buffer.BlockCopy(data, i * SECTOR_SIZE, sector, 0, SECTOR_SIZE);
                        __Sectors[lba + i] = sector;
                    }
            }
            return true;
        }

        /// <summary>
        /// The IDENTIFY DEVICE data: strings with the first character in a word's high byte, LBA28/LBA48 sizes.
        /// </summary>
        public byte[] Identify()
        {
            var id = new byte[SECTOR_SIZE];
            void Word(int word, int value) { id[word * 2] = (byte)value; id[word * 2 + 1] = (byte)(value >> 8); }
            void Text(int word, int words, string text)
            {
                byte[] ascii = Encoding.ASCII.GetBytes(text.PadRight(words * 2));
                for (int i = 0; i < words * 2; i++)
                    id[word * 2 + (i ^ 1)] = ascii[i];
            }
            Word(0, 0x0040);
            Text(10, 10, Serial);
            Text(23, 4, "1.0");
            Text(27, 20, Model);
            Word(49, 0x0300);
            long lba28 = Math.Min(SectorCount, 0x0FFFFFFF);
            Word(60, (int)(lba28 & 0xFFFF));
            Word(61, (int)(lba28 >> 16));
            Word(82, 0x0001);
            Word(83, 0x4400);
            Word(88, 0x043F);
            for (int i = 0; i < 4; i++)
                Word(100 + i, (int)((SectorCount >> (16 * i)) & 0xFFFF));
            return id;
        }
    }

    /// <summary>
    /// One ATA channel of the unit: the task-file registers of the selected disk and the data of its current command.
    /// </summary>
    public class UnitChannel
    {
        const byte BSY = 0x80, DRDY = 0x40, DSC = 0x10, DRQ = 0x08, ERR = 0x01, ABRT = 0x04, IDNF = 0x10;

        public readonly UnitDisk[] Disks = new UnitDisk[2];
        readonly byte[] __Regs = new byte[8];
        readonly byte[] __Previous = new byte[8];
        byte __Features, __Error, __Status = DRDY | DSC, __Control;
        byte[] __Data = new byte[0];
        int __Position;
        long __WriteLba = -1;

        public UnitDisk Selected { get { return Disks[(__Regs[6] >> 4) & 1]; } }

        /// <summary>
        /// Commands here finish inside the register write, so status never shows BSY, unlike a real
        /// drive, which stays busy while it works.
        /// </summary>
        public byte Status { get { return Selected == null ? (byte)0 : __Status; } }
        public byte Error { get { return Selected == null ? (byte)0 : __Error; } }

        public void Select(int location)
        {
            __Regs[6] = (byte)((__Regs[6] & 0xEF) | 0xA0 | (location << 4));
        }

        public void WriteRegister(int reg, byte value)
        {
            __Control &= 0x7F;
            if (reg >= 1 && reg <= 5)
            {
                __Previous[reg] = reg == 1 ? __Features : __Regs[reg];
                if (reg == 1)
                    __Features = value;
                else
                    __Regs[reg] = value;
            }
            else if (reg == 6)
                __Regs[6] = value;
            else if (reg == 7 && Selected != null)
                Execute(value);
            else if (reg == 8)
            {
                if ((__Control & 0x04) != 0 && (value & 0x04) == 0)
                    Reset();
                __Control = value;
            }
        }

        public byte ReadRegister(int reg)
        {
            if (Selected == null)
                return 0;
            if (reg == 1)
                return __Error;
            if (reg == 7 || reg == 8)
                return __Status;
            return reg >= 2 && reg <= 5 && (__Control & 0x80) != 0 ? __Previous[reg] : __Regs[reg];
        }

        public void Reset()
        {
            __Data = new byte[0];
            __Position = 0;
            __WriteLba = -1;
            Array.Clear(__Previous);
            __Regs[2] = __Regs[3] = 1;
            __Regs[4] = __Regs[5] = 0;
            __Regs[6] = 0xA0;
            Finish(DRDY | DSC, 0x01);
        }

        public int DataIn(byte[] buffer, int offset, int size)
        {
            if (Selected == null || __WriteLba >= 0)
                return 0;
            int n = Math.Min(size, __Data.Length - __Position);
            Buffer.BlockCopy(__Data, __Position, buffer, offset, n);
            __Position += n;
            // DRQ stays set for the whole transfer and drops once at the end, whereas a real drive
            // raises it per data block in PIO transfers.
            if (__Position == __Data.Length)
                __Status &= unchecked((byte)~DRQ);
            return n;
        }

        public int DataOut(byte[] buffer, int offset, int size)
        {
            if (Selected == null || __WriteLba < 0)
                return 0;
            int n = Math.Min(size, __Data.Length - __Position);
            Buffer.BlockCopy(buffer, offset, __Data, __Position, n);
            __Position += n;
            if (__Position == __Data.Length)
            {
                bool written = Selected.Write(__WriteLba, __Data, __Data.Length / UnitDisk.SECTOR_SIZE);
                __WriteLba = -1;
                Finish(written ? (byte)(DRDY | DSC) : (byte)(DRDY | DSC | ERR), written ? (byte)0 : (byte)0x40);
            }
            return n;
        }

        void Finish(byte status, byte error)
        {
            __Status = status;
            __Error = error;
        }

        void StartData(byte[] data, bool write)
        {
            __Data = data;
            __Position = 0;
            Finish(DRDY | DSC | DRQ, 0);
            if (!write)
                __WriteLba = -1;
        }

        /// <summary>
        /// The LBA bit of the device register is not checked, so 28-bit addresses are always taken
        /// as LBA; on a real drive, that bit clear selects CHS addressing.
        /// </summary>
        long Lba(bool ext)
        {
            long low = __Regs[3] | (long)__Regs[4] << 8 | (long)__Regs[5] << 16;
            return ext ? low | (long)__Previous[3] << 24 | (long)__Previous[4] << 32 | (long)__Previous[5] << 40
                       : low | (long)(__Regs[6] & 0x0F) << 24;
        }

        bool Range(bool ext, out long lba, out int count)
        {
            lba = Lba(ext);
            count = ext ? (__Previous[2] << 8 | __Regs[2]) : __Regs[2];
            if (count == 0)
                count = ext ? 65536 : 256;
            if (lba + count > Selected.SectorCount)
            {
                Finish(DRDY | DSC | ERR, IDNF);
                return false;
            }
            return true;
        }

        void Execute(byte command)
        {
            long lba;
            int count;
            __WriteLba = -1;
            __Data = new byte[0];
            bool ext = command == 0x24 || command == 0x25 || command == 0x29 || command == 0x34 || command == 0x35 ||
                       command == 0x39 || command == 0x42 || command == 0x27;
            switch (command)
            {
                case 0xEC:
                    StartData(Selected.Identify(), false);
                    break;
                // READ and WRITE MULTIPLE run here without SET MULTIPLE MODE, which falls to the
                // abort default; a real drive aborts them until a multiple mode is set.
                case 0x20: case 0x21: case 0xC4: case 0xC8: case 0x24: case 0x25: case 0x29:
                    if (Range(ext, out lba, out count))
                        StartData(Selected.Read(lba, count), false);
                    break;
                case 0x30: case 0x31: case 0xC5: case 0xCA: case 0x34: case 0x35: case 0x39:
                    if (Range(ext, out lba, out count))
                    {
                        StartData(new byte[count * UnitDisk.SECTOR_SIZE], true);
                        __WriteLba = lba;
                    }
                    break;
                case 0x40: case 0x41: case 0x42:
                    if (Range(ext, out lba, out count))
                        Finish(DRDY | DSC, 0);
                    break;
                case 0xF8: case 0x27:
                    long max = ext ? Selected.SectorCount - 1 : Math.Min(Selected.SectorCount - 1, 0x0FFFFFFF);
                    __Regs[3] = (byte)max; __Regs[4] = (byte)(max >> 8); __Regs[5] = (byte)(max >> 16);
                    if (ext)
                    {
                        __Previous[3] = (byte)(max >> 24); __Previous[4] = (byte)(max >> 32); __Previous[5] = (byte)(max >> 40);
                    }
                    else
                        __Regs[6] = (byte)((__Regs[6] & 0xF0) | ((max >> 24) & 0x0F));
                    Finish(DRDY | DSC, 0);
                    break;
                case 0xEF:
                    bool known = __Features == 0x03 || __Features == 0x02 || __Features == 0x82 || __Features == 0xAA || __Features == 0x55;
                    Finish(known ? (byte)(DRDY | DSC) : (byte)(DRDY | DSC | ERR), known ? (byte)0 : ABRT);
                    break;
                case 0xB0:
                    bool status = __Features == 0xDA && __Regs[4] == 0x4F && __Regs[5] == 0xC2;
                    Finish(status ? (byte)(DRDY | DSC) : (byte)(DRDY | DSC | ERR), status ? (byte)0 : ABRT);
                    break;
                // CHECK POWER MODE leaves the count register as it was written, where a real drive
                // returns its power mode there.
                case 0xE7: case 0xEA: case 0xE0: case 0xE1: case 0xE5:
                    Finish(DRDY | DSC, 0);
                    break;
                default:
                    Finish(DRDY | DSC | ERR, ABRT);
                    break;
            }
        }
    }
}
