/*
 * Presents a virtual cluster space whose clusters are translated through an ExtentList into
 * clusters of a target space, or read as zeros for sparse extents. The cluster size comes from the
 * target, and the count is the highest mapped virtual cluster plus one. Writing is not supported.
 */
using Common;

namespace NetFSTools
{
    public class MappedClusterSpace : IClusterSpace
    {
        /// <summary>
        /// An extent whose Tag equals this value has no backing clusters; otherwise Tag is the
        /// target cluster where the extent starts.
        /// </summary>
        private const ulong SPARSE_EXTENT_TAG = 0xFFFFFFFFFFFFFFFEUL;

        private IClusterSpace __Target;
        private ExtentList __Mapping;

        public MappedClusterSpace(IClusterSpace ATarget, ExtentList AMapping)
        {
            this.__Target = ATarget;
            this.__Mapping = AMapping;
        }

        public ExtentList Mapping
        {
            get
            {
                return this.__Mapping;
            }
        }



        #region IClusterSpace Members

        public uint ClusterSize
        {
            get { return __Target.ClusterSize; }
        }

        public ulong ClusterCount
        {
            get { return this.__Mapping.HighestVCN + 1; }
        }

        public virtual void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            uint clusterSize = this.ClusterSize;
            if (Destination.Size < clusterSize * ClusterCount)
                throw new SpaceException("Invalid destination buffer size");

            ulong currentCluster = StartCluster;
            uint currentDestinationOffset = 0;
            while (ClusterCount > 0)
            {
                // A virtual cluster with no covering extent aborts the read, and the message
                // reports StartCluster rather than the failing cluster.
                int extentIndex = this.__Mapping.MappingIndexFor(currentCluster);
                if (extentIndex < 0)
                    throw new SpaceException("Access error on mapping space: " + StartCluster);
                Extent currentExtent = this.__Mapping[extentIndex];

                // Clamps the run to the clusters still wanted and to what remains of the extent.
                // For example, with extent VCN 10, length 8 and tag 500, reading 6 from cluster 14
                // gives offset 4. The run is min(8,6)=6, cut to 8-4=4, so target clusters 504-507
                // are read. The last 2 come from the extent covering VCN 18.
                ulong extentClusterCount = currentExtent.Length;
                if (extentClusterCount > ClusterCount)
                    extentClusterCount = ClusterCount;

                ulong offsetInExtent = currentCluster - currentExtent.VCN;
                if (offsetInExtent + extentClusterCount > currentExtent.Length)
                    extentClusterCount = currentExtent.Length - offsetInExtent;

                uint extentDestinationBufSize = (uint) (extentClusterCount*clusterSize);

                if (currentExtent.Tag == SPARSE_EXTENT_TAG)
                {
                    Destination.FillZero(currentDestinationOffset, extentDestinationBufSize);
                }
                else
                {
                    // The target reads into Destination starting at the running byte offset.
                    __Target.ReadClusters(currentExtent.Tag + offsetInExtent, (uint) extentClusterCount,
                                          new Segment(Destination, currentDestinationOffset));
                }
                currentDestinationOffset += extentDestinationBufSize;

                ClusterCount -= (uint) extentClusterCount;
                currentCluster += extentClusterCount;
            }
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new System.NotSupportedException();
        }

        #endregion

    }
}
