/*
 * Opens a Silicon Labs USBXpress device by index through P/Invoke into SiUSBXp.dll and keeps its
 * handle for reads, writes and closing. Failures to open or to set timeouts throw
 * USBExpressException with the native code. Read and Write instead return the native status for
 * the caller to test. Dispose closes the handle once.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace ATADevices
{
    /// <summary>
    /// A GPIO board on Silicon Labs USBXpress (SiUSBXp.dll).
    /// </summary>
    public class USBExpressDevice : IDisposable
    {
        /// <summary>
        /// The native status that Check and NumberOfDevices treat as success.
        /// </summary>
        private const int SI_SUCCESS = 0;

        [DllImport("SiUSBXp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SI_GetNumDevices(ref uint Count);

        [DllImport("SiUSBXp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SI_Open(uint Device, ref IntPtr Handle);

        [DllImport("SiUSBXp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SI_Close(IntPtr Handle);

        [DllImport("SiUSBXp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SI_Read(IntPtr Handle, IntPtr Buffer, uint Count, ref uint Returned, IntPtr Overlapped);

        [DllImport("SiUSBXp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SI_Write(IntPtr Handle, IntPtr Buffer, uint Count, ref uint Written, IntPtr Overlapped);

        /// <summary>
        /// The native call takes no handle, so SetTimeouts does not name this instance's device.
        /// </summary>
        [DllImport("SiUSBXp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SI_SetTimeouts(uint ReadTimeout, uint WriteTimeout);

        private readonly uint __DeviceNumber;
        private IntPtr __Handle;

        /// <summary>
        /// How many USBXpress devices are attached.
        /// </summary>
        public static uint NumberOfDevices
        {
            get
            {
                uint count = 0;
                // A failed count reports 0 devices instead of throwing.
                return SI_GetNumDevices(ref count) == SI_SUCCESS ? count : 0;
            }
        }

        public USBExpressDevice(uint DeviceNumber)
        {
            __DeviceNumber = DeviceNumber;
            // A non-success code makes the constructor throw, so no instance is returned.
            Check(SI_Open(DeviceNumber, ref __Handle), "open");
        }

        public uint DeviceNumber
        {
            get { return __DeviceNumber; }
        }

        public void SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            Check(SI_SetTimeouts(ReadTimeout, WriteTimeout), "set timeouts");
        }

        public uint Read(Segment Buffer, ref uint Bytes)
        {
            // The whole Buffer.Size is requested. Bytes receives the count actually read. A native
            // error comes back as a nonzero value, with no exception.
            return (uint)SI_Read(__Handle, Buffer.Data, Buffer.Size, ref Bytes, IntPtr.Zero);
        }

        public uint Write(Segment Buffer, ref uint Bytes)
        {
            return (uint)SI_Write(__Handle, Buffer.Data, Buffer.Size, ref Bytes, IntPtr.Zero);
        }

        private void Check(int Code, string Action)
        {
            if (Code != SI_SUCCESS)
                throw new USBExpressException("cannot " + Action, this, (uint)Code);
        }

        public void Dispose()
        {
            // Zeroing the handle makes a later Dispose call do nothing.
            if (__Handle != IntPtr.Zero)
            {
                SI_Close(__Handle);
                __Handle = IntPtr.Zero;
            }
        }
    }
}
