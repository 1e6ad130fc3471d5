// Stand-in for the DriveMate Ethernet unit: the commands of its channels and disks. The unit has a source SATA port
// (controller 0, channel 0), a target SATA port (controller 0, channel 1) and an IDE bridge port (controller 1,
// channel 0), each with a master disk of 1 GiB in memory unless another disk is attached. Besides register access,
// ATA commands, identify, SCSI read/write/verify, it erases with patterns, compares with them, scans media and fills
// disks in the background (results are flushed by the client), copies the source to the target disk (disk-to-disk
// mode, with an optional MD5/SHA1 checksum of the copied data), finds sector signatures, and pushes planned reads to
// the large-data port. Enums go out under their mapped remote names (atadevices.Enums.*).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ATADevices;
using Communication;

namespace DSEthernetUnit
{
    public partial class EthernetUnit
    {
        const long DEFAULT_DISK_SECTORS = 2097152;
        const int SCAN_BLOCK = 256;
        const int SIGNATURE_SIZE = 4;

        readonly Dictionary<int, UnitChannel> __Channels = new Dictionary<int, UnitChannel>();
        readonly Dictionary<UnitDisk, DiskState> __DiskStates = new Dictionary<UnitDisk, DiskState>();
        long __NextReadUid;

        /// <summary>
        /// What the unit keeps for a disk between commands.
        /// </summary>
        class DiskState
        {
            public ATADiskMode Mode = ATADiskMode.Standard;
            public string UnreadablePattern = "";
            public bool ChecksumAfterReadError;
            public IncrementalHash Checksum;
            public byte[] ChecksumSeed = new byte[0];
            public readonly List<(byte Result, int Bytes, long Lba, int Time)> Writes = new List<(byte, int, long, int)>();
            public readonly List<(object Result, long Lba, int Time)> ScanResults = new List<(object, long, int)>();
            public readonly List<(object Result, long Lba, int Time)> FillResults = new List<(object, long, int)>();
            public readonly Dictionary<long, int> Signatures = new Dictionary<long, int>();
            public byte[] SignatureList;
            public volatile bool Scanning, Filling;
        }

        UnitChannel ChannelAt(byte controller, byte channel)
        {
            lock (__Channels)
            {
                int key = controller << 8 | channel;
                if (!__Channels.TryGetValue(key, out UnitChannel unitChannel))
                    __Channels[key] = unitChannel = new UnitChannel();
                return unitChannel;
            }
        }

        /// <summary>
        /// Puts a disk on a port (replacing the one there).
        /// </summary>
        public void AttachDisk(byte controller, byte channel, ATADeviceLocation location, UnitDisk disk)
        {
            ChannelAt(controller, channel).Disks[(int)location] = disk;
        }

        public UnitDisk DiskAt(byte controller, byte channel, ATADeviceLocation location)
        {
            return ChannelAt(controller, channel).Disks[(int)location];
        }

        DiskState StateOf(UnitDisk disk)
        {
            lock (__DiskStates)
            {
                if (!__DiskStates.TryGetValue(disk, out DiskState state))
                    __DiskStates[disk] = state = new DiskState();
                return state;
            }
        }

        UnitDisk Disk(byte controller, byte channel, byte device)
        {
            UnitDisk disk = ChannelAt(controller, channel).Disks[device & 1];
            if (disk == null)
                throw new InvalidOperationException("No disk at " + controller + "/" + channel + "/" + device);
            return disk;
        }

        UnitDisk Disk(CommandPacket command)
        {
            return Disk(command.ControllerIndex, command.ChannelIndex, command.DeviceIndex);
        }

        UnitDisk Disk(QuickRequest request)
        {
            return Disk(request.Controller, request.Channel, request.Device);
        }

        /// <summary>
        /// An enum as the unit writes it: its mapped remote class name, then its member name.
        /// </summary>
        static void AddEnum(List<byte> answer, BinaryDataFormatter formatter, Enum value)
        {
            string type = CommunicationClassMapping.GetRemoteClassName(value.GetType().FullName) ?? value.GetType().FullName;
            answer.AddRange(formatter.SerializeName(type));
            answer.AddRange(formatter.SerializeName(value.ToString()));
        }

        static byte ResultIndex(SCSIResult result)
        {
            return (byte)Array.IndexOf(ATADevicesConstants.SCSI_RESULTS, result);
        }

        /// <summary>
        /// The content a fill writes into one sector: the pattern (hex) from the sector's start, the sector's LBA, or zeros.
        /// </summary>
        static void FillSector(byte[] buffer, int offset, long lba, FillType type, byte[] pattern)
        {
            for (int i = 0; i < UnitDisk.SECTOR_SIZE; i++)
                buffer[offset + i] = type == FillType.Pattern && pattern.Length > 0 ? pattern[i % pattern.Length]
                                   : type == FillType.LBANumber ? (byte)(lba >> (8 * (i % 8))) : (byte)0;
        }

        static byte[] PatternBytes(string pattern)
        {
            return string.IsNullOrWhiteSpace(pattern) ? new byte[0] : Common.Helper.ConvertHexStringToByteArray(pattern).ToArray();
        }

        void FindSignatures(UnitDisk disk, long lba, byte[] data)
        {
            DiskState state = StateOf(disk);
            byte[] signatures = state.SignatureList;
            if (signatures == null || data == null)
                return;
            for (int s = 0; s < data.Length / UnitDisk.SECTOR_SIZE; s++)
                for (int k = 0; k + SIGNATURE_SIZE <= signatures.Length; k += SIGNATURE_SIZE)
                    if (data.Skip(s * UnitDisk.SECTOR_SIZE).Take(SIGNATURE_SIZE).SequenceEqual(signatures.Skip(k).Take(SIGNATURE_SIZE)))
                        lock (state.Signatures)
                            state.Signatures[lba + s] = k / SIGNATURE_SIZE;
        }

        byte[] ReadForClient(UnitDisk disk, long lba, int count, out SCSIResult result, out int time)
        {
            var watch = Stopwatch.StartNew();
            byte[] data = disk.Read(lba, count);
            time = (int)watch.ElapsedMilliseconds;
            result = data == null ? SCSIResult.scsiError : SCSIResult.scsiOk;
            FindSignatures(disk, lba, data);
            return data ?? new byte[0];
        }

        void RegisterDiskCommands()
        {
            AttachDisk(0, 0, ATADeviceLocation.dlMaster, new UnitDisk(DEFAULT_DISK_SECTORS, "Unit Source Disk", "UNITSRC01"));
            AttachDisk(0, 1, ATADeviceLocation.dlMaster, new UnitDisk(DEFAULT_DISK_SECTORS, "Unit Target Disk", "UNITTRG01"));
            AttachDisk(1, 0, ATADeviceLocation.dlMaster, new UnitDisk(DEFAULT_DISK_SECTORS, "Unit IDE Disk", "UNITIDE01"));

            // ---- channel: registers and ATA commands ----
            RegisterStandard("WB", (c, client) =>
            {
                ChannelAt(c.ControllerIndex, c.ChannelIndex).WriteRegister((int)(IDERegister)c.Parameters[0], (byte)c.Parameters[1]);
                return new object[0];
            });
            RegisterStandard("WW", (c, client) =>
            {
                ushort value = (ushort)c.Parameters[1];
                ChannelAt(c.ControllerIndex, c.ChannelIndex).DataOut(BitConverter.GetBytes(value), 0, 2);
                return new object[0];
            });
            RegisterStandard("RB", (c, client) =>
                new object[] { ChannelAt(c.ControllerIndex, c.ChannelIndex).ReadRegister((int)(IDERegister)c.Parameters[0]) });
            RegisterStandard("RW", (c, client) =>
            {
                var word = new byte[2];
                ChannelAt(c.ControllerIndex, c.ChannelIndex).DataIn(word, 0, 2);
                return new object[] { BitConverter.ToUInt16(word, 0) };
            });
            RegisterStandard("R", (c, client) =>
            {
                UnitChannel channel = ChannelAt(c.ControllerIndex, c.ChannelIndex);
                channel.Reset();
                channel.Select((int)(ATADeviceLocation)c.Parameters[0]);
                return new object[0];
            });
            RegisterStandard("RSD", (c, client) =>
            {
                var sector = new byte[UnitDisk.SECTOR_SIZE];
                int n = ChannelAt(c.ControllerIndex, c.ChannelIndex).DataIn(sector, 0, sector.Length);
                return new object[] { (uint)n, sector };
            });
            RegisterStandard("WSD", (c, client) =>
            {
                var data = (byte[])c.Parameters[0];
                return new object[] { (uint)ChannelAt(c.ControllerIndex, c.ChannelIndex).DataOut(data, 0, data.Length) };
            });
            RegisterStandard("ID", (c, client) =>
            {
                UnitChannel channel = ChannelAt(c.ControllerIndex, c.ChannelIndex);
                channel.Select((int)(ATADeviceLocation)c.Parameters[0]);
                if (channel.Selected == null)
                    return new object[] { ATAIdentifyStatus.idsNotDetected, new byte[0] };
                channel.WriteRegister(7, 0xEC);
                var id = new byte[UnitDisk.SECTOR_SIZE];
                channel.DataIn(id, 0, id.Length);
                return new object[] { ATAIdentifyStatus.idsDiskDetected, id };
            });
            QuickHandler readStatus = (request, answer) =>
            {
                UnitChannel channel = ChannelAt(request.Controller, request.Channel);
                channel.Select(request.Formatter.TakeByte(request.Payload));
                answer.Add(channel.Status);
                answer.Add(channel.Error);
            };
            RegisterQuick("RS", readStatus);
            RegisterQuick("RSI", readStatus);
            RegisterQuick("GSFM", (request, answer) =>
            {
                UnitChannel channel = ChannelAt(request.Controller, request.Channel);
                channel.Select((int)(ATADeviceLocation)request.Formatter.TakeEnum(request.Payload));
                answer.Add(channel.Status);
                answer.Add(channel.Error);
            });
            RegisterQuick("PAC", (request, answer) =>
            {
                var f = request.Formatter;
                var direction = (DataDirection)f.TakeEnum(request.Payload);
                f.TakeIntegerBytes(request.Payload); // ready timeout
                int size = f.TakeIntegerBytes(request.Payload);
                byte[] data = direction == DataDirection.ddOut ? f.TakeByteArray(request.Payload) : null;
                byte[] regs = f.TakeByteArray(request.Payload);
                ushort mask = (ushort)f.TakeShortBytes(request.Payload);
                UnitChannel channel = ChannelAt(request.Controller, request.Channel);
                if ((mask & 0x100) != 0)
                    channel.WriteRegister(8, regs[8]);
                for (int reg = 1; reg <= 7; reg++)
                    if ((mask & (1 << reg)) != 0)
                        channel.WriteRegister(reg, regs[reg]);
                int transferred = 0;
                var buffer = new byte[direction == DataDirection.ddIn ? size : 0];
                if (direction == DataDirection.ddIn)
                    transferred = channel.DataIn(buffer, 0, size);
                else if (direction == DataDirection.ddOut)
                    transferred = channel.DataOut(data, 0, Math.Min(size, data.Length));
                ATAResult result = channel.Selected == null ? ATAResult.ataRDYTimeout
                                 : (channel.Status & 0x01) != 0 ? ATAResult.ataERR
                                 : direction != DataDirection.ddNone && transferred != size ? ATAResult.ataDRQTimeout : ATAResult.ataOk;
                AddEnum(answer, f, result);
                answer.AddRange(f.Serialize(transferred));
                if (direction == DataDirection.ddIn)
                    answer.AddRange(f.SerializeByteArray(buffer.Take(transferred).ToArray()));
            });

            // ---- disk: OS registration, SCSI ----
            RegisterStandard("ROS", (c, client) => { Disk(c).RegisteredInOS = true; return new object[0]; });
            RegisterStandard("UFO", (c, client) => { Disk(c).RegisteredInOS = false; return new object[0]; });
            RegisterStandard("IIO", (c, client) => new object[] { Disk(c).RegisteredInOS });
            RegisterStandard("SI", (c, client) =>
            {
                UnitDisk disk = Disk(c);
                var inquiry = new byte[36];
                inquiry[2] = 5;
                inquiry[3] = 2;
                inquiry[4] = 31;
                System.Text.Encoding.ASCII.GetBytes("DRIVEMAT" + disk.Model.PadRight(16).Substring(0, 16) + "1.0 ").CopyTo(inquiry, 8);
                return new object[] { inquiry };
            });
            RegisterStandard("SRC", (c, client) =>
            {
                UnitDisk disk = Disk(c);
                return new object[] { (uint)UnitDisk.SECTOR_SIZE, (uint)Math.Min(disk.SectorCount - 1, uint.MaxValue) };
            });
            RegisterQuick("2", (request, answer) =>
            {
                var f = request.Formatter;
                UnitDisk disk = Disk(request.Controller, request.Channel, f.TakeByte(request.Payload));
                long lba = f.TakeLongBytes(request.Payload);
                int count = f.TakeIntegerBytes(request.Payload);
                byte[] data = ReadForClient(disk, lba, count, out SCSIResult result, out int time);
                answer.Add(ResultIndex(result));
                answer.AddRange(f.Serialize(data.Length));
                answer.AddRange(f.Serialize((long)time));
                answer.Add(result == SCSIResult.scsiOk ? (byte)0x50 : (byte)0x51);
                answer.Add(result == SCSIResult.scsiOk ? (byte)0 : (byte)0x10);
                answer.AddRange(f.SerializeByteArray(data));
            });
            RegisterQuick("9", (request, answer) =>
            {
                var f = request.Formatter;
                byte[] data = f.TakeByteArray(request.Payload);
                UnitDisk disk = Disk(request.Controller, request.Channel, f.TakeByte(request.Payload));
                long lba = f.TakeLongBytes(request.Payload);
                int count = f.TakeIntegerBytes(request.Payload);
                DiskState state = StateOf(disk);
                var watch = Stopwatch.StartNew();
                bool written;
                if (data.Length == 0 && state.Mode == ATADiskMode.ImagingSourceToTarget)
                    written = CopyFromSource(disk, state, lba, count);
                else
                    written = disk.Write(lba, data, count);
                if (state.Mode == ATADiskMode.ImagingSourceToTarget)
                    lock (state.Writes)
                        state.Writes.Add((ResultIndex(written ? SCSIResult.scsiOk : SCSIResult.scsiError), written ? count * UnitDisk.SECTOR_SIZE : 0, lba, (int)watch.ElapsedMilliseconds));
                AddEnum(answer, f, written ? SCSIResult.scsiOk : SCSIResult.scsiError);
                answer.AddRange(f.Serialize(written ? count * UnitDisk.SECTOR_SIZE : 0));
            });
            RegisterQuick("SVC", (request, answer) =>
            {
                var f = request.Formatter;
                var location = (ATADeviceLocation)f.TakeEnum(request.Payload);
                UnitDisk disk = Disk(request.Controller, request.Channel, (byte)location);
                long lba = f.TakeLongBytes(request.Payload);
                int count = (ushort)f.TakeShortBytes(request.Payload);
                var watch = Stopwatch.StartNew();
                bool readable = disk.Read(lba, count) != null;
                AddEnum(answer, f, readable ? ATAResult.ataOk : ATAResult.ataERR);
                answer.AddRange(f.Serialize((int)watch.ElapsedMilliseconds));
            });

            // ---- disk: erase, compare, scans, fills ----
            RegisterQuick("SEWP", (request, answer) =>
            {
                var f = request.Formatter;
                UnitDisk disk = Disk(request.Controller, request.Channel, f.TakeByte(request.Payload));
                long lba = f.TakeLongBytes(request.Payload);
                int count = f.TakeIntegerBytes(request.Payload);
                f.TakeIntegerBytes(request.Payload); // sector size
                var type = (FillType)f.TakeByte(request.Payload);
                byte[] pattern = PatternBytes(f.DeserializeName(request.Payload));
                var data = new byte[count * UnitDisk.SECTOR_SIZE];
                for (int i = 0; i < count; i++)
                    FillSector(data, i * UnitDisk.SECTOR_SIZE, lba + i, type, pattern);
                bool written = disk.Write(lba, data, count);
                answer.Add((byte)Array.IndexOf(Enum.GetValues(typeof(SCSIResult)), written ? SCSIResult.scsiOk : SCSIResult.scsiError));
                answer.AddRange(f.Serialize(written ? data.Length : 0));
            });
            RegisterQuick("CBWP", (request, answer) =>
            {
                var f = request.Formatter;
                UnitDisk disk = Disk(request);
                long lba = f.TakeLongBytes(request.Payload);
                long count = f.TakeLongBytes(request.Payload);
                f.TakeIntegerBytes(request.Payload); // sector size
                byte[] pattern = PatternBytes(f.DeserializeName(request.Payload));
                long wrong = -1;
                var expected = new byte[UnitDisk.SECTOR_SIZE];
                for (long i = 0; i < count && wrong < 0; i++)
                {
                    byte[] sector = disk.Read(lba + i, 1);
                    FillSector(expected, 0, lba + i, FillType.Pattern, pattern);
                    if (sector == null || !sector.SequenceEqual(expected))
                        wrong = lba + i;
                }
                answer.AddRange(f.Serialize(wrong));
            });
            RegisterStandard("MS_START", (c, client) =>
            {
                UnitDisk disk = Disk(c);
                long start = (long)c.Parameters[0], end = (long)c.Parameters[1];
                var type = (MediaScanType)c.Parameters[2];
                DiskState state = StateOf(disk);
                state.Scanning = true;
                new Thread(() => Scan(disk, state, start, end, type)) { IsBackground = true, Name = "Unit media scan" }.Start();
                return new object[0];
            });
            RegisterStandard("MS_END", (c, client) => { StateOf(Disk(c)).Scanning = false; return new object[0]; });
            RegisterQuick("MS_R", (request, answer) =>
            {
                var f = request.Formatter;
                long lba = f.TakeLongBytes(request.Payload);
                var watch = Stopwatch.StartNew();
                bool readable = Disk(request).Read(lba, 1) != null;
                AddEnum(answer, f, readable ? ATAResult.ataOk : ATAResult.ataERR);
                answer.AddRange(f.Serialize((int)watch.ElapsedMilliseconds));
            });
            RegisterQuick("MS_FR", (request, answer) => AddResults(answer, request.Formatter, StateOf(Disk(request)).ScanResults));
            RegisterStandard("START_FE", (c, client) =>
            {
                UnitDisk disk = Disk(c);
                long start = (long)c.Parameters[0], end = (long)c.Parameters[1];
                var type = (FillType)c.Parameters[2];
                byte[] pattern = PatternBytes((string)c.Parameters[3]);
                DiskState state = StateOf(disk);
                state.Filling = true;
                new Thread(() => Fill(disk, state, start, end, type, pattern)) { IsBackground = true, Name = "Unit fill" }.Start();
                return new object[0];
            });
            RegisterStandard("STOP_FE", (c, client) => { StateOf(Disk(c)).Filling = false; return new object[0]; });
            RegisterQuick("F_FE_R", (request, answer) => AddResults(answer, request.Formatter, StateOf(Disk(request)).FillResults));

            // ---- disk: signatures ----
            RegisterStandard("E_SF", (c, client) => { StateOf(Disk(c)).SignatureList = (byte[])c.Parameters[0]; return new object[0]; });
            RegisterStandard("D_SF", (c, client) => { StateOf(Disk(c)).SignatureList = null; return new object[0]; });
            RegisterQuick("F_SF_R", (request, answer) =>
            {
                DiskState state = StateOf(Disk(request));
                lock (state.Signatures)
                {
                    answer.AddRange(request.Formatter.Serialize(state.Signatures.Count));
                    foreach (KeyValuePair<long, int> found in state.Signatures)
                    {
                        answer.AddRange(request.Formatter.Serialize(found.Key));
                        answer.AddRange(request.Formatter.Serialize(found.Value));
                    }
                    state.Signatures.Clear();
                }
            });

            // ---- disk-to-disk copy ----
            RegisterStandard("CCANR", (c, client) => { StateOf(Disk(c)).ChecksumAfterReadError = (bool)c.Parameters[0]; return new object[0]; });
            RegisterStandard("SIDTD", (c, client) =>
            {
                DiskState state = StateOf(Disk(c));
                state.Mode = ATADiskMode.ImagingSourceToTarget;
                state.UnreadablePattern = (string)c.Parameters[0];
                var hash = (HashType)c.Parameters[2];
                state.Checksum = (bool)c.Parameters[1] && hash != HashType.NONE
                    ? IncrementalHash.CreateHash(hash == HashType.MD5 ? HashAlgorithmName.MD5 : HashAlgorithmName.SHA1) : null;
                state.ChecksumSeed = new byte[0];
                lock (state.Writes)
                    state.Writes.Clear();
                return new object[0];
            });
            RegisterStandard("SSDTD", (c, client) =>
            {
                DiskState state = StateOf(Disk(c));
                state.Mode = ATADiskMode.Standard;
                byte[] checksum = state.Checksum == null ? new byte[0] : state.Checksum.GetHashAndReset();
                state.Checksum = null;
                return new object[] { checksum };
            });
            RegisterStandard("CDTDCM", (c, client) => { StateOf(Disk(c)).Mode = (ATADiskMode)c.Parameters[0]; return new object[0]; });
            RegisterStandard("CDTDCUP", (c, client) => { StateOf(Disk(c)).UnreadablePattern = (string)c.Parameters[0]; return new object[0]; });
            RegisterStandard("SGCCS", (c, client) =>
            {
                DiskState state = StateOf(Disk(c));
                return new object[] { state.Checksum == null ? new byte[0] : state.Checksum.GetCurrentHash() };
            });
            // A resumed copy chains its checksum onto the state saved before: the saved bytes start the new checksum.
            RegisterStandard("SUCCS", (c, client) =>
            {
                DiskState state = StateOf(Disk(c));
                if (state.Checksum != null)
                {
                    state.Checksum.GetHashAndReset();
                    state.Checksum.AppendData((byte[])c.Parameters[0]);
                }
                return new object[0];
            });
            RegisterQuick("SFDTD", (request, answer) =>
            {
                var f = request.Formatter;
                DiskState state = StateOf(Disk(request));
                answer.AddRange(f.Serialize(state.Mode == ATADiskMode.ImagingSourceToTarget));
                lock (state.Writes)
                {
                    answer.AddRange(f.Serialize(state.Writes.Count));
                    foreach (var write in state.Writes)
                    {
                        answer.Add(write.Result);
                        answer.AddRange(f.Serialize(write.Bytes));
                        answer.AddRange(f.Serialize(write.Lba));
                        answer.AddRange(f.Serialize(write.Time));
                    }
                    state.Writes.Clear();
                }
            });

            // ---- planned reads, delivered on the large-data port ----
            RegisterQuickWithoutAnswer("SPRIC", (request, answer) =>
            {
                var f = request.Formatter;
                f.TakeByte(request.Payload); // run now
                UnitDisk disk = Disk(request.Controller, request.Channel, f.TakeByte(request.Payload));
                long lba = f.TakeLongBytes(request.Payload);
                int count = f.TakeIntegerBytes(request.Payload);
                byte[] data = ReadForClient(disk, lba, count, out SCSIResult result, out int time);
                if (result != SCSIResult.scsiOk)
                    data = new byte[count * UnitDisk.SECTOR_SIZE];
                PushLargeData(ResultIndex(result), lba, time, Interlocked.Increment(ref __NextReadUid), TargetPower ? (byte)1 : (byte)0,
                    TargetPower ? (byte)1 : (byte)0, data);
            });
        }

        /// <summary>
        /// Disk-to-disk copy: the target takes the source's sectors (unreadable ones as the unreadable pattern).
        /// </summary>
        bool CopyFromSource(UnitDisk target, DiskState state, long lba, int count)
        {
            UnitDisk source = DiskAt(0, 0, ATADeviceLocation.dlMaster);
            byte[] data = source == null ? null : source.Read(lba, count);
            if (data == null)
            {
                data = new byte[count * UnitDisk.SECTOR_SIZE];
                byte[] pattern = PatternBytes(state.UnreadablePattern);
                for (int i = 0; i < count; i++)
                    FillSector(data, i * UnitDisk.SECTOR_SIZE, lba + i, FillType.Pattern, pattern);
                if (!state.ChecksumAfterReadError)
                    state.Checksum = null;
            }
            if (state.Checksum != null)
                state.Checksum.AppendData(data);
            return target.Write(lba, data, count);
        }

        static void AddResults(List<byte> answer, BinaryDataFormatter formatter, List<(object Result, long Lba, int Time)> results)
        {
            lock (results)
            {
                answer.AddRange(formatter.Serialize(results.Count));
                foreach (var result in results)
                {
                    AddEnum(answer, formatter, (Enum)result.Result);
                    answer.AddRange(formatter.Serialize(result.Lba));
                    answer.AddRange(formatter.Serialize(result.Time));
                }
                results.Clear();
            }
        }

        /// <summary>
        /// Verifies [start, end] in blocks (backwards for a backward scan, every 16th block for a fast one).
        /// </summary>
        void Scan(UnitDisk disk, DiskState state, long start, long end, MediaScanType type)
        {
            long blocks = (end - start) / SCAN_BLOCK + 1;
            for (long i = 0; i < blocks && state.Scanning; i += type == MediaScanType.Fast ? 16 : 1)
            {
                long lba = start + (type == MediaScanType.Backward ? blocks - 1 - i : i) * SCAN_BLOCK;
                int count = (int)Math.Min(SCAN_BLOCK, end - lba + 1);
                var watch = Stopwatch.StartNew();
                byte[] data = disk.Read(lba, count);
                FindSignatures(disk, lba, data);
                lock (state.ScanResults)
                    state.ScanResults.Add((data != null ? ATAResult.ataOk : ATAResult.ataERR, lba, (int)watch.ElapsedMilliseconds));
            }
            state.Scanning = false;
        }

        void Fill(UnitDisk disk, DiskState state, long start, long end, FillType type, byte[] pattern)
        {
            for (long lba = start; lba <= end && state.Filling; lba += SCAN_BLOCK)
            {
                int count = (int)Math.Min(SCAN_BLOCK, end - lba + 1);
                var data = new byte[count * UnitDisk.SECTOR_SIZE];
                for (int i = 0; i < count; i++)
                    FillSector(data, i * UnitDisk.SECTOR_SIZE, lba + i, type, pattern);
                var watch = Stopwatch.StartNew();
                bool written = disk.Write(lba, data, count);
                lock (state.FillResults)
                    state.FillResults.Add((written ? SCSIResult.scsiOk : SCSIResult.scsiError, lba, (int)watch.ElapsedMilliseconds));
            }
            state.Filling = false;
        }
    }
}
