using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using System.Runtime.InteropServices;
using OSServices;

namespace NetFSTools.FAT
{
    /// <summary>
    /// The set of clusters reached by following FAT entries from one start cluster, read on first
    /// use.
    /// </summary>
    public class FATChain
    {
        private FATFileSystem __FS;
        private UInt32 __StartCluster;
        private HashSet<UInt32> __Chain;
        public FATChain(FATFileSystem fs, UInt32 startCluster)
        {
            if (fs == null) throw new ArgumentNullException("FATChain.FATFileSystem");
            __FS = fs;
            __StartCluster = startCluster;
            __Chain = new HashSet<UInt32>();
        } //c-tor

        public HashSet<UInt32> Chain
        {
            get
            {
                // An empty set triggers a read, so a chain that comes back empty is read again on
                // every access.
                if (__Chain.Count == 0) ReadClustersChain(FSFileAbortHelper.Infinite);
                return __Chain;
            }
        }
        public FATFileSystem FileSystem { get { return __FS; } }
        
        public void ReadClustersChain(FSFileAbortHelper abortHelper)
        {
            if (abortHelper.IsAborted)
            {
                // On abort the set is cleared, so callers never see part of a chain.
                __Chain = new HashSet<UInt32>();
                return;
            } //if

            IClusterSpace devSpace = __FS.Space;
            UInt32 FATStartCluster = __FS.SystemData.ReservedSectorsCount;
            UInt32 currentCluster = __StartCluster;
            UInt32 lastAccessedCluster = UInt32.MaxValue;

            Segment clusterData = new Segment(2 * __FS.SystemData.BytesPerSector); // a FAT12 entry may end in the next sector
            // The walk stops at a cluster already seen, which ends a cycle in a damaged FAT.
            while (!IsLastCluster(currentCluster) && !__Chain.Contains(currentCluster))
            {
                if (abortHelper.IsAborted)
                {
                    __Chain = new HashSet<UInt32>();
                    return;
                } //if

                
                //FAT16 root directory is not described by FAT chain.
                //In this case root directory takes all sectors up to the start of the data area
                if (__FS.SystemData.FATType == FATType.FAT16 && __FS.SystemData.RootClusterNumber == __StartCluster)
                {
                    for (UInt32 i = 0; i < (__FS.SystemData.StartDataSector - currentCluster); ++i) __Chain.Add(currentCluster + i);
                    break; //this is the last portion of cluster chain
                } //if
                
                __Chain.Add(currentCluster); // Add cluster to the list of clusters. If something goes wrong, we know which clusters we did read
                
                // This is the entry's bit position in the FAT. For example, FAT12 cluster 5 with
                // 512-byte sectors is 60 bits in: sector 0, bit 60, byte 7.
                UInt32 sectorIndex = currentCluster * __FS.SystemData.FATEntrySize / (UInt32)(__FS.SystemData.BytesPerSector * 8);
                UInt32 bitIndex = currentCluster * __FS.SystemData.FATEntrySize % (UInt32)(__FS.SystemData.BytesPerSector * 8);
                UInt32 byteIndex = bitIndex / 8; //index in a sector

                // The two-sector buffer is reused while consecutive entries fall in the same
                // sector.
                if (lastAccessedCluster != sectorIndex) 
                {
                    devSpace.ReadClusters(FATStartCluster + sectorIndex, 2, clusterData);
                    lastAccessedCluster = sectorIndex;
                } //if
                
                if (__FS.SystemData.FATEntrySize == 32) //This means we have to read sector in integer blocks
                {
                    currentCluster = (UInt32)Marshal.ReadInt32(clusterData.Data, (Int32)byteIndex);
                } //if
                else if (__FS.SystemData.FATEntrySize == 16)
                {
                    currentCluster = (UInt16)Marshal.ReadInt16(clusterData.Data, (Int32)byteIndex);
                } //if
                else if (__FS.SystemData.FATEntrySize == 12) //odd clusters take the high 12 bits of their two bytes
                {
                    currentCluster = (UInt16)Marshal.ReadInt16(clusterData.Data, (Int32)byteIndex);
                    // cluster*12 is a multiple of 8 only for even clusters, so this picks the low
                    // 12 bits for even clusters.
                    currentCluster = (bitIndex % 8 == 0) ? currentCluster & 0xFFF : currentCluster >> 4;
                } //if

            } //while

            if (abortHelper.IsAborted) 
            {
                __Chain = new HashSet<UInt32>();
            } //if
        } //method

        private bool IsLastCluster(UInt32 clusterNo)
        {
            // Zero and any number at or above MaxClusterNumber end the walk.
            if (clusterNo >= __FS.SystemData.MaxClusterNumber || clusterNo <= 0) return true;
            return false;
        }

    } //class
}
