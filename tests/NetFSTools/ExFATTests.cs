/*
 * Builds an exFAT image for each test with mkfs.exfat, then writes directory entry sets, file
 * data, FAT links and allocation bitmap bits directly into the image file before reading it back
 * through exFATFileSystem. MakeImage reads the boot sector to find the FAT, the cluster heap, the
 * last cluster and the root directory. Those fields feed ClusterOffset and every later write, so
 * MakeImage must run before any of them. The files sit in clusters near the end of the volume: a
 * contiguous file, a subdirectory holding one small file, and a file whose three clusters are
 * linked out of order in the FAT. The single test then checks listing, attributes, times,
 * contents, the FAT chain and bitmap bits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using NetFSTools;
using NetFSTools.exFAT;
using Xunit;
using FileAttributes = NetFSTools.FileAttributes;

namespace Tests.NetFSTools
{
    /// <summary>
    /// exFAT on an image formatted by mkfs.exfat; no tool here writes files into it, so the test writes the entry
    /// sets, FAT entries and bitmap bits of its files itself, in clusters at the end of the volume.
    /// </summary>
    public class ExFATTests : IDisposable
    {
        /// <summary>
        /// Must match the "4K" cluster size passed to mkfs.exfat.
        /// </summary>
        const int CLUSTER = 4096;
        readonly DiskImages __Images = new DiskImages();
        readonly DateTime __Time = new DateTime(2024, 5, 6, 7, 8, 10);
        /// <summary>
        /// MakeImage fills these from the boot sector; the last cluster is the cluster count plus
        /// one because cluster numbering starts at 2.
        /// </summary>
        uint __FatSector, __HeapSector, __LastCluster;

        public void Dispose()
        {
            __Images.Dispose();
        }

        /// <summary>
        /// Sectors are taken as 512 bytes; cluster 2 sits at the start of the heap, so cluster 5 is
        /// 3 * 4096 = 12288 bytes in.
        /// </summary>
        long ClusterOffset(uint cluster)
        {
            return __HeapSector * 512L + (cluster - 2L) * CLUSTER;
        }

        /// <summary>
        /// Builds an exFAT entry set: a file entry, a stream extension entry, and as many file name
        /// entries as the name needs.
        /// </summary>
        byte[] EntrySet(string name, ushort attributes, uint firstCluster, ulong length, bool noFatChain)
        {
            // Each name entry holds 15 UTF-16 characters, so this rounds up: the 19-character name
            // of the contiguous file needs (19 + 14) / 15 = 2 entries, making a 128-byte set.
            int nameEntries = (name.Length + 14) / 15;
            var set = new byte[32 * (2 + nameEntries)];
            set[0] = 0x85;
            // The secondary count covers the stream extension plus the name entries.
            set[1] = (byte)(1 + nameEntries);
            BitConverter.GetBytes(attributes).CopyTo(set, 4);
            // A packed timestamp: seconds halved in the low 5 bits, then minute, hour, day, month
            // and years since 1980. The test time's seconds are even, so halving loses nothing and
            // the time read back can be compared exactly.
            uint stamp = (uint)(__Time.Second / 2 | __Time.Minute << 5 | __Time.Hour << 11 | __Time.Day << 16 | __Time.Month << 21 | (__Time.Year - 1980) << 25);
            // Writes the same stamp into the create, modify and access fields at offsets 8, 12 and
            // 16.
            for (int at = 8; at <= 16; at += 4)
                BitConverter.GetBytes(stamp).CopyTo(set, at);
            set[32] = 0xC0;
            // Flag bit 0 marks the allocation as usable; bit 1 adds that the data is contiguous
            // and has no FAT chain.
            set[33] = (byte)(noFatChain ? 3 : 1);
            set[35] = (byte)name.Length;
            // The same length is written both as valid data length and as data length.
            BitConverter.GetBytes(length).CopyTo(set, 40);
            BitConverter.GetBytes(firstCluster).CopyTo(set, 52);
            BitConverter.GetBytes(length).CopyTo(set, 56);
            for (int i = 0; i < nameEntries; i++)
            {
                set[64 + 32 * i] = 0xC1;
                Encoding.Unicode.GetBytes(name.Substring(15 * i, Math.Min(15, name.Length - 15 * i))).CopyTo(set, 64 + 32 * i + 2);
            }
            return set;
        }

        void Put(FileStream image, long offset, byte[] data)
        {
            image.Position = offset;
            image.Write(data);
        }

        /// <summary>
        /// Sets the bitmap bit of each cluster, which is bit (c - 2) % 8 of byte (c - 2) / 8;
        /// cluster 13 is bit 3 of byte 1. The byte is read, the position stepped back by one, and
        /// the OR written over it, so the other bits keep their values.
        /// </summary>
        void Allocate(FileStream image, long bitmapOffset, params uint[] clusters)
        {
            foreach (uint c in clusters)
            {
                image.Position = bitmapOffset + (c - 2) / 8;
                int b = image.ReadByte();
                image.Position--;
                image.WriteByte((byte)(b | 1 << (int)((c - 2) % 8)));
            }
        }

        string MakeImage()
        {
            string image = __Images.PathOf("exfat.img");
            // A 16 MiB empty file for mkfs.exfat to format.
            using (var file = new FileStream(image, FileMode.Create))
                file.SetLength(16 << 20);
            DiskImages.Run("mkfs.exfat", "-c", "4K", image);

            using (var file = new FileStream(image, FileMode.Open, FileAccess.ReadWrite))
            {
                var boot = new byte[512];
                file.ReadExactly(boot);
                // exFAT boot sector fields: FAT offset at 80, cluster heap offset at 88, cluster
                // count at 92 and the root directory's first cluster at 96; both offsets are in
                // sectors.
                __FatSector = BitConverter.ToUInt32(boot, 80);
                __HeapSector = BitConverter.ToUInt32(boot, 88);
                __LastCluster = BitConverter.ToUInt32(boot, 92) + 1;
                uint root = BitConverter.ToUInt32(boot, 96);

                // The bitmap entry and the first free slot of the root directory.
                var rootCluster = new byte[CLUSTER];
                file.Position = ClusterOffset(root);
                file.ReadExactly(rootCluster);
                int slot = 0;
                long bitmapOffset = 0;
                // Scans the root's first cluster in 32-byte entries up to the first entry whose
                // type byte is 0, which leaves slot at the first free entry. The root directory is
                // assumed to fit in that one cluster.
                for (; rootCluster[slot] != 0; slot += 32)
                    if (rootCluster[slot] == 0x81)
                        bitmapOffset = ClusterOffset(BitConverter.ToUInt32(rootCluster, slot + 20));

                // contig takes three clusters, since 10000 bytes need 3 of 4096, running from last
                // - 12 to last - 10; sub and inner take one cluster each.
                uint contig = __LastCluster - 12, sub = __LastCluster - 8, inner = __LastCluster - 7;
                // The chain order differs from the cluster order (last - 3, then last - 5, then
                // last - 4), so a reader that ignores the FAT reads the wrong data. The 9000 bytes
                // fill three clusters, the last one with 808 bytes.
                uint[] frag = { __LastCluster - 3, __LastCluster - 5, __LastCluster - 4 };
                // 0x10 is the directory attribute; 0x20 is archive, and 0x21 is archive plus
                // read-only, which the test checks.
                byte[] subSet = EntrySet("Sub", 0x10, sub, CLUSTER, true);
                byte[] contigSet = EntrySet("contiguous file.bin", 0x20, contig, 10000, true);
                // Only the fragmented file uses the FAT chain, which is written below.
                byte[] fragSet = EntrySet("frag.bin", 0x21, frag[0], 9000, false);
                // All three sets go into consecutive free slots, and enumeration returns them in
                // that order.
                Put(file, ClusterOffset(root) + slot, subSet.Concat(contigSet).Concat(fragSet).ToArray());
                Put(file, ClusterOffset(sub), EntrySet("inner.txt", 0x20, inner, 20, true));

                Put(file, ClusterOffset(contig), File.ReadAllBytes(__Images.HostFile("src/contig.bin", 10000, 21)));
                Put(file, ClusterOffset(inner), File.ReadAllBytes(__Images.HostFile("src/inner.txt", 20, 22)));
                byte[] fragData = File.ReadAllBytes(__Images.HostFile("src/frag.bin", 9000, 23));
                for (int i = 0; i < frag.Length; i++)
                    Put(file, ClusterOffset(frag[i]), fragData.Skip(i * CLUSTER).Take(CLUSTER).ToArray());
                // Each FAT entry is 4 bytes at the cluster's index; these link frag[0] to frag[1]
                // to frag[2], and uint.MaxValue ends the chain.
                Put(file, __FatSector * 512L + frag[0] * 4, BitConverter.GetBytes(frag[1]));
                Put(file, __FatSector * 512L + frag[1] * 4, BitConverter.GetBytes(frag[2]));
                Put(file, __FatSector * 512L + frag[2] * 4, BitConverter.GetBytes(uint.MaxValue));
                // Marks every cluster written above as used; cluster last - 2 is left free for the
                // bitmap check.
                Allocate(file, bitmapOffset, contig, contig + 1, contig + 2, sub, inner, frag[0], frag[1], frag[2]);
            }
            return image;
        }

        [Fact]
        public void ListsReadsAndMapsFiles()
        {
            string image = MakeImage();
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new exFATFileSystem(space);
                var root = fs.EnumDirContents(fs.RootDirectory).Cast<exFATFileNameInfo>().ToList();
                // Root enumeration yields the entries in the order they were written.
                Assert.Equal(new[] { "Sub", "contiguous file.bin", "frag.bin" }, root.Select(e => e.FileName));
                Assert.Equal(new[] { true, false, false }, root.Select(e => e.IsDirectory));
                Assert.Equal(new ulong[] { CLUSTER, 10000, 9000 }, root.Select(e => e.FileSize));
                Assert.Equal(__Time, root[1].ModifyTime);
                Assert.Equal(FileAttributes.Archive | FileAttributes.ReadOnly, root[2].Attributes);

                // The path differs in case from the stored name, so lookup must ignore case.
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/contig.bin")), DiskImages.ReadAll(FSHelpers.FileForPath("/contiguous FILE.bin", fs).EnumDataStreams(fs.Space).Single()));
                IFSFile frag = FSHelpers.FileForPath("/frag.bin", fs);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/frag.bin")), DiskImages.ReadAll(frag.EnumDataStreams(fs.Space).Single()));
                ExtentList chain = frag.GetUsedSectors(FSFileAbortHelper.Infinite);
                // Extent tags count clusters from the heap start (cluster minus 2), so the
                // expected list is the three fragment clusters minus 2, in chain order.
                Assert.Equal(new ulong[] { __LastCluster - 5, __LastCluster - 7, __LastCluster - 6 },
                    Enumerable.Range(0, chain.Count).SelectMany(i => Enumerable.Range(0, (int)chain[i].Length).Select(k => chain[i].Tag + (ulong)k)));
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/inner.txt")), DiskImages.ReadAll(FSHelpers.FileForPath("/Sub/inner.txt", fs).EnumDataStreams(fs.Space).Single()));

                var bits = new Segment(1);
                // The bit index of contig's first cluster, which was allocated.
                ulong index = __LastCluster - 12 - 2;
                fs.Bitmap.ReadData(index / 8, 1, bits);
                Assert.NotEqual(0, Helper.CopyBytesFromSegment(bits)[0] & 1 << (int)(index % 8));
                // The bit index of cluster last - 2, which nothing allocated, so its bit is clear.
                index = __LastCluster - 2 - 2;
                fs.Bitmap.ReadData(index / 8, 1, bits);
                Assert.Equal(0, Helper.CopyBytesFromSegment(bits)[0] & 1 << (int)(index % 8));
            }
        }
    }
}
