/*
 * Tests NTFS_FS on an image built with mkntfs and its companion tools. It covers root and system
 * listings, a named stream, caching, a fragmented file and its $Bitmap bits, and rejection of an
 * MFT record with a broken fixup. Two tests pass hand-written bytes straight to lower-level types.
 * One decodes a non-resident run list that contains a sparse run. The other reads a three-unit
 * compressed stream through NTFSCompressedSpace and ClusterLinearizer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using NetFSTools;
using Xunit;

namespace Tests.NetFSTools
{
    public class NTFSTests : IDisposable
    {
        readonly DiskImages __Images = new DiskImages();

        public void Dispose()
        {
            __Images.Dispose();
        }

        /// <summary>
        /// An NTFS image with enough files for INDX blocks, a resident file with a named stream, and a file that
        /// fragments because it is written when only a gap and the end of the volume are free.
        /// </summary>
        string MakeImage()
        {
            string image = __Images.PathOf("ntfs.img");
            using (var file = new FileStream(image, FileMode.Create))
                file.SetLength(8 << 20);
            // -F forces formatting of a plain file, -Q skips zeroing, and -c 4096 gives 4 KiB
            // clusters.
            DiskImages.Run("mkntfs", "-F", "-Q", "-q", "-c", "4096", image);
            DiskImages.Run("ntfscp", "-q", image, __Images.HostFile("src/f1", 2 << 20, 1), "f1.bin");
            DiskImages.Run("ntfscp", "-q", image, __Images.HostFile("src/f2", 400 << 10, 2), "f2.bin");
            DiskImages.Run("ntfscp", "-q", image, __Images.PathOf("src/f1"), "f3.bin");
            DiskImages.Run("ntfscp", "-q", image, __Images.HostFile("src/small", 300, 3), "small.txt");
            // -N extra writes this data as a stream named extra on small.txt rather than as a new
            // file.
            DiskImages.Run("ntfscp", "-q", "-N", "extra", image, __Images.HostFile("src/extra", 9000, 4), "small.txt");
            // Together with f1, f2, f3, small.txt and frag.bin, these give the 45 root entries
            // checked later.
            for (int i = 0; i < 40; i++)
                DiskImages.Run("ntfscp", "-q", image, __Images.PathOf("src/small"), "name_number_" + i + ".txt");
            // Takes the first field of the ntfsls -i line ending in f2.bin, which is its MFT
            // record number.
            ulong f2 = ulong.Parse(DiskImages.Run("ntfsls", "-i", image).Split('\n').Single(l => l.EndsWith("f2.bin")).Trim().Split(' ')[0]);
            // Truncates f2's attribute type 128 ($DATA) to 0 bytes, freeing its 400 KiB between f1
            // and f3. frag.bin, at 1400 KiB, is larger, so it is split between that gap and the
            // free space at the end.
            DiskImages.Run("ntfstruncate", image, f2.ToString(), "128", "0");
            DiskImages.Run("ntfscp", "-q", image, __Images.HostFile("src/frag", 1400 << 10, 5), "frag.bin");
            return image;
        }

        [Fact]
        public void ListsReadsAndMapsFiles()
        {
            string image = MakeImage();
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new NTFS_FS(space);
                Assert.Equal(4096u, fs.BootSector.ClusterSize);

                // Aliases are filtered out, and the cast expects every remaining entry to be an
                // NTFSFileNameAttr.
                var root = fs.EnumDirContents(fs.RootDirectory).Where(e => !e.IsAlias).Cast<NTFSFileNameAttr>().ToList();
                Assert.Equal(45, root.Count);
                Assert.Contains(root, e => e.FileName == "name_number_39.txt");
                // Metafiles stay out of the root listing and appear under SystemDirectory instead.
                Assert.DoesNotContain(root, e => e.FileName.StartsWith("$"));
                NTFSFileNameAttr small = root.Single(e => e.FileName == "small.txt");
                Assert.InRange(small.ModifyTime, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
                Assert.False(small.IsDirectory);
                Assert.Equal(0x20u, (uint)small.FileAttrFlags & 0x20u); // archive, as stored on disk

                // Caching is switched on before the reads so that the counters checked below must
                // have moved.
                fs.Cached = true;
                var streams = FSHelpers.FileForPath("/SMALL.TXT", fs).EnumDataStreams(fs.Space).ToList();
                // streams[0] is the unnamed data stream and streams[1] the extra stream.
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/small")), DiskImages.ReadAll(streams[0]));
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/extra")), DiskImages.ReadAll(streams[1]));
                Assert.NotEqual(0UL, fs.CacheHits + fs.CacheMiss);

                IFSFile frag = FSHelpers.FileForPath("/frag.bin", fs);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/frag")), DiskImages.ReadAll(frag.EnumDataStreams(fs.Space).Single()));
                ExtentList clusters = frag.GetUsedSectors(FSFileAbortHelper.Infinite);
                Assert.True(clusters.FragmentCount > 1);

                // Every cluster of the file is marked in $Bitmap.
                var bitmap = new Segment((long)fs.Bitmap.Size);
                fs.Bitmap.ReadData(0, (uint)fs.Bitmap.Size, bitmap);
                byte[] bits = Helper.CopyBytesFromSegment(bitmap);
                // Extent tags are cluster numbers, so each cluster c is checked at byte c / 8, bit
                // c % 8.
                for (int i = 0; i < clusters.Count; i++)
                    for (ulong c = clusters[i].Tag; c < clusters[i].Tag + clusters[i].Length; c++)
                        Assert.NotEqual(0, bits[c / 8] & 1 << (int)(c % 8));

                var system = fs.EnumDirContents(fs.SystemDirectory).Select(e => e.FileName).ToList();
                Assert.Contains("$MFT", system);
                Assert.Contains("$Bitmap", system);
                Assert.Contains("$Extend", system);
                // MFT record 11 is $Extend.
                var extend = fs.EnumDirContents(fs.DirectoryForDescriptor(11UL)).Select(e => e.FileName).ToList();
                Assert.Contains("$Quota", extend);
            }
        }

        [Fact]
        public void RecordWithBrokenFixupIsRefused()
        {
            string image = MakeImage();
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new NTFS_FS(space);
                NTFSFileEntry root = fs.MFT.ReadMFTEntry(5);
                Assert.True(root.IsDirectoryEntry);

                var raw = new Segment(fs.MFT.EntrySize);
                // This assumes the MFT's first records lie contiguously from MFTlcn, so record 5,
                // the root, starts five entry sizes past the MFT start.
                ulong offset = (fs.BootSector.MFTlcn * fs.BootSector.ClusterSize) + 5 * fs.MFT.EntrySize;
                space.ReadData(offset, raw.Size, raw);
                // Parsed with 512-byte fixup sectors, the intact record yields the root's name
                // ".".
                Assert.Equal("." , new NTFSFileEntry(raw, 512, true, 5).DetermineFileName());
                // Bytes 510-511 end the first sector, where the fixup check looks. After this
                // write, the constructor is expected to throw.
                System.Runtime.InteropServices.Marshal.WriteInt16(raw.Data, 510, 0x1234);
                Assert.Throws<NTFSException>(() => new NTFSFileEntry(raw, 512, true, 5));
            }
        }

        [Fact]
        public void RunListWithALongSparseRunIsDecoded()
        {
            // $DATA, non-resident: 16 clusters at 0x20, 128 sparse clusters, 4 clusters 16 further on.
            var bytes = new byte[0x50];
            // Attribute header: type 0x80 at 0, total length 0x50 at 4 and the non-resident flag
            // at 8. The name offset at 10 and the run list offset at 32 are both 0x40.
            BitConverter.GetBytes(0x80u).CopyTo(bytes, 0);
            BitConverter.GetBytes(0x50u).CopyTo(bytes, 4);
            bytes[8] = 1;
            BitConverter.GetBytes((ushort)0x40).CopyTo(bytes, 10);
            BitConverter.GetBytes((ushort)0x40).CopyTo(bytes, 32);
            // Header 0x11 means a 1-byte length and a 1-byte offset, so the first run is 0x10
            // clusters at LCN 0x20. Header 0x01 has no offset bytes, so 0x80 clusters are sparse.
            // The next 0x11 run has length 4 at 0x20 + 0x10 = 0x30, since offsets are relative to
            // the last real run. The final 0x00 ends the list.
            new byte[] { 0x11, 0x10, 0x20, 0x01, 0x80, 0x11, 0x04, 0x10, 0x00 }.CopyTo(bytes, 0x40);
            var attribute = new Segment(bytes.Length);
            Helper.CopyBytesToSegment(bytes, attribute);

            ExtentList runs = new NTFSNonResidentTransport(attribute, 0).Extents;
            // The sparse run carries the tag ulong.MaxValue - 1.
            Assert.Equal(new[] { 0x20UL, ulong.MaxValue - 1, 0x30UL }, Enumerable.Range(0, runs.Count).Select(i => runs[i].Tag));
        }

        [Fact]
        public void CompressedUnitsAreDecompressed()
        {
            // One LZNT1 chunk: literals "abc", then a back reference of offset 3 and length 3000.
            byte[] chunk = { 0x05, 0x80, 0x08, (byte)'a', (byte)'b', (byte)'c', 0xB5, 0x2B };
            // The image holds 18 clusters: cluster 0 has the chunk, clusters 1-16 are random and
            // cluster 17 stays zero.
            var clusterData = new byte[4096 * 18];
            chunk.CopyTo(clusterData, 0);
            new Random(6).NextBytes(new Span<byte>(clusterData, 4096, 16 * 4096));
            string disk = __Images.PathOf("clusters.img");
            File.WriteAllBytes(disk, clusterData);

            using (var space = new OSFileSpace(disk, OSFileOpenMode.ReadOnly, 4096))
            {
                var map = new ExtentList();
                map.AddMapping(0, 0, 1);               // unit 0: one real cluster, then sparse: compressed
                map.AddMapping(1, Extent.SPARSE, 15);
                map.AddMapping(16, 1, 16);             // unit 1: all real: stored as it is
                map.AddMapping(32, Extent.SPARSE, 16); // unit 2: all sparse: zeros
                var compressed = new NTFSCompressedSpace(space, map, 4);
                // The map covers 48 file clusters in three 16-cluster units.
                Assert.Equal(48UL, compressed.ClusterCount);

                byte[] stream = DiskImages.ReadAll(new ClusterLinearizer(compressed));
                // Three literals plus 3000 copied bytes make 3003 bytes. Offset 3 keeps repeating
                // the last three bytes, so the result is "abc" 1001 times.
                string text = Encoding.ASCII.GetString(stream, 0, 3003);
                Assert.Equal(string.Concat(Enumerable.Repeat("abc", 1001)), text);
                // The rest of unit 0, up to its 16 clusters, is zero-filled.
                Assert.All(stream.Skip(3003).Take(16 * 4096 - 3003), b => Assert.Equal(0, b));
                // Unit 1 must equal disk clusters 1-16 byte for byte.
                Assert.Equal(clusterData.Skip(4096).Take(16 * 4096), stream.Skip(16 * 4096).Take(16 * 4096));
                Assert.All(stream.Skip(32 * 4096), b => Assert.Equal(0, b));
            }
        }
    }
}
