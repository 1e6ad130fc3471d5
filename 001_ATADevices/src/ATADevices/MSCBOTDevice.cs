/*
 * Drives a USB mass-storage interface over the Bulk-Only Transport. The constructor finds the
 * interface's single bulk-in and single bulk-out endpoint, opens their pipes by list position, and
 * reads the device revision. BotCommand is the main path: it wraps a command block in a 31-byte
 * packet tagged from a running counter, sends it on the out pipe, and moves data in or out. It
 * then reads and checks the 13-byte status reply, resetting the device and retrying once when the
 * exchange throws an MSCBOTDeviceException. Each command runs under a lock on the packet buffer,
 * and RunDelegateInSync takes the same lock so callers can serialize their own work with commands.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using Logger;
using OSServices;
using DWORD=System.UInt32;
using System.Threading;
using System.Diagnostics.Contracts;

namespace ATADevices
{
	//--------------------------------------------------------------------------
	public class MSCBOTDevice : IDisposable
	{
		// Extended Memory access:
		public const Byte	VRQ_XMEM			= 0xA0;	

		// Internal MSC-Bridge r/w operations
		public const Byte	VRQ_LUNINFO			= 0xc0;
		/// <summary>
		/// These vendor request codes go in the bRequest field of vendor-type control transfers;
		/// VRQ_XMEM and VRQ_RESCAN are used here, and VRQ_LUNINFO and VRQ_RSTCOMPL are used by
		/// MSCBridge.
		/// </summary>
		public const Byte   VRQ_STAMP			= 0xc1;
		public const Byte	VRQ_BSYTMOUT		= 0xc2;
		public const Byte	VRQ_RSTCOMPL		= 0xc3;
		
		public const Byte	VRQ_RESCAN			= 0xD0;
		public const Byte	VRQ_DATAMEM			= 0xD1;
		public const Byte	VRQ_STACKPTR		= 0xD2;
		public const Byte	VRQ_STACK			= 0xD3;

		/// <summary>
		/// With Pack=1 this marshals to 31 bytes (4+4+4+1+1+1+16), which is exactly the 15+16 bytes
		/// DoBotCommand writes to the out pipe.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)]
		internal struct BOT_PACKET
		{
			public UInt32 Signature;
			public UInt32 Tag;
			public UInt32 DataLen;
			public Byte Flags;
			public Byte Lun;
			public Byte CBWLen;
			/// <summary>
			/// Marshalling needs exactly 16 elements here, so DoBotCommand always allocates a
			/// 16-byte array and copies the shorter command into its start.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
			public Byte[] CBW;

			/// <summary>
			/// The 16 command bytes are left out of the text; only the header fields appear, in
			/// hex.
			/// </summary>
			public override string ToString()
			{
				Contract.Ensures(Contract.Result<string>() != null);
				string res = string.Format("Signature: {0:X}, Tag: {1:X}, DataLen: {2:X}, Flags: {3:X}, Lun: {4:X}, CBWLen: {5:X}",
				                           Signature, Tag, DataLen, Flags, Lun, CBWLen);
				return res;
			}
		}// BOT_PACKET

		/// <summary>
		/// Marshals to 13 bytes (4+4+4+1), the size of __CSWBuffer and of the tail DoBotCommand
		/// inspects for a status reply appended to incoming data.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)]
		internal struct BOT_RESPONSE
		{
			public UInt32 Signature;
			public UInt32 Tag;
			public UInt32 DataResidue;
			public Byte CSWStatus;
		}// BOT_RESPONSE

		public class MSCBOTDeviceException : Exception
		{
			public MSCBOTDeviceException(string Message) : base(Message) {}
		}// MSCBOTDeviceException

		/// <summary>
		/// When a data or status transfer returns one of these two codes, DoBotCommand resets the
		/// device and returns bcAborted or bcTimeout instead of throwing.
		/// </summary>
		internal const int ERROR_OPERATION_ABORTED = 995;
		internal const int ERROR_TIMEOUT = 1460;

		internal static DWORD GENERIC_READ=0x80000000;
		internal static DWORD GENERIC_WRITE=0x40000000;
		
		internal static uint BOT_Signature=0x43425355;	//"USBC"

		// instance fields
		public event AfterMSCResetDelegate AfterMSCReset;
		public event EventHandler EPStalled;
		/// <summary>
		/// Holds the marshalled command packet, and its object is also the lock that serializes
		/// DoBotCommand and RunDelegateInSync.
		/// </summary>
		Segment __PktBuffer = new Segment(64);		
		/// <summary>
		/// Receives one 13-byte status reply per command.
		/// </summary>
		Segment __CSWBuffer = new Segment(13);
		/// <summary>
		/// Scratch space for the MaxLUN request, which reads only its first byte.
		/// </summary>
		Segment __TmpControlBuffer = new Segment(128);
		
		string __InputDevice;
		string __OutputDevice;
		IntPtr  __HIn;		
		IntPtr  __HOut;
		USBDevice __Parent;
		/// <summary>
		/// Source of each packet's Tag; it starts at 1 and is incremented inside the lock, so each
		/// command gets a new tag to match against its reply.
		/// </summary>
		uint __PacketCounter;
		byte __InterfaceNumber;
		/// <summary>
		/// The index is the endpoint's position in the interface's endpoint list and forms the pipe
		/// name; the address is what endpoint status requests use.
		/// </summary>
		uint __InputEPIndex;
		uint __OutputEPIndex;
		byte __InputEPAddress;
		byte __OutputEPAddress;
		ISCSI __AsSCSI;
		/// <summary>
		/// Manual-reset events stay signalled once set, so DoBotCommand calls Reset on them before
		/// every transfer.
		/// </summary>
		System.Threading.EventWaitHandle __ReadEvent = new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.ManualReset);
		System.Threading.EventWaitHandle __WriteEvent = new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.ManualReset);
		object         lock_obj = new object();
		/// <summary>
		/// True only while DoBotCommand holds the packet lock; IsBusy reads it without locking.
		/// </summary>
		bool __IsBusy;
		ushort __Revision;

		//----------------------------------------------------------------------
		public MSCBOTDevice(USBDevice Parent, byte InterfaceNumber)
		{
			// store properties
			this.__Parent = Parent;
			this.__InterfaceNumber = InterfaceNumber;
			// Tag numbering begins at 1 for every new device object.
			this.__PacketCounter = 1;
			
			// check interface number
			if(InterfaceNumber >= Parent.DeviceInformation.InterfaceInfos.Count)
				throw new Exception("Found BUG: invalid MSCBOTDevice interface number");

			// locate endpoints
			bool InputEPFound = false, OutputEPFound = false;
			// The counter advances for every endpoint of the interface, not only bulk ones, so it
			// records list position; the second loop restarts it at zero for the same reason.
			UInt32 EndpointIndex = 0;
			this.__InputEPIndex = 0;
			this.__OutputEPIndex = 0;
			// check for interface
			if (!Parent.DeviceInformation.EndpointInfos.ContainsKey(InterfaceNumber))
				throw new MSCBOTDeviceException("No endpoints found for MSCBOT interface " + InterfaceNumber);
			// locate input ep
			foreach (USB_ENDPOINT_DESCRIPTOR i in Parent.DeviceInformation.EndpointInfos[InterfaceNumber])
			{
				if (USBDevice.IsBulkEndpoint(i) && USBDevice.IsInputEndpoint(i))
				{
					if (InputEPFound)
						throw new MSCBOTDeviceException("More than one input bulk endpoints in device (interface "+InterfaceNumber+")");
					else
					{
						InputEPFound = true;
						this.__InputEPIndex = EndpointIndex;
						this.__InputEPAddress = i.bEndpointAddress;
					}
				}
				EndpointIndex++;
			}
			// locate output ep
			EndpointIndex = 0;
			foreach (USB_ENDPOINT_DESCRIPTOR i in Parent.DeviceInformation.EndpointInfos[InterfaceNumber])
			{
				if (USBDevice.IsBulkEndpoint(i) && USBDevice.IsOutputEndpoint(i))
				{
					if ( OutputEPFound ) 
						throw new MSCBOTDeviceException("More than one output bulk endpoints in device (interface "+InterfaceNumber+")");
					else
					{
						OutputEPFound = true;
						this.__OutputEPIndex = EndpointIndex;
						this.__OutputEPAddress = i.bEndpointAddress;
					}
				}
				EndpointIndex ++;
			}
			// check if both ep have been found
			if (!InputEPFound)
				throw new MSCBOTDeviceException("No input bulk endpoint for device (interface "+InterfaceNumber+")");
			if (!OutputEPFound)
				throw new MSCBOTDeviceException("No output bulk endpoint for device (interface "+InterfaceNumber+")");
			
			// build pipe names
			this.__InputDevice = Parent.DeviceName + @"\PIPE" + this.__InputEPIndex;
			// Example: endpoints listed as [interrupt-in, bulk-in, bulk-out] give an input pipe
			// name ending in PIPE1 and an output pipe name ending in PIPE2.
			this.__OutputDevice = Parent.DeviceName + @"\PIPE" + this.__OutputEPIndex;

			// open pipes
			this.__HIn = USB.OpenUSBDeviceA(__InputDevice, GENERIC_READ);
			this.__HOut = USB.OpenUSBDeviceA(__OutputDevice, GENERIC_WRITE);
			// A handle value of -1 means the open failed; __CloseHandles uses the same value to
			// mark handles already closed.
			if (__HIn.ToInt32() == -1) throw new MSCBOTDeviceException("Cannot open pipe: " + __InputDevice);
			if (__HOut.ToInt32() == -1) throw new MSCBOTDeviceException("Cannot open pipe: " + __OutputDevice);
			
			// optionally build as SCSI device
			if (SupportsSCSI)
				__AsSCSI = new SCSIMSCBOTBrige(this);
			
			// assign instance variables		
			GetDeviceRevision();
		}// MSCBOTDevice::MSCBOTDevice
		
		protected IntPtr HIn  { get { return __HIn;  } }
		protected IntPtr HOut { get { return __HOut; } }

		//----------------------------------------------------------------------
		public void RequestReinitAfterMassStorageReset()
		{
			DWORD BytesTransferred;
			// Sends the vendor request VRQ_RESCAN with the interface number as wIndex and no data
			// stage, then resets both pipes; unlike MassStorageReset, it does not run the
			// OnMassStorageReset hook.
			if ( !USB.USBControlWrite(
				__HOut, 
				USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.VENDOR | USBCONTROL_DIRECTION.OUT, 
				VRQ_RESCAN, 
				0, 
				__InterfaceNumber, 
				0, 
				IntPtr.Zero,
				out BytesTransferred) )
				throw new MSCBOTDeviceException("MassStorageReset error: " + Marshal.GetLastWin32Error());
			ResetInPipe();
			ResetOutPipe();
		}
		//----------------------------------------------------------------------
		public bool SupportsSCSI
		{
			get
			{
				// 0x50: Bulk-Only Transport protocol
				return __Parent.DeviceInformation.InterfaceInfos[__InterfaceNumber].bInterfaceProtocol == 0x50;
			}
		}//SupportsSCSI
		//----------------------------------------------------------------------	
		internal ISCSI SCSI
		{
			get { return __AsSCSI; }
		}//MSCBOTDevice::SCSI
		//----------------------------------------------------------------------	
		public void MassStorageReset(ATAChannel channel, object param)
		{
			// Sends class request 0xFF to the interface, then resets both pipes, then runs the
			// hook; if the control write fails, it throws before either pipe is reset.
			DWORD BytesTransferred;
			// Perform class-defined reset
			if (!USB.USBControlWrite( __HOut, USBCONTROL_RECIPIENT.INTERFACE | USBCONTROL_TYPE.CLASS | USBCONTROL_DIRECTION.OUT, 0xFF, 0, __InterfaceNumber, 0, IntPtr.Zero, out BytesTransferred) )
				throw new MSCBOTDeviceException("MassStorageReset error: " + Marshal.GetLastWin32Error());

			// Reset pipes
			ResetInPipe();
			ResetOutPipe();
			// The base hook does nothing, while MSCBridge waits here until the bridge reports that
			// its reset is complete.
			OnMassStorageReset(channel, param);
		}
		//----------------------------------------------------------------------	
		protected virtual void OnMassStorageReset(ATAChannel channel, object param)
		{
		}
		//----------------------------------------------------------------------	
		protected void DoOnMassStorageReset( ATAChannel channel, object param )
		{
			// Only subclasses call this, so AfterMSCReset fires only when an override such as
			// MSCBridge's decides the reset has finished.
			if (AfterMSCReset != null)
				AfterMSCReset(this,channel,param);
		}
		//---------------------------------------------------------------------- 
		const int MAX_READRAM_BLOCK = 2048;

		/// <summary>
		/// Reads device memory in control transfers of at most 2048 bytes each, after zeroing
		/// Firmware, which must hold at least Size bytes; TransferredBytes adds up the count each
		/// transfer reports.
		/// </summary>
		public void ReadRAM(Segment Firmware, int Addr, int Size, out uint TransferredBytes)
		{
			int BlockNr=0;
			int BytesToRW=MAX_READRAM_BLOCK;
			DWORD BytesTransferred = 0;

			Firmware.FillZero();
			TransferredBytes=0;
			
			// Example: Size 5000 gives three blocks at offsets 0, 2048 and 4096, and the last
			// reads 5000 - 4096 = 904 bytes; a Size of 0 or less runs no transfer.
			while (BlockNr*MAX_READRAM_BLOCK < Size)
			{	
				BytesTransferred=0;
				int Offset=BlockNr*MAX_READRAM_BLOCK;
				if (Offset+MAX_READRAM_BLOCK > Size)
					BytesToRW= Size - Offset;
				
				// The block's buffer is built from Firmware at the same offset the device address
				// advances by, so data lands where it belongs.
				Segment tmpBuff=new Segment(Firmware,(uint)(BlockNr*MAX_READRAM_BLOCK));
				
				// wValue carries the device address Offset+Addr cast to 16 bits, and wLength
				// carries the block size.
				if ( !USB.USBControlRead(__HIn, USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.VENDOR | USBCONTROL_DIRECTION.IN, VRQ_XMEM,(ushort)(Offset+Addr),0,(ushort)BytesToRW,tmpBuff.Data,out BytesTransferred) )
					throw new MSCBOTDeviceException("MassStorageReset error: " + Marshal.GetLastWin32Error());
				
				TransferredBytes+=BytesTransferred;
				BlockNr++;
			}
		
		}//MSCBOTDevice::ReadRAM

		//---------------------------------------------------------------------- 
		public void WriteRAM(Segment Firmware, int Addr, int Size, out uint TransferredBytes)
		{
			// Uses the same block loop as ReadRAM, sending Firmware's bytes with VRQ_XMEM;
			// Firmware is not cleared first.
			int BlockNr=0;
			int BytesToRW=MAX_READRAM_BLOCK;
			DWORD BytesTransferred = 0;
			
			TransferredBytes=0;
			
			while (BlockNr*MAX_READRAM_BLOCK < Size)
			{	
				BytesTransferred=0;
				int Offset=BlockNr*MAX_READRAM_BLOCK;
				if (Offset+MAX_READRAM_BLOCK > Size)
					BytesToRW= Size - Offset;
				
				Segment tmpBuff=new Segment(Firmware,(uint)(BlockNr*MAX_READRAM_BLOCK));
				
				if ( !USB.USBControlWrite(__HIn, USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.VENDOR | USBCONTROL_DIRECTION.OUT, VRQ_XMEM,(ushort)(Offset+Addr),0,(ushort)BytesToRW,tmpBuff.Data, out BytesTransferred) )
					throw new MSCBOTDeviceException("MassStorageReset error: " + Marshal.GetLastWin32Error());
				
				TransferredBytes+=BytesTransferred;
				BlockNr++;
			}
			
		}//MSCBOTDevice::WriteRAM
				
		//---------------------------------------------------------------------- 
		public void SetResetBit(bool resetOn)
		{
			// Builds a one-byte buffer holding 1 or 0 and writes it to device address 0xE600
			// through WriteRAM.
			Segment RstOn=new Segment(1);
			
			if (resetOn)
				Marshal.WriteByte(RstOn.Data, 0x01);
			else
				Marshal.WriteByte(RstOn.Data, 0x00);

			uint Dummy;
			
			WriteRAM(RstOn,0xE600,1,out Dummy);

		}//MSCBOTDevice::SetResetBit

		//----------------------------------------------------------------------
		public byte MaxLUN
		{
			get
			{
				// Issues class request 0xFE to the interface, which the error text names as Get
				// Max LUN, and returns the single byte the device sends back.
				DWORD BytesTransferred;
				if ( !USB.USBControlRead(
						__HOut, 
						USBCONTROL_RECIPIENT.INTERFACE | USBCONTROL_TYPE.CLASS | USBCONTROL_DIRECTION.IN, 
						0xFE, 
						0, 
						__InterfaceNumber, 
						1, 
						__TmpControlBuffer.Data, 
						out BytesTransferred) )
					throw new MSCBOTDeviceException("MassStorageGetMaxLUN error: " + Marshal.GetLastWin32Error());
				return Marshal.ReadByte(__TmpControlBuffer.Data, 0);
			}
		}
		//----------------------------------------------------------------------
		internal ushort GetEndpointStatus(IntPtr H, byte Endpoint)
		{
			// Returns the status word the device reports for the endpoint address, and throws with
			// the Win32 error code when the request fails.
			ushort Ret=0;
			if (USB.USBGetEndpointStatus(H, Endpoint, ref Ret))
				return Ret;
			else
				throw new MSCBOTDeviceException("Device GET_ENDPOINT_STATUS error: " + Marshal.GetLastWin32Error());
		}
		//----------------------------------------------------------------------
		public ushort InputEndpointStatus
		{
			get
			{
				return GetEndpointStatus(this.__HIn, __InputEPAddress);
			}
		}
		public bool IsInputEndpointHalted
		{
			// Bit 0 of an endpoint's status word is its halt flag in USB, so these properties each
			// cost one status request.
			get { return (InputEndpointStatus & 0x01)==0x01; }
		}
		public bool IsOutputEndpointHalted
		{
			get { return (OutputEndpointStatus & 0x01)==0x01; }
		}
		//----------------------------------------------------------------------
		public ushort OutputEndpointStatus
		{
			get
			{
				return GetEndpointStatus(this.__HOut, __OutputEPAddress);
			}
		}

		//----------------------------------------------------------------------
		//Emulated Transport, BOT protocol.
		public virtual BotCommandResult BotCommand(ATAChannel channel, byte[] CBW, byte Flags, byte lun, uint TransferSize, uint commandTimeout, uint dataTimeout, Segment Seg, ref uint TransferredBytes)
		{
			// Passes a null param, which reaches the reset hook and the AfterMSCReset event
			// unchanged.
			return BotCommand(channel, CBW, Flags, lun, TransferSize, commandTimeout, dataTimeout, Seg, ref TransferredBytes, null);
		}
		
		/// <summary>
		/// Tries the command once; on an MSCBOTDeviceException it resets the device and tries
		/// again, and if the second try throws anything, it resets once more and rethrows.
		/// </summary>
		public virtual BotCommandResult BotCommand(ATAChannel channel, byte[] CBW, byte Flags, byte lun, uint TransferSize, uint commandTimeout, uint dataTimeout, Segment Seg, ref uint TransferredBytes, object param)
		{
			try
			{
				return DoBotCommand(channel, CBW, Flags, lun, TransferSize, commandTimeout, dataTimeout, Seg, ref TransferredBytes, param);
			}
			catch (MSCBOTDeviceException)
			{
				// The reset clears both pipes and waits for the subclass hook, so the retry starts
				// from a reset device; any exception the reset throws escapes instead of the
				// original one.
				MassStorageReset(channel, param);
				try
				{
					return DoBotCommand(channel, CBW, Flags, lun, TransferSize, commandTimeout, dataTimeout, Seg, ref TransferredBytes, param);
				}
				catch
				{
					MassStorageReset(channel, param);
					throw;
				}
			}
		}

		/// <summary>
		/// Runs one full BOT exchange: the command packet, an optional data phase whose direction
		/// comes from the IN flag, then the status reply. Hard protocol errors throw, while
		/// status-level failures and short transfers return bcError.
		/// </summary>
		BotCommandResult DoBotCommand(ATAChannel channel, byte[] CBW, byte Flags, byte lun, uint TransferSize, uint commandTimeout, uint dataTimeout, Segment Seg, ref uint TransferredBytes, object param)
		{
			// Precondition: a nonzero TransferSize needs a Seg of at least that many bytes, and
			// the command block may not exceed 16 bytes.
			if ((Seg == null && TransferSize != 0) || (Seg != null && TransferSize > Seg.Size) )
				throw new Exception("Found BUG: buffer too small to transfer "+TransferSize+" bytes");
			if (CBW.Length > 16)
				throw new Exception("Found BUG: Invalid CBW size: " + CBW.Length.ToString());

			IntPtr pData = IntPtr.Zero;
			if (Seg != null)
				pData = Seg.Data;

			// prepare processing
			BOT_PACKET Packet;
			DWORD AuxDWord = 0;
			Packet.CBWLen = (byte)CBW.Length;
			Packet.DataLen = TransferSize;
			Packet.Signature = BOT_Signature;
			Packet.Lun = lun;
			Packet.Flags = Flags;
			bool TransferIn = ((Flags & (byte)CBWFLAGS.IN) == (byte)CBWFLAGS.IN);
			Packet.CBW = new byte[16]; // the wrapper always holds 16 command block bytes
			Array.Copy(CBW, Packet.CBW, CBW.Length);

			Segment IOSeg;

			// IOSeg and __PktBuffer are the same object, so this lock is the one RunDelegateInSync
			// takes.
			lock(IOSeg = __PktBuffer)
			{
				__IsBusy = true;
				try
				{
					// send BOTCommand
					Packet.Tag = __PacketCounter;
					// The tag is taken and the counter advanced inside the lock, so two threads
					// cannot send the same tag.
					__PacketCounter ++;
					
					// marshal data onto pktBuffer
					Marshal.StructureToPtr(Packet,__PktBuffer.Data,false);

					// perform the IO
					__WriteEvent.Reset();

					// Always writes 31 bytes (15 header bytes plus the 16-byte command array),
					// whatever the real command length in CBWLen.
					DWORD Result = USB.USBWrite(this.__HOut, __WriteEvent.SafeWaitHandle, commandTimeout, __PktBuffer.Data,(uint)(15+Packet.CBW.Length),ref AuxDWord);

					// Any nonzero result is thrown as an MSCBOTDeviceException, which BotCommand
					// catches to reset and retry.
					if (Result != 0)
					{
						ThrowMSCBOTException(Result, "Error writing to USB");
					}
					
					if (TransferIn)
					{
						__ReadEvent.Reset();
						// Reads up to TransferSize bytes into Seg; when TransferSize is 0 and Seg
						// is null, pData is IntPtr.Zero.
						Result = USB.USBRead(this.__HIn, __ReadEvent.SafeWaitHandle, dataTimeout, pData, TransferSize,ref TransferredBytes);

						if (Result == ERROR_OPERATION_ABORTED || Result == ERROR_TIMEOUT)
						{
							Console.WriteLine("Operation aborted or Error timeout during USBRead");
							MassStorageReset(channel, param);
							if (Result == ERROR_OPERATION_ABORTED)
								return BotCommandResult.bcAborted;
							else
								return BotCommandResult.bcTimeout;
						}
						
						// For other read errors, the in pipe is reset and processing goes on to
						// the status read, so the outcome comes from the status checks below.
						if (Result != 0)
						{
							ResetInPipe();
							Console.WriteLine("Resetting In Pipe. {0}",Result);
						}
					}
					else
					{
						__WriteEvent.Reset();
						// A zero-length outgoing command skips the data phase and goes straight to
						// the status reply.
						if (TransferSize > 0)
						{
							Result = USB.USBWrite(this.__HOut, __WriteEvent.SafeWaitHandle, dataTimeout, pData, TransferSize, ref TransferredBytes);

							if (Result == ERROR_OPERATION_ABORTED || Result == ERROR_TIMEOUT)
							{
								Console.WriteLine("Operation aborted or Error timeout during USBWrite");
								MassStorageReset(channel, param);
								if (Result == ERROR_OPERATION_ABORTED)
									return BotCommandResult.bcAborted;
								else
									return BotCommandResult.bcTimeout;
							}
							
							if (Result != 0)
							{
								ResetOutPipe();
								Console.WriteLine("Resetting Out Pipe. {0}",Result);
							}
						}
					}
				
					//check for piggyback attached CSW to data:
					if (TransferIn && TransferredBytes >= 13 && TransferredBytes != TransferSize)
					{
						BOT_RESPONSE Rsp;
						// A short read may end with the status reply. Example: 77 of 512 bytes
						// arrive, so the last 13 bytes (offsets 64 to 76) are parsed, and if the
						// signature and tag match, they are removed from the count.
						Rsp = (BOT_RESPONSE)Marshal.PtrToStructure(IntPtr.Add(pData, (int)TransferredBytes - 13),typeof(BOT_RESPONSE));
						
						if (Rsp.Signature == 0x53425355 && Rsp.Tag==Packet.Tag)
						{
							// Example continued: TransferredBytes drops from 77 to 64, which
							// differs from 512, so bcError is returned without a separate status
							// read.
							TransferredBytes-=13;
							
							if (Rsp.CSWStatus==2)
							{
								Console.WriteLine("CSW.CCSStatus == 2 (Phase error). Sending MassStorage Reset.");
								ThrowMSCBOTException(0, "Phase error");
							}


							if (TransferSize != TransferredBytes)
								return BotCommandResult.bcError;
							else
								return BotCommandResult.bcOk;
						}// if (Rsp.Signature == 0x53425355 && Rsp.Tag=Packet.Tag)
					}// if (TransferIn && TransferedBytes >= 13 && TransferedBytes != TransferSize)						

					// Records that the first status read failed and the in pipe was reset; such a
					// command returns bcError even if the status reply then passes every check.
					bool pipeSynch = false;

					// Wait for Acknoweldge
					__ReadEvent.Reset();
					// AuxDWord is reused here only as a byte count; the parsing below does not
					// check it.
					Result = USB.USBRead(this.__HIn, this.__ReadEvent.SafeWaitHandle, dataTimeout, __CSWBuffer.Data, __CSWBuffer.Size, ref AuxDWord);

					if (Result == ERROR_OPERATION_ABORTED || Result == ERROR_TIMEOUT)
					{
						Console.WriteLine("Operation aborted or Error timeout during USBRead");
						MassStorageReset(channel, param);
						if (Result == ERROR_OPERATION_ABORTED)
							return BotCommandResult.bcAborted;
						else
							return BotCommandResult.bcTimeout;
					}

					
					if (Result != 0)
					{
						pipeSynch = true;
						ResetInPipe();
						// After the in-pipe reset, the status read is tried exactly once more, and
						// a second failure throws.
						Result=USB.USBRead(this.__HIn, this.__ReadEvent.SafeWaitHandle, dataTimeout, __CSWBuffer.Data, __CSWBuffer.Size, ref AuxDWord);
						if (Result!=0)
						{
							Console.WriteLine("MessStorage Reset. Error Code: {0}",Result);
							ThrowMSCBOTException(Result, "Error reading CSW");
						}
					}

					BOT_RESPONSE Rsp2 = (BOT_RESPONSE)Marshal.PtrToStructure(__CSWBuffer.Data,typeof(BOT_RESPONSE));

					// Checks run in order: signature, then tag, then status 2 (phase error), all
					// of which throw; then status 1, a pipe resync, or a short data count, each of
					// which returns bcError.
					if (Rsp2.Signature!=0x53425355)
					{
						Console.WriteLine("Wrong Signature. MessStorage Reset.");
						ThrowMSCBOTException(0, "Wrong packet signature");
					}
					if (Rsp2.Tag != Packet.Tag )
					{
						ThrowMSCBOTException(0, "Packet tags mismatch. Expected: " + Packet.Tag + "Received: " + Packet.ToString());
					}

					if (Rsp2.CSWStatus == 2)
					{
						Console.WriteLine("CSW.CCSStatus == 2 (Phase error). Sending MassStorage Reset.");
						ThrowMSCBOTException(0, "Phase error");
					}

					// Status 1 means the device ran the command but it failed; this is returned,
					// not thrown, so BotCommand does not reset.
					if (Rsp2.CSWStatus == 1)
						return BotCommandResult.bcError;

					if (pipeSynch)
						return BotCommandResult.bcError;

					if (TransferSize != TransferredBytes)
						return BotCommandResult.bcError;
					return BotCommandResult.bcOk;
				}
				finally
				{
					// Clears the flag on every exit, including the early returns and thrown
					// exceptions above.
					__IsBusy = false;
				}
			};//lock()
		}//MSCBOTDevice::BotCommand

		/// <summary>
		/// Always throws; before that, it tries to read both endpoint status words, putting Unknown
		/// in the message for any read that fails.
		/// </summary>
		private void ThrowMSCBOTException(uint errorCode, string message)
		{
			string iep = "Unknown", oep = "Unknown";
			try
			{
				ushort eps = InputEndpointStatus;
				iep = eps.ToString();
			}
			catch{}
			try
			{
				ushort eps = OutputEndpointStatus;
				oep = eps.ToString();
			}
			catch{}
			throw new MSCBOTDeviceException(message + " " + errorCode + " IEP: " + iep + " OEP: " + oep);
		}

		//----------------------------------------------------------------------
		void CheckEndpointStatuses()
		{
			// Resets each pipe whose endpoint reports the halt bit.
			if ((InputEndpointStatus & 0x0001)==0x0001)
				ResetInPipe();
			if ((OutputEndpointStatus & 0x0001)==0x0001)
				ResetOutPipe();
		}
		//----------------------------------------------------------------------
		public void ResetInPipe()
		{
			// Both pipe resets throw with the Win32 error code when the driver call fails.
			if ( !USB.USBResetPipe(__HIn) )
				throw new MSCBOTDeviceException("Device pipe reset error: " + Marshal.GetLastWin32Error());
		}//MSCBOTDevice::ResetInPipe
		//----------------------------------------------------------------------
		public void ResetOutPipe()
		{
			if (!USB.USBResetPipe(__HOut))
				throw new MSCBOTDeviceException("Device pipe reset error: " + Marshal.GetLastWin32Error());
		}//MSCBOTDevice::ResetOutPipe
		//----------------------------------------------------------------------
		public bool GetDeviceRevision()
		{
			USB_DEVICE_DESCRIPTOR DevDesc;
			DevDesc = new USB_DEVICE_DESCRIPTOR();
			Segment DevDescBff=new Segment(Marshal.SizeOf(DevDesc));
			
			DWORD BytesTransferred;
			// wValue puts the descriptor type DEVICE in the high byte and index 0 in the low byte,
			// as a standard GET_DESCRIPTOR expects.
			if (USB.USBControlRead(__HIn, USBCONTROL_RECIPIENT.DEVICE | USBCONTROL_TYPE.STANDARD | USBCONTROL_DIRECTION.IN, (byte)USBCONTROL_REQUEST.GET_DESCRIPTOR, ((byte)USBCONTROL_DESCRIPTOR.DEVICE << 8) + 0, 0, (ushort)DevDescBff.Size, DevDescBff.Data, out BytesTransferred))
			{
				DevDesc = (USB_DEVICE_DESCRIPTOR)Marshal.PtrToStructure(DevDescBff.Data,typeof(USB_DEVICE_DESCRIPTOR));
				// bcdDevice is the device release number from the standard device descriptor.
				__Revision = DevDesc.bcdDevice;
				return true;
			}
			// When the request fails, __Revision keeps its earlier value, which is 0 on first
			// construction.
			return false;
		}//MSCBOTDevice::GetDeviceRevision
		
		//----------------------------------------------------------------------
		void __CloseHandles()
		{
			// Each handle is closed only if it is not -1, and then set to -1, so a later call from
			// Dispose or the finalizer skips it.
			if (__HIn.ToInt32() != -1)
			{
				USB.CloseDevice( __HIn );
				__HIn = new IntPtr(-1);
			}
			if (__HOut.ToInt32() != -1)
			{
				USB.CloseDevice( __HOut );
				__HOut = new IntPtr(-1);				
			}
		}//MSCBOTDevice::__CloseHandles

		//----------------------------------------------------------------------
		public uint PacketCounter { get { return __PacketCounter; } }

		//----------------------------------------------------------------------
		public void Dispose()
		{
			__CloseHandles();
		}//MSCBOTDevice::Dispose
	
		/// <summary>
		/// The finalizer closes the handles too, in case Dispose was never called.
		/// </summary>
		~MSCBOTDevice()
		{
			// free reference to device
			__CloseHandles();
		}//MSCBOTDevice::~MSCBOTDevice

		//----------------------------------------------------------------------
		public bool IsBusy
		{
			get { return __IsBusy; }
		}

		public delegate void SyncDelegate(object param);
		
		/// <summary>
		/// Runs the delegate while holding the lock DoBotCommand uses, so the delegate never
		/// overlaps a command on this device.
		/// </summary>
		public void RunDelegateInSync(SyncDelegate sync_delegate, object param)
		{
			lock (__PktBuffer)
			{
				sync_delegate(param);
			}
		}

		/// <summary>
		/// Raises EPStalled with empty EventArgs when a handler is attached.
		/// </summary>
		private void DoEPStalled()
		{
			if (EPStalled != null)
				EPStalled(this, new EventArgs());
		}

		/// <summary>
		/// This is the bcdDevice value that GetDeviceRevision last read successfully.
		/// </summary>
		public ushort Revision
		{
			get { return __Revision; }
		}
	}// MSCBOTDevice

}// ATADevices
