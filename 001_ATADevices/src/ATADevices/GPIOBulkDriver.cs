/*
 * Opens a USB bulk GPIO device through two endpoint pipes, one written and one read, and gives
 * them to the base class through WriteToGPIO and ReadFromGPIO. The constructor finds both pipes on
 * the first interface, flushes them, then reads the device descriptor to store its revision.
 * DeviceCount and EnumDrivers scan the same bulk interface class for the same product and vendor
 * IDs. EnumDrivers builds a driver for each match and skips any whose construction throws. Dispose
 * closes both handles before the base class cleans up.
 */
using System;
using System.Collections.Generic;
using OSServices;
using OSServices.SetupAPI;
using System.Runtime.InteropServices;
using NetFSTools;
using Logger;
using Common;

namespace ATADevices
{
	/// <summary>
	/// Bulk usb read/write driver instance
	/// </summary>
	public class GPIOBulkDriver : GPIOBulkDriverBase
	{
		/// <summary>
		/// Only interface 0 is searched. Each pipe name is the device path plus PIPE and the
		/// endpoint index, so index 2 gives DevicePath\PIPE2. If either handle is still zero after
		/// the scan, whatever was opened is closed and construction fails. The result of the
		/// revision read is ignored, so Revision stays 0 if that read fails.
		/// </summary>
		public GPIOBulkDriver(DevInterfaceInfo DI)
			:base(DI)
		{
			__TagCounter = 1;
			if (DeviceInformation.InterfaceInfos.Count == 0)
				throw new DriveMateGPIOException("There are no interfaces for GPIO device");
			uint inf_idx = 0; //interface index
			for (int endpoint_idx = 0; endpoint_idx < DeviceInformation.EndpointInfos[inf_idx].Count; endpoint_idx++)
			{
				USB_ENDPOINT_DESCRIPTOR usb_endpoint = DeviceInformation.EndpointInfos[inf_idx][endpoint_idx];
				string pipe_file = DI.DevicePath + "\\PIPE" + endpoint_idx;
				if ((usb_endpoint.bEndpointAddress == 1) && USBDevice.IsOutputEndpoint(usb_endpoint))
					__HOut = OpenPipe(pipe_file, USBDevice.GENERIC_WRITE);
				if ((usb_endpoint.bEndpointAddress == 129) && USBDevice.IsInputEndpoint(usb_endpoint))
					__HIn = OpenPipe(pipe_file, USBDevice.GENERIC_READ);
			}
			if (__HIn == IntPtr.Zero || __HOut == IntPtr.Zero)
			{
				Dispose(); // the handles opened so far
				throw new DriveMateGPIOException("Not all endpoints were found for GPIO device");
			}

			FlushBuffers(true,true);	//flush both input and output endpoints
			GetDeviceRevision();
		}

		public static int DeviceCount
		{
			get
			{
				int count = 0;

				//get - device interface
				foreach (DevInterfaceInfo di in SetupAPI.EnumInterfaces(SetupAPI.GUID_DEVINTERFACE_I82930_BULK, 2))
				{
					DevInterfaceInfo InterfaceInfo = di;
					
					if( InterfaceInfo.DevInfo.ProductId == WellaLinBulkGPIO_PID &&
						InterfaceInfo.DevInfo.VendorId == WellaLinBulkGPIO_VID)
						count++;
				}
				return count;
			}
		}
		

		/// <summary>
		/// On a handle of -1 this closes any handle already opened, so the exception it throws
		/// leaves nothing open.
		/// </summary>
		private IntPtr OpenPipe(string pipeFile, uint mode)
		{
			IntPtr result;
			result = USB.OpenUSBDeviceA(pipeFile, mode);
			if (result.ToInt32() == -1)
			{
				Dispose(); // the handles opened so far
				throw new DriveMateGPIOException("Cannot open endpoint pipe");
			}
			return result;
		}
		
		/// <summary>
		/// Returns zero so callers store it back into the field, and a second Dispose then closes
		/// nothing twice.
		/// </summary>
		private IntPtr CloseIfOpened(IntPtr Handle)
		{
			if (Handle != IntPtr.Zero && Handle.ToInt32() != -1)
			{
				USB.CloseDevice(Handle);
			}
			return IntPtr.Zero;
		}

		const uint USB_DEVICE_DESCRIPTOR_TYPE = 0x01;	//Device descriptor type

		public bool GetDeviceRevision()
		{
			USB_DEVICE_DESCRIPTOR descr = new USB_DEVICE_DESCRIPTOR();
			Segment Data = new Segment(Marshal.SizeOf(descr));
			uint tb;
			// The descriptor type goes in the high byte of the value argument, so 1 << 8 gives
			// 256; the added 0 << 8 changes nothing.
			if (USB.USBControlRead(__HIn, 0x80, 0x06, (ushort)((USB_DEVICE_DESCRIPTOR_TYPE << 8)+(0 << 8)), 0, (ushort)Data.Size, Data.Data, out tb))
			{
				descr = (USB_DEVICE_DESCRIPTOR)Marshal.PtrToStructure(Data.Data, typeof(USB_DEVICE_DESCRIPTOR));
				__Revision = descr.bcdDevice;
				return true;
			} 

			return false;
		}

		private ushort __Revision;
		private Segment flushTempSegment = new Segment(1048576);

		protected override UInt32 ReadFromGPIO(Segment replyBuffer, ref uint Bytes)
		{
			if (replyBuffer == null)
				throw new ArgumentNullException("replyBuffer");
			uint res = USB.USBReadDirect(__HIn, __ReadEvent.SafeWaitHandle, __ReadTimeout, replyBuffer.Data, replyBuffer.Size, ref Bytes);
			return res;
		}

		protected override UInt32 WriteToGPIO(Segment commandBuffer, ref uint Bytes)
		{
			if (commandBuffer == null)
				throw new ArgumentNullException("commandBuffer");
			uint res = USB.USBWrite(__HOut, __WriteEvent.SafeWaitHandle, __WriteTimeout, commandBuffer.Data, commandBuffer.Size, ref Bytes);
			return res;
		}

		public override void Dispose()
		{
			__HIn = CloseIfOpened(__HIn);
			__HOut = CloseIfOpened(__HOut);

			base.Dispose();
		}

		/// <summary>
		/// Drivers are created lazily as the caller iterates, and each one opens its pipes. A
		/// construction that throws is logged and that device is not yielded, so fewer drivers than
		/// DeviceCount may come back.
		/// </summary>
		public static IEnumerable<IGPIODriver> EnumDrivers()
		{
			foreach (DevInterfaceInfo di in SetupAPI.EnumInterfaces(SetupAPI.GUID_DEVINTERFACE_I82930_BULK, 2))
			{
				DevInterfaceInfo InterfaceInfo = di;
				
				if( InterfaceInfo.DevInfo.ProductId == WellaLinBulkGPIO_PID &&
					InterfaceInfo.DevInfo.VendorId == WellaLinBulkGPIO_VID)
				{
					GPIOBulkDriver dev = null;
					try
					{
						dev = new GPIOBulkDriver(InterfaceInfo);
					}
					catch(Exception ex)
					{
						Logger.Log.WriteLine("GPIO", LogSeverity.Error, ex.ToString());
					}
					if (dev != null)
						yield return dev;
				}
			}
		}

		public ushort Revision
		{
			get
			{
				return __Revision;
			}
		}
	}
}
