/*
 * Carries the GPIO bulk transfers of GPIOBulkDriverBase over a CommandPacketRouter. Each transfer
 * copies the caller's segment into a byte array and wraps it in a "GR" or "GW" CommandPacket along
 * with the endpoint, size and timeout. The packet is serialized with QuickCommandSerializer and
 * sent through the router, and the parsed reply is unpacked into the segment, the byte count and a
 * return code. ReadMeasureTwice is overridden so that when a measure read also brought back the
 * 16-byte command reply, that reply is split off from the data instead of being read again.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using OSServices;
using Logger;
using ATADevices.GPIO;
using Communication;
using Common;

namespace ATADevices.GPIO
{
	public class GPIOEthernetDriver : GPIOBulkDriverBase
	{
		/// <summary>
		/// Router that carries every serialized packet; the constructor sets it once and rejects
		/// null.
		/// </summary>
		CommandPacketRouter __Router;

		public GPIOEthernetDriver(CommandPacketRouter router)
		{
			if (router == null) throw new ArgumentNullException("router");
			__Router = router;
		}

		/// <summary>
		/// Size of one command reply; a measure read longer than this may carry such a reply at its
		/// end.
		/// </summary>
		private const int READ_COMMAND_SIZE = 16;

		private const char WELLALIN_SIGNATURE_FIRST_SIGN = 'G';
		private const char WELLALIN_SIGNATURE_SECOND_SIGN = 'R';

		/// <summary>
		/// Looks at 4 bytes at offset destinationSize: two signature bytes, then a 16-bit counter
		/// that BitConverter assembles in host byte order. It returns true only when the bytes are
		/// 'G' and 'R' and the counter equals the current __TagCounter, meaning the trailing block
		/// answers the command just sent.
		/// </summary>
		private bool AreThereTwoAnswersStuck(Segment destination, int destinationSize)
		{
			byte firstBytesOfSignature = Marshal.ReadByte(destination.Data, destinationSize);
			byte secondByteOfSignature = Marshal.ReadByte(destination.Data, destinationSize + 1);
			Int16 counter = BitConverter.ToInt16(new[]
			                                     	{
			                                     		Marshal.ReadByte(destination.Data, destinationSize + 2),
			                                     		Marshal.ReadByte(destination.Data, destinationSize + 3)
			                                     	}, 0);
			// Check if it is 'GR' for a signature and the counter is the same
			// for the answer that was received.
			return	firstBytesOfSignature == WELLALIN_SIGNATURE_FIRST_SIGN &&
				secondByteOfSignature == WELLALIN_SIGNATURE_SECOND_SIGN &&
				counter == __TagCounter;
		}

		/// <summary>
		/// Returns the device's return code and sets Bytes to the count it reports. Throws
		/// CommunicationException unless the reply has exactly three parameters, in the order data,
		/// count, code.
		/// </summary>
		protected override uint ReadFromGPIO(Segment replyBuffer, ref uint Bytes)
		{
			if (replyBuffer == null) throw new ArgumentNullException("replyBuffer");

			// The segment's current contents go out with the request together with its size.
			byte[] segment = Helper.CopyBytesFromSegment(replyBuffer);

			CommandPacket cmd = new CommandPacket("GR", 0, 0, 0, false, new object[] { READ_ENDPOINT_1, segment, (int)replyBuffer.Size, (int)__ReadTimeout });
			QuickCommandSerializer ser = new QuickCommandSerializer();
			byte[] quickcommand = ser.TransformToBytes(cmd);
			byte[] unparsedResult = null;

			try
			{
				// A transport failure is logged with the command name and rethrown, so callers get
				// the exception rather than a return code.
				unparsedResult = __Router.SendQuickCommandToGPIO(quickcommand);
			}
			catch (Exception ex)
			{
				Log.WriteLine("GPIOEthernetDriver", LogSeverity.Error, cmd.CommandName);
				Log.WriteLine("GPIOEthernetDriver", LogSeverity.Error, ex.Message);
				throw;
			}

			CommandPacket packet = ser.TransformToGPIOBulkReadCommand(unparsedResult);
			object[] parameters = packet.Parameters;

			if (parameters.Length != 3) throw new CommunicationException("ReadFromGPIO: wrong response");

			segment = (byte[])parameters[0];
			// Received bytes are written back into the caller's segment, which is how
			// ReadMeasureTwice can inspect them afterwards.
			Helper.CopyBytesToSegment(segment, replyBuffer, -1);
			Bytes = JavaTypeConverter.ToUInt(parameters[1]);
			UInt32 retCode = JavaTypeConverter.ToUInt(parameters[2]);
			return retCode;
		}

		/// <summary>
		/// Same flow as ReadFromGPIO, but no data comes back. The reply must have exactly two
		/// parameters: the written count, then the return code.
		/// </summary>
		protected override uint WriteToGPIO(Segment commandBuffer, ref uint Bytes)
		{
			if (commandBuffer == null) throw new ArgumentNullException("commandBuffer");

			byte[] segment = Helper.CopyBytesFromSegment(commandBuffer);

			CommandPacket cmd = new CommandPacket("GW", 0, 0, 0, false, new object[] { WRITE_ENDPOINT_1, segment, (int)commandBuffer.Size, (int)__WriteTimeout });
			QuickCommandSerializer ser = new QuickCommandSerializer();
			byte[] quickcommand = ser.TransformToBytes(cmd);
			byte[] unparsedResult = null;

			try
			{
				unparsedResult = __Router.SendQuickCommandToGPIO(quickcommand);
			}
			catch (Exception ex)
			{
				Log.WriteLine("GPIOEthernetDriver", LogSeverity.Error, cmd.CommandName);
				Log.WriteLine("GPIOEthernetDriver", LogSeverity.Error, ex.Message);
				throw;
			}

			CommandPacket packet = ser.TransformToGPIOBulkWriteCommand(unparsedResult);
			object[] parameters = packet.Parameters;

			if (parameters.Length != 2) throw new CommunicationException("WriteToGPIO: wrong response");

			Bytes = JavaTypeConverter.ToUInt(parameters[0]);
			UInt32 retCode = JavaTypeConverter.ToUInt(parameters[1]);
			return retCode;
		}

		protected override uint ReadMeasureTwice(ref Segment destination, ref Segment tmpReplyBuffer, ref uint bytes, ref uint bytesReturned)
		{
			// arg chk
			if (destination == null) throw new ArgumentNullException("destination");
			if (tmpReplyBuffer == null) throw new ArgumentNullException("tmpReplyBuffer");
		
			// do transfer
			__ReadEvent.Reset();

			// A nonzero code from this first read is only logged. The data is still inspected, and
			// error may be overwritten by the second read.
			uint error = ReadFromGPIO(destination, ref bytesReturned);
			if (error != 0)
				Log.WriteLine("GPIOEthernet", LogSeverity.Error, "Error receiving measure data buffer. Error code: {0}. Bytes received: {1}", error, bytes);

			bool dataEqualWithDouble = true;
			// Example: when 80 bytes come back, the block at offset 64 is checked. If it holds the
			// signature and current tag, destination shrinks to its first 64 bytes, and
			// tmpReplyBuffer becomes the 16-byte segment at offset 64 of destination.
			if (bytesReturned > READ_COMMAND_SIZE)
			{
				UInt32 twoCommandSize = bytesReturned - READ_COMMAND_SIZE;
				if (AreThereTwoAnswersStuck(destination, (int)twoCommandSize))
				{
					// If the data buffer has GR at the end it means that we have
					// accidentaly retrieved a previous replay from the GPIO
					// Therefore, what we should do is to abstract the last
					// answer 'GR' and return the message that start with
					// '....'
					Segment newDestination = new Segment(destination, 0, twoCommandSize);
					tmpReplyBuffer = new Segment(destination, twoCommandSize, READ_COMMAND_SIZE);
					destination = newDestination;
					// Setting the count to 16 lets the caller's check against the reply buffer
					// size pass without a second read.
					bytes = READ_COMMAND_SIZE;
					dataEqualWithDouble = false;
				}
			}

			// Otherwise the reply is read separately into tmpReplyBuffer, as in the base class,
			// and that read's code is returned.
			if (dataEqualWithDouble)
			{
				bytes = 0;
				__ReadEvent.Reset();
				error = ReadFromGPIO(tmpReplyBuffer, ref bytes);
			}


			// return back
			return error;
		}

	}
}
