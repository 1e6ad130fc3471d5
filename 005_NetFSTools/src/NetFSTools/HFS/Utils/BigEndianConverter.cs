using System;
using System.Buffers.Binary;

namespace NetFSTools.HFS.Utils
{
    /// <summary>
    /// Converts values read from big-endian (HFS) storage to this machine's byte order.
    /// </summary>
    public static class BigEndianConverter
    {
        /// <summary>
        /// A byte swap is its own inverse, so these also turn native values back into big-endian;
        /// big-endian hosts get values unchanged.
        /// </summary>
        public static Int16 GetInt16(Int16 value)
        {
            return BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public static Int32 GetInt32(Int32 value)
        {
            return BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public static Int64 GetInt64(Int64 value)
        {
            return BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }
    }
}
