using System;

namespace Common
{
    /// <summary>
    /// A space addressed by byte position.
    /// </summary>
    public interface ILinearSpace
    {
        UInt64 Size { get; }

        /// <summary>
        /// Reads Size bytes at StartPos into the start of Destination.
        /// </summary>
        void ReadData(UInt64 StartPos, UInt32 Size, Segment Destination);
    }
}
