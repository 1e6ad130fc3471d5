using System;
using System.Collections.Generic;

namespace Communication
{
	/// <summary>
	/// This class serializes quick commands to byte[]
	/// And deserializes byte[] to quick commands
	/// </summary>
	/// <invariants>
	///		__Formatter != null
	/// </invariants>
	/// <timecomplexity>
	///		Common: Serialization of handling commands = O(n), where n is a quantity of handling commands
	/// </timecomplexity>
	public sealed class QuickCommandSerializer
	{
		/// <summary>
		/// Data formatter for serialization and deserialization
		/// </summary>
		private readonly BinaryDataFormatter __Formatter;

		/// <summary>
		/// Constructor for QuickCommandSerializer
		/// without parameters
		/// </summary>
		/// <postconditions>
		///		this.__Formatter == new BinaryDataFormatter()
		/// </postconditions>
		/// <timecomplexity>
		///		O(1)
		/// </timecomplexity>
		public QuickCommandSerializer()
		{
			__Formatter = new BinaryDataFormatter();
		}

		/// <summary>
		/// Gets name of the command, controller, channel and device indexes
		/// </summary>
		/// <param name="byteData">Input byteData</param>
		/// <param name="command">Command name</param>
		/// <param name="controllerIndex">Controller index</param>
		/// <param name="channelIndex">Channel index</param>
		/// <param name="deviceIndex">Device index</param>
		/// <param name="isException">Does server exception has occurred</param>
		/// <exception cref="CommunicationException">When server exception has occurred</exception>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		Base data is extracted from byteData
		///		OR throw CommunicationException
		/// </postconditions>
		/// <invariants>
		///		__Formatter != null
		/// </invariants>
		/// <timecomplexity>
		///		O(m), where m is a command's name length
		/// </timecomplexity>
		private void DeserializeBaseData(byte[] byteData, out String command, out byte controllerIndex, out byte channelIndex, out byte deviceIndex, out bool isException)
		{
			// Reads the fixed header shared by every reply. Each later Take call continues from
			// where the previous read stopped, so the order of reads in each Transform method is
			// the wire layout of that reply.
			__Formatter.DeserializeBaseData(byteData, out command, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			if (isException)
			{
				// When the exception flag is set, the bytes after the header hold the server's
				// message as a name-encoded string instead of the reply body. The caller's own
				// reads are never reached.
				String userMessage = "[DSEthernet] ";
				userMessage += __Formatter.DeserializeName(byteData);
				throw new CommunicationException(userMessage);
			}
		}

		/// <summary>
		/// Serializes parameters of command to byte[]
		/// </summary>
		/// <param name="parameters">Array of parameters</param>
		/// <param name="result">List with all bytes</param>
		/// <exception cref="ArgumentNullException">When one of parameters is null</exception>
		/// <exception cref="NotSupportedException">When type of parameter isn't support</exception>
		/// <preconditions>
		///		parameters != null
		///		parameters.Length >= 0
		///		result != null
		///		REQ: All parameters not be null
		///		All types of parameters
		/// </preconditions>
		/// <postconditions>
		///		Byte[] == ... + Array of parameters to byte[]
		///		OR throw ArgumentNullException
		///		OR throw NotSupportedException
		/// </postconditions>
		/// <invariants>
		///		__Formatter != null
		/// </invariants>
		/// <timecomplexity>
		///		O(n), where n is a length of parameters
		/// </timecomplexity>
		private void SerializeParameters(object[] parameters, List<byte> result)
		{
			byte[] toAdd;
			// Parameters are written in array order with no count, type tag list or separator
			// between them. The reader must already know the sequence of types to read them back.
			foreach (var element in parameters)
			{
				if (element == null)
				{
					// The throw discards everything added so far together with the caller's local
					// list, so no partial packet is returned.
					throw new ArgumentNullException("One of parameters");
				}
				if (element is Array)
				{
					Type arrayType = element.GetType();
					Type elementType = arrayType.GetElementType();
					// byte is a value type, so only byte[] passes this test. Arrays of any other
					// element type, sbyte[] and object[] included, throw below.
					if (typeof(byte).IsAssignableFrom(elementType))
					{
						toAdd = __Formatter.SerializeByteArray((byte[])element);
					}
					else
					{
						throw new NotSupportedException("SerializeParameters: Type of elements of param");
					}
				}
				else if (element is byte)
				{
					toAdd = __Formatter.Serialize((byte)element);
				}
				else if (element is Int16)
				{
					toAdd = __Formatter.Serialize((Int16)element);
				}
				else if (element is UInt16)
				{
					toAdd = __Formatter.Serialize((UInt16)element);
				}
				else if (element is Int32)
				{
					toAdd = __Formatter.Serialize((Int32)element);
				}
				else if (element is UInt32)
				{
					toAdd = __Formatter.Serialize((UInt32)element);
				}
				else if (element is UInt64)
				{
					toAdd = __Formatter.Serialize((UInt64)element);
				}
				else if (element is Int64)
				{
					toAdd = __Formatter.Serialize((Int64)element);
				}
				else if (element is sbyte)
				{
					toAdd = __Formatter.Serialize((sbyte)element);
				}
				else if (element is decimal)
				{
					toAdd = __Formatter.Serialize((decimal)element);
				}
				else if (element is float)
				{
					toAdd = __Formatter.Serialize((float)element);
				}
				else if (element is double)
				{
					toAdd = __Formatter.Serialize((double)element);
				}
				else if (element is string)
				{
					// Strings use the same encoding as command names.
					toAdd = __Formatter.SerializeName((string)element);
				}
				else if (element is Enum)
				{
					// A boxed enum never matches the integer branches above, because `is` on a
					// boxed value checks its exact type. The formatter receives the enum's runtime
					// type along with the value.
					toAdd = __Formatter.Serialize((Enum)element, element.GetType());
				}
				else if (element is bool)
				{
					toAdd = __Formatter.Serialize((bool)element);
				}
				else if (element is char)
				{
					toAdd = __Formatter.Serialize((char)element);
				}
				else if (element is DateTime)
				{
					toAdd = __Formatter.Serialize((DateTime)element);
				}
				else
				{
					// Guid, TimeSpan and any type not listed above end here.
					throw new NotSupportedException("SerializeParameters: Type of param");
				}

				//copy
				result.AddRange(toAdd);
			}
		}

		/// <summary>
		/// Transforms quick command to byte[]
		/// </summary>
		/// <param name="command">Quick command</param>
		/// <returns>Byte[]</returns>
		/// <exception cref="ArgumentNullException">When command is null</exception>
		/// <exception cref="NotSupportedException">When type of param is not support</exception>
		/// <preconditions>
		///		command != null
		///		Command.Parameters[i] != null
		/// </preconditions>
		/// <postconditions>
		///		Byte[]
		///		OR throw ArgumentNullException
		///		OR throw NotSupportedException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a length of command
		/// </timecomplexity>
		public byte[] TransformToBytes(CommandPacket command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}

			List<byte> result = new List<byte>();

			// The header is written first and read back by DeserializeBaseData before any
			// parameter, so it must stay ahead of the parameters.
			__Formatter.SerializeBaseData(command.CommandName, command.ControllerIndex, command.ChannelIndex, command.DeviceIndex, command.IsException, result);
			// A null Parameters array fails inside the loop with NullReferenceException, not
			// ArgumentNullException. An empty array produces a packet that holds only the header.
			SerializeParameters(command.Parameters, result);

			return result.ToArray();
		}

		/// <summary>
		///	Transform single command parameter to bytes
		/// </summary>
		/// <param name="obj">Parameter to transform</param>
		/// <returns>Array of bytes</returns>
		/// <exception cref="ArgumentNullException">When obj is null</exception>
		/// <exception cref="NotSupportedException">When type of param is not support</exception>
		/// <preconditions>
		/// obj != null
		/// </preconditions>
		/// <postconditions>
		/// byte[]
		/// OR throw ArgumentNullException
		/// OR throw NotSupportedException
		/// </postconditions>
		/// <timecomplexity>
		/// O(n), where n is parameter length
		/// </timecomplexity>
		public byte[] TransformToBytes(object obj)
		{
			if (obj == null)
			{
				throw new ArgumentNullException("obj");
			}

			byte[] result = null;

			// Only these two types are accepted. Every other type throws, with the type name as
			// the message.
			if (obj is byte[])
			{
				result = __Formatter.SerializeByteArray((byte[])obj);
			}
			else if (obj is UInt16)
			{
				result = __Formatter.Serialize((UInt16)obj);
			}
			else
			{
				throw new NotSupportedException(obj.GetType().ToString());
			}

			return result;
		}

		/// <summary>
		/// Transforms ProcessATA command to array of bytes
		/// </summary>
		/// <param name="command">Command</param>
		/// <returns>Array of bytes</returns>
		/// <preconditions>
		///		command != null
		/// </preconditions>
		/// <postconditions>
		///		byte[]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is an IDENTIFY data length
		/// </timecomplexity>
		public byte[] TransformProcessATACommandToBytes(CommandPacket command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}

			List<byte> result = new List<byte>();

			__Formatter.SerializeBaseData(command.CommandName, command.ControllerIndex, command.ChannelIndex, command.DeviceIndex, command.IsException, result);

			// Unlike SerializeParameters, a non-null parameter of an unsupported type is skipped
			// without error. Only byte[], UInt32 and enums reach the packet, and a null parameter
			// still throws.
			foreach (var element in command.Parameters)
			{
				if (element == null)
				{
					throw new ArgumentNullException("One of parameters");
				}
				byte[] toAdd;

				if (element is byte[])
				{
					toAdd = __Formatter.SerializeByteArray((byte[])element);
				}
				else if (element is UInt32)
				{
					toAdd = __Formatter.Serialize((UInt32)element);
				}
				else if (element is Enum)
				{
					toAdd = __Formatter.Serialize((Enum)element, element.GetType());
				}
				else
				{
					continue;
				}
				//copy
				result.AddRange(toAdd);
			}

			return result.ToArray();
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String);
		/// ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte),
		/// [1] - Message type (VerificationResult)
		/// [2] - Status of ATA command (UInt32) - CommandStatus
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		byteData[empty]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteData size
		/// </timecomplexity>
		public CommandPacket TransformBytesToVerifyCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			// An exception reply throws CommunicationException here. Otherwise the body is an enum
			// followed by a 32-bit integer, returned in that order as { enum, int }.
			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Message type
			Object result = __Formatter.TakeEnum(byteData);
			//Status
			int params2 = __Formatter.TakeIntegerBytes(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result, params2 });

			return command;
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String);
		/// ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte), DataDirectionType (Byte), TransferLength (UInt32), LBA (UInt64),
		/// [1] - Message type (VerificationResult)
		/// [2] - Status of ATA command (UInt32) - CommandStatus
		/// [3] - Bytes that were writed on disk - NOT NULL WHEN SCSI READ!!!
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		byteData[empty]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteData size
		/// </timecomplexity>
		public CommandPacket TransformBytesToScsiReadCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// Body layout: byte, int, long, byte, byte, byte array. The six values are returned in
			// the order they are read.
			byte params1 = __Formatter.TakeByte(byteData);
			int params2 = __Formatter.TakeIntegerBytes(byteData);
			long params3 = __Formatter.TakeLongBytes(byteData);
			byte params4 = __Formatter.TakeByte(byteData);
			byte params5 = __Formatter.TakeByte(byteData);
			byte[] params6 = __Formatter.TakeByteArray(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { params1, params2, params3, params4, params5, params6 });

			return command;
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String);
		/// ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte), DataDirectionType (Byte), TransferLength (UInt32), LBA (UInt64), DataBufferLength (Int32), DataBuffer (byte[DataBufferLength])
		/// [1] - Message type (VerificationResult)
		/// [2] - Status of ATA command (UInt32) - CommandStatus
		/// [3] - Bytes that were writed on disk - NOT NULL WHEN SCSI READ!!!
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <preconditions>
		///		byteData != null
		///		dataLength >= 0
		/// </preconditions>
		/// <postconditions>
		///		byteData[empty]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteData size
		/// </timecomplexity>
		public CommandPacket TransformBytesToSendLargeDataCommand(byte[] byteData, int dataLength)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// Body layout: byte, long, int, long, byte, byte, byte array. The seven values are
			// returned in that order.
			byte params1 = __Formatter.TakeByte(byteData);
			long params2 = __Formatter.TakeLongBytes(byteData);
			int params3 = __Formatter.TakeIntegerBytes(byteData);
			long params4 = __Formatter.TakeLongBytes(byteData);
			byte params5 = __Formatter.TakeByte(byteData);
			byte params6 = __Formatter.TakeByte(byteData);
			byte[] params7 = __Formatter.TakeByteArray(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { params1, params2, params3, params4, params5, params6, params7 });

			return command;
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String);
		/// ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte), DataDirectionType (Byte), TransferLength (UInt32), LBA (UInt64), DataBufferLength (Int32), DataBuffer (byte[DataBufferLength]),
		/// IsLastPacket(byte)
		/// [1] - Message type (VerificationResult)
		/// [2] - Status of ATA command (UInt32) - CommandStatus
		/// [3] - Bytes that were writed on disk - NOT NULL WHEN SCSI READ!!!
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		byteData[empty]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteData size
		/// </timecomplexity>
		public CommandPacket TransformBytesToScsiWriteCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			// Same body as the verify reply: an enum followed by a 32-bit integer.
			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Message type
			Object result = __Formatter.TakeEnum(byteData);
			//Status
			int params2 = __Formatter.TakeIntegerBytes(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result, params2 });

			return command;
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String);
		/// ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte)
		/// [1] - Message type (VerificationResult)
		/// [2] - Status of ATA command (UInt32) - CommandStatus
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <postconditions>
		///		byte[]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteDate length
		/// </timecomplexity>
		public CommandPacket TransformBytesToReadStatusCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			// Both body fields here are single bytes, not the enum and integer that the verify
			// reply carries.
			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Message type
			byte result = __Formatter.TakeByte(byteData);
			//Status
			byte params2 = __Formatter.TakeByte(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result, params2 });

			return command;
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <param name="isDataDirectionIn">Flag whether is data direction In or not</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String); ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte), DataDirectionType (Byte), TransferLength (UInt32),
		/// [1] - Status of ATA command (UInt32) - CommandStatus
		/// AND IF DATADIRECTIONTYPE == IN [2] - Byte[]
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		byteData[empty]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteData length
		/// </timecomplexity>
		public CommandPacket TransformBytesToProcessATACommand(byte[] byteData, bool isDataDirectionIn)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Message type
			Object params1 = __Formatter.TakeEnum(byteData);
			//Status
			int params2 = __Formatter.TakeIntegerBytes(byteData);
			//Buffer with data
			Object[] parameters = null;
			// The flag must match the direction of the original request, because only a data-in
			// reply carries the trailing byte array. A wrong flag either leaves the array unread
			// or reads an array from bytes that do not hold one.
			if (isDataDirectionIn)
			{
				byte[] params4 = __Formatter.TakeByteArray(byteData);
				parameters = new object[] { params1, params2, params4 };
			}
			else
			{
				parameters = new object[] { params1, params2 };
			}

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, parameters);

			return command;
		}

		#region New commands

		/// <summary>
		/// Transforms array of bytes to GPIO_BULK_READ command
		/// </summary>
		/// <param name="byteData">Input array</param>
		/// <returns>Converted command</returns>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		CommandPacket
		///		OR throw or ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a size of byteData
		/// </timecomplexity>
		public CommandPacket TransformToGPIOBulkReadCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// Exception replies have already thrown inside DeserializeBaseData, so this check sees
			// only normal replies. A different name means the reply is for another command, and
			// none of its body is read.
			if (commandName != "GR")
			{
				throw new CommunicationException("Expected answer on GPIO_BULK_READ but received " + commandName);
			}

			//Message type
			byte[] response = __Formatter.TakeByteArray(byteData);
			//Status
			int startAddress = __Formatter.TakeIntegerBytes(byteData);
			// Returned as { response, startAddress, number }, in read order.
			int number = __Formatter.TakeIntegerBytes(byteData);
			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { response, startAddress, number });

			return command;
		}

		/// <summary>
		/// Transforms array of bytes to GPIO_BULK_WRITE command
		/// </summary>
		/// <param name="byteData">Input array</param>
		/// <returns>Converted command</returns>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		CommandPacket
		///		OR throw or ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a size of byteData
		/// </timecomplexity>
		public CommandPacket TransformToGPIOBulkWriteCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// Same name check as the bulk read. The body is two 32-bit integers.
			if (commandName != "GW")
			{
				throw new CommunicationException("Expected answer on GPIO_BULK_WRITE but received " + commandName);
			}

			//Message type
			int deletedQuantity = __Formatter.TakeIntegerBytes(byteData);
			//Status
			int queuedQuantity = __Formatter.TakeIntegerBytes(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { deletedQuantity, queuedQuantity });

			return command;
		}

		/// <summary>
		/// Transforms array of bytes to SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE
		/// </summary>
		/// <param name="byteData">Input array</param>
		/// <returns>Converted command</returns>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		CommandPacket
		///		OR throw or ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a size of byteData
		/// </timecomplexity>
		public CommandPacket TransformToFlushDiskToDiskCopyModeStateCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			if (commandName != "SFDTD")
			{
				throw new CommunicationException("Expected answer on SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE but received " + commandName);
			}

			//Message type
			bool isInProcess = __Formatter.TakeBoolean(byteData);
			//Status
			int count = __Formatter.TakeIntegerBytes(byteData);
			// Without this check a negative count would silently skip the loop. It is rejected as
			// a malformed reply instead.
			if (count < 0)
			{
				throw new CommunicationException("Invalid items count in answer on SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE: " + count);
			}
			// Each record takes at least one byte, so a valid count never exceeds byteData.Length.
			// This caps the preallocation: a corrupt count of 2,000,000,000 in a 100-byte reply
			// reserves room for 100 items, not two billion.
			int capacity = Math.Min(count, byteData.Length);

			// Four parallel lists, where element i of each describes the same record. They are
			// returned as separate arrays in this order, after isInProcess.
			List<object> portTypes = new List<object>(capacity);
			List<int> indexes = new List<int>(capacity);
			List<long> totalBlocks = new List<long>(capacity);
			List<int> totalBlockSize = new List<int>(capacity);

			for (int i = 0; i < count; i++)
			{
				// The port type stays a boxed byte, so the returned array is object[] rather than
				// byte[].
				object portType = __Formatter.TakeByte(byteData);
				portTypes.Add(portType);
				int index = __Formatter.TakeIntegerBytes(byteData);
				indexes.Add(index);
				long totalBlock = __Formatter.TakeLongBytes(byteData);
				totalBlocks.Add(totalBlock);
				int totalBlockSizeVar = __Formatter.TakeIntegerBytes(byteData);
				totalBlockSize.Add(totalBlockSizeVar);
			}
			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { isInProcess, portTypes.ToArray(), indexes.ToArray(), totalBlocks.ToArray(), totalBlockSize.ToArray() });

			return command;
		}

		/// <summary>
		/// Transforms array of bytes to PLAN_READ_IN_CACHE command
		/// </summary>
		/// <param name="byteData">Input array</param>
		/// <returns>Converted command</returns>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		CommandPacket
		///		OR throw or ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a size of byteData
		/// </timecomplexity>
		public CommandPacket TransformToPlanReadInCacheCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			// The body is a single boolean. The command name is not checked here.
			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Message type
			bool result = __Formatter.TakeBoolean(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result });

			return command;
		}

		/// <summary>
		/// Transforms input byteData to CommonAnswer command
		/// </summary>
		/// <param name="byteData">Input bytes</param>
		/// <returns>Converted data</returns>
		public CommandPacket ToCommonAnswer(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// Reads one boolean without checking the command name, so any normal reply whose body
			// starts with a boolean parses here.
			bool result = __Formatter.TakeBoolean(byteData);

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result });

			return command;
		}

		/// <summary>
		/// Extracts report information about a newly added command to the queue from array of bytes
		/// </summary>
		/// <param name="byteData">Array of bytes</param>
		/// <returns>
		/// Common quick command: [0] - commandName (String);
		/// ControllerIndex (Byte), ChannelIndex (Byte), DeviceIndex (Byte), DataDirectionType (Byte), TransferLength (UInt32), LBA (UInt64), DataBufferLength (Int32), DataBuffer (byte[DataBufferLength])
		/// [1] - Message type (VerificationResult)
		/// [2] - Status of ATA command (UInt32) - CommandStatus
		/// [3] - Bytes that were writed on disk - NOT NULL WHEN SCSI READ!!!
		/// </returns>
		/// <remarks>
		/// Put access after calling this method
		/// </remarks>
		/// <exception cref="ArgumentNullException">When byteData is null</exception>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		byteData[empty]
		///		OR throw ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a byteData size
		/// </timecomplexity>
		public CommandPacket TransformBytesToMediaScanFlushResultsCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			String commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Message type
			int innerArrayLength = __Formatter.TakeIntegerBytes(byteData);
			// Same negative-count guard and allocation cap as the disk-to-disk copy reply.
			if (innerArrayLength < 0)
			{
				throw new CommunicationException("Invalid items count in answer on " + commandName + ": " + innerArrayLength);
			}
			int capacity = Math.Min(innerArrayLength, byteData.Length);

			// Three parallel lists, one entry per record: enum, long, int. They are returned as
			// object[], long[] and int[].
			List<object> result1 = new List<object>(capacity);
			List<long> result2 = new List<long>(capacity);
			List<int> result3 = new List<int>(capacity);

			for (int i = 0; i < innerArrayLength; i++)
			{
				result1.Add(__Formatter.TakeEnum(byteData));
				result2.Add(__Formatter.TakeLongBytes(byteData));
				result3.Add(__Formatter.TakeIntegerBytes(byteData));
			}

			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result1.ToArray(), result2.ToArray(), result3.ToArray() });

			return command;
		}

		/// <summary>
		/// Transforms array of bytes to FLUSH_SIGNATURE_FINDER_RESULTS command
		/// </summary>
		/// <param name="byteData">Input array</param>
		/// <returns>Converted command</returns>
		/// <preconditions>
		///		byteData != null
		/// </preconditions>
		/// <postconditions>
		///		CommandPacket
		///		OR throw or ArgumentNullException
		/// </postconditions>
		/// <timecomplexity>
		///		O(n), where n is a size of byteData
		/// </timecomplexity>
		public CommandPacket TransformToFlushSignatureFinderResultsCommand(byte[] byteData)
		{

			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			string commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// There is no negative check here. A negative count skips the loop and yields an empty
			// dictionary, and no capacity is reserved from the count.
			int count = __Formatter.TakeIntegerBytes(byteData);
			Dictionary<long, int> result = new Dictionary<long, int>();

			for (int i = 0; i < count; i++)
			{
				long key = __Formatter.TakeLongBytes(byteData);
				int value = __Formatter.TakeIntegerBytes(byteData);
				// Indexer assignment, so a repeated key keeps its last value instead of throwing
				// as Add would.
				result[key] = value;
			}

			//create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result });
			
			return command;
		}
		#endregion New commands

		#region Logical scan tasks

		public CommandPacket TransformBytesToCompareBlocksCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			string commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			// The body is one long array, read by the formatter in a single call.
			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			//Extract array
			long[] result = __Formatter.TakeLongArray(byteData);

			//create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result });

			return command;
		}

		#endregion Logical scan tasks

		#region Test

		/// <summary>
		/// Transforms input data to erase with pattern command;
		/// </summary>
		/// <param name="byteData">Input data</param>
		/// <returns>Converted command</returns>
		public CommandPacket TransformBytesToEraseWithPatternCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			//Base data
			string commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// Body layout: pattern byte, then a 32-bit sector count.
			byte pattern = __Formatter.TakeByte(byteData);
			int sectorsCount = __Formatter.TakeIntegerBytes(byteData);
			//Create quick command
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { pattern, sectorsCount });

			return command;
		}

		/// <summary>
		/// Transforms input data to CompareBlockWithPattern command;
		/// </summary>
		/// <param name="responseData">Input data</param>
		/// <returns>Converted command</returns>
		public CommandPacket TransformToCompareBlockWithPatternCommand(byte[] responseData)
		{
			if (responseData == null)
			{
				throw new ArgumentNullException("responseData");
			}

			//Base data
			string commandName;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			bool isException;

			DeserializeBaseData(responseData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

			// The body is a single 64-bit block index.
			long wrongBlockIndex = __Formatter.TakeLongBytes(responseData);
			CommandPacket command = new CommandPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { wrongBlockIndex });
			return command;
		}
		#endregion Test

		#region Formatter
		/// <summary>
		/// Resets the cursor of data formatter
		/// </summary>
		/// <postconditions>
		///		this.__Formatter.Cursor == 0
		/// </postconditions>
		/// <timecomplexity>
		///		O(1)
		/// </timecomplexity>
		public void Reset()
		{
			// Every Take call continues from this cursor. Without a reset, the next buffer would
			// be read from the position left by the previous one.
			__Formatter.ResetCursor();
		}

		#endregion Formatter
	}
}
