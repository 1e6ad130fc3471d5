/*
 * Opens a USB device by name through the native helper library, then reads its configuration
 * descriptor and walks the descriptors that follow to record each interface and its endpoints in a
 * USBDeviceInformation. The handle is used by ResetPort and the status queries, each of which
 * throws USBDeviceException with the last Win32 error when the native call fails. Dispose and the
 * finalizer both close the handle through __CloseHandles, which marks it with -1 so that a second
 * close is skipped.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace ATADevices
{
  public class USBDevice : IDisposable
  {
    /// <summary>
    /// The constructor combines these access flags to open the device for both read and write.
    /// </summary>
    internal static uint GENERIC_READ = 0x80000000;
    internal static uint GENERIC_WRITE = 0x40000000;
    
    // Returns Device handle
    [DllImport("LLHelpers.dll", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OpenUSBDeviceA(string Name, UInt32 Mode);

    // H can be a USB device handle, a block or CD-ROM handle, etc
    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool CloseDevice(IntPtr H);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool USBResetPort(IntPtr Handle);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool USBGetConfigDescriptor(IntPtr HDev, IntPtr Buffer, UInt32 BufferSize, ref UInt32 RetBytes);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool USBGetDeviceStatus(IntPtr HDev, ref UInt16 Status);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool USBGetInterfaceStatus(IntPtr HDev, byte IfaceIndex, ref UInt16 Status);

    /// <summary>
    /// Bit 7 of the endpoint address gives the direction, and when it is set the endpoint is IN:
    /// 0x81 is input, 0x02 is output.
    /// </summary>
    public static bool IsInputEndpoint(USB_ENDPOINT_DESCRIPTOR ed)
    {
      return (ed.bEndpointAddress & 0x80) == 0x80;
    }

    public static bool IsOutputEndpoint(USB_ENDPOINT_DESCRIPTOR ed)
    {
      return (ed.bEndpointAddress & 0x80) == 0;
    }

    /// <summary>
    /// The low two bits of bmAttributes give the transfer type, and 2 means bulk: 0x02 is bulk,
    /// 0x03 is interrupt.
    /// </summary>
    public static bool IsBulkEndpoint(USB_ENDPOINT_DESCRIPTOR ed)
    {
      byte b = (byte)((ed.bmAttributes & 3));
      return (b == 2);
    }

    /// <summary>
    /// Thrown when a USB device call fails.
    /// Constructed with OS error code.
    /// </summary>
    public class USBDeviceException : Exception
    {
      /// <summary>
      /// The OS error code is added to the message text.
      /// </summary>
      public USBDeviceException(int ErrCode)
        : base("USB device error: " + ErrCode)
      {
      }

      public USBDeviceException(string Message, int ErrCode)
        : base("USB device error: " + Message + " " + ErrCode)
      {
      }
    }

    private IntPtr __HDevice;
    private string __DeviceName;
    private USBDeviceInformation __DeviceInformation;

    /// <summary>
    /// A null name throws. An empty name returns at once, leaving the name, handle and
    /// DeviceInformation at their defaults.
    /// </summary>
    public USBDevice(string DeviceName)
    {
      if (DeviceName == null)
        throw new ArgumentNullException("DeviceName");

      if (DeviceName == "")
        return;

      __DeviceName = DeviceName;
      __HDevice = OpenUSBDeviceA(DeviceName, GENERIC_READ | GENERIC_WRITE);
      // -1 is the invalid-handle value returned when the open fails.
      if (__HDevice.ToInt32() == -1)
        throw new USBDeviceException("Cannot open USB device", Marshal.GetLastWin32Error());

      // 1024-byte buffer whose pointer and size are passed for the native call to fill.
      Segment buf = new Segment(1024);
      UInt32 bytes_ret = 0;
      if (!USBGetConfigDescriptor(__HDevice, buf.Data, buf.Size, ref bytes_ret))
        throw new USBDeviceException("Cannot obtain configuration descriptor", Marshal.GetLastWin32Error());

      USB_CONFIGURATION_DESCRIPTOR cd = (USB_CONFIGURATION_DESCRIPTOR)Marshal.PtrToStructure(buf.Data, typeof(USB_CONFIGURATION_DESCRIPTOR));

      __DeviceInformation = new USBDeviceInformation(cd);
      int buf_size = (int)buf.Size;
      // Parsing stops at the smallest of the descriptor's declared wTotalLength, the bytes
      // actually returned, and the buffer size. For example, wTotalLength 32 with 40 bytes
      // returned gives total 32.
      int total = Math.Min(cd.wTotalLength, Math.Min((int)Math.Min(bytes_ret, (uint)buf_size), buf_size));
      int iface_size = Marshal.SizeOf(typeof(USB_INTERFACE_DESCRIPTOR));
      int ep_size = Marshal.SizeOf(typeof(USB_ENDPOINT_DESCRIPTOR));
      // Descriptors sit back to back after the configuration descriptor, each starting with its
      // own length, so the walk begins right after its bLength bytes.
      int offset = cd.bLength;
      // A whole interface structure must fit in the buffer before it is marshalled from that
      // offset.
      while (offset < total && offset + iface_size <= buf_size)
      {
        IntPtr p = IntPtr.Add(buf.Data, offset);
        USB_INTERFACE_DESCRIPTOR id = (USB_INTERFACE_DESCRIPTOR)Marshal.PtrToStructure(p, typeof(USB_INTERFACE_DESCRIPTOR));
        // A zero length would never move the offset forward, so the walk stops there.
        if (id.bLength == 0)
          break;
        // The offset advances by the descriptor's own bLength rather than the struct size, so
        // descriptors of other sizes are skipped correctly.
        offset += id.bLength;
        if (id.bDescriptorType != 4) // an association or class-specific descriptor, not an interface
          continue;
        __DeviceInformation.AddInterfaceInformation(id);

        // The interface's endpoint descriptors come after it, each checked to fit inside both
        // total and the buffer before it is read.
        for (int j = 0; j < id.bNumEndpoints; j++)
        {
          if (offset >= total || offset + ep_size > buf_size)
            break;
          p = IntPtr.Add(buf.Data, offset);
          USB_ENDPOINT_DESCRIPTOR ed = (USB_ENDPOINT_DESCRIPTOR)Marshal.PtrToStructure(p, typeof(USB_ENDPOINT_DESCRIPTOR));
          if (ed.bLength == 0)
            break;
          offset += ed.bLength;
          if (ed.bDescriptorType != 5) // a class-specific descriptor between the interface and its endpoints
          {
            // Undoing the increment means a non-endpoint descriptor does not count toward
            // bNumEndpoints.
            j--;
            continue;
          }
          // Each endpoint is filed under the number of the interface it follows.
          __DeviceInformation.AddEndpointInformation(id.bInterfaceNumber, ed);
        }
      }
    }

    public IntPtr Handle
    {
      get { return __HDevice; }
    }

    public USBDeviceInformation DeviceInformation
    {
      get { return __DeviceInformation; }
    }

    public string DeviceName
    {
      get { return __DeviceName; }
    }

    public void ResetPort()
    {
      if (!USBResetPort(__HDevice))
        throw new USBDeviceException("ResetPort failed", Marshal.GetLastWin32Error());
    }

    public UInt16 GetInterfaceStatus(byte InterfaceNumber)
    {
      UInt16 s = 0;
      if (!USBGetInterfaceStatus(__HDevice, InterfaceNumber, ref s))
        throw new USBDeviceException("GetInterfaceStatus failed", Marshal.GetLastWin32Error());
      return s;
    }

    public UInt16 GetDeviceStatus()
    {
      UInt16 s = 0;
      if (!USBGetDeviceStatus(__HDevice, ref s))
        throw new USBDeviceException("GetDeviceStatus failed", Marshal.GetLastWin32Error());
      return s;
    }

    /// <summary>
    /// -1 marks the handle as closed, so later calls from Dispose or the finalizer do nothing.
    /// </summary>
    private void __CloseHandles()
    {
      if (__HDevice.ToInt32() != -1)
      {
        CloseDevice(__HDevice);
        __HDevice = new IntPtr(-1);
      }
    }

    #region IDisposable Members

    /// <summary>
    /// Closes the handle. The finalizer still runs later but finds the -1 marker and skips the
    /// close.
    /// </summary>
    public virtual void Dispose()
    {
    __CloseHandles();
    }

    #endregion

    /// <summary>
    /// Closes the handle if Dispose has not already done so.
    /// </summary>
    ~USBDevice()
    {
      int x = __HDevice.ToInt32();
      __CloseHandles();
    }
  }
}
