/*
 * P/Invoke declarations into a native helper library, all using Cdecl and SetLastError. On a false
 * return, Marshal.GetLastWin32Error gives the saved error code. OpenUSBDeviceA returns a raw
 * IntPtr rather than a SafeHandle, so nothing releases it automatically; CloseDevice takes that
 * handle back. Buffers are unmanaged pointers, so callers must supply memory that stays valid and
 * pinned for the whole call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ATADevices
{
    /// <summary>
    /// The USB calls of the native helper library: device and pipe handles, control requests and bulk transfers.
    /// Bulk transfers return a Win32 error code (0: done, 995: aborted, 1460: timed out).
    /// </summary>
    public static class USB
    {
        /// <summary>
        /// CharSet.Ansi marshals Name as an ANSI string.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr OpenUSBDeviceA(string Name, uint Access);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CloseDevice(IntPtr Handle);

        /// <summary>
        /// Returns success as a bool and reports bytes moved through out Transferred. Length is a
        /// ushort, so one request covers at most 65535 bytes.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool USBControlRead(IntPtr Handle, byte RequestType, byte Request, ushort Value, ushort Index, ushort Length, IntPtr Buffer, out uint Transferred);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool USBControlWrite(IntPtr Handle, byte RequestType, byte Request, ushort Value, ushort Index, ushort Length, IntPtr Buffer, out uint Transferred);

        /// <summary>
        /// Returns the error code described above instead of a bool. Transferred is passed by ref,
        /// so the caller must initialise it before the call.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint USBRead(IntPtr Handle, SafeWaitHandle Event, uint Timeout, IntPtr Buffer, uint Size, ref uint Transferred);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint USBWrite(IntPtr Handle, SafeWaitHandle Event, uint Timeout, IntPtr Buffer, uint Size, ref uint Transferred);

        /// <summary>
        /// Same signature and return convention as USBRead.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint USBReadDirect(IntPtr Handle, SafeWaitHandle Event, uint Timeout, IntPtr Buffer, uint Size, ref uint Transferred);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool USBResetPipe(IntPtr Handle);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool USBGetEndpointStatus(IntPtr Handle, byte Endpoint, ref ushort Status);
    }
}
