using System;
using System.Runtime.InteropServices;
using NetFSTools;

namespace ATADevices
{
	/// <summary>
	/// Interface to Affhdd.sys IDE device driver 
	/// </summary>
	public class IDEDriver
	{
		#region Driver installation

		public static string DRIVER_FILENAME = "affhdd.sys";
		private static OSServices.Service AffDriver;

		/// <summary>
		/// The Win32 device path that OpenDeviceA opens. The driver's service must be running for
		/// it to exist.
		/// </summary>
		private static string DRIVER_NAME = "\\\\.\\Affhdd";

		internal static uint FILE_ANY_ACCESS = 0;
		internal static uint METHOD_BUFFERED = 0;

		internal static uint EASYHDDPORT_DRV_CODE = 0x8000;

		/// <summary>
		/// Same bit layout as the Windows CTL_CODE macro. For example, CTL_CODE(0x8000, 2153, 0, 0)
		/// = 0x80000000 | (2153 &lt;&lt; 2) = 0x800021A4. Func is not masked, so it must stay below
		/// 4096.
		/// </summary>
		internal static uint CTL_CODE(
						uint DeviceType,
						uint Func,
						uint Method,
						uint Access
						)
		{
			return (((DeviceType) << 16) | ((Access) << 14) | ((Func) << 2) | (Method));
		}

		internal static uint FReadPortBCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2153, METHOD_BUFFERED, FILE_ANY_ACCESS);
		internal static uint FWritePortBCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2150, METHOD_BUFFERED, FILE_ANY_ACCESS);

		internal static uint FReadPortWCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2154, METHOD_BUFFERED, FILE_ANY_ACCESS);
		internal static uint FWritePortWCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2151, METHOD_BUFFERED, FILE_ANY_ACCESS);

		internal static uint FReadPortDCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2155, METHOD_BUFFERED, FILE_ANY_ACCESS);
		internal static uint FWritePortDCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2152, METHOD_BUFFERED, FILE_ANY_ACCESS);

		internal static uint FTestDriverCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2149, METHOD_BUFFERED, FILE_ANY_ACCESS);
		internal static uint FDetectDeviceCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2156, METHOD_BUFFERED, FILE_ANY_ACCESS);
		internal static uint FQueryStatusCode = CTL_CODE(EASYHDDPORT_DRV_CODE, 2157, METHOD_BUFFERED, FILE_ANY_ACCESS);

		#endregion

		private IntPtr __Handle;

		/// <summary>
		/// Opens Affhdd.sys i/o functions (requires driver to be loaded)
		/// </summary>
		public void Open()
		{
			//открываем СМАРТ-дисковод и тестим драйвер
			AffDriver.Install();
			// Install and Start come before opening, because the device path is served by that
			// driver.
			AffDriver.Start();
			__Handle=OpenDeviceA(DRIVER_NAME);
			// -1 is INVALID_HANDLE_VALUE, the failure result of opening a device handle.
			if (__Handle.ToInt32()==-1)
				throw new IDEDriverException("Cannot open device", Marshal.GetLastWin32Error());
			// If the version check throws, isOpened stays false, so IsOpened is true only after a
			// successful check.
			__TestDriver();
			isOpened = true;
		}

		/// <summary>
		/// Tests Affhdd.sys driver version
		/// </summary>
		private void __TestDriver()
		{
			if (!AffCheckDriverVer(__Handle))
			{
				throw new IDEDriverException("Invalid driver.");
			}
		}

		#region Registers control
		/// <summary>
		/// Reads byte from Affhdd.sys kernel mode
		/// </summary>
		/// <param name="port">Port number</param>
		/// <returns>byte read from the port</returns>
		public byte ReadPortB(ushort port)
		{
			byte r=0;
			// Every port helper throws IDEDriverException with the last Win32 error when the
			// native call returns false.
			if (AffReadByte(__Handle, port, ref r)) return r;
			else throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}
		/// <summary>
		/// Reads ushort from Affhdd.sys kernel mode
		/// </summary>
		/// <param name="port">Port number</param>
		/// <returns>ushort read from the port</returns>
		public ushort ReadPortW(ushort port)
		{
			ushort r=0;
			if (AffReadWord(__Handle, port, ref r)) return r;
			else throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Reads uint from Affhdd.sys kernel mode
		/// </summary>
		/// <param name="port">Port number</param>
		/// <returns>uint read from the port</returns>
		public uint ReadPortD(ushort port)
		{
			uint r=0;
			if (AffReadDword(__Handle, port, ref r)) return r;
			else throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Writes byte to Affhdd.sys kernel mode
		/// </summary>
		/// <param name="port">Port number</param>
		/// <param name="value">Value to write</param>
		public void WritePortB(ushort port, byte value)
		{
			if (!(AffWriteByte(__Handle, port, value)))
				throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Writes ushort to Affhdd.sys kernel mode
		/// </summary>
		/// <param name="port">Port number</param>
		/// <param name="value">Value to write</param>
		public void WritePortW(ushort port, ushort value)
		{
			if (!(AffWriteWord(__Handle, port, value)))
				throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Writes uint to Affhdd.sys kernel mode
		/// </summary>
		/// <param name="port">Port number</param>
		/// <param name="value">Value to write</param>
		public void WritePortD(ushort port, uint value)
		{
			if (!(AffWriteDword(__Handle, port, value)))
				throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}
		#endregion

		#region AFFHDD driver low-level
		
		/// <summary>
		/// Identifies HDD drive
		/// </summary>
		/// <param name="Location">Device location</param>
		/// <param name="base_port">Base channel port</param>
		/// <param name="alt_port">Alt channel port</param>
		/// <param name="ResultPassport">Passport</param>
		/// <returns>Status</returns>
		public ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location, ushort base_port, ushort alt_port, out IdSector ResultPassport)
		{
			byte b2=0, b3=0;
			// Holds the 512-byte identify sector. It is freed in finally on every path, including
			// a throw.
			IntPtr passport = Marshal.AllocHGlobal(512);
			byte Number = 0;
			// Bit 4 selects the slave, so a slave is 0x10 and a master is 0.
			if (Location == ATADeviceLocation.dlSlave) Number = 1 << 4;

			try
			{
				if (AffDetectDevice(__Handle, base_port, alt_port, Number, out b2, passport))
				{
					// Retrieve passport
					IdSector ppassport = (IdSector)Marshal.PtrToStructure(passport, typeof(IdSector));
					// PtrToStructure builds a managed copy, so ResultPassport stays valid after
					// the buffer is freed.
					ResultPassport = ppassport;

					//if device is CD/DVD-ROM
					if (b2 == 12) return ATAIdentifyStatus.idsCDROMDetected;

					//if device is HDD
					if (b2 == 0) return ATAIdentifyStatus.idsDiskDetected;

					//not detected
					return ATAIdentifyStatus.idsNotDetected;
				}
				else throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
			}
			finally
			{
				Marshal.FreeHGlobal(passport);
			}
		}

		/// <summary>
		/// Reads ATA status/alt status
		/// </summary>
		/// <param name="device_no">Device No (Master/Slave)</param>
		/// <param name="base_port">Ports of HDD controller - base port value</param>
		/// <param name="alt_port">Ports of HDD controller - alternative status port value</param>
		/// <returns>ATA STATUS register code</returns>
		public ATAStatus ReadStatus(byte device_no, ushort base_port, ushort alt_port)
		{
			byte rst, raltst;
			// The device number is moved into bit 4, so 1 becomes 0x10.
			byte tmp_device_no = (byte)(device_no << 4);
			if (AffGetStatus(__Handle, base_port, alt_port, tmp_device_no, out raltst, out rst))
				return new ATAStatus(raltst, rst);
			else throw new IDEDriverException("Device control error.", Marshal.GetLastWin32Error());
		}

		//first - packet structure
		[StructLayout(LayoutKind.Sequential, Pack=1, Size=9)]
		private struct TempRegs
		{
			private byte r0;
			private byte r1;
			private byte r2;
			private byte r3;
			private byte r4;
			private byte r5;
			private byte r6;
			private byte r7;
			private byte r_alt;

			public TempRegs(ATARegisters regs)
			{
				// The data register slot is always sent as 0, whatever Regs holds.
				r0 = 0x00;
				r1 = regs[IDERegister.ir1];
				r2 = regs[IDERegister.ir2];
				r3 = regs[IDERegister.ir3];
				r4 = regs[IDERegister.ir4];
				r5 = regs[IDERegister.ir5];
				r6 = regs[IDERegister.ir6];
				r7 = regs[IDERegister.ir7];
				r_alt = regs[IDERegister.irAlt];
			}
		}		//end of TempRegs struct

		// Flags- agregate of Polling flags and delay/sifting flag
		/// <summary>
		/// Sleep after command sent
		/// </summary>
		public const byte PCMD_FLAG_SLEEP_AFTER_SEND = 0x01; //задержка после выполнения команды

		/// <summary>
		/// Do not sleep after wait state
		/// </summary>
		public const byte PCMD_FLAG_DO_JOB = 0x02;

		/// <summary>
		/// Return status flags in data area after all transfers
		/// </summary>
		public const byte PCMD_FLAG_DATA_OFFS = 0x03; //смещение данных для флагов

		/// <summary>
		/// Processes ATA command.
		/// </summary>
		/// <param name="base_port">Channel base port</param>
		/// <param name="alt_port">Channel "alt status" port</param>
		/// <param name="Regs">Registers filled with parameter values to write and re-written from device at exit</param>
		/// <param name="Data">Transfer data buffer</param>
		/// <param name="Direction">Data transfer direction</param>
		/// <param name="RDYTimeout">RDY wait timeout</param>
		/// <param name="Flags">Command processing flags</param>
		/// <param name="TransferSize">Requested transfer size in bytes</param>
		/// <param name="TransferredBytes">Reference passed for data receive</param>
		/// <returns>Command result</returns>
		public ATAResult ProcessATACommand(ushort base_port, ushort alt_port, ATARegisters Regs,
				Common.Segment Data, DataDirection Direction, uint RDYTimeout, uint Flags, uint TransferSize,
				ref uint TransferredBytes)
		{
			int r;
			uint tb=0, data_size;
			// A null buffer becomes an empty segment. That is accepted for a TransferSize of 0,
			// while any larger size returns ataERR.
			if (Data == null)
				Data = new Common.Segment(0);

			// A buffer smaller than the requested transfer is rejected before any hardware access.
			if (Data.Size < TransferSize)
				return ATAResult.ataERR;
			data_size=TransferSize;

			// Copy registers structure
			IntPtr regs = Marshal.AllocHGlobal(9);
			
			try
			{
				Marshal.StructureToPtr(new TempRegs(Regs), regs, true);

				r = AffProcessATACommand(__Handle, base_port, alt_port, regs, Regs.RegMask, (uint)Direction, RDYTimeout, Flags,
						data_size, Data.Data, out tb);

				TransferredBytes = tb;
				// All nine bytes are copied back, including the r0 slot.
				Marshal.Copy(regs, Regs.Regs, 0, 9); // the registers as the device left them
				return (ATAResult)r;
			}
			finally
			{
				Marshal.FreeHGlobal(regs);
			}
		}
		#endregion

		#region HDD I/O (through ATA ERROR)
		/// <summary>
		/// Verify sectors using lba-28
		/// </summary>
		public ATAResult VerifySectorsLBA28(ushort base_port, ushort alt_port, byte device_no, uint timeout_ms,
								uint lba, int sectors_count, uint flags)
		{			
			return (ATAResult)AffVerifySectorsLBA28(__Handle, base_port, alt_port, device_no, timeout_ms, lba, 
									sectors_count, flags);
		}

		/// <summary>
		/// Verify sectors using lba-48
		/// </summary>
		public ATAResult VerifySectorsLBA48(ushort base_port, ushort alt_port, byte device_no, uint timeout_ms,
								long lba, int sectors_count, uint flags)
		{
			return (ATAResult)AffVerifySectorsLBA48(__Handle, base_port, alt_port, device_no, timeout_ms, lba, 
									sectors_count, flags);
		}
		#endregion

		/// <summary>
		/// Runs only when the instance is finalized, at no fixed time. It also stops and uninstalls
		/// the service held in the static AffDriver.
		/// </summary>
		~IDEDriver()
		{
			CloseDevice(__Handle);
			if (AffDriver!=null)
			{
				AffDriver.Stop();
				AffDriver.Uninstall();
			}
		}

		/// <summary>
		/// The single shared instance, which stays null until InitDriver runs.
		/// </summary>
		public static IDEDriver Driver;

		/// <summary>
		/// Private, so instances come only from InitDriver.
		/// </summary>
		private IDEDriver()
		{}

		public static void InitDriver()
		{
			// This does not open the device, so Open must still be called before IsOpened becomes
			// true.
			Driver = new IDEDriver();
			AffDriver = new OSServices.Service(DRIVER_FILENAME, "AffHdd");
		}

		private bool isOpened = false;

		public bool IsOpened
		{
			get
			{
				return isOpened;
			}
		}

		/// <summary>
		/// SetLastError is required so that Marshal.GetLastWin32Error reports the failure after a
		/// false return.
		/// </summary>
		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern IntPtr OpenDeviceA([MarshalAs(UnmanagedType.LPStr)]string Name);
	
		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool CloseDevice(IntPtr H);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffReadByte(IntPtr H, ushort port, ref byte value);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffReadWord(IntPtr H, ushort port, ref ushort value);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffReadDword(IntPtr H, ushort port, ref uint value);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffWriteByte(IntPtr H, ushort port, byte value);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffWriteWord(IntPtr H, ushort port, ushort value);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffWriteDword(IntPtr H, ushort port, uint value);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffCheckDriverVer(IntPtr H);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffGetStatus(IntPtr H, ushort base_port,
											ushort alt_port, byte dev_code, out byte alt_status, out byte status_port1);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool AffDetectDevice(IntPtr H, ushort base_port, ushort alt_port, byte DeviceNo,
											out byte DetectStatus, IntPtr Passport);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern int AffProcessATACommand(IntPtr H, ushort base_port, ushort alt_port, IntPtr registers,
											ushort regs_mask, uint direction, uint timeout_ms, uint flags, uint transfer_size,
											IntPtr data, out uint transferred_bytes);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern int AffVerifySectorsLBA28(IntPtr H, ushort base_port, ushort alt_port, byte device_no, uint timeout_ms,
											uint lba, int sectors_count, uint flags);

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern int AffVerifySectorsLBA48(IntPtr H, ushort base_port, ushort alt_port, byte device_no, uint timeout_ms,
											long lba, int sectors_count, uint flags);


		#region adds
		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern void AffAbortCurrentOperation();

		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern void AffCancelAbortCurrentOperation();

		/// <summary>
		/// Aborts currenlty running command (input, verify, transfer)
		/// </summary>
		public void AbortCurrentOperation()
		{
			// Takes no handle, so it is not tied to this instance's open device.
			AffAbortCurrentOperation();
		}

		/// <summary>
		/// Cancels aborting of all executing commands and
		/// allows performing D/S operations after AbortCurrentOperation
		/// </summary>
		public void CancelAbortCurrentOperation()
		{
			AffCancelAbortCurrentOperation();
		}


		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern void AffGetStatusForMonitor(IntPtr H, ushort base_port, ushort alt_port, out byte status, out byte error);						

		public ATAStatus GetStatusForIDEMonitor(ushort base_port, ushort alt_port)
		{
			byte st, er;
			// This import returns nothing, so no failure is reported here.
			AffGetStatusForMonitor(__Handle, base_port, alt_port, out st, out er);
			return new ATAStatus(st, er);
		}
		#endregion
		
	}
}
