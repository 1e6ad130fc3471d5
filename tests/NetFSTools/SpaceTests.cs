/*
 * Tests the cluster and linear space adapters, writes to the image file, and FileSegmentWriter,
 * against a 64-sector image whose bytes are kept in __Bytes as the expected values. xUnit runs the
 * constructor for every test, so a write in one test does not reach the others. Read and Expected
 * turn a space read and a slice of the original bytes into arrays that can be compared directly.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using NetFSTools;
using Xunit;

namespace Tests.NetFSTools
{
    /// <summary>
    /// The space adapters over an image file of 64 sectors whose bytes are known.
    /// </summary>
    public class SpaceTests : IDisposable
    {
        readonly DiskImages __Images = new DiskImages();
        readonly byte[] __Bytes;
        readonly OSFileSpace __Disk;

        public SpaceTests()
        {
            string image = __Images.HostFile("disk.img", 64 * 512, 7);
            __Bytes = File.ReadAllBytes(image);
            __Disk = new OSFileSpace(image, OSFileOpenMode.ReadWriteExisting, 512);
        }

        public void Dispose()
        {
            __Disk.Dispose();
            __Images.Dispose();
        }

        /// <summary>
        /// The buffer is sized from the space's own cluster size, so the same helper works for
        /// 512-byte and 2048-byte adapters.
        /// </summary>
        byte[] Read(IClusterSpace space, ulong start, uint count)
        {
            var buffer = new Segment(count * space.ClusterSize);
            space.ReadClusters(start, count, buffer);
            return Helper.CopyBytesFromSegment(buffer);
        }

        byte[] Expected(long offset, int length)
        {
            return __Bytes.Skip((int)offset).Take(length).ToArray();
        }

        [Fact]
        public void ClusterAdaptersReadTheRightBytesAndRefuseOutOfRange()
        {
            Assert.Equal(64UL, __Disk.ClusterCount);
            // The window covers disk sectors 8 to 39; grouping them by 4 gives 8 clusters of 2048
            // bytes, and cluster 3 starts at sector 8 + 4 * 3 = 20.
            var bounded = new BoundedClusterSpace(__Disk, 8, 32);
            var multiplied = new ClusterMultiplier(bounded, 4);
            Assert.Equal(8UL, multiplied.ClusterCount);
            Assert.Equal(Expected((8 + 4 * 3) * 512, 2 * 2048), Read(multiplied, 3, 2));
            // Clusters 7 and 8 go past the 8 that exist, and sectors 30 to 32 go past the window's
            // 32.
            Assert.Throws<SpaceException>(() => Read(multiplied, 7, 2));
            Assert.Throws<SpaceException>(() => Read(bounded, 30, 3));

            var cached = new CachedSpace(__Disk, 2, 4);
            // Overlapping reads, such as 10 and then 9 to 11, must return the disk's bytes whether
            // or not they are already cached.
            Assert.Equal(Expected(10 * 512, 512), Read(cached, 10, 1));
            Assert.Equal(Expected(9 * 512, 3 * 512), Read(cached, 9, 3));
            Assert.Equal(Expected(60 * 512, 4 * 512), Read(cached, 60, 4));
            // Sectors 63 and 64 go past the disk's last sector, 63.
            Assert.Throws<SpaceException>(() => Read(cached, 63, 2));

            var map = new ExtentList();
            // Logical clusters 0 and 1 map to disk sectors 40 and 41, cluster 2 is sparse and
            // reads as zeros, and cluster 3 maps to sector 5.
            map.AddMapping(0, 40, 2);
            map.AddMapping(2, Extent.SPARSE, 1);
            map.AddMapping(3, 5, 1);
            var mapped = new MappedClusterSpace(__Disk, map);
            Assert.Equal(4UL, mapped.ClusterCount);
            Assert.Equal(Expected(40 * 512, 1024).Concat(new byte[512]).Concat(Expected(5 * 512, 512)), Read(mapped, 0, 4));
            Assert.Throws<SpaceException>(() => Read(mapped, 3, 2));
        }

        [Fact]
        public void LinearAdaptersReadTheRightBytesAndRefuseOutOfRange()
        {
            // The space has clusters 2 to 11 (5120 bytes) but is cut to 4000 bytes, so offset 700
            // maps to disk byte 1024 + 700, and a read of 1000 bytes at 3500 runs past the end.
            var linear = new ClusterLinearizer(new BoundedClusterSpace(__Disk, 2, 10), 4000);
            Assert.Equal(4000UL, linear.Size);
            var buffer = new Segment(1000);
            linear.ReadData(700, 1000, buffer);
            Assert.Equal(Expected(2 * 512 + 700, 1000), Helper.CopyBytesFromSegment(buffer));
            Assert.Throws<SpaceException>(() => linear.ReadData(3500, 1000, buffer));

            // 32768 bytes in 2048-byte clusters gives clusters 0 to 15, so 16 is out of range.
            var clusters = new LinearClusterizer(__Disk, 2048);
            Assert.Equal(16UL, clusters.ClusterCount);
            Assert.Equal(Expected(2048 * 5, 2048), Read(clusters, 5, 1));
            Assert.Throws<SpaceException>(() => Read(clusters, 16, 1));

            // The buffer still holds 1000 bytes, so only the first 100 are compared.
            __Disk.ReadData(1234, 100, buffer);
            Assert.Equal(Expected(1234, 100), Helper.CopyBytesFromSegment(buffer).Take(100));
        }

        [Fact]
        public void ImageWritesGoToTheFile()
        {
            var data = new Segment(512);
            data.FillRandomly();
            // Cluster 63 is the last one, so writing cluster 64 must fail.
            __Disk.WriteClusters(63, 1, data);
            var back = new Segment(512);
            __Disk.ReadClusters(63, 1, back);
            Assert.True(back.IsMemEqual(data, true));
            Assert.Throws<SpaceException>(() => __Disk.WriteClusters(64, 1, data));
            Assert.Throws<OSFileSpaceException>(() => new OSFileSpace(__Images.PathOf("missing.img"), OSFileOpenMode.ReadOnly, 512));
        }

        [Fact]
        public void SegmentWriterWritesExtendsAndReportsOutOfSpace()
        {
            string path = __Images.PathOf("out.bin");
            var data = new Segment(1000);
            data.FillRandomly();
            var progress = new System.Collections.Generic.List<bool>();
            using (var writer = new FileSegmentWriter(path, true))
            {
                writer.FillZeroNotification += (sender, e) => progress.Add(e.IsFillZero);
                writer.Write(data, 1000);
                // Writing at 5000 after 1000 bytes leaves a gap that must read back as zeros and
                // gives a length of 5010; the two writes raise exactly one true fill notification
                // and then one false.
                writer.Position = 5000;
                writer.Write(data, 10);
                Assert.Equal(5010, writer.Length);
            }
            byte[] written = File.ReadAllBytes(path);
            Assert.Equal(Helper.CopyBytesFromSegment(data), written.Take(1000));
            Assert.All(written.Skip(1000).Take(4000), b => Assert.Equal(0, b));
            Assert.Equal(new[] { true, false }, progress);

            // On Linux, writes to /dev/full fail with no space left, which must surface as
            // SegmentWriterOutOfSpaceException.
            using (var full = new FileSegmentWriter("/dev/full", false))
                Assert.Throws<SegmentWriterOutOfSpaceException>(() => full.Write(data, 1000));
            // A path in a directory that does not exist fails when the writer is created, not when
            // it first writes.
            Assert.Throws<SegmentWriterException>(() => new FileSegmentWriter(__Images.PathOf("no/such/dir/x"), true));
        }
    }
}
