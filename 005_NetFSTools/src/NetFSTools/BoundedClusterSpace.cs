/*
 * Presents a contiguous run of another cluster space as a space of its own. Cluster N here is
 * cluster StartCluster + N of the target, the cluster size is the target's, and reads and writes
 * are shifted and forwarded.
 */
using System;

namespace NetFSTools
{
    public class BoundedClusterSpace : Common.IClusterSpace
    {
        private Common.IClusterSpace __Target;
        private ulong __StartCluster;
        private ulong __ClusterCount;

        public BoundedClusterSpace(Common.IClusterSpace Target, ulong StartCluster, ulong ClusterCount)
        {
            // A window must hold at least one cluster and end within the target. With 100 target
            // clusters, start 90 and count 10 pass, while count 11 throws.
            if(StartCluster + ClusterCount > Target.ClusterCount || ClusterCount == 0)
                throw(new InvalidOperationException("Invalid cluster bounds"));

            __Target = Target;
            __StartCluster = StartCluster;
            __ClusterCount = ClusterCount;
        }

        #region IClusterSpace Members

        public uint ClusterSize
        {
            get { return(__Target.ClusterSize); }
        }

        public ulong ClusterCount
        {
            get { return (__ClusterCount); }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Common.Segment Destination)
        {
            // Parameters are checked against this window first, then shifted: with start 90,
            // cluster 3 here is target cluster 93.
            Common.SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            __Target.ReadClusters(StartCluster + __StartCluster,ClusterCount, Destination);
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Common.Segment DataToWrite)
        {
            Common.SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
            __Target.WriteClusters(StartCluster + __StartCluster, ClusterCount, DataToWrite);
        }

        #endregion
    }


}
