using System;

namespace Common
{
    /// <summary>
    /// A space addressed by clusters of ClusterSize bytes.
    /// </summary>
    public interface IClusterSpace
    {
        UInt32 ClusterSize { get; }

        UInt64 ClusterCount { get; }

        void ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment Destination);

        void WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment DataToWrite);
    }
}
