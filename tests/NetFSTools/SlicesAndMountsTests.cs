/*
 * Checks that a space split across slice files returns the right bytes for reads that cross slice
 * boundaries, at two cluster sizes. Also checks that MountPoints lists a device's mount points in
 * the same order as /proc/self/mounts.
 */
using System.IO;
using System.Linq;
using Common;
using NetFSTools;
using Xunit;

namespace Tests.NetFSTools
{
    public class SlicesAndMountsTests
    {
        [Fact]
        public void SlicedImageReadsAcrossSliceBoundaries()
        {
            using (var images = new DiskImages())
            {
                byte[] whole = File.ReadAllBytes(images.HostFile("whole.img", 10240, 31));
                string name = images.PathOf("split.img");
                // 10240 bytes are split into the base file and .part001 at 4096 bytes each, plus
                // .part002 holding the last 2048 bytes.
                File.WriteAllBytes(name, whole.Take(4096).ToArray());
                File.WriteAllBytes(name + ".part001", whole.Skip(4096).Take(4096).ToArray());
                File.WriteAllBytes(name + ".part002", whole.Skip(8192).ToArray());

                using (var sliced = new OSSlicedFileSpace(name, 4096, whole.Length, 512))
                {
                    // 10240 / 512 gives 20 clusters.
                    Assert.Equal(20UL, sliced.ClusterCount);
                    var buffer = new Segment(5000);
                    // Bytes 3000 to 7999 cross the slice boundary at 4096.
                    sliced.ReadData(3000, 5000, buffer);
                    Assert.Equal(whole.Skip(3000).Take(5000), Helper.CopyBytesFromSegment(buffer));

                    var clusters = new Segment(3 * 512);
                    // Clusters 7 to 9 cover bytes 3584 to 5119, which also cross 4096.
                    sliced.ReadClusters(7, 3, clusters);
                    Assert.Equal(whole.Skip(7 * 512).Take(3 * 512), Helper.CopyBytesFromSegment(clusters));
                }
                using (var sliced = new OSSlicedFileSpace(name, 4096, whole.Length, 2048))
                {
                    var clusters = new Segment(2 * 2048);
                    // With 2048-byte clusters, clusters 1 and 2 cover bytes 2048 to 6143.
                    sliced.ReadClusters(1, 2, clusters);
                    Assert.Equal(whole.Skip(2048).Take(2 * 2048), Helper.CopyBytesFromSegment(clusters));
                }
            }
        }

        [Fact]
        public void MountPointsOfADeviceComeFromTheSystemTable()
        {
            var mounts = File.ReadAllLines("/proc/self/mounts").Select(l => l.Split(' ')).ToList();
            string device = mounts[0][0];
            // Mount table fields are separated by spaces, and a space inside a path is written as
            // \040, so it is decoded before comparing.
            var expected = mounts.Where(m => m[0] == device).Select(m => m[1].Replace("\\040", " ")).ToList();

            var points = new MountPoints(device);
            Assert.Equal((uint)expected.Count, points.Count);
            Assert.Equal(expected, Enumerable.Range(0, (int)points.Count).Select(i => points.MountPoint((uint)i)));
            // A device with no entries gives a count of zero rather than an error.
            Assert.Equal(0u, new MountPoints("/dev/no-such-disk").Count);
        }
    }
}
