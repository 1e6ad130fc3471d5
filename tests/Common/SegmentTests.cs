/*
 * Tests Segment as a block of unmanaged memory whose views share their parent's bytes, including a
 * block larger than 2 GiB addressed with long offsets. It also covers ranged fill, copy, compare
 * and clone. Finally, it checks SpaceException.AssertParameters against a stub space of 10
 * clusters of 512 bytes and a 1024-byte buffer.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using Xunit;

namespace Tests.Common
{
    public class SegmentTests
    {
        [Fact]
        public void ViewsShareTheParentsMemory()
        {
            var parent = new Segment(16);
            // A view from offset 4 for 8 bytes; the tail view runs from offset 12 to the end, 16 -
            // 12 = 4 bytes.
            var view = new Segment(parent, 4, 8);
            var tail = new Segment(parent, 12);
            Assert.Equal(8u, view.Size);
            Assert.Equal(4u, tail.Size);

            Marshal.WriteByte(view.Data, 0, 0xAB);
            Assert.Equal(0xAB, Marshal.ReadByte(parent.Data, 4));
            Marshal.WriteByte(parent.Data, 12, 0xCD);
            Assert.Equal(0xCD, Marshal.ReadByte(tail.Data, 0));

            // 10 + 8 = 18 passes the parent's 16 bytes.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Segment(parent, 10, 8));
        }

        [Fact]
        public void SegmentOver2GiBIsZeroedAndAddressedPastIt()
        {
            // 0x80000000 + 4096 bytes; the offsets past 2 GiB need the long overloads.
            var big = new Segment(0x80000000L + 4096);
            var tail = new Segment(big, 0x80000000L, 16);
            Marshal.WriteByte(tail.Data, 0, 7);
            var back = new byte[2];
            big.ReadData(0x80000000L, 2, back);
            // The byte after the written 7 reads 0, since the new memory is zeroed.
            Assert.Equal(new byte[] { 7, 0 }, back);
        }

        [Fact]
        public void FillsCopiesComparesAndClonesRanges()
        {
            var source = new Segment(8);
            for (int i = 0; i < 8; i++)
                Marshal.WriteByte(source.Data, i, (byte)(i + 1));

            var target = new Segment(8);
            // Copies 3 bytes from source offset 2 (values 3, 4, 5) into target offset 4.
            target.FillFrom(source, 2, 4, 3);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 3, 4, 5, 0 }, Helper.CopyBytesFromSegment(target));
            // 6 + 3 = 9 passes the source's 8 bytes.
            Assert.Throws<ArgumentOutOfRangeException>(() => target.FillFrom(source, 6, 0, 3));

            var clone = (Segment)source.Clone();
            // The clone has its own memory at a different address.
            Assert.NotEqual(source.Data, clone.Data);
            Assert.True(clone.IsMemEqual(source, true));
            // Zeroes two bytes starting at offset 1.
            source.FillZero(1, 2);
            Assert.Equal(new byte[] { 1, 0, 0, 4, 5, 6, 7, 8 }, Helper.CopyBytesFromSegment(source));
            Assert.False(clone.IsMemEqual(source, false));
            // A one-byte view matches the clone's first byte when the flag is false but not when
            // it is true, so the flag decides whether differing sizes count as a mismatch.
            Assert.True(new Segment(source, 0, 1).IsMemEqual(clone, false));
            Assert.False(new Segment(source, 0, 1).IsMemEqual(clone, true));

            var bytes = new byte[2];
            clone.ReadData(6, 2, bytes);
            Assert.Equal(new byte[] { 7, 8 }, bytes);
        }

        /// <summary>
        /// Only the sizes matter to AssertParameters, so the transfer methods do nothing.
        /// </summary>
        class Space : IClusterSpace, ILinearSpace
        {
            public uint ClusterSize { get { return 512; } }
            public ulong ClusterCount { get { return 10; } }
            public ulong Size { get { return 5120; } }
            public void ReadClusters(ulong start, uint count, Segment dest) { }
            public void WriteClusters(ulong start, uint count, Segment data) { }
            public void ReadData(ulong pos, uint count, Segment dest) { }
        }

        [Fact]
        public void AssertParametersRefusesOutOfRangeRequests()
        {
            var space = new Space();
            var buffer = new Segment(1024);
            // Start 8 with count 2 ends exactly at cluster 10; start 9 passes it, ulong.MaxValue
            // overflows the sum and is still refused, and 3 clusters need 1536 bytes against a
            // 1024-byte buffer.
            SpaceException.AssertParameters((IClusterSpace)space, 8, 2, buffer);
            Assert.Throws<SpaceException>(() => SpaceException.AssertParameters((IClusterSpace)space, 9, 2, buffer));
            Assert.Throws<SpaceException>(() => SpaceException.AssertParameters((IClusterSpace)space, ulong.MaxValue, 2, buffer));
            Assert.Throws<SpaceException>(() => SpaceException.AssertParameters((IClusterSpace)space, 0, 3, buffer));

            // 4096 + 1024 ends exactly at Size 5120; 4097 passes it, and 1025 bytes exceed the
            // buffer.
            SpaceException.AssertParameters((ILinearSpace)space, 4096, 1024, buffer);
            Assert.Throws<SpaceException>(() => SpaceException.AssertParameters((ILinearSpace)space, 4097, 1024, buffer));
            Assert.Throws<SpaceException>(() => SpaceException.AssertParameters((ILinearSpace)space, 0, 1025, buffer));
            Assert.Throws<ArgumentNullException>(() => SpaceException.AssertParameters((ILinearSpace)space, 0, 1, null));
        }
    }
}
