using System;

namespace Common
{
    /// <summary>
    /// A request to a space that cannot be served.
    /// </summary>
    public class SpaceException : Exception
    {
        public SpaceException(string Message)
            : base(Message)
        { }

        /// <summary>
        /// Throws when the clusters [Start; Start+Count) are outside the space or Buffer cannot hold them.
        /// </summary>
        public static void AssertParameters(IClusterSpace Space, UInt64 Start, UInt32 Count, Segment Buffer)
        {
            if (Space == null)
                throw new ArgumentNullException("Space");
            if (Buffer == null)
                throw new ArgumentNullException("Buffer");
            if (Start > Space.ClusterCount || Count > Space.ClusterCount - Start)
                throw new SpaceException("Clusters [" + Start + "; " + Count + "] are outside the space of " + Space.ClusterCount + " clusters");
            if ((UInt64)Count * Space.ClusterSize > Buffer.Size)
                throw new SpaceException("Buffer of " + Buffer.Size + " bytes cannot hold " + Count + " clusters of " + Space.ClusterSize + " bytes");
        }

        /// <summary>
        /// Throws when the bytes [Start; Start+Count) are outside the space or Buffer cannot hold them.
        /// </summary>
        public static void AssertParameters(ILinearSpace Space, UInt64 Start, UInt32 Count, Segment Buffer)
        {
            if (Space == null)
                throw new ArgumentNullException("Space");
            if (Buffer == null)
                throw new ArgumentNullException("Buffer");
            if (Start > Space.Size || Count > Space.Size - Start)
                throw new SpaceException("Bytes [" + Start + "; " + Count + "] are outside the space of " + Space.Size + " bytes");
            if (Count > Buffer.Size)
                throw new SpaceException("Buffer of " + Buffer.Size + " bytes cannot hold " + Count + " bytes");
        }
    }
}
