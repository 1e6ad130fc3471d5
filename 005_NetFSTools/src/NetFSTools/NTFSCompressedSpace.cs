/*
 * Presents a possibly compressed NTFS stream as a read-only cluster space. Each read is split into
 * single clusters, and each cluster is copied out of the decoded image of its compression unit.
 * ReadUnit builds that image by gathering the unit's real clusters through the extent map, then
 * decompresses them with DecompressLZNT1 when sparse clusters are also present. The last decoded
 * unit is kept in a one-entry cache, so reading all the clusters of one unit decodes it only once.
 * Writes always throw.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// The clusters of a compressed (or plain) NTFS stream. The stream is cut in compression units of
    /// 2^CompressionUnit clusters: a unit mapped in full is stored as it is, a unit mapped only sparsely is zeros,
    /// and a unit whose real clusters are followed by a sparse run holds LZNT1-compressed data.
    /// </summary>
    public class NTFSCompressedSpace : IClusterSpace
    {
        private const int LZNT1_CHUNK_SIZE = 4096;

        private readonly IClusterSpace __Target;
        private readonly ExtentList __Map;
        private readonly uint __UnitClusters;

        /// <summary>
        /// Starts at ulong.MaxValue so that the first ReadUnit call misses the cache.
        /// </summary>
        private ulong __CachedUnit = ulong.MaxValue;
        private byte[] __CachedUnitData;

        public NTFSCompressedSpace(IClusterSpace Target, ExtentList Map, byte CompressionUnit)
        {
            if (Target == null) throw new ArgumentNullException("Target");
            if (Map == null) throw new ArgumentNullException("Map");
            __Target = Target;
            __Map = Map;
            // Example: a CompressionUnit of 4 gives 1 << 4 = 16 clusters per unit, which is 64 KiB
            // with 4096-byte clusters.
            __UnitClusters = 1u << CompressionUnit;
        }

        public uint ClusterSize
        {
            get { return __Target.ClusterSize; }
        }

        public ulong ClusterCount
        {
            // Counted from the map's highest virtual cluster, so a map ending at VCN 31 gives 32
            // clusters.
            get { return __Map.HighestVCN + 1; }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            uint clusterSize = ClusterSize;
            for (uint i = 0; i < ClusterCount; i++)
            {
                ulong vcn = StartCluster + i;
                // Example: with 16-cluster units, VCN 37 lies in unit 2 at cluster 5. The bytes
                // starting at 5 * ClusterSize in the unit image go to the i-th cluster slot of
                // Destination.
                byte[] unit = ReadUnit(vcn / __UnitClusters);
                Marshal.Copy(unit, (int)((vcn % __UnitClusters) * clusterSize), IntPtr.Add(Destination.Data, (int)(i * clusterSize)), (int)clusterSize);
            }
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new NotSupportedException("Compressed streams are read only");
        }

        private byte[] ReadUnit(ulong Unit)
        {
            if (Unit == __CachedUnit)
                return __CachedUnitData;

            uint clusterSize = ClusterSize;
            ulong first = Unit * __UnitClusters;
            // The image is always a whole unit. Clusters past the end of the stream, and any not
            // filled by the loop, stay zero.
            var unit = new byte[__UnitClusters * clusterSize];
            var raw = new byte[clusterSize];
            var cluster = new Segment(clusterSize);
            uint real = 0;
            bool sparse = false;
            // Real clusters are packed at the front in the order found and sparse ones are
            // skipped, so compressed bytes end up contiguous. A fully mapped unit keeps every
            // cluster in its own place.
            for (uint i = 0; i < __UnitClusters && first + i < ClusterCount; i++)
            {
                int index = __Map.MappingIndexFor(first + i);
                // Every VCN of the stream, sparse ones included, must have a mapping.
                if (index < 0)
                    throw new SpaceException("Cluster " + (first + i) + " of the compressed stream is not mapped");
                Extent e = __Map[index];
                if (e.Tag == Extent.SPARSE)
                {
                    sparse = true;
                    continue;
                }
                // The Tag of a non-sparse extent is its first LCN, so the cluster's distance from
                // the extent's VCN is added to it.
                __Target.ReadClusters(e.Tag + (first + i - e.VCN), 1, cluster);
                Marshal.Copy(cluster.Data, unit, (int)(real * clusterSize), (int)clusterSize);
                real++;
            }

            // Decompression runs only when real and sparse clusters are mixed. An all-sparse unit
            // stays zero and an all-real unit stays as read. Only the first real * clusterSize
            // bytes are taken as input, and the output fills the whole unit.
            if (sparse && real > 0)
                unit = DecompressLZNT1(unit, (int)(real * clusterSize), unit.Length);

            __CachedUnit = Unit;
            __CachedUnitData = unit;
            return unit;
        }

        /// <summary>
        /// LZNT1: chunks of 4 KiB of output, each with a 16-bit header (size - 3 in bits 0-11, bit 15 set when
        /// compressed). A compressed chunk is groups of a flag byte and 8 items: a literal byte (bit 0) or a 16-bit
        /// back reference (bit 1) whose split between offset and length depends on the position in the chunk.
        /// </summary>
        public static byte[] DecompressLZNT1(byte[] Source, int SourceLength, int OutputLength)
        {
            var output = new byte[OutputLength];
            int src = 0, dst = 0;
            while (src + 2 <= SourceLength && dst < OutputLength)
            {
                int header = Source[src] | Source[src + 1] << 8;
                // A zero header ends the data, and the rest of the output stays zero.
                if (header == 0)
                    break;
                // Example: header 0xB123 has 0x123 in its low 12 bits, so the chunk spans 0x123 +
                // 3 = 294 bytes counting its own 2-byte header. Bit 15 is set, so the chunk is
                // compressed.
                int chunkEnd = src + (header & 0x0FFF) + 3;
                src += 2;
                if (chunkEnd > SourceLength)
                    throw new SpaceException("LZNT1 chunk overruns the compressed data");
                int chunkStart = dst;

                if ((header & 0x8000) == 0)
                {
                    // A stored chunk is copied as it is, clipped to the room left in the output.
                    int count = Math.Min(chunkEnd - src, OutputLength - dst);
                    Array.Copy(Source, src, output, dst, count);
                    dst += count;
                    src = chunkEnd;
                    continue;
                }

                while (src < chunkEnd && dst < OutputLength)
                {
                    byte flags = Source[src++];
                    for (int bit = 0; bit < 8 && src < chunkEnd && dst < OutputLength; bit++, flags >>= 1)
                    {
                        if ((flags & 1) == 0)
                        {
                            output[dst++] = Source[src++];
                            continue;
                        }
                        if (src + 2 > chunkEnd)
                            throw new SpaceException("LZNT1 back reference overruns its chunk");
                        int token = Source[src] | Source[src + 1] << 8;
                        src += 2;
                        int lengthBits = 12;
                        // Example: 40 bytes into the chunk, position 39 shifts to 19 and then 9,
                        // which is two steps. That leaves 10 length bits, so token 0x0C05 gives
                        // length 5 + 3 = 8 and offset 3 + 1 = 4.
                        for (int position = dst - chunkStart - 1; position >= 0x10; position >>= 1)
                            lengthBits--;
                        int length = (token & ((1 << lengthBits) - 1)) + 3;
                        int offset = (token >> lengthBits) + 1;
                        // A reference may reach back only over bytes already produced in this
                        // chunk.
                        if (offset > dst - chunkStart)
                            throw new SpaceException("LZNT1 back reference points before its chunk");
                        // Copying byte by byte lets an overlapping reference repeat recent output:
                        // offset 1 with length 5 repeats the last byte five times.
                        for (int k = 0; k < length && dst < OutputLength; k++, dst++)
                            output[dst] = output[dst - offset];
                    }
                }
                src = chunkEnd;
                // The next chunk always starts at the next 4096-byte boundary of the output. Bytes
                // a short chunk did not produce keep the zeros the array started with.
                dst = Math.Min(chunkStart + LZNT1_CHUNK_SIZE, OutputLength); // a short chunk ends in zeros
            }
            return output;
        }
    }
}
