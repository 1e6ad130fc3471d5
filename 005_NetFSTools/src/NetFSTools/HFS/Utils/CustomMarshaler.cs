/*
 * Reads HFS on-disk data from unmanaged memory. Integers read at a byte offset are converted by
 * BigEndianConverter, and key structures are sized from their keyLength field. Pointers become
 * structures through the offset-tracking PtrToStructure overload, and failures in sizing and in
 * the offset overload surface as CustomMarshalerException.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS.Utils
{
    public class CustomMarshalerException : Exception
    {
        public CustomMarshalerException(string message)
            : base(message)
        {
        }
    }

    public partial class CustomMarshaler
    {
        public static Int16 ReadInt16(IntPtr ptr)
        {
            return ReadInt16(ptr, 0);
        }
        public static Int32 ReadInt32(IntPtr ptr)
        {
            return ReadInt32(ptr, 0);
        }

        public static Int64 ReadInt64(IntPtr ptr)
        {
            return ReadInt64(ptr, 0);
        }

        /// <summary>
        /// offset counts bytes from ptr; the raw value is read in host order and then converted,
        /// since HFS stores integers big-endian.
        /// </summary>
        public static Int16 ReadInt16(IntPtr ptr, int offset)
        {
            Int16 result = Marshal.ReadInt16(ptr, offset);
            return BigEndianConverter.GetInt16(result);
        }

        public static Int32 ReadInt32(IntPtr ptr, int offset)
        {
            Int32 result = Marshal.ReadInt32(ptr, offset);
            return BigEndianConverter.GetInt32(result);
        }

        public static Int64 ReadInt64(IntPtr ptr, int offset)
        {
            Int64 result = Marshal.ReadInt64(ptr, offset);
            return BigEndianConverter.GetInt64(result);
        }

        /// <summary>
        /// Extent keys have fixed sizes; any other key is sized as keyLength + 2, with keyLength
        /// read by reflection from a public field. Catalog keys drop one byte when keyLength is
        /// odd, e.g. keyLength 7 gives 9 - 1 = 8 and keyLength 6 gives 8.
        /// </summary>
        public static Int32 SizeOf(Object structure)
        {
            try
            {
                if (structure.GetType() == typeof(HFSPlusExtentKey))
                {
                    return 12;
                }

                if (structure.GetType() == typeof(HFSExtentKey))
                {
                    return 8;
                }

                UInt16 keyLength = Convert.ToUInt16(structure.GetType().GetField("keyLength").GetValue(structure));
                Int32 size = keyLength + 2;

                if (structure.GetType() == typeof(HFSCatalogKey))
                {
                    size -= keyLength % 2 == 0 ? 0 : 1;
                }

                return size;
            }
            catch
            {
                // Any failure, such as a type with no keyLength field or a null argument, is
                // replaced by this exception without the original one.
                throw new CustomMarshalerException("CustomMarshaler.SizeOf method failed.");
            }
        }

        /// <summary>
        /// Orders FieldInfo objects by metadata token, which sorts fields into the order they
        /// appear in the type's metadata.
        /// </summary>
        private static int __CompareFieldInfo(FieldInfo first, FieldInfo second)
        {
            return first.MetadataToken.CompareTo(second.MetadataToken);
        }

        /// <summary>
        /// Starts at offset 0; unlike the next overload, exceptions from the ref overload are not
        /// wrapped here.
        /// </summary>
        public static Object PtrToStructure(IntPtr ptr, Type structureType)
        {
            Int32 offset = 0;
            return PtrToStructure(ptr, structureType, ref offset);
        }

        public static Object PtrToStructure(IntPtr ptr, Type structureType, Int32 offset)
        {
            try
            {
                // The offset is copied into a local, so the caller's value stays unchanged and the
                // number of bytes read is not returned.
                int processedBytes = offset;
                return PtrToStructure(ptr, structureType, ref processedBytes);
            }
            catch {
                throw new CustomMarshalerException("O-o-o-ps. There is some trouble with a CustomMarshaler.");
            }
        }
    }
}
