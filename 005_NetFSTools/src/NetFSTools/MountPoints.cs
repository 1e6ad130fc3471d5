/*
 * Wraps a native mount-point list from LLHelpers.dll for one device path. The constructor obtains
 * a handle, Count and MountPoint query it, and the finalizer frees it. There is no Dispose, so the
 * native list lives until the object is finalized.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public class MountPoints
    {
        [DllImport("LLHelpers.dll", EntryPoint = "GetDiskMountPoints", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr GetDiskMountPoints(string devicePath);

        [DllImport("LLHelpers.dll", EntryPoint = "FreeDiskMountPoints", CallingConvention = CallingConvention.Cdecl)]
        static extern void FreeDiskMountPoints([MarshalAs(UnmanagedType.SysUInt)]IntPtr mountPointsObj);

        [DllImport("LLHelpers.dll", EntryPoint = "MountPointCount", CallingConvention = CallingConvention.Cdecl)]
        static extern UInt32 MountPointCount([MarshalAs(UnmanagedType.SysUInt)]IntPtr mountPointsObj);

        /// <summary>
        /// The returned string is marshalled as Unicode, while the device path passed to
        /// GetDiskMountPoints is marshalled as Ansi.
        /// </summary>
        [DllImport("LLHelpers.dll", EntryPoint = "MountPoint", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern string MountPoint([MarshalAs(UnmanagedType.SysUInt)]IntPtr mountPointsObj, uint index);

        /// <summary>
        /// Native handle from GetDiskMountPoints. Every query passes it back, and only the
        /// finalizer releases it.
        /// </summary>
        private IntPtr mountPointsObj;

        public MountPoints(string devicePath)
        {
            this.mountPointsObj = GetDiskMountPoints(devicePath);
        }

        ~MountPoints()
        {
            FreeDiskMountPoints(this.mountPointsObj);
        }

        public UInt32 Count
        {
            get
            {
                return MountPointCount(this.mountPointsObj);
            }
        }

        /// <summary>
        /// Public overload that supplies the stored handle to the native MountPoint function of the
        /// same name.
        /// </summary>
        public string MountPoint(uint index)
        {
            string result = MountPoint(this.mountPointsObj, index);

            return result;
        }
    }
}
