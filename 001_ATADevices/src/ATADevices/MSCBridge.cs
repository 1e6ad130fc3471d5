/*
 * Specializes the Bulk-Only device for a bridge that exposes its own vendor control requests. It
 * writes and reads per-LUN information, and after each mass-storage reset it polls the bridge
 * every 100 ms until the bridge reports that its reset is done. Only then does it raise
 * AfterMSCReset through the base class.
 */
using System;
using OSServices;
using System.Runtime.InteropServices;
using Logger;
using Common;
using System.Threading;

namespace ATADevices
{
	public class MSCBridge : MSCBOTDevice
	{
		/// <summary>
		/// These are the bridge's hexadecimal vendor and product IDs, one pair for flashed firmware
		/// and one for an unflashed device.
		/// </summary>
		public const string DeviceVID = "A71A";
		public const string DevicePID = "6830";
		public const string UnflashedDeviceVID = "04B4";
		public const string UnflashedDevicePID = "8613";

		/// <summary>
		/// Static, so every MSCBridge instance shares this one-byte reply buffer.
		/// </summary>
		static Segment resetCheckSegment = new Segment(1);
		
		public MSCBridge(USBDevice Parent, byte InterfaceNumber) : base(Parent, InterfaceNumber)
		{
		}
		
		public void UpdateLunInfo(byte deviceCount, byte lun, LUNData data)
		{
			uint bytes;
			// LUNData is marshalled into 12 bytes and sent with deviceCount as wValue and lun as
			// wIndex; the device must confirm all 12 bytes, or an exception is thrown.
			Segment s = new Segment(12);
			Marshal.StructureToPtr(data, s.Data, false);

			if (!USB.USBControlWrite(HOut, USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.VENDOR | USBCONTROL_DIRECTION.OUT, VRQ_LUNINFO, deviceCount, lun, 12, s.Data, out bytes))
				throw new MSCBOTDeviceException("UpdateLunInfo error: " + Marshal.GetLastWin32Error());
			
			if (bytes != s.Size)
				throw new MSCBOTDeviceException("UpdateLunInfo received bytes: " + bytes);
		}

		public int GetLunInfo(Segment s)
		{
			uint bytes;
			// Asks for up to 64 bytes, so the caller's segment must hold 64, and returns the count
			// the device actually sent.
			if (!USB.USBControlRead(HOut, USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.VENDOR | USBCONTROL_DIRECTION.IN, VRQ_LUNINFO, 0, 0, 64, s.Data, out bytes))
				throw new MSCBOTDeviceException("UpdateLunInfo error: " + Marshal.GetLastWin32Error());

			return (int)bytes;
		}
		protected override void OnMassStorageReset(ATAChannel channel, object param)
		{
			int tries = 0;
			// Waits at most 1200 polls of 100 ms, which is 120 seconds, matching the two-minute
			// message below.
			while (!IsResetCompleted() && tries < 1200)
			{
				tries++;
				Thread.Sleep(100);
				Console.Write(".");
			}
			if (tries >= 1200)
				throw new MSCBOTDeviceException("Bridge was not initialized in 2 minutes");

			// The logged time counts the sleeps only: tries × 100 ms, for example 7 polls give 700
			// ms.
			Log.WriteLine("MSC-Bridge", LogSeverity.Info, "MSC Reset done. in {0} ms ",tries*100);
			DoOnMassStorageReset(channel, param);
		}


		protected bool IsResetCompleted()
		{
			uint bytes;
			// check bridge state
			if (!USB.USBControlRead(HIn, USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.VENDOR | USBCONTROL_DIRECTION.IN, VRQ_RSTCOMPL, 0, 0, 1, resetCheckSegment.Data, out bytes))
				throw new MSCBOTDeviceException("IsResetCompl eted check error: " + Marshal.GetLastWin32Error());

			if (bytes != 1)
				throw new MSCBOTDeviceException("IsResetCompleted received bytes: " + bytes);

			byte b = Marshal.ReadByte(resetCheckSegment.Data, 0);
			
			// The bridge replies with one byte, and any nonzero value means its reset has
			// completed.
			return b > 0;
		}
	}
}
