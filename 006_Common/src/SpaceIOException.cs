using System;

namespace Common
{
    /// <summary>
    /// Address and BulkSize print in decimal, so Address 4096, BulkSize 512, Code 5 give "Space IO
    /// error at [4096; 512]. Code=5".
    /// </summary>
    public class SpaceIOException : SpaceException
    {
        /// <summary>
        ///  Initializes a new instance with a message describing an IO error in the given address range.
        /// </summary>
        /// <param name="Address">Start address of the failed operation.</param>
        /// <param name="BulkSize">Size of the failed operation.</param>
        /// <param name="Code">Error code.</param>
        public SpaceIOException(ulong Address, UInt32 BulkSize, int Code)
            : base("Space IO error at [" + Address + "; " + BulkSize + "]. Code=" + Code)
        { }
    }
}
