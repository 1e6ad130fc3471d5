/*
 * Tests HFSFileSystem on a classic HFS volume built with the hfsutils commands and on HFS+ volumes
 * assembled byte by byte in memory. HFSPlusVolume writes a volume header, an allocation bitmap, an
 * empty extents tree, a one-leaf catalog and one file's data at fixed blocks. The overflow test
 * patches that volume so the file needs a three-level extents overflow B-tree. BlockInUse reads
 * single bits of fs.Bitmap to check allocation. All multi-byte fields are written big-endian, as
 * HFS+ stores them.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using NetFSTools;
using NetFSTools.HFS;
using Xunit;

namespace Tests.NetFSTools
{
    public class HFSTests : IDisposable
    {
        readonly DiskImages __Images = new DiskImages();

        public void Dispose()
        {
            __Images.Dispose();
        }

        /// <summary>
        /// Reads the one byte that holds the block's bit and tests bit block % 8, counting from the
        /// lowest bit, in the order fs.Bitmap presents it.
        /// </summary>
        static bool BlockInUse(IFileSystem fs, ulong block)
        {
            var bits = new Segment(1);
            fs.Bitmap.ReadData(block / 8, 1, bits);
            return (Helper.CopyBytesFromSegment(bits)[0] & 1 << (int)(block % 8)) != 0;
        }

        [Fact]
        public void HFSListsReadsAndMaps()
        {
            string image = __Images.PathOf("hfs.img");
            using (var file = new FileStream(image, FileMode.Create))
                file.SetLength(4 << 20);
            DiskImages.Run("hformat", "-l", "TestVol", image);
            // hmkdir, hcopy and humount take no image path and act on the volume that hformat left
            // mounted, so humount comes last.
            DiskImages.Run("hmkdir", ":Docs");
            for (int i = 0; i < 30; i++)
                DiskImages.Run("hcopy", "-r", __Images.HostFile("src/note" + i, 40 + i, i), ":Docs:note" + i + ".txt");
            DiskImages.Run("hcopy", "-r", __Images.HostFile("src/big", 100000, 99), ":big.bin");
            DiskImages.Run("humount");

            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new HFSFileSystem(space);
                Assert.Equal("HFS", fs.FSTypeName);
                // big.bin comes before Docs, which is the reverse of ordinal order ('D' sorts
                // before 'b'), so the listing is not ordinal.
                Assert.Equal(new[] { "big.bin", "Docs" }, fs.EnumDirContents(fs.RootDirectory).Select(e => e.FileName));

                var notes = fs.EnumDirContents(FSHelpers.DirectoryForPath("/Docs", fs)).ToList();
                Assert.Equal(30, notes.Count);
                Assert.All(notes, e => Assert.False(e.IsDirectory));
                var note7 = (HFSFileNameInfo)notes.Single(e => e.FileName == "note7.txt");
                Assert.InRange(note7.ModifyTime, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/note7")), DiskImages.ReadAll(fs.FileForDescriptor(note7.Descriptor).EnumDataStreams(fs.Space).Single()));

                IFSFile big = FSHelpers.FileForPath("/big.bin", fs);
                Assert.Equal(File.ReadAllBytes(__Images.PathOf("src/big")), DiskImages.ReadAll(big.EnumDataStreams(fs.Space).Single()));
                ExtentList blocks = big.GetUsedSectors(FSFileAbortHelper.Infinite);
                // The first and last blocks of the first extent must both be marked in use.
                Assert.True(BlockInUse(fs, blocks[0].Tag));
                Assert.True(BlockInUse(fs, blocks[0].Tag + blocks[0].Length - 1));
                // A block 100 past the end of the last extent must be free.
                Assert.False(BlockInUse(fs, blocks[blocks.Count - 1].Tag + blocks[blocks.Count - 1].Length + 100));
            }
        }

        /// <summary>
        /// A small HFS+ volume (4 KiB blocks): header, bitmap, an empty extents tree, a catalog of one leaf with the
        /// root folder, its thread and one file, and the file's data.
        /// </summary>
        static byte[] HFSPlusVolume(byte[] content, int blocks = 16)
        {
            // The layout uses 4 KiB blocks: block 0 holds the header at byte 1024, block 1 the
            // bitmap, block 2 the extents tree, and blocks 3-4 the catalog with its leaf in block
            // 4. The file's data goes in block 6.
            const int block = 4096, fileBlock = 6;
            var volume = new byte[block * blocks];
            const int header = 1024, leaf = 4 * block;
            // After this header value come version 4 at +2, the block size at +40 and the total
            // block count at +44.
            BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(header), 0x482B);
            BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(header + 2), 4);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(header + 40), block);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(header + 44), (uint)blocks);
            // Writes a fork's logical size at +0 and its total block count at +12. It then writes
            // a single extent, start at +16 and count at +20.
            void Fork(int at, uint start, uint count, ulong size)
            {
                BinaryPrimitives.WriteUInt64BigEndian(volume.AsSpan(header + at), size);
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(header + at + 12), count);
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(header + at + 16), start);
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(header + at + 20), count);
            }
            Fork(112, 1, 1, block);          // allocation file
            Fork(192, 2, 1, block);          // extents overflow file
            Fork(272, 3, 2, 2 * block);      // catalog file
            // The on-disk bitmap puts the first block in the high bit, so 0xFE sets blocks 0-6 and
            // clears block 7. BlockInUse reads the lowest bit first, so the checks at the end of
            // HFSPlusListsAndReads hold only if fs.Bitmap reorders the bits.
            volume[block] = 0xFE;            // blocks 0-6 in use (the first block is the high bit)
            volume[block + 1] = 0x00;

            // Marks the node as a header node with three records, then fills the header record:
            // depth at 14, root node at 16, first leaf at 24 and node size at 32.
            void TreeHeader(int node, uint depth, uint root, uint firstLeaf)
            {
                Span<byte> n = volume.AsSpan(node);
                n[8] = 1;                                        // header node
                BinaryPrimitives.WriteUInt16BigEndian(n.Slice(10), 3);
                BinaryPrimitives.WriteUInt16BigEndian(n.Slice(14), (ushort)depth);
                BinaryPrimitives.WriteUInt32BigEndian(n.Slice(16), root);
                BinaryPrimitives.WriteUInt32BigEndian(n.Slice(24), firstLeaf);
                BinaryPrimitives.WriteUInt16BigEndian(n.Slice(32), block);
            }
            // The extents tree is empty (depth 0, root 0). The catalog has depth 1 with node 1 as
            // root and first leaf, which is block 4 because the catalog starts at block 3 and each
            // node is one block.
            TreeHeader(2 * block, 0, 0, 0);
            TreeHeader(3 * block, 1, 1, 1);

            // This is a leaf node: kind 0xFF and height 1. Records start at byte 14, after the
            // node descriptor.
            volume[leaf + 8] = 0xFF;
            volume[leaf + 9] = 1;
            int offset = 14, count = 0;
            // Appends a key and its data at offset, and stores offset in the table at the node
            // end, entry i at block - 2 * (i + 1). The key length counts the parent id, name
            // length and name, but not itself. For "hello.txt" that is 9 characters and 18 bytes,
            // so key length 24, and the record takes 8 + 18 + 248 bytes.
            void Record(uint parent, string name, byte[] data)
            {
                byte[] nameBytes = Encoding.BigEndianUnicode.GetBytes(name);
                BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(leaf + block - 2 * (count + 1)), (ushort)offset);
                BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(leaf + offset), (ushort)(6 + nameBytes.Length));
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(leaf + offset + 2), parent);
                BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(leaf + offset + 6), (ushort)name.Length);
                nameBytes.CopyTo(volume, leaf + offset + 8);
                data.CopyTo(volume, leaf + offset + 8 + nameBytes.Length);
                offset += 8 + nameBytes.Length + data.Length;
                count++;
            }
            // The modify time is stored as seconds from the HFS+ time origin, and the test expects
            // to read back the same DateTime.
            uint stamp = (uint)(new DateTime(2024, 1, 2, 3, 4, 5) - new DateTime(1904, 1, 1)).TotalSeconds;
            // Folder record: type 1, with folder id 2 at offset 8.
            var folder = new byte[88];
            BinaryPrimitives.WriteUInt16BigEndian(folder, 1);
            BinaryPrimitives.WriteUInt32BigEndian(folder.AsSpan(8), 2);
            var thread = new byte[10];
            // Thread record, type 3.
            BinaryPrimitives.WriteUInt16BigEndian(thread, 3);
            var file = new byte[248];
            // File record: type 2, file id 16 at 8 and modify time at 16. The data fork starts at
            // 88, with logical size there, total blocks at 100 and its first extent at 104-108:
            // block 6, one block long.
            BinaryPrimitives.WriteUInt16BigEndian(file, 2);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), 16);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(16), stamp);
            BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(88), (ulong)content.Length);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(100), 1);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(104), fileBlock);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(108), 1);
            // Records go in key order, parent id first and then name. So parent 1 comes before
            // parent 2, and the empty thread name comes before hello.txt.
            Record(1, "Vol", folder);
            Record(2, "", thread);
            Record(2, "hello.txt", file);
            // The record count is written once all records are placed.
            BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(leaf + 10), (ushort)count);
            content.CopyTo(volume, fileBlock * block);
            return volume;
        }

        [Fact]
        public void HFSPlusListsAndReads()
        {
            byte[] content = Encoding.ASCII.GetBytes("HFS+ file content");
            string image = __Images.PathOf("hfsplus.img");
            File.WriteAllBytes(image, HFSPlusVolume(content));

            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new HFSFileSystem(space);
                Assert.Equal("HFSPlus", fs.FSTypeName);
                // Of the records under folder 2, only hello.txt is listed as an entry.
                var entry = (HFSFileNameInfo)fs.EnumDirContents(fs.RootDirectory).Single();
                Assert.Equal("hello.txt", entry.FileName);
                Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), entry.ModifyTime);
                Assert.Equal(content, DiskImages.ReadAll(FSHelpers.FileForPath("/hello.txt", fs).EnumDataStreams(fs.Space).Single()));
                // Block 6 is set and block 7 clear, matching the 0xFE bitmap byte.
                Assert.True(BlockInUse(fs, 6));
                Assert.False(BlockInUse(fs, 7));
            }
        }

        /// <summary>
        /// The file of the volume above made of nine one-block extents: eight in its catalog record, the ninth in an
        /// extents overflow tree of three levels whose root also holds a resource-fork key of a later file.
        /// </summary>
        [Fact]
        public void HFSPlusFindsOverflowExtentsThroughIndexNodes()
        {
            // In the 34-block volume, the extents tree occupies blocks 16-24 and the file data
            // blocks 25-33.
            const int block = 4096, tree = 16, data = 25;
            var content = new byte[9 * block];
            new Random(8).NextBytes(content);
            // The one-byte content written to block 6 is unused, because the file's data fork is
            // repointed below.
            byte[] volume = HFSPlusVolume(new byte[1], 34);
            content.CopyTo(volume, data * block);
            BinaryPrimitives.WriteUInt64BigEndian(volume.AsSpan(1024 + 192), 9 * block); // the extents file: blocks 16-24
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(1024 + 192 + 12), 9);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(1024 + 192 + 16), tree);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(1024 + 192 + 20), 9);

            // Finds the file record data. Offset table entry 2, for the third record, sits at 5 *
            // block - 6, at the end of leaf block 4. Skipping 8 bytes of key length, parent and
            // name length, plus 18 bytes of "hello.txt" in UTF-16, lands on the record.
            int file = 4 * block + BinaryPrimitives.ReadUInt16BigEndian(volume.AsSpan(5 * block - 6)) + 8 + 18;
            BinaryPrimitives.WriteUInt64BigEndian(volume.AsSpan(file + 88), (ulong)content.Length);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(file + 100), 9);
            // Eight one-block extents fill the catalog record, mapping file blocks 0-7 to disk
            // blocks 25-32.
            for (int i = 0; i < 8; i++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(file + 104 + 8 * i), (uint)(data + i));
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(file + 108 + 8 * i), 1);
            }

            // Key length is 10. The fork type sits at 2 (0 for data, 0xFF for resource), the file
            // id at 4, and the start block within the fork at 8.
            byte[] Key(uint id, byte fork, uint start)
            {
                var key = new byte[12];
                BinaryPrimitives.WriteUInt16BigEndian(key, 10);
                key[2] = fork;
                BinaryPrimitives.WriteUInt32BigEndian(key.AsSpan(4), id);
                BinaryPrimitives.WriteUInt32BigEndian(key.AsSpan(8), start);
                return key;
            }
            // An index record is a key followed by the child node number.
            byte[] Index(byte[] key, uint child)
            {
                var record = new byte[16];
                key.CopyTo(record, 0);
                BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(12), child);
                return record;
            }
            // A leaf record is a key followed by eight extent descriptors, of which only the first
            // is set: its start and a length of one block.
            byte[] Leaf(byte[] key, uint start)
            {
                var record = new byte[12 + 64];
                key.CopyTo(record, 0);
                BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(12), start);
                BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(16), 1);
                return record;
            }
            // Writes the forward link at 0, the kind at 8 (0 for index, 0xFF for leaf), the height
            // at 9 and the record count at 10. Records follow from 14, with their offsets at the
            // node end.
            void Node(int node, uint next, byte kind, byte height, params byte[][] records)
            {
                int at = (tree + node) * block, offset = 14;
                BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(at), next);
                volume[at + 8] = kind;
                volume[at + 9] = height;
                BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(at + 10), (ushort)records.Length);
                for (int i = 0; i < records.Length; i++)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(at + block - 2 * (i + 1)), (ushort)offset);
                    records[i].CopyTo(volume, at + offset);
                    offset += records[i].Length;
                }
            }
            volume[tree * block + 8] = 1; // header node: depth 3, root 1, first leaf 5, 4 KiB nodes
            BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(tree * block + 10), 3);
            BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(tree * block + 14), 3);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(tree * block + 16), 1);
            BinaryPrimitives.WriteUInt32BigEndian(volume.AsSpan(tree * block + 24), 5);
            BinaryPrimitives.WriteUInt16BigEndian(volume.AsSpan(tree * block + 32), block);
            // A search for file 16, data fork, block 8 runs as follows. In the root, (10) is the
            // largest key not above it, because (17, resource) is above, so the search goes to
            // node 2. There, (12) leads to leaf 6, where (16, 0, 8) gives block data + 8 = 33.
            Node(1, 0, 0, 3, Index(Key(10, 0, 0), 2), Index(Key(17, 0xFF, 0), 3), Index(Key(20, 0, 0), 4));
            Node(2, 3, 0, 2, Index(Key(10, 0, 0), 5), Index(Key(12, 0, 0), 6));
            Node(3, 4, 0, 2, Index(Key(17, 0xFF, 0), 7));
            Node(4, 0, 0, 2, Index(Key(20, 0, 0), 8));
            // Leaves are chained 5, 6, 7, 8 by forward links, and node 8 ends the chain with 0.
            Node(5, 6, 0xFF, 1, Leaf(Key(10, 0, 0), 30));
            Node(6, 7, 0xFF, 1, Leaf(Key(12, 0, 0), 31), Leaf(Key(16, 0, 8), data + 8));
            Node(7, 8, 0xFF, 1, Leaf(Key(17, 0xFF, 0), 32));
            Node(8, 0, 0xFF, 1, Leaf(Key(20, 0, 0), 33));

            string image = __Images.PathOf("fragmented.img");
            File.WriteAllBytes(image, volume);
            using (var space = new OSFileSpace(image, OSFileOpenMode.ReadOnly, 512))
            {
                var fs = new HFSFileSystem(space);
                // All nine blocks must come back: eight from the catalog record and the ninth only
                // through the overflow tree.
                Assert.Equal(content, DiskImages.ReadAll(FSHelpers.FileForPath("/hello.txt", fs).EnumDataStreams(fs.Space).Single()));
            }
        }
    }
}
