/*
 * Builds a disk image with an MBR and two partitions using the external tools mkfs.vfat, mkntfs
 * and ntfscp, then runs the scanner, partition finder, NTFS block builder and recovery jobs over
 * it. MakeDisk formats each file system in its own image and copies both to the sector offsets
 * given by the constants. Scan runs an FSScanner with the chosen validators to completion and
 * returns its context, and every later stage reads its input from that context. xUnit builds a new
 * instance for each test, so each test gets its own DiskImages, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Common;
using NetFSTools;
using Xunit;

namespace Tests.NetFSTools
{
    /// <summary>
    /// A disk with an MBR and two partitions (FAT32, then NTFS), scanned, its partitions found, and the NTFS tree
    /// rebuilt and recovered after its boot sector and MFT start are wiped.
    /// </summary>
    public class RecoveryTests : IDisposable
    {
        /// <summary>
        /// FAT covers sectors 2048 to 70047 and NTFS starts right after it, at 2048 + 68000 =
        /// 70048, spanning 16384 sectors (8 MiB).
        /// </summary>
        const uint FAT_START = 2048, FAT_SECTORS = 68000, NTFS_SECTORS = 16384;
        const uint NTFS_START = FAT_START + FAT_SECTORS;
        readonly DiskImages __Images = new DiskImages();

        public void Dispose()
        {
            __Images.Dispose();
        }

        string MakeDisk()
        {
            string fat = __Images.PathOf("fat.img"), ntfs = __Images.PathOf("ntfs.img"), disk = __Images.PathOf("disk.img");
            // mkfs.vfat -C counts in 1 KiB blocks, so 68000 / 2 = 34000 blocks fill exactly
            // FAT_SECTORS sectors; -s 1 gives one sector per cluster.
            DiskImages.Run("mkfs.vfat", "-C", "-F", "32", "-s", "1", fat, (FAT_SECTORS / 2).ToString());
            // mkntfs formats an existing file, so the image is first sized to 16384 * 512 bytes.
            using (var file = new FileStream(ntfs, FileMode.Create))
                file.SetLength(NTFS_SECTORS * 512L);
            // The 4096-byte cluster size chosen here is the factor used later to turn the boot
            // sector's MFT cluster number into a byte offset.
            DiskImages.Run("mkntfs", "-F", "-Q", "-q", "-c", "4096", ntfs);
            // These three files are later compared byte for byte with what recovery writes out,
            // and big.bin's size of 300000 is checked after the rebuild.
            DiskImages.Run("ntfscp", "-q", ntfs, __Images.HostFile("src/doc.txt", 200, 1), "doc.txt");
            DiskImages.Run("ntfscp", "-q", ntfs, __Images.HostFile("src/photo.bin", 50000, 2), "photo.bin");
            DiskImages.Run("ntfscp", "-q", ntfs, __Images.HostFile("src/big.bin", 300000, 3), "big.bin");

            using (var file = new FileStream(disk, FileMode.Create))
            {
                var mbr = new byte[512];
                // MBR partition entries start at byte 446 and are 16 bytes each, with the type at
                // +4, the first LBA at +8 and the sector count at +12, all little-endian.
                void Entry(int index, byte type, uint start, uint count)
                {
                    int at = 446 + 16 * index;
                    mbr[at + 4] = type;
                    BitConverter.GetBytes(start).CopyTo(mbr, at + 8);
                    BitConverter.GetBytes(count).CopyTo(mbr, at + 12);
                }
                // 0x0C marks FAT32 with LBA addressing and 0x07 marks NTFS.
                Entry(0, 0x0C, FAT_START, FAT_SECTORS);
                Entry(1, 0x07, NTFS_START, NTFS_SECTORS);
                // Without the 0x55AA signature at bytes 510 and 511, the sector is not a valid
                // MBR.
                mbr[510] = 0x55;
                mbr[511] = 0xAA;
                file.Write(mbr);
                // Offsets are computed in long so that sector * 512 cannot overflow uint, and
                // writing past the end extends the file.
                file.Position = FAT_START * 512L;
                file.Write(File.ReadAllBytes(fat));
                file.Position = NTFS_START * 512L;
                file.Write(File.ReadAllBytes(ntfs));
            }
            return disk;
        }

        /// <summary>
        /// Validators are registered before Start, and WaitCompletion blocks so that the returned
        /// context holds the finished scan.
        /// </summary>
        static FSScannerContext Scan(OSFileSpace disk, params FSStructureValidator[] validators)
        {
            var context = new FSScannerContext(disk, 512);
            var scanner = new FSScanner(context, 0);
            foreach (FSStructureValidator v in validators)
                scanner.RegisterStructureValidator(v);
            scanner.Start();
            scanner.WaitCompletion();
            return context;
        }

        [Fact]
        public void ScanFindsPartitionsAndSavesTheScan()
        {
            using (var disk = new OSFileSpace(MakeDisk(), OSFileOpenMode.ReadOnly, 512))
            {
                FSScannerContext context = Scan(disk, new MBRValidator(), new FAT32BootSectorValidator(), new NTFSBootSectorValidator(), new MFTRecordValidator());
                var partitionSectors = context.EnumStructures(EStructureClass.PartitionFS).Select(s => s.Sector).ToList();
                // Sector 0 is the MBR, and NTFS_START is where the NTFS boot sector sits.
                Assert.Contains(0u, partitionSectors);
                Assert.Contains(NTFS_START, partitionSectors);
                // At least 16 NTFS structures are expected, matching the system MFT records that a
                // fresh NTFS volume holds.
                Assert.True(context.EnumStructures(EStructureClass.NTFS).Count() >= 16);

                // The finder works only on the scan results in the context and stores what it
                // finds in context.Partitions.
                var finder = new BasePartitionFinder(context, 0);
                finder.Start(null);
                finder.WaitCompletion();
                var found = context.Partitions.EnumItems().OrderBy(p => p.StartingSector).ToList();
                Assert.Equal(2, found.Count);
                Assert.Equal((EPartitionType.FAT32Partition, FAT_START, FAT_SECTORS), (found[0].PartitionType, found[0].StartingSector, found[0].SectorCount));
                // The NTFS boot sector records one sector fewer than the volume, because the last
                // sector holds the backup boot sector, so the found count is 16383.
                Assert.Equal((EPartitionType.NTFSPartition, NTFS_START, NTFS_SECTORS - 1), (found[1].PartitionType, found[1].StartingSector, found[1].SectorCount));
                Assert.Equal(EPartitionStatus.Good, found[1].Status);

                // The scan is saved to a stream and loaded back against the same disk, and the
                // loaded copy must keep both partitions.
                var saved = new MemoryStream();
                context.Save(saved);
                saved.Position = 0;
                var loaded = new FSScannerContext(saved, disk);
                Assert.Equal(2, loaded.Partitions.EnumItems().Count());
                Assert.Equal(255, loaded.Validate());

                // This stream is valid BinaryFormatter data but holds an ArrayList rather than a
                // saved scan, so loading it must throw SerializationException.
                var notAScan = new MemoryStream();
                new BinaryFormatter().Serialize(notAScan, new System.Collections.ArrayList { "x" });
                notAScan.Position = 0;
                Assert.Throws<SerializationException>(() => new FSScannerContext(notAScan, disk));
            }
        }

        [Fact]
        public void ValidationReadsSignaturesPast4GiB()
        {
            // The byte offset, 2^23 * 512 + 16 * 512, is beyond what a uint can hold, so the
            // signature read needs 64-bit offsets.
            const uint SECTOR = (1u << 23) + 16; // 8 KiB past 4 GiB
            string disk = __Images.PathOf("big.img");
            using (var file = new FileStream(disk, FileMode.Create))
            {
                // The image extends 2048 sectors past the signature so that the signature sector
                // lies inside the file.
                file.SetLength((SECTOR + 2048) * 512L);
                file.Position = SECTOR * 512L;
                file.Write(new byte[] { (byte)'M', (byte)'Z' });
            }
            using (var space = new OSFileSpace(disk, OSFileOpenMode.ReadOnly, 512))
            {
                var context = new FSScannerContext(space, 512);
                context.AddStructureValidator(new EXEValidator());
                context.AddFileSignatureSector(0, SECTOR);
                Assert.Equal(255, context.Validate());
            }
        }

        [Fact]
        public void ExtScanFindsTheSuperblockAmongOtherData()
        {
            string ext = __Images.PathOf("ext.img"), disk = __Images.PathOf("disk.img");
            DiskImages.Run("mke2fs", "-q", "-t", "ext2", "-b", "1024", ext, "2M");
            // The 1 MiB of seeded random bytes in front of the ext2 image is the same on every
            // run; FAT_START is reused here only as a count of 2048 sectors.
            var data = new byte[FAT_START * 512];
            new Random(5).NextBytes(data);
            File.WriteAllBytes(disk, data.Concat(File.ReadAllBytes(ext)).ToArray());

            using (var space = new OSFileSpace(disk, OSFileOpenMode.ReadOnly, 512))
            {
                FSScannerContext context = Scan(space, new global::NetFSTools.Ext.ExtBootSectorValidator());
                // An ext2 superblock sits 1024 bytes into the file system, which is 2 sectors past
                // where the ext2 image starts.
                Assert.Contains(FAT_START + 2, context.EnumStructures(EStructureClass.Ext).Select(s => s.Sector));
                var saved = new MemoryStream();
                context.Save(saved);
                saved.Position = 0;
                Assert.Contains(FAT_START + 2, new FSScannerContext(saved, space).EnumStructures(EStructureClass.Ext).Select(s => s.Sector));
            }
        }

        [Fact]
        public void DamagedNTFSTreeIsRebuiltAndRecovered()
        {
            string image = MakeDisk();
            using (var file = new FileStream(image, FileMode.Open, FileAccess.ReadWrite))
            {
                var boot = new byte[512];
                file.Position = NTFS_START * 512L;
                file.ReadExactly(boot);
                // Offset 0x30 of an NTFS boot sector holds the MFT's starting cluster; multiplying
                // it by the 4096-byte cluster size and adding the partition's byte offset gives
                // the MFT's position on the disk.
                ulong mftStart = NTFS_START * 512UL + BitConverter.ToUInt64(boot, 0x30) * 4096;
                file.Position = NTFS_START * 512L;
                // The boot sector and the first 16 KiB of the MFT are zeroed, so the tree can only
                // come from the records the scan finds elsewhere.
                file.Write(new byte[512]);
                file.Position = (long)mftStart;
                file.Write(new byte[16 * 1024]);
            }

            using (var disk = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                // Only record validators are used, because the boot sector is gone; the partition
                // is then described by hand with the same values the finder reported in the first
                // test.
                FSScannerContext context = Scan(disk, new MFTRecordValidator(), new INDXRecordValidator());
                var partition = new PartitionInfo { StartingSector = NTFS_START, SectorCount = NTFS_SECTORS - 1, PartitionType = EPartitionType.NTFSPartition };
                var block = new FileSystemBlock(partition, disk, new NTFSProvider());
                var builder = new NTFSBlockBuilder(0);
                // The builder rebuilds the file tree of the block from the MFT and INDX structures
                // held in the scan context.
                builder.Start(new FSBlockBuilderParameters { FSBlock = block, Context = context });
                builder.WaitCompletion();

                // An empty StreamName selects the unnamed data stream; ToDictionary throws if two
                // such items share a name.
                var files = block.EnumFileItems().Where(f => f.StreamName == "").ToDictionary(f => f.Name);
                Assert.Contains("doc.txt", files.Keys);
                // big.bin must still hang from the root, even though the start of the MFT was
                // wiped.
                Assert.Same(block.RootDirectory, files["big.bin"].Parent);
                Assert.Equal(300000UL, files["big.bin"].SizeValue);

                // Only photo.bin is marked, so the user-selected configuration must recover that
                // file alone, and OnRecoverFileOk reports the output path it wrote.
                files["photo.bin"].IsUserSelected = true;
                string selectedFolder = __Images.PathOf("selected");
                var recovered = new List<string>();
                var job = new RecoverJob(0);
                job.OnRecoverFileOk += (sender, blk, item, name) => recovered.Add(name);
                var selection = new RecoverJob.UserSelectedFilesConfiguration(block, job) { RecoverFolderName = selectedFolder };
                job.Start(block, selection);
                job.WaitCompletion();
                Assert.Equal(new[] { Path.Combine(selectedFolder, "photo.bin") }, recovered);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/photo.bin")), File.ReadAllBytes(recovered[0]));

                string allFolder = __Images.PathOf("all");
                var all = new RecoverJob(0);
                // The recover-all configuration takes every file, and each output must match its
                // source byte for byte.
                all.Start(block, new RecoverJob.RecoverAllAutoConfiguration(block, all) { RecoverFolderName = allFolder });
                all.WaitCompletion();
                foreach (string name in new[] { "doc.txt", "photo.bin", "big.bin" })
                    Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/" + name)), File.ReadAllBytes(Path.Combine(allFolder, name)));
            }
        }
    }
}
