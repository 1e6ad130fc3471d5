/*
 * Wraps another IClusterSpace with a read cache of fixed-size lines, each holding 2^LineBits
 * consecutive clusters of the target. ReadClusters splits a request at line boundaries and copies
 * each piece from a cached line. On a miss it evicts the slot with the oldest access time, reloads
 * that line from the target and retries the same piece. A slot counts as valid only while its
 * AccessCounter is nonzero, recency is kept in LastAccessTime, and hit and miss totals are exposed
 * as counters.
 */
using System;
using Common;

namespace NetFSTools
{
    public class CachedSpace : IClusterSpace
    {
        /// <summary>
        /// One cache slot: the line number it holds, a byte buffer sized for a whole line, and the
        /// counter and time used to judge validity and age.
        /// </summary>
        struct CacheItem
        {
            public ulong AccessCounter;
            public DateTime LastAccessTime;
            public ulong ClusterLineId;
            public Segment LineData;

            /// <summary>
            /// Starts empty: AccessCounter 0 marks the slot invalid, and LastAccessTime MinValue
            /// makes it the first choice for eviction, so unused slots are filled before any loaded
            /// line is replaced.
            /// </summary>
            public CacheItem(uint LineSize)
            {
                AccessCounter = 0;
                LastAccessTime = DateTime.MinValue;
                ClusterLineId = 0;
                LineData = new Segment(LineSize);
            }
        }

        IClusterSpace __Target;
        int __LineBits;
        uint __LineMask;
        uint __ClustersPerLine;
        uint __MaxCacheLines;

        ulong __CacheHits;
        ulong __CacheMiss;

        uint __LineSize;

        CacheItem[] __Lines;

        public CachedSpace(IClusterSpace Target, int LineBits, uint MaxCacheLines)
        {
            __Target = Target;

            __LineBits = LineBits;
            // With LineBits 7 the mask is 127 and a line holds 128 clusters; a cluster's line is
            // StartCluster >> LineBits and its place within the line is StartCluster & mask.
            __LineMask = (1u << __LineBits) - 1u;
            __ClustersPerLine = (uint)1 << __LineBits;
            __MaxCacheLines = MaxCacheLines;
            __CacheHits = 0;
            __CacheMiss = 0;
            // Line buffers are sized in bytes, e.g. 128 clusters of 512 bytes give 65536-byte
            // lines; every slot's buffer is allocated here, up front.
            __LineSize = Target.ClusterSize * __ClustersPerLine;
            __Lines = new CacheItem[__MaxCacheLines];

            for (int i = 0; i < __MaxCacheLines; i++)
            {
                __Lines[i] = new CacheItem(__LineSize);
            }
        }

        public ulong CacheHits
        {
            get { return __CacheHits; }
        }

        public ulong CacheMiss
        {
            get { return __CacheMiss; }
        }

        public uint ClusterSize
        {
            get { return __Target.ClusterSize; }
        }

        public ulong ClusterCount
        {
            get { return __Target.ClusterCount; }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            uint csize = ClusterSize;
            uint destpos = 0;

            while (ClusterCount > 0)
            {
                ulong Id = StartCluster >> __LineBits;

                int cacheIndex = -1;

                for (int i = 0; i < __MaxCacheLines; i++)
                {
                    if (__Lines[i].ClusterLineId == Id && (long)__Lines[i].AccessCounter != 0)
                    {
                        cacheIndex = i;
                        break;
                    }
                }

                // Runs at most twice per piece: a miss loads the line into cacheIndex and loops
                // back so the copy happens in the hit branch.
                while (true)
                {
                    if (cacheIndex >= 0)
                    {
                        //IsCached
                        __CacheHits += 1;
                        uint lineCluster = (uint)StartCluster & __LineMask;
                        uint currentCluster = ClusterCount;

                        if (currentCluster + (ulong)lineCluster > __ClustersPerLine)
                        {
                            currentCluster = __ClustersPerLine - lineCluster;
                        }
                        uint lineOffset = lineCluster * csize;
                        uint byteLength = currentCluster * csize;
                        Destination.FillFrom(__Lines[cacheIndex].LineData, lineOffset, destpos, byteLength);
                        destpos += byteLength;

                        StartCluster += currentCluster;
                        ClusterCount -= currentCluster;
                        // Refreshing the time keeps this line from being picked as the oldest on
                        // the next miss.
                        __Lines[cacheIndex].AccessCounter += 1;
                        __Lines[cacheIndex].LastAccessTime = DateTime.Now;
                        break;
                    }
                    else
                    {
                        __CacheMiss += 1;

                        // Getting oldest cache entry.
                        cacheIndex = 0;
                        // Least-recently-used choice: starting from slot 0, only a strictly
                        // earlier time replaces the candidate, so ties go to the lowest index.
                        DateTime oldestAccessTime = __Lines[cacheIndex].LastAccessTime;

                        for (int i = 0; i < __MaxCacheLines; i++)
                        {
                            if (__Lines[i].LastAccessTime < oldestAccessTime)
                            {
                                cacheIndex = i;
                                oldestAccessTime = __Lines[i].LastAccessTime;
                            }
                        }

                        // Read data.
                        try
                        {
                            ulong actualClusterReadCount = (__Target.ClusterCount < (Id << __LineBits) + __ClustersPerLine) ?
                                     __Target.ClusterCount - (Id << __LineBits) :
                                    __ClustersPerLine;
                            __Target.ReadClusters(Id << __LineBits, (uint)actualClusterReadCount, __Lines[cacheIndex].LineData);
                        }
                        catch
                        {
                            // The buffer may be partly overwritten, so the slot is marked invalid
                            // before the error is rethrown to the caller.
                            __Lines[cacheIndex].AccessCounter = 0;
                            throw;
                        }

                        // Set sector info and try again.
                        __Lines[cacheIndex].AccessCounter = 1;
                        __Lines[cacheIndex].ClusterLineId = Id;
                        // The retry passes through the hit branch, which adds one hit; taking one
                        // off here means a miss is counted only as a miss.
                        __CacheHits -= 1;
                    }
                }
            }
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new Exception("Not Implemented");
        }
    }
} // namespace NetFSTools
