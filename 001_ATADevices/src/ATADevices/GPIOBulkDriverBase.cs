/*
 * Implements a tagged command/reply protocol for a GPIO device and leaves only the raw
 * ReadFromGPIO and WriteToGPIO transfers to subclasses. Each command is a structure marshaled into
 * 16 bytes, stamped with an incremented tag and the command signature, and written out. A 16-byte
 * reply must then come back whose signature and tag match; on a mismatch FlushBuffers resets the
 * tag and sends an initialize command. Every exchange holds two static locks, __MeasureLock and
 * then __ExecuteCommandLock, so commands from all instances run one at a time. Reply status bits
 * become GPIOEvents: ReadMeasure only saves them, and the next ExecuteCommand, UploadFirmware or
 * ReadFirmware merges, clears and raises them through EventsUpdated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OSServices;
using OSServices.SetupAPI;
using System.Threading;

using Common;
using Logger;

using ATADevices.GPIO;
using ATADevices.Ethernet;

namespace ATADevices
{
	/// <summary>
	/// Implements GPIO Driver interface
	/// </summary>
	public abstract class GPIOBulkDriverBase : USBDevice, IGPIODriver
	{
		#region Abstract methods

		/// <summary>
		/// Transfer primitives supplied by the subclass. Callers expect Bytes to be set to the
		/// count moved and treat any return value above zero as a failure.
		/// </summary>
		protected abstract uint ReadFromGPIO(Segment replyBuffer, ref uint Bytes);
		protected abstract uint WriteToGPIO(Segment commandBuffer, ref uint Bytes);

		#endregion

		#region Defines and constants

		protected const int WRITE_ENDPOINT_1 = 1;
		protected const int WRITE_ENDPOINT_2 = 3;
		protected const int READ_ENDPOINT_1 = 129;
		protected const int READ_ENDPOINT_2 = 130;

		internal const string WellaLinBulkGPIO_VID = "A71A";
		internal const string WellaLinBulkGPIO_PID = "F320";
		
		#endregion
        
		#region Fields
		/// <summary>
		/// Tag of the last command sent. It is incremented before each command and reset to 1 by
		/// FlushBuffers, and a reply is accepted only if it echoes the current value.
		/// </summary>
		protected UInt16 __TagCounter = 0;
		protected uint __ReadTimeout = 300000;
		protected uint __WriteTimeout = 300000;

		// "GC" in Little Endian
		protected UInt16 DriveMateGC_SIGN = 0x4347;
		/// <summary>
		/// Signature every reply must carry; it is compared with reply.Signature before any reply
		/// data or status is used.
		/// </summary>
		protected UInt16 DriveMateGR_SIGN = 0x5247;

		
		protected DriveMateGPIOState __State;
		/// <summary>
		/// Event flags gathered by ReadMeasure and held until TakeSavedEvents passes them to the
		/// next command-style call; guarded by __ExecuteCommandLock.
		/// </summary>
		protected GPIOEvents __SavedEvents = new GPIOEvents();
		
		protected IntPtr __HIn = IntPtr.Zero;
		protected IntPtr __HInMeasure = IntPtr.Zero;
		protected IntPtr __HOut = IntPtr.Zero;
		protected IntPtr __HOutFlash = IntPtr.Zero;

		/// <summary>
		/// Reply scratch buffer shared by FlushBuffers, SendStartMeasure and SendStopMeasure, which
		/// ignore the returned data.
		/// </summary>
		protected byte[] __TmpMeasureReply = new byte[16];
		protected EventWaitHandle __ReadEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		protected EventWaitHandle __ReadMeasureEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		protected EventWaitHandle __WriteEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

		/// <summary>
		/// 16-bit count decoded from the last successful measure reply; written only by
		/// ReadMeasure.
		/// </summary>
		protected int __MissedMeasureSamples = 0;
		// Set while FlushBuffers runs its initialize command: a bad reply to it is not flushed again.
		protected bool __Flushing = false;

		protected DriveMateGPIO __WellaLinGPIO;


		#endregion
		
		/// <summary>
		/// Static, so it is shared by every driver instance. It is always taken after
		/// __MeasureLock, keeping a single lock order.
		/// </summary>
		protected static object __ExecuteCommandLock = new object();
		
		/// <summary>
		/// Outer static lock, also exposed to callers through MeasureStateLockObject.
		/// </summary>
		protected static object __MeasureLock = new object();

		#region Public properties
		/// <summary>
		/// Common read timeout for all commands
		/// </summary>
		public uint ReadTimeout
		{
			get { return __ReadTimeout; }
			set { __ReadTimeout = value; }
		}

		/// <summary>
		/// Common write timeout for all commands
		/// </summary>
		public uint WriteTimeout
		{
			get { return __WriteTimeout; }
			set { __WriteTimeout = value; }
		}
		public DriveMateGPIOState State
		{
			get { return __State; }
		}
		public DriveMateGPIO WellaLinGPIO
		{
			get { return __WellaLinGPIO; }
			set { __WellaLinGPIO = value; }
		}
		public object MeasureStateLockObject
		{
			get { return __MeasureLock; }
		}
		public int MissedMeasureSamples
		{
			get { return __MissedMeasureSamples; }
		}

		#endregion
		#region Public Methods

		/// <summary>
		/// The enumerated interface's DevicePath goes to USBDevice. The parameterless constructor
		/// passes an empty path and is the one GPIOEthernetDriver uses implicitly.
		/// </summary>
		protected GPIOBulkDriverBase(DevInterfaceInfo DI)
			: base(DI.DevicePath)
		{
		}

		protected GPIOBulkDriverBase()
			: base("")
		{
		}

		/// <summary>
		/// Logs text followed by every byte of Buf as two hex digits and a space, at Debug level;
		/// for example, bytes 0x0A and 0xFF add "0A FF ".
		/// </summary>
		protected void DumpHex( string text, Segment Buf )
		{
			string s = "";

			s += string.Format( "{0}", text );

			for (int i = 0; i < Buf.Size; i++)
				s += string.Format("{0:X2} ", Marshal.ReadByte(Buf.Data, i));

			Log.WriteLine("GPIO", LogSeverity.Debug, s);
		}

		/// <summary>
		/// First fills destination with measure data, then reads the command reply into
		/// tmpReplyBuffer in a second transfer. The ref parameters let an override replace both
		/// segments. An error from the first read is only logged; the method returns the second
		/// read's code, and bytes receives that read's count.
		/// </summary>
		protected virtual uint ReadMeasureTwice(ref Segment destination, ref Segment tmpReplyBuffer, ref uint bytes, ref uint bytesReturned)
		{
			// arg chk
			if (destination == null) throw new ArgumentNullException("destination");
			if (tmpReplyBuffer == null) throw new ArgumentNullException("tmpReplyBuffer");
		
			// do transfer
			__ReadEvent.Reset();

			uint error = ReadFromGPIO(destination, ref bytesReturned);
			if (error != 0)
				Log.WriteLine("GPIO", LogSeverity.Error, "Error receiving measure data buffer. Error code: {0}. Bytes received: {1}", error, bytes);

			bytes = 0;
			__ReadEvent.Reset();
			error = ReadFromGPIO(tmpReplyBuffer, ref bytes);

			// return back
			return error;
		}

		public void FlushBuffers(bool FlushTransmit, bool FlushReceive)
		{
			// The tag restarts at 1, and ExecuteCommand increments it before sending, so the
			// initialize command carries tag 2.
			__TagCounter = 1;

			DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();
			cmd.Command = (byte)DriveMateGPIOCommands.gcInitialize;
			// While this is set, ExecuteCommand's mismatch path returns gsFail instead of calling
			// FlushBuffers again. The finally block clears it even if the command throws.
			__Flushing = true;
			try
			{
				ExecuteCommand(ref cmd, ref __TmpMeasureReply);
			}
			finally
			{
				__Flushing = false;
			}
		}

		/// <summary>
		/// Performs the READ MEASURE command
		/// </summary>
		public uint ReadMeasure(uint ByteCount, Segment Destination, uint Timeout, ref uint BytesReturned)
		{
			// Assigned only on the success path, because every failure inside the try returns or
			// throws, so it is set once the locks are released.
			DriveMateGPIOReply reply;
			lock (__MeasureLock) // taken before the command lock, as ExecuteCommand (and the flush below) takes them
			lock (__ExecuteCommandLock)
			{
				try
				{
					// Marks the exchange as a GPIO operation on the Ethernet module when it is
					// connected; the finally block ends it on every exit, including early returns.
					if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOBeginOperation();

					Segment rplBuf = new Segment(16);
					Segment safe_buf = new Segment(16);
					DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();
					byte[] tmpbuf = new byte[16];

					#region Execute
					long counter = Timers.GetPerformanceCounter();
					// Builds and sends gcMeasure directly. Its reply is read through
					// ReadMeasureTwice, which first fills Destination with the measure data.
					__TagCounter++;
					cmd.Tag = __TagCounter;
					cmd.Command = (byte)DriveMateGPIOCommands.gcMeasure;
					cmd.Signature = DriveMateGC_SIGN;

					Marshal.StructureToPtr(cmd, safe_buf.Data, false);

					uint BytesWritten = 0;
					__WriteEvent.Reset();
					uint error = WriteToGPIO(safe_buf, ref BytesWritten);

					// A short write becomes 0xffff through the catch below.
					if (BytesWritten != safe_buf.Size) throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Data was not sent.", cmd.Command));

					BytesReturned = 0;
					// BytesWritten now holds the reply read's count, and an override may replace
					// rplBuf with a slice of Destination; both are checked against 16 below.
					error = ReadMeasureTwice(ref Destination, ref rplBuf, ref BytesWritten, ref BytesReturned);

					counter = Timers.PerformanceDifferenceMs(counter);
					if (error > 0)
						throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Error receiving response: {1}", cmd.Command, error));
					else if (BytesWritten != rplBuf.Size)
						throw new DriveMateGPIOException(String.Format("Device didn't respond. Command {0}", cmd.Command));
					#endregion

					#region Analyze reply
					reply = (DriveMateGPIOReply)Marshal.PtrToStructure(rplBuf.Data, typeof(DriveMateGPIOReply));
					// A wrong signature, or a tag left over from an earlier command, triggers a
					// flush to resynchronize before the call fails with 0xffff.
					if ((reply.Signature != DriveMateGR_SIGN) || (reply.Tag != cmd.Tag))
					{
						FlushBuffers(true, true);
						throw new DriveMateGPIOException(String.Format("Invalid device response. Rpl.Tag: {0}, Cmd.Tag:{1}", reply.Tag, cmd.Tag));
					}
					reply.VarData.CopyTo(tmpbuf, 0);
					// First two reply bytes form a big-endian count; for example, 0x01 and 0x2C
					// give 1*256 + 44 = 300.
					__MissedMeasureSamples = tmpbuf[0] * 256 + tmpbuf[1];
					#endregion
				}
				catch (DriveMateGPIOException e)
				{
					Console.WriteLine("Exception while executing GPIO command {0}", e.Message);
					return 0xffff;
				}
				finally
				{
					if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOEndOperation();
				}
			}

			lock (__ExecuteCommandLock)
			{
				// Flags are ORed, so events not yet reported survive. They are not raised here but
				// on the next ExecuteCommand, UploadFirmware or ReadFirmware.
				__SavedEvents.evt_btn |= ((GPIOEvents.EVT)(reply.Status & 0x80) == GPIOEvents.EVT.evt_btn);
				__SavedEvents.evt_sc |= ((GPIOEvents.EVT)(reply.Status & 0x40) == GPIOEvents.EVT.evt_sc);
				__SavedEvents.evt_idecon |= ((GPIOEvents.EVT)(reply.Status & 0x20) == GPIOEvents.EVT.evt_idecon);
			}

			return 0;
		}

		/// <summary>
		/// Sends gcMeasureStart with VarData0 = 1, plus VarData2 = 1 in debug mode. __State becomes
		/// Measure whatever status ExecuteCommand returns.
		/// </summary>
		public void SendStartMeasure(bool DebugMode)
		{
			DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();
			lock (__MeasureLock)
			{
				cmd.Command = (byte)DriveMateGPIOCommands.gcMeasureStart;
				cmd.VarData0 = 1;

				if (DebugMode) cmd.VarData2 = 1;

				ExecuteCommand(ref cmd, ref __TmpMeasureReply);
				__State = DriveMateGPIOState.Measure;
			}
		}

		/// <summary>
		/// Same command code with VarData0 = 0 ends measuring, and __State returns to Normal.
		/// </summary>
		public void SendStopMeasure()
		{
			DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();
			lock (__MeasureLock)
			{
				cmd.Command = (byte)DriveMateGPIOCommands.gcMeasureStart;
				cmd.VarData0 = 0;

				ExecuteCommand(ref cmd, ref __TmpMeasureReply);
				__State = DriveMateGPIOState.Normal;
			}
		}

		/// <summary>
		/// Executes GPIO command
		/// </summary>
		public DriveMateGPIOStatus ExecuteCommand(ref DriveMateGPIOCommand cmd, ref byte[] Reply)
		{
			// ExecuteCommand returns gsFail for a short write, a read error, a short reply or a
			// mismatched reply. Otherwise it raises any events and returns the low four bits of
			// reply.Status.
			DriveMateGPIOReply reply;
			lock (__MeasureLock)
			{
				lock (__ExecuteCommandLock)
				{
					try
					{
						if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOBeginOperation();

						Segment rplBuf = new Segment(16);
						Segment safe_buf = new Segment(16);

						#region Execute
						long counter = Timers.GetPerformanceCounter();
						__TagCounter++;
						cmd.Tag = __TagCounter;
						cmd.Signature = DriveMateGC_SIGN;

						// The command structure must marshal into no more than the 16 bytes of
						// safe_buf.
						Marshal.StructureToPtr(cmd, safe_buf.Data, false);

						uint BytesWritten = 0;
						__WriteEvent.Reset();
						uint error = WriteToGPIO(safe_buf, ref BytesWritten);

						if (BytesWritten != safe_buf.Size) throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Data was not sent.", cmd.Command));

						// Count reset so that only the reply read's reported count is compared
						// with 16.
						BytesWritten = 0;
						__ReadEvent.Reset();
						error = ReadFromGPIO(rplBuf, ref BytesWritten);

						counter = Timers.PerformanceDifferenceMs(counter);
						if (error > 0)
							throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Error receiving response: {1}", cmd.Command, error));
						else if (BytesWritten != rplBuf.Size)
							throw new DriveMateGPIOException(String.Format("Device didn't respond. Command {0}", cmd.Command));
						#endregion

						#region Analyze reply
						reply = (DriveMateGPIOReply)Marshal.PtrToStructure(rplBuf.Data, typeof(DriveMateGPIOReply));
						if ((reply.Signature != DriveMateGR_SIGN) || (reply.Tag != cmd.Tag))
						{
							// Both the sent command and the received reply are dumped to help
							// diagnose the mismatch.
							DumpHex("GCMD: ", safe_buf);
							DumpHex("Reply: ", rplBuf);

							Log.WriteLine("GPIO", LogSeverity.Error, "GPIO rpl.Signature != DriveMateGR_SIGN");
							Log.WriteLine("GPIO", LogSeverity.Error, "rpl.Signature: {0}", reply.Signature);
							Log.WriteLine("GPIO", LogSeverity.Error, "rpl.Tag: {0}", reply.Tag);
							Log.WriteLine("GPIO", LogSeverity.Error, "cmd.Tag: {0}", cmd.Tag);

							// FlushBuffers itself runs through this method, so skipping the flush
							// while it is active keeps repeated bad replies from recursing.
							if (!__Flushing)
								FlushBuffers(true, true);
							return DriveMateGPIOStatus.gsFail;
						}
						else
						{
							// Reply data is copied into the caller's array, which must be long
							// enough to hold VarData.
							reply.VarData.CopyTo(Reply, 0);
						}
						#endregion
					}
					catch (DriveMateGPIOException e)
					{
						Log.WriteLine("GPIO", LogSeverity.Error, "DriveMateGPIOException GPIO command: {0}", e.ToString());
						return DriveMateGPIOStatus.gsFail;
					}
					finally
					{
						if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOEndOperation();
					}
				}
			}

			GPIOEvents me = new GPIOEvents();
			// Status bit 0x80 maps to evt_btn, 0x40 to evt_sc and 0x20 to evt_idecon, and the low
			// nibble is the status. Example: Status 0xA1 masks to 0x80, 0x00 and 0x20, and the
			// method returns status 1.
			me.evt_btn = ((GPIOEvents.EVT)(reply.Status & 0x80) == GPIOEvents.EVT.evt_btn);
			me.evt_sc = ((GPIOEvents.EVT)(reply.Status & 0x40) == GPIOEvents.EVT.evt_sc);
			me.evt_idecon = ((GPIOEvents.EVT)(reply.Status & 0x20) == GPIOEvents.EVT.evt_idecon);

			// Runs after both locks are released; TakeSavedEvents takes only the command lock, and
			// OnEventsUpdated then calls handlers with no lock held.
			TakeSavedEvents(me);

			OnEventsUpdated(me);

			return (DriveMateGPIOStatus)(reply.Status & 0x0F);
		}

		/// <summary>
		/// Adds the events saved by ReadMeasure to the reply's events and clears them, under the command lock.
		/// </summary>
		private void TakeSavedEvents(GPIOEvents me)
		{
			// Read and clear happen under the same lock ReadMeasure uses to save flags. A saved
			// event is therefore either merged here or kept for a later call, never lost between
			// the two steps.
			lock (__ExecuteCommandLock)
			{
				me.evt_btn |= __SavedEvents.evt_btn;
				me.evt_sc |= __SavedEvents.evt_sc;
				me.evt_idecon |= __SavedEvents.evt_idecon;

				__SavedEvents.evt_btn = false;
				__SavedEvents.evt_idecon = false;
				__SavedEvents.evt_sc = false;
			}
		}

		/// <summary>
		/// Wrapper that fills only the command code and data bytes; ExecuteCommand supplies the tag
		/// and signature.
		/// </summary>
		public DriveMateGPIOStatus ExecuteCommand4(DriveMateGPIOCommands Command, byte VarData0, byte VarData1, byte VarData2, byte VarData3, byte VarData4, ref byte[] Reply)
		{
			DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();
			cmd.Command = (byte)Command;
			cmd.VarData0 = VarData0;
			cmd.VarData1 = VarData1;
			cmd.VarData2 = VarData2;
			cmd.VarData3 = VarData3;
			cmd.VarData4 = VarData4;

			return ExecuteCommand(ref cmd, ref Reply);
		}

		#endregion
		public virtual event EventHandler<GPIOEvents> EventsUpdated;
		public void OnEventsUpdated(GPIOEvents events)
		{
			// Raises the event only when at least one flag is set. The handler is copied to a
			// local first, so an unsubscribe on another thread cannot null it between the check
			// and the call.
			if (events.evt_btn || events.evt_idecon || events.evt_sc)
			{
				EventHandler<GPIOEvents> handler = EventsUpdated;
				if (handler != null)
					handler(this, events);
			}
		}

		public DriveMateGPIOStatus UploadFirmware(Segment firmware, int offset, int bytesCount, bool restart)
		{
			// Rejects a count larger than the segment. The whole segment is still sent below, and
			// the write must report exactly firmware.Size bytes.
			if ((ulong)(long)bytesCount > firmware.Size) throw new Exception("Firmware segment size is too small");

			DriveMateGPIOReply reply;
			lock (__MeasureLock)
			{
				lock (__ExecuteCommandLock)
				{
					try
					{
						if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOBeginOperation();

						Segment rplBuf = new Segment(16);
						Segment safe_buf = new Segment(16);
						byte[] repl = new byte[16];

						DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();

						#region Execute

						__TagCounter++;
						cmd.Tag = __TagCounter;
						cmd.Signature = DriveMateGC_SIGN;
						cmd.Command = (byte)DriveMateGPIOCommands.gcUploadFirmware;
						// Offset and count go big-endian in VarData0 to VarData3, low 16 bits
						// only; for example, offset 0x1234 gives 0x12 then 0x34.
						cmd.VarData0 = (byte)((offset >> 8) & 0xFF);
						cmd.VarData1 = (byte)((offset) & 0xFF);
						cmd.VarData2 = (byte)((bytesCount >> 8) & 0xFF);
						cmd.VarData3 = (byte)((bytesCount) & 0xFF);
						if (restart)
						{
							cmd.VarData4 = 1;
						}
						else
						{
							cmd.VarData4 = 0;
						}

						Marshal.StructureToPtr(cmd, safe_buf.Data, false);

						uint BytesWritten = 0;
						__WriteEvent.Reset();
						uint error = WriteToGPIO(safe_buf, ref BytesWritten);

						if (BytesWritten != safe_buf.Size || error > 0) throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Data was not sent.", cmd.Command));

						BytesWritten = 0;
						// The firmware bytes are written immediately after the command, with no
						// reply read in between.
						error = WriteToGPIO(firmware, ref BytesWritten);

						if (BytesWritten != firmware.Size || error > 0) throw new DriveMateGPIOException(String.Format("Failed to transmit firmware. "));

						// With restart set, no reply is read and gsOK is returned; saved events
						// stay pending for a later call.
						if (restart) return DriveMateGPIOStatus.gsOK;

						BytesWritten = 0;
						__ReadEvent.Reset();
						error = ReadFromGPIO(rplBuf, ref BytesWritten);

						if (error > 0)
							throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Error receiving response: {1}", cmd.Command, error));
						else if (BytesWritten != rplBuf.Size)
							throw new DriveMateGPIOException(String.Format("Device didn't respond. Command {0}", cmd.Command));
						#endregion

						#region Analyze reply
						reply = (DriveMateGPIOReply)Marshal.PtrToStructure(rplBuf.Data, typeof(DriveMateGPIOReply));
						if ((reply.Signature != DriveMateGR_SIGN) || (reply.Tag != cmd.Tag))
						{
							DumpHex("GCMD: ", safe_buf);
							DumpHex("Reply: ", rplBuf);

							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "GPIO rpl.Signature != DriveMateGR_SIGN");
							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "rpl.Signature: {0}", reply.Signature);
							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "rpl.Tag: {0}", reply.Tag);
							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "cmd.Tag: {0}", cmd.Tag);

							// Unlike ExecuteCommand, this flush runs without checking __Flushing.
							FlushBuffers(true, true);
							return DriveMateGPIOStatus.gsFail;
						}
						else
						{
							reply.VarData.CopyTo(repl, 0);
						}
						#endregion
					}
					catch (DriveMateGPIOException e)
					{
						Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "DriveMateGPIOException GPIO command: {0}", e.ToString());
						return DriveMateGPIOStatus.gsFail;
					}
					finally
					{
						if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOEndOperation();
					}
				}
			}

			GPIOEvents me = new GPIOEvents();
			me.evt_btn = ((GPIOEvents.EVT)(reply.Status & 0x80) == GPIOEvents.EVT.evt_btn);
			me.evt_sc = ((GPIOEvents.EVT)(reply.Status & 0x40) == GPIOEvents.EVT.evt_sc);
			me.evt_idecon = ((GPIOEvents.EVT)(reply.Status & 0x20) == GPIOEvents.EVT.evt_idecon);

			TakeSavedEvents(me);

			OnEventsUpdated(me);

			return (DriveMateGPIOStatus)(reply.Status & 0x0F);
		}

		public DriveMateGPIOStatus ReadFirmware(Segment firmware, int offset, int bytesCount)
		{
			// The segment must be exactly bytesCount long, because the data read below must fill
			// it completely.
			if (bytesCount != firmware.Size) throw new Exception("Firmware segment size is not equal to bytesCount");

			DriveMateGPIOReply reply;
			lock (__MeasureLock)
			{
				lock (__ExecuteCommandLock)
				{
					try
					{
						if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOBeginOperation();

						Segment rplBuf = new Segment(16);
						Segment safe_buf = new Segment(16);
						byte[] repl = new byte[16];

						DriveMateGPIOCommand cmd = new DriveMateGPIOCommand();

						#region Execute

						__TagCounter++;
						cmd.Tag = __TagCounter;
						cmd.Signature = DriveMateGC_SIGN;
						cmd.Command = (byte)DriveMateGPIOCommands.gcReadFirmware;
						cmd.VarData0 = (byte)((offset >> 8) & 0xFF);
						cmd.VarData1 = (byte)((offset) & 0xFF);
						cmd.VarData2 = (byte)((bytesCount >> 8) & 0xFF);
						cmd.VarData3 = (byte)((bytesCount) & 0xFF);
						cmd.VarData4 = 0;

						Marshal.StructureToPtr(cmd, safe_buf.Data, false);

						uint BytesWritten = 0;
						__WriteEvent.Reset();
						uint error = WriteToGPIO(safe_buf, ref BytesWritten);

						if (BytesWritten != safe_buf.Size ||error > 0) throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Data was not sent.", cmd.Command));

						// Firmware data arrives first and must fill the segment; the 16-byte reply
						// with signature and tag follows as a separate read.
						error = ReadFromGPIO(firmware, ref BytesWritten);
						if (BytesWritten != firmware.Size || error > 0) throw new DriveMateGPIOException(String.Format("Failed to read firmware. "));

						BytesWritten = 0;
						__ReadEvent.Reset();
						error = ReadFromGPIO(rplBuf, ref BytesWritten);

						if (error > 0)
							throw new DriveMateGPIOException(String.Format("Failed to transmit command {0}. Error receiving response: {1}", cmd.Command, error));
						else if (BytesWritten != rplBuf.Size)
							throw new DriveMateGPIOException(String.Format("Device didn't respond. Command {0}", cmd.Command));
						#endregion

						#region Analyze reply
						reply = (DriveMateGPIOReply)Marshal.PtrToStructure(rplBuf.Data, typeof(DriveMateGPIOReply));
						if ((reply.Signature != DriveMateGR_SIGN) || (reply.Tag != cmd.Tag))
						{
							DumpHex("GCMD: ", safe_buf);
							DumpHex("Reply: ", rplBuf);

							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "GPIO rpl.Signature != DriveMateGR_SIGN");
							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "rpl.Signature: {0}", reply.Signature);
							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "rpl.Tag: {0}", reply.Tag);
							Log.WriteLine("GPIOBulkDriverBase", LogSeverity.Error, "cmd.Tag: {0}", cmd.Tag);

							FlushBuffers(true, true);
							return DriveMateGPIOStatus.gsFail;
						}
						else
						{
							reply.VarData.CopyTo(repl, 0);
						}
						#endregion
					}
					catch (DriveMateGPIOException e)
					{
						Log.WriteLine("GPIO", LogSeverity.Error, "DriveMateGPIOException GPIO command: {0}", e.ToString());
						return DriveMateGPIOStatus.gsFail;
					}
					finally
					{
						if (DSEthernetModule.Instance.IsConnected) DSEthernetModule.Instance.GPIOEndOperation();
					}
				}
			}

			GPIOEvents me = new GPIOEvents();
			// Same event and status decoding as ExecuteCommand, applied to the reply that follows
			// the firmware data.
			me.evt_btn = ((GPIOEvents.EVT)(reply.Status & 0x80) == GPIOEvents.EVT.evt_btn);
			me.evt_sc = ((GPIOEvents.EVT)(reply.Status & 0x40) == GPIOEvents.EVT.evt_sc);
			me.evt_idecon = ((GPIOEvents.EVT)(reply.Status & 0x20) == GPIOEvents.EVT.evt_idecon);

			TakeSavedEvents(me);

			OnEventsUpdated(me);

			return (DriveMateGPIOStatus)(reply.Status & 0x0F);
		}
	}
}
