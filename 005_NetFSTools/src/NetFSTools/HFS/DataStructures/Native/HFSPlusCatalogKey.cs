/*
 * HFS+ catalog key. CustomMarshaler reads its name as length-prefixed UTF-16BE and hands it over
 * as UTF-8.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct HFSPlusCatalogKey
    {
        public ushort keyLength;
        public uint parentID;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        public string nodeName;
    }
}
