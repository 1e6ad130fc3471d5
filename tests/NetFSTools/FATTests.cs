/*
 * Builds FAT16 and FAT32 images with mkfs.vfat and the mtools commands. It checks FATFileSystem
 * listings, deleted and long names, file contents, cluster chains and the used-cluster bitmap
 * against what mshowfat and mdir report. MakeImage lays out a fixed set of files so that frag.bin
 * ends up fragmented. ToolChain turns mshowfat output into cluster runs for comparison. Further
 * tests cover FSHelpers lookups and copying, empty and deleted-first roots, a 0x05-escaped name,
 * and disagreement between FAT copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using NetFSTools;
using NetFSTools.FAT;
using Xunit;
using FileAttributes = NetFSTools.FileAttributes;

namespace Tests.NetFSTools
{
    public class FATTests : IDisposable
    {
        readonly DiskImages __Images = new DiskImages();

        public void Dispose()
        {
            __Images.Dispose();
        }

        /// <summary>
        /// A FAT image with a subdirectory, a long file name, a deleted file and a fragmented multi-cluster file.
        /// </summary>
        string MakeImage(int fatBits, int kilobytes)
        {
            string image = __Images.PathOf("fat" + fatBits + ".img");
            // -s 1 gives one sector per cluster, so the small file sizes below take only a few
            // clusters each.
            DiskImages.Run("mkfs.vfat", "-C", "-F", fatBits.ToString(), "-s", "1", "-n", "TESTVOL", image, kilobytes.ToString());
            DiskImages.Run("mmd", "-i", image, "::/Docs");
            DiskImages.Run("mcopy", "-i", image, __Images.HostFile("src/readme.txt", 700, 1), "::/Docs/A long readme name.txt");
            DiskImages.Run("mcopy", "-i", image, __Images.HostFile("src/gap.bin", 1500, 2), "::/gap.bin");
            DiskImages.Run("mcopy", "-i", image, __Images.HostFile("src/keep.bin", 600, 3), "::/keep.bin");
            // Deleting gap.bin after keep.bin is written leaves a free run before keep.bin.
            // frag.bin, copied later and larger than that run, fills it and continues past
            // keep.bin, which splits its chain.
            DiskImages.Run("mdel", "-i", image, "::/gap.bin");
            if (fatBits == 32)
            {
                // Clear the FSInfo next-free hint so that the next file starts in the freed gap.
                using (var file = new FileStream(image, FileMode.Open, FileAccess.Write))
                {
                    // This assumes FSInfo is in sector 1 (byte 512) with the next-free field at
                    // offset 492. The all-ones value written there is the FAT32 value for no hint.
                    file.Position = 512 + 492;
                    file.Write(BitConverter.GetBytes(uint.MaxValue));
                }
            }
            DiskImages.Run("mcopy", "-i", image, __Images.HostFile("src/frag.bin", 9000, 4), "::/frag.bin");
            DiskImages.Run("mcopy", "-i", image, __Images.HostFile("src/erased.txt", 300, 5), "::/erased.txt");
            // The deleted entry stays in the root directory, and the listing tests rely on that.
            DiskImages.Run("mdel", "-i", image, "::/erased.txt");
            return image;
        }

        /// <summary>
        /// Each "&lt;a-b&gt;" or "&lt;a&gt;" group in mshowfat output becomes one run (a, b). A
        /// lone number gives a run whose First equals Last, so "&lt;5-7&gt;&lt;12&gt;" yields (5,
        /// 7) and (12, 12).
        /// </summary>
        static List<(ulong First, ulong Last)> ToolChain(string image, string path)
        {
            var runs = new List<(ulong, ulong)>();
            foreach (Match m in Regex.Matches(DiskImages.Run("mshowfat", "-i", image, path), @"<(\d+)(?:-(\d+))?>"))
                runs.Add((ulong.Parse(m.Groups[1].Value), ulong.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value)));
            return runs;
        }

        [Theory]
        [InlineData(16, 8192)]
        [InlineData(32, 40000)]
        public void ListsReadsAndMapsFiles(int fatBits, int kilobytes)
        {
            string image = MakeImage(fatBits, kilobytes);
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new FATFileSystem(space);
                Assert.Equal("FAT" + fatBits, fs.FSTypeName);

                var root = fs.EnumDirContents(fs.RootDirectory).ToList();
                var docs = root.Single(e => e.FileName == "Docs");
                Assert.True(docs.IsDirectory);
                var frag = (FATFileNameInfo)root.Single(e => e.FileName == "FRAG.BIN");
                // The short name is listed upper case, as FRAG.BIN, with the exact byte size.
                Assert.Equal(9000UL, frag.FileSize);
                Assert.Equal(FileAttributes.Archive, frag.Attributes);
                Assert.InRange(frag.ModifyTime, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
                // A deleted entry's first name byte is overwritten, so it is matched only by the
                // tail of its name.
                var erased = (FATFileNameInfo)root.Single(e => e.FileName.EndsWith("rased.txt", StringComparison.OrdinalIgnoreCase));
                Assert.True((erased.Attributes & FileAttributes.Deleted) != 0);

                var inDocs = fs.EnumDirContents(fs.DirectoryForDescriptor(docs.Descriptor)).Where(e => !e.IsAlias).ToList();
                Assert.Equal(new[] { "A long readme name.txt" }, inDocs.Select(e => e.FileName));

                IFSFile fragFile = FSHelpers.FileForPath("/frag.bin", fs);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/frag.bin")), DiskImages.ReadAll(fragFile.EnumDataStreams(fs.Space).Single()));
                // The path's case differs from the stored names, yet the lookup must still match
                // Docs and the long name.
                IFSFile readme = FSHelpers.FileForPath("/docs/a long README name.txt", fs);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/readme.txt")), DiskImages.ReadAll(readme.EnumDataStreams(fs.Space).Single()));

                // The cluster chain is the one the tool reports (data clusters count from 2).
                ExtentList used = fragFile.GetUsedSectors(FSFileAbortHelper.Infinite);
                var chain = ToolChain(image, "::/frag.bin");
                Assert.True(chain.Count > 1);
                Assert.Equal(chain.Count, used.FragmentCount);
                for (int i = 0; i < chain.Count; i++)
                {
                    // Tags number clusters from the start of the data area, so tool cluster 2 is
                    // tag 0, and lengths are inclusive counts. For example, run <10-14> must be
                    // tag 8 with length 5.
                    Assert.Equal(chain[i].First - 2, used[i].Tag);
                    Assert.Equal(chain[i].Last - chain[i].First + 1, used[i].Length);
                }

                // The bitmap marks exactly the clusters the tool does not count as free.
                var bitmap = new Segment((long)fs.Bitmap.Size);
                fs.Bitmap.ReadData(0, (uint)fs.Bitmap.Size, bitmap);
                // The bitmap holds one bit per cluster, so the summed population count of its
                // bytes is the number of used clusters.
                int usedClusters = Helper.CopyBytesFromSegment(bitmap).Sum(b => System.Numerics.BitOperations.PopCount(b));
                // mdir prints the free byte count grouped with spaces, and the spaces are stripped
                // before parsing.
                long free = long.Parse(Regex.Match(DiskImages.Run("mdir", "-i", image, "::"), @"([\d ]+) bytes free").Groups[1].Value.Replace(" ", ""));
                // Used clusters must equal the total data clusters less the free bytes divided by
                // the cluster size.
                Assert.Equal(fs.DataSpaceClusterCount - (ulong)(free / fs.SystemData.BytesPerCluster), (ulong)usedClusters);
                // The first cluster of frag.bin, converted to a data-area index, must be among the
                // set bits.
                Assert.True((Helper.CopyBytesFromSegment(bitmap)[(chain[0].First - 2) / 8] & (1 << (int)((chain[0].First - 2) % 8))) != 0);
            }
        }

        [Fact]
        public void HelpersFindWalkAndCopy()
        {
            string image = MakeImage(16, 8192);
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new FATFileSystem(space);
                Assert.True(FSHelpers.IsDirectory("/DOCS", fs));
                Assert.Null(FSHelpers.FileForPath("/missing.txt", fs));
                // The lookup ignores case but returns the stored short name.
                Assert.Equal("KEEP.BIN", FSHelpers.FindByName(fs.RootDirectory, fs, "keep.BIN").FileName);
                // keep.bin is a file, so the directory lookup returns null.
                Assert.Null(FSHelpers.FindDirectoryByName(fs.RootDirectory, fs, "keep.bin"));

                var names = new List<string>();
                FSHelpers.Walk(fs, fs.RootDirectory, (f, d, info, extra) => { names.Add(info.FileName); return true; }, false);
                Assert.Contains("A long readme name.txt", names);
                Assert.Contains("FRAG.BIN", names);

                string prefix = __Images.PathOf("copy-");
                FSHelpers.CopyFile(fs, FSHelpers.FileForPath("/keep.bin", fs), prefix);
                // The copy is expected at the prefix with "0" appended.
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/keep.bin")), File.ReadAllBytes(prefix + "0"));
                // 9000 bytes shows as "8 KB": 9000 / 1024 is 8.79, and the result is truncated,
                // not rounded.
                Assert.Equal("8 KB", FSHelpers.FriendlySizeStr(9000));
            }
        }

        [Fact]
        public void ListsAnEmptyRootAndARootStartingWithADeletedFile()
        {
            string empty = __Images.PathOf("empty.img");
            DiskImages.Run("mkfs.vfat", "-C", "-F", "16", empty, "16384");
            using (var space = new OSFileSpace(empty, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new FATFileSystem(space);
                // A freshly formatted root gives nothing to enumerate.
                Assert.Empty(fs.EnumDirContents(fs.RootDirectory));
            }

            string image = __Images.PathOf("firstdeleted.img");
            DiskImages.Run("mkfs.vfat", "-C", "-F", "32", image, "65536");
            DiskImages.Run("mcopy", "-i", image, __Images.HostFile("src/first.txt", 300, 6), __Images.HostFile("src/second.txt", 400, 7), "::");
            // first.txt is deleted after both files are copied, so its entry stays first in the
            // root.
            DiskImages.Run("mdel", "-i", image, "::/first.txt");
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new FATFileSystem(space);
                var root = fs.EnumDirContents(fs.RootDirectory).ToList();
                Assert.Equal(2, root.Count);
                // The deleted first entry is still listed, and enumeration goes on past it to
                // SECOND.TXT.
                Assert.True(((FATFileNameInfo)root[0]).IsDeleted);
                Assert.Equal("SECOND.TXT", root[1].FileName);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/second.txt")), DiskImages.ReadAll(fs.FileForDescriptor(root[1].Descriptor).EnumDataStreams(fs.Space).Single()));
            }

            // A live short name whose first byte is 0xE5 is stored with 0x05.
            byte[] bytes = File.ReadAllBytes(image);
            // This finds the padded 8.3 name in the raw image and writes 0x05 over its first byte.
            bytes[bytes.AsSpan().IndexOf("SECOND  TXT"u8)] = 0x05;
            File.WriteAllBytes(image, bytes);
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new FATFileSystem(space);
                var second = (FATFileNameInfo)fs.EnumDirContents(fs.RootDirectory).ToList()[1];
                // 0x05 marks a live entry, so it must not be taken as deleted. Its first character
                // must also be decoded rather than shown as "?".
                Assert.False(second.IsDeleted);
                Assert.EndsWith("ECOND.TXT", second.FileName);
                Assert.DoesNotContain("?", second.FileName);
            }
        }

        [Fact]
        public void CheckerComparesFatCopies()
        {
            string image = MakeImage(16, 8192);
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                // WaitCompletion must return before IsPartitionOK is read.
                var checker = new FATCheckerJob(space, 0);
                checker.Start();
                checker.WaitCompletion();
                Assert.True(checker.IsPartitionOK);
            }

            // Overwrite the second FAT copy.
            var boot = new byte[512];
            using (var file = new FileStream(image, FileMode.Open, FileAccess.ReadWrite))
            {
                file.ReadExactly(boot);
                // In the boot sector, bytes 14 hold the reserved sector count and bytes 22 the
                // sectors per FAT, both as 16-bit little-endian values.
                int reserved = BitConverter.ToUInt16(boot, 14), fatSectors = BitConverter.ToUInt16(boot, 22);
                var garbage = new byte[fatSectors * 512];
                new Random(9).NextBytes(garbage);
                // The second FAT begins right after the reserved area and the first FAT.
                file.Position = (reserved + fatSectors) * 512L;
                file.Write(garbage);
            }
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
                Assert.Throws<FATTablesDifferentException>(() => new FATFileSystem(space));

            // With one FAT there is no copy to disagree with.
            string oneFat = __Images.PathOf("onefat.img");
            // -f 1 formats the volume with a single FAT.
            DiskImages.Run("mkfs.vfat", "-C", "-F", "16", "-s", "1", "-f", "1", oneFat, "8192");
            // This reuses keep.bin, which the earlier MakeImage call wrote under src.
            DiskImages.Run("mcopy", "-i", oneFat, __Images.PathOf("src/keep.bin"), "::/keep.bin");
            using (var space = new OSFileSpace(oneFat, OSFileOpenMode.ReadOnly, 512))
                Assert.NotNull(FSHelpers.FileForPath("/keep.bin", new FATFileSystem(space)));
        }
    }
}
