/*
 * Turns big-endian on-disk structures into managed structs. PtrToStructure allocates a native copy
 * of the target type, and WriteNative walks its public fields. WriteValue reads each value from
 * the source in this machine's order and writes it at the field's native offset, recursing into
 * nested structs and array elements. Source bytes are consumed back to back through the shared
 * offset, while the destinations follow the native layout. ReadName decodes the strings, which are
 * stored as UTF-8 copies and freed once Marshal.PtrToStructure has built the managed value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS.Utils
{
    public partial class CustomMarshaler
    {
        /// <summary>
        /// An HFS length byte larger than this is clamped to 31 bytes.
        /// </summary>
        private const int HFS_MAX_NAME_LENGTH = 31;

        /// <summary>
        /// Reads a structure stored big-endian at ptr + offset, field by field in declaration order: integers,
        /// nested structures, fixed arrays (MarshalAs ByValArray) and the catalog key name (HFS+: UInt16 length and
        /// UTF-16BE characters; HFS: a Pascal string). Offset is moved past what was read.
        /// The values are put in this machine's order into a native copy of the structure, which the marshaler
        /// then turns into the managed value (packed fields are never written through reflection).
        /// </summary>
        public static Object PtrToStructure(IntPtr ptr, Type structureType, ref Int32 offset)
        {
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf(structureType));
            // Holds the UTF-8 copies made for string fields. The finally block frees them, and the
            // native buffer, even when reading throws.
            var strings = new List<IntPtr>();
            try
            {
                WriteNative(ptr, structureType, ref offset, native, strings);
                return Marshal.PtrToStructure(native, structureType);
            }
            finally
            {
                foreach (IntPtr s in strings)
                    Marshal.FreeCoTaskMem(s);
                Marshal.FreeHGlobal(native);
            }
        }

        private static void WriteNative(IntPtr source, Type type, ref Int32 offset, IntPtr native, List<IntPtr> strings)
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            // Reflection does not guarantee field order, so the fields are sorted with
            // __CompareFieldInfo before reading. The read order decides which source bytes land in
            // which field.
            Array.Sort(fields, __CompareFieldInfo);
            foreach (FieldInfo field in fields)
            {
                // Source offsets advance with no padding, while the destination uses
                // Marshal.OffsetOf, so native alignment never shifts what is read.
                IntPtr at = IntPtr.Add(native, (int)Marshal.OffsetOf(type, field.Name));
                if (field.FieldType.IsArray)
                {
                    MarshalAsAttribute marshalAs = field.GetCustomAttribute<MarshalAsAttribute>();
                    // Only fixed-size arrays can be read. For example, reserved3 with SizeConst 16
                    // uses up 64 source bytes.
                    if (marshalAs == null || marshalAs.SizeConst <= 0)
                        throw new CustomMarshalerException("Array field " + field.Name + " has no fixed size.");
                    Type elementType = field.FieldType.GetElementType();
                    int elementSize = Marshal.SizeOf(elementType);
                    for (int i = 0; i < marshalAs.SizeConst; i++)
                        WriteValue(source, elementType, type, ref offset, IntPtr.Add(at, i * elementSize), strings);
                }
                else
                {
                    WriteValue(source, field.FieldType, type, ref offset, at, strings);
                }
            }
        }

        private static void WriteValue(IntPtr source, Type type, Type owner, ref Int32 offset, IntPtr at, List<IntPtr> strings)
        {
            // Signed and unsigned types of one width share a branch, because only the bit pattern
            // is copied.
            if (type == typeof(byte) || type == typeof(sbyte)) { Marshal.WriteByte(at, Marshal.ReadByte(source, offset)); offset += 1; }
            else if (type == typeof(short) || type == typeof(ushort)) { Marshal.WriteInt16(at, ReadInt16(source, offset)); offset += 2; }
            else if (type == typeof(int) || type == typeof(uint)) { Marshal.WriteInt32(at, ReadInt32(source, offset)); offset += 4; }
            else if (type == typeof(long) || type == typeof(ulong)) { Marshal.WriteInt64(at, ReadInt64(source, offset)); offset += 8; }
            else if (type == typeof(string))
            {
                // The decoded name is stored as a UTF-8 pointer, which matches fields marshaled as
                // LPUTF8Str, and its memory is tracked so it can be released.
                IntPtr text = Marshal.StringToCoTaskMemUTF8(ReadName(source, owner, ref offset));
                strings.Add(text);
                Marshal.WriteIntPtr(at, text);
            }
            else if (type.IsValueType && !type.IsPrimitive) WriteNative(source, type, ref offset, at, strings);
            else throw new CustomMarshalerException("Field type " + type.Name + " is not supported.");
        }

        private static String ReadName(IntPtr ptr, Type owner, ref Int32 offset)
        {
            if (owner == typeof(HFSCatalogKey))
            {
                // An HFS name is a length byte followed by that many Latin-1 bytes. A length of 5
                // reads 5 bytes and moves offset by 6.
                int length = Math.Min((int)Marshal.ReadByte(ptr, offset), HFS_MAX_NAME_LENGTH);
                var bytes = new byte[length];
                Marshal.Copy(IntPtr.Add(ptr, offset + 1), bytes, 0, length);
                offset += 1 + length;
                return Encoding.Latin1.GetString(bytes);
            }
            else
            {
                // Any owner other than HFSCatalogKey is read as HFS+: a 16-bit count of UTF-16
                // units. A count of 3 reads 6 bytes and moves offset by 8.
                int length = (ushort)ReadInt16(ptr, offset);
                var bytes = new byte[2 * length];
                Marshal.Copy(IntPtr.Add(ptr, offset + 2), bytes, 0, bytes.Length);
                offset += 2 + bytes.Length;
                return Encoding.BigEndianUnicode.GetString(bytes);
            }
        }
    }
}
