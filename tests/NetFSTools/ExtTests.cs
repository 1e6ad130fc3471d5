/*
 * Builds ext2, ext3 and ext4 images with mke2fs from a host directory tree. It then checks that
 * ExtFileSystem reports the type, lists and finds entries, and reads regular, sparse and
 * symbolic-link data. It also maps a file's first sector back to a set bit in the block bitmap.
 * Each test instance owns one DiskImages, which xUnit disposes after the test, so host files and
 * images do not outlive it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using NetFSTools;
using NetFSTools.Ext;
using Xunit;
using FileAttributes = NetFSTools.FileAttributes;

namespace Tests.NetFSTools
{
    public class ExtTests : IDisposable
    {
        readonly DiskImages __Images = new DiskImages();

        public void Dispose()
        {
            __Images.Dispose();
        }

        [Theory]
        [InlineData("ext2", "1024", "Ext2Partition")]
        [InlineData("ext3", "1024", "Ext3Partition")]
        [InlineData("ext4", "4096", "Ext4Partition")]
        public void OpensListsAndReads(string type, string blockSize, string typeName)
        {
            __Images.HostFile("tree/big.bin", 300000, 11);
            __Images.HostFile("tree/dir/small.txt", 40, 12);
            // The target "dir/small.txt" is 13 bytes and fits inside the inode, unlike the 84-byte
            // target of longlink below.
            File.CreateSymbolicLink(__Images.PathOf("tree/link"), "dir/small.txt");
            string longTarget = "dir/" + new string('t', 80);
            File.CreateSymbolicLink(__Images.PathOf("tree/longlink"), longTarget);
            using (var sparse = new FileStream(__Images.PathOf("tree/sparse.bin"), FileMode.Create))
            {
                // Writing three bytes at 200000 leaves a hole, so the read below must yield 200000
                // zeros followed by 1, 2, 3: 200003 bytes in all.
                sparse.Position = 200000;
                sparse.Write(new byte[] { 1, 2, 3 });
            }
            string image = __Images.PathOf(type + ".img");
            // ^64bit turns the 64bit feature off, and -d fills the new 8M image from the tree
            // directory.
            DiskImages.Run("mke2fs", "-q", "-t", type, "-O", "^64bit", "-b", blockSize, "-d", __Images.PathOf("tree"), image, "8M");

            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new ExtFileSystem(space);
                Assert.Equal(typeName, fs.FSTypeName);
                Assert.True(fs.IsRootDirDescriptor(fs.RootDirectory.Descriptor));

                // Alias entries are dropped so that only real names remain, sorted ordinally
                // before comparison.
                var root = fs.EnumDirContents(fs.RootDirectory).Where(e => !e.IsAlias).Select(e => e.FileName).OrderBy(n => n);
                Assert.Equal(new[] { "big.bin", "dir", "link", "longlink", "lost+found", "sparse.bin" }, root);
                var link = (ExtFileNameInfo)FSHelpers.FindByName(fs.RootDirectory, fs, "link");
                Assert.Equal(FileAttributes.SymbolicLink, link.Attributes);
                // A target too long for the inode lies in a data block.
                var longLink = FSHelpers.FindByName(fs.RootDirectory, fs, "longlink");
                byte[] target = DiskImages.ReadAll(fs.FileForDescriptor(longLink.Descriptor).EnumDataStreams(fs.Space).Single());
                // Only the first longTarget.Length bytes are compared, so the stream may be longer
                // than the target itself.
                Assert.Equal(longTarget, System.Text.Encoding.ASCII.GetString(target, 0, longTarget.Length));
                byte[] sparseData = DiskImages.ReadAll(FSHelpers.FileForPath("/sparse.bin", fs).EnumDataStreams(fs.Space).Single());
                Assert.Equal(200003, sparseData.Length);
                Assert.True(sparseData.Take(200000).All(b => b == 0));
                Assert.Equal(new byte[] { 1, 2, 3 }, sparseData.Skip(200000));
                Assert.Equal(new[] { "small.txt" }, fs.EnumDirContents(FSHelpers.DirectoryForPath("/dir", fs)).Where(e => !e.IsAlias).Select(e => e.FileName));
                // A relative path with a trailing slash must resolve to the same directory as
                // "/dir".
                Assert.Equal(new[] { "small.txt" }, fs.EnumDirContents(FSHelpers.DirectoryForPath("dir/", fs)).Where(e => !e.IsAlias).Select(e => e.FileName));
                Assert.True(fs.IsRootDirDescriptor(FSHelpers.DirectoryForPath("/", fs).Descriptor));
                Assert.True(FSHelpers.IsFile("/big.bin", fs));
                Assert.False(FSHelpers.IsFile("/missing.bin", fs));
                // Name lookup is case-sensitive here: the upper-case name must not be found.
                Assert.Null(FSHelpers.FindByName(fs.RootDirectory, fs, "BIG.BIN"));
                // lost+found spans several blocks, all empty but the first.
                Assert.DoesNotContain(fs.EnumDirContents(FSHelpers.DirectoryForPath("/lost+found", fs)), e => !e.IsAlias);
                var walked = new List<string>();
                FSHelpers.Walk(fs, fs.RootDirectory, (f, d, info, extra) => { walked.Add(info.FileName); return true; }, false);
                // The walk descends into subdirectories, so small.txt from /dir appears alongside
                // the root names.
                Assert.Equal(new[] { "big.bin", "dir", "link", "longlink", "lost+found", "small.txt", "sparse.bin" }, walked.OrderBy(n => n));

                IFSFile big = FSHelpers.FileForPath("/big.bin", fs);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("tree/big.bin")), DiskImages.ReadAll(big.EnumDataStreams(fs.Space).Single()));
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("tree/dir/small.txt")), DiskImages.ReadAll(FSHelpers.FileForPath("/dir/small.txt", fs).EnumDataStreams(fs.Space).Single()));

                // The file's first sector holds its first bytes, and its blocks are marked in use.
                ExtentList sectors = big.GetUsedSectors(FSFileAbortHelper.Infinite);
                // MappingLength counts 512-byte sectors, so it must cover at least the 300000-byte
                // file size.
                Assert.True(sectors.MappingLength * 512 >= 300000);
                var sector = new Segment(512);
                space.ReadClusters(sectors[0].Tag, 1, sector);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("tree/big.bin")).Take(512), Helper.CopyBytesFromSegment(sector));

                // Turns the first sector into a bitmap bit index: sectors past FirstClusterSector
                // divided by SectorsPerCluster give the cluster, then ReadBlockOffset is added and
                // s_first_data_block is subtracted.
                ulong block = (sectors[0].Tag - fs.FirstClusterSector) / fs.SectorsPerCluster + fs.ReadBlockOffset - fs.Superblock.CommonFields.s_first_data_block;
                var bits = new Segment(1);
                fs.Bitmap.ReadData(block / 8, 1, bits);
                // Bit block % 8 of byte block / 8, counting from the lowest bit, must be set.
                Assert.NotEqual(0, Helper.CopyBytesFromSegment(bits)[0] & (1 << (int)(block % 8)));
            }
        }
    }
}
