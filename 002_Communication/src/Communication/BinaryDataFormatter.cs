using System;
using System.Collections.Generic;
using System.Text;
using Common;

namespace Communication
{
	/// <summary>
	/// This class serializes and deserializes objects, arrays and primitive types
	/// to the Binary Format.
	/// </summary>
	public sealed class BinaryDataFormatter
	{
		#region Constructor

		/// <summary>
		/// Constructs a new instance of this class.
		/// </summary>
		public BinaryDataFormatter()
		{
			// These buffers are reused on every call, and the deserialization cursor is instance
			// state. Because of this, one instance must not serve concurrent callers. All
			// multi-byte numbers use BitConverter host byte order, so writer and reader must share
			// endianness.
			__IntegerBuffer = new byte[4];
			// Names read by DeserializeName must be no longer than MAX_NAME_LENGTH bytes, or
			// Array.Copy throws.
			__NameBuffer = new byte[MAX_NAME_LENGTH];
			__EnumLengthBuffer = new byte[4];
			__DecimalBuffer = new byte[4*sizeof(Int32)];
			__DecimalIntBuffer = new Int32[4];
			__ReferenceIdBuffer = new byte[4];
			__BooleanBuffer = new byte[1];
			__LongBuffer = new byte[sizeof(Int64)];
			__ShortBuffer = new byte[sizeof(Int16)];
		}

		#endregion

		#region Serializing Methods

		#region DataValues

		#region Object

		/// <summary>
		/// Adds the typename of the given type to <paramref name="result"/>.
		/// </summary>
		/// <param name="type">Type to be added</param>
		/// <param name="result">List to which to add</param>
		public void AddTypeNameOfObject(Type type, List<byte> result)
		{
			// Writes an Int32 character count followed by the UTF-8 name. The reader treats the
			// count as a byte count, so type names must be ASCII. For example, "System.Int32" is
			// written as 0C 00 00 00 followed by 12 bytes.
			var typeName = type.FullName;

			var lengthBytes = Serialize(typeName.Length);
			var typeNameBytes = Serialize(typeName);

			result.AddRange(lengthBytes);
			result.AddRange(typeNameBytes);
		}

		/// <summary>
		/// Converts an <paramref name="dataValues"/> array to a one-dimensionall byte array.
		/// </summary>
		/// <param name="dataValues">Data to serialize</param>
		/// <param name="type">Type of the object containing the given data</param>
		/// <returns>Elements of the object.</returns>
		public byte[] SerializeObject(DataValue[] dataValues, Type type)
		{
			var result = new List<byte>();

			// Object layout: the type name, an Int32 member count, then each member as a full
			// named data value.
			AddTypeNameOfObject(type, result);

			// Serialize length.
			var lengthBytes = Serialize(dataValues == null ? 0 : dataValues.Length);
			result.AddRange(lengthBytes);

			// Serialize elements.
			if (dataValues != null)
			{
				foreach (var dataValue in dataValues)
				{
					var dataValueBytes = Serialize(dataValue);
					result.AddRange(dataValueBytes);
				}
			}

			return result.ToArray();
		}

		#endregion

		#region Array

		/// <summary>
		/// Converts an <paramref name="dataValues"/> array to a one-dimensionall byte array.
		/// </summary>
		/// <param name="dataValues">Data to serialize</param>
		/// <param name="elementsType">Type of the elements in the array</param>
		/// <returns>Elements of the array.</returns>
		public byte[] SerializeArray(DataValue[] dataValues, Type elementsType)
		{
			var result = new List<byte>();
			// Array layout: the element type byte, the element type name (only for object
			// elements), an Int32 count, then elements without names. dataValues must not be null
			// here.
			var typeByte = GetDataFieldType(elementsType);
			// Add the type of the elements.
			result.Add(typeByte);

			if (CommunicationClassMapping.IsObjectType(elementsType))
			{
				AddTypeNameOfObject(elementsType, result);
			}

			// Serialize the array length.
			var lengthBytes = Serialize(dataValues.Length);
			result.AddRange(lengthBytes);

			// Serialize elements.
			foreach (var dataValue in dataValues)
			{
				var dataValueBytes = Serialize(dataValue, true);
				result.AddRange(dataValueBytes);
			}

			return result.ToArray();
		}

		#endregion

		/// <summary>
		/// Converts a <paramref name="dataValue"/> to its binary representation.
		/// </summary>
		/// <param name="dataValue">DataValue to serialize</param>
		/// <param name="isArrayElement">Flag that specifies if the <paramref name="dataValue"/>
		/// is an element of an array</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(DataValue dataValue, params bool[] isArrayElement)
		{
			List<byte> result = new List<byte>();
			byte[] value;
			var type = dataValue.Type;
			var dataObject = dataValue.Value;
			var dataTypeByte = GetDataFieldType(type);

			if (dataObject == null)
			{
				value = new byte[0];
			}
			else
			{
				switch (dataTypeByte)
				{
					case (byte) DataTypes.Object:
						// The value of an object is its array of member DataValues.
						value = SerializeObject((DataValue[]) dataObject, type);
						break;
					case (byte) DataTypes.Array:
						value = SerializeArray((DataValue[]) dataObject, type.GetElementType());
						break;
					case (byte) DataTypes.String:
						value = Serialize((string) dataObject);
						break;
					case (byte) DataTypes.Char:
						value = Serialize((char) dataObject);
						break;
					case (byte) DataTypes.Int:
						value = Serialize((Int32) dataObject);
						break;
					case (byte) DataTypes.Byte:
						value = Serialize((Byte) dataObject);
						break;
					case (byte) DataTypes.SByte:
						value = Serialize((SByte) dataObject);
						break;
					case (byte) DataTypes.Short:
						value = Serialize((Int16) dataObject);
						break;
					case (byte) DataTypes.UShort:
						value = Serialize((UInt16) dataObject);
						break;
					case (byte) DataTypes.UInt:
						// Only UInt goes through Convert, so any convertible numeric works. The
						// other cases unbox directly and throw InvalidCastException unless the
						// boxed type matches exactly.
						value = Serialize(Convert.ToUInt32(dataObject));
						break;
					case (byte) DataTypes.Long:
						value = Serialize((Int64) dataObject);
						break;
					case (byte) DataTypes.ULong:
						value = Serialize((UInt64) dataObject);
						break;
					case (byte) DataTypes.Boolean:
						value = Serialize((Boolean) dataObject);
						break;
					case (byte) DataTypes.DateTime:
						value = Serialize((DateTime) dataObject);
						break;
					case (byte) DataTypes.Decimal:
						value = Serialize((Decimal) dataObject);
						break;
					case (byte) DataTypes.Double:
						value = Serialize((Double) dataObject);
						break;
					case (byte) DataTypes.Guid:
						value = Serialize((Guid) dataObject);
						break;
					case (byte) DataTypes.Single:
						value = Serialize((Single) dataObject);
						break;
					case (byte) DataTypes.TimeSpan:
						value = Serialize((TimeSpan) dataObject);
						break;
					case (byte) DataTypes.Enum:
						value = Serialize((Enum) dataObject, type);
						break;
					default:
						throw new NotSupportedException(dataTypeByte.ToString());
				}
			}

			// Taken before the header is added, so the length counts only the value bytes.
			var lengthBytes = Serialize(value.Length);

			// Add the type for this object.
			result.Add(dataTypeByte);

			if ((dataTypeByte == (byte)DataTypes.Object) ||
				(dataTypeByte == (byte)DataTypes.Array) ||
				(dataTypeByte == (byte)DataTypes.String))
			{
				// The reader takes exactly 4 bytes here as a UInt32.
				var referenceIdBytes = BitConverter.GetBytes(dataValue.ReferenceId);
				result.AddRange(referenceIdBytes);
			}

			// Add the name length and name
			if ((isArrayElement.Length == 0) ||
				(isArrayElement[0] == false))
			{
				// The prefix is the character count and the body is ASCII, so non-ASCII characters
				// in names do not survive.
				var nameLength = Serialize(dataValue.Name.Length);
				var valueName = Serialize(dataValue.Name, Encoding.ASCII);

				result.AddRange(nameLength);
				result.AddRange(valueName);
			}

			// Add the length of the value.
			result.AddRange(lengthBytes);

			// Translate the value and add it to the result
			result.AddRange(value);
			return result.ToArray();
		}

		/// <summary>
		/// Convert a string to a binary representation using UTF-8 encoding.
		/// </summary>
		/// <param name="value">String to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(string value)
		{
			return Serialize(value, Encoding.UTF8);
		}

		/// <summary>
		/// Convert a string to a binary representation.
		/// </summary>
		/// <param name="value">String to serialize</param>
		/// <param name="encoding">Encoding in which to serialize.</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(string value, Encoding encoding)
		{
			// A null string becomes zero bytes, which on the wire looks the same as "".
			if (value == null)
			{
				return new byte[0];
			}
			var bytes = encoding.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert an Unicode character to a binary representation
		/// </summary>
		/// <param name="value">Unicode character to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(char value)
		{
			// Two bytes, holding one UTF-16 code unit.
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert a 32-bit integer to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Int32 value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert an unsigned byte to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Byte value)
		{
			var bytes = new []{value};
			return bytes;
		}

		/// <summary>
		/// Convert a signed byte to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(SByte value)
		{
			// Reinterprets the bits, so -1 is written as 0xFF.
			var bytes = new[] 
							{ 
								unchecked((byte)value)
							};
			return bytes;
		}

		/// <summary>
		/// Convert a 16-bit integer to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Int16 value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert a 16-bit unsigned integer to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(UInt16 value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert an unsigned 32-bit integer to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(UInt32 value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert a 64-bit integer to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Int64 value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert an unsigned 64-bit integer to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(UInt64 value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert an enum to a binary representation.
		/// </summary>
		/// <param name="value">Enum to serialize</param>
		/// <param name="type">Declaring type</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Enum value, Type type)
		{
			var result = new List<byte>();
			// Enum layout: the declaring type name, then the value's name as length plus ASCII.
			// DeserializeEnum skips the type name.
			AddTypeNameOfObject(type, result);

			// Sent by name, so renumbering members keeps compatibility but renaming breaks it. An
			// undefined value is sent as its digits.
			var stringValue = value.ToString();

			result.AddRange(Serialize(stringValue.Length));
			result.AddRange(Serialize(stringValue, Encoding.ASCII));

			return result.ToArray();
		}

		/// <summary>
		/// Convert a boolean to a binary representation
		/// </summary>
		/// <param name="value">Integer to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Boolean value)
		{
			// One byte.
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert a DateTime object to its binary representation.
		/// </summary>
		/// <param name="value">DateTime to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(DateTime value)
		{
			// Only Ticks are sent, so DateTimeKind is lost. The reader builds an Unspecified
			// DateTime.
			var bytes = BitConverter.GetBytes(value.Ticks);
			return bytes;
		}

		/// <summary>
		/// Convert a decimal to its binary representation.
		/// </summary>
		/// <param name="value">Decimal to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Decimal value)
		{
			// Four Int32 values (lo, mid, hi, flags), 16 bytes in total.
			Int32[] intBytes = Decimal.GetBits(value);

			Buffer.BlockCopy(intBytes, 0, __DecimalBuffer, 0, __DecimalBuffer.Length);

			// Returns the shared buffer, not a copy, so the next decimal overwrites this result.
			// Callers must copy it before serializing another decimal.
			return __DecimalBuffer;
		}

		/// <summary>
		/// Convert a double to its binary representation.
		/// </summary>
		/// <param name="value">Double to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Double value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert a GUID to its binary representation.
		/// </summary>
		/// <param name="value">Guid to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Guid value)
		{
			// 16 bytes in ToByteArray order, read back by new Guid(bytes).
			var bytes = value.ToByteArray();
			return bytes;
		}

		/// <summary>
		/// Convert a single to its binary representation.
		/// </summary>
		/// <param name="value">Single to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(Single value)
		{
			var bytes = BitConverter.GetBytes(value);
			return bytes;
		}

		/// <summary>
		/// Convert a time span to its binary representation.
		/// </summary>
		/// <param name="value">Timespan to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(TimeSpan value)
		{
			var bytes = BitConverter.GetBytes(value.Ticks);
			return bytes;
		}

		/// <summary>
		/// Get the datafield type for the given CLR type.
		/// </summary>
		/// <param name="type">CLR type</param>
		/// <returns>Byte representation</returns>
		public byte GetDataFieldType(Type type)
		{
			// Order matters: mapped classes are checked before arrays and primitives. Nullable
			// types match none of the branches and throw NotSupportedException.
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			byte fieldType;

			if (CommunicationClassMapping.IsObjectType(type))
			{
				fieldType = (byte)DataTypes.Object;
			}
			else if (typeof(Array).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Array;
			}
			else if (typeof(string).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.String;
			}
			else if (typeof(Enum).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Enum;
			}
			else if (typeof(Char).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Char;
			}
			else if (typeof(Int32).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Int;
			}
			else if (typeof(Byte).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Byte;
			}
			else if (typeof(SByte).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.SByte;
			}
			else if (typeof(Int16).IsAssignableFrom(type))
			{
				fieldType = (byte) DataTypes.Short;
			}
			else if (typeof(UInt16).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.UShort;
			}
			else if (typeof(UInt32).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.UInt;
			}
			else if (typeof(Int64).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Long;
			}
			else if (typeof(UInt64).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.ULong;
			}
			else if (typeof(Boolean).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Boolean;
			}
			else if (typeof(DateTime).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.DateTime;
			}
			else if (typeof(Decimal).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Decimal;
			}
			else if (typeof(Double).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Double;
			}
			else if (typeof(Guid).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Guid;
			}
			else if (typeof(Single).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.Single;
			}
			else if (typeof(TimeSpan).IsAssignableFrom(type))
			{
				fieldType = (byte)DataTypes.TimeSpan;
			}
			else
			{
				throw new NotSupportedException(type.Name);
			}

			return fieldType;
		}

		#endregion

		#region Serialize DataPackets

		/// <summary>
		/// Serializes the given data packet.
		/// </summary>
		/// <param name="dataPacket">DataPacket to serialize</param>
		/// <returns>Byte representation</returns>
		public byte[] Serialize(DataPacket dataPacket)
		{
			if (dataPacket == null)
			{
				throw new ArgumentNullException("dataPacket");
			}
			var result = new List<byte>();

			// Packet layout: the base header, then data values back to back until the end of the
			// buffer.
			SerializeBaseData(dataPacket.CommandName, dataPacket.ControllerIndex, dataPacket.ChannelIndex, dataPacket.DeviceIndex, dataPacket.IsException, result);

			foreach (var dataValue in dataPacket.DataValues)
			{
				var dataValueBytes = Serialize(dataValue);
				result.AddRange(dataValueBytes);
			}

			return result.ToArray();
		}

		#endregion

		/// <summary>
		/// Serializes the given DataPacket without its data values (only base commands).
		/// </summary>
		/// <param name="command">Command to send</param>
		/// <param name="controllerIndex">Name of the sending entity</param>
		/// <param name="channelIndex">Name of the destination channel</param>
		/// <param name="deviceIndex">Name of the destination device</param>
		/// <param name="isException">Specifies if the given data packet is an exception</param>
		/// <param name="result">List to serialize to</param>
		public void SerializeBaseData(string command, byte controllerIndex,
			byte channelIndex, byte deviceIndex, bool isException, List<byte> result)
		{
			if (result == null)
			{
				throw new ArgumentNullException("result");
			}

			// Crypt Command Name.
			command=Crypter.Encode(command);
			var commandLengthBytes = Serialize(command.Length);
			result.AddRange(commandLengthBytes);

			var commandNameBytes = Serialize(command, Encoding.ASCII);
			result.AddRange(commandNameBytes);
			// Three index bytes, then one boolean byte. A 4-character encoded name gives a 4 + 4 +
			// 3 + 1 = 12 byte header.
			result.Add(controllerIndex);
			result.Add(channelIndex);
			result.Add(deviceIndex);
			var isExceptionBytes = Serialize(isException);
			result.AddRange(isExceptionBytes);
		}

		/// <summary>
		/// Serializes a string according to the binary name format
		/// </summary>
		/// <param name="value">Value to serialize</param>
		/// <returns>Name of the value</returns>
		public byte[] SerializeName(string value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			// The capacity is only a sizing hint.
			var result = new List<byte>(sizeof(Int32) + value.Length);

			var lengthBytes = Serialize(value.Length);
			result.AddRange(lengthBytes);

			var nameBytes = Serialize(value, Encoding.ASCII);
			result.AddRange(nameBytes);

			return result.ToArray();
		}

		/// <summary>
		/// This method serializes a large byte array embedded in another byte array.
		/// </summary>
		/// <param name="bytes">Bytes to serialize</param>
		/// <returns>Length prefix followed by the bytes</returns>
		public byte[] SerializeByteArray(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			// A 4-byte length prefix goes first, so 3 bytes become 7.
			var lengthBytes = Serialize(bytes.Length);
			var result = new byte[lengthBytes.Length+bytes.Length];
			Array.Copy(lengthBytes, 0, result, 0, lengthBytes.Length);
			Array.Copy(bytes, 0, result, lengthBytes.Length, bytes.Length);
			return result;
		}


		#endregion

		#region Deserializing

		#region Primitives

		#region DataValues

		/// <summary>
		/// Converts a binary data value to its corresponding .NET object.
		/// </summary>
		/// <param name="byteData">Byte data to deserialize</param>
		/// <param name="isArrayElement">Boolean indicating if the DataValue is an element of an array</param>
		/// <returns>Deserialized DataValue</returns>
		public DataValue DeserializeDataValue(byte[] byteData, Boolean isArrayElement)
		{
			// Reads from the current cursor and advances it past this value. Callers must have the
			// cursor positioned, which Deserialize does by resetting it.
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			var type = byteData[__DeserializationCursor];
			__DeserializationCursor++;

			var valueType = GetTypeOfDataValue(type);
			uint referenceId = 0;

			// Retrieve the reference ID
			if ((valueType == typeof (Object)) ||
				(valueType == typeof (Array)) ||
				(valueType == typeof (String)))
			{
				// At this point valueType is still the placeholder from GetTypeOfDataValue. Enum
				// values carry no reference id.
				referenceId = DeserializeReferenceId(byteData);
			}
			var name = String.Empty;

			if (isArrayElement == false)
			{
				name = DeserializeName(byteData);
			}
			var valueLength = TakeIntegerBytes(byteData);

			var valueBytes = new Byte[valueLength];
			// For primitives and strings the value is decoded from this copy. Object, array and
			// enum readers work on byteData at the cursor instead.
			Array.Copy(byteData, __DeserializationCursor, valueBytes, 0, valueBytes.Length);

			// For arrays, this reads the element type byte and, for objects, the element type name
			// at the start of the value. It leaves the cursor at the element count for
			// DeserializeArray.
			if (valueLength > 0 && typeof (Array).IsAssignableFrom(valueType))
			{
				type = byteData[__DeserializationCursor];
				__DeserializationCursor++;

				Type elementsType;
				if (type == (Byte) DataTypes.Object)
				{
					// Not a primitive type, retrieve the mapped type for the typename
					var elementTypeName = DeserializeName(byteData);
					elementsType = CommunicationClassMapping.GetServerClass(elementTypeName);
				}
				else
				{
					// Primitive type, get the CLR type for its byte representation
					elementsType = GetTypeOfDataValue(type);
				}
				// A zero-length array is built only to obtain the concrete array type, such as
				// double[].
				var emptyArray = System.Array.CreateInstance(elementsType, 0);

				// Retrieve the actual type of the array (e.g. double[])
				valueType = emptyArray.GetType();
			}
			else if (valueLength > 0)
			{
				// Retrieve the type of the value if it is an object.
				if ((CommunicationClassMapping.IsObjectType(valueType) ||
					valueType.IsEnum || (valueType == typeof (Enum))))
				{
					var typeName = DeserializeName(byteData);
					valueType = CommunicationClassMapping.GetServerClass(typeName);

					if (valueType == null)
					{
						throw new CommunicationException("Class '" + typeName + "' is not mapped for Communication");
					}
				}
			}

			object deserializedValue;
			// A zero length gives null, except for strings, which become "". A null string
			// therefore comes back as "".
			if ((valueLength == 0) &&
				(name != typeof (string).FullName) &&
				(valueType != typeof (string)))
			{
				deserializedValue = null;
			}
			else
			{
				deserializedValue = DeserializeValue(byteData, valueType, valueBytes);
			}

			var dataValue = new DataValue(valueType, name, deserializedValue, referenceId);
			return dataValue;
		}

		/// <summary> 
		/// Converts the valueBytes to their respective .NET object depending on 
		/// the given type.
		/// </summary>
		/// <param name="byteData">Data container from which to read the format indicators from</param>
		/// <param name="type">Type to retrieve</param>
		/// <param name="valueBytes">ByteValue to read from</param>
		/// <returns>Deserialized value</returns>
		public object DeserializeValue(byte[] byteData, Type type, byte[] valueBytes)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// Only readers that decode from valueBytes need the cursor moved here. Object, array
			// and enum readers advance it themselves.
			if (CommunicationClassMapping.IsObjectType(type) == false &&
				typeof(Array).IsAssignableFrom(type) == false &&
				typeof(Enum).IsAssignableFrom(type) == false)
			{
				__DeserializationCursor += valueBytes.Length;
			}

			object result;

			if (CommunicationClassMapping.IsObjectType(type))
			{
				result = DeserializeObject(byteData);
			}
			else if (typeof(Array).IsAssignableFrom(type))
			{
				result = DeserializeArray(byteData, type.GetElementType());
			}
			else if (typeof(string).IsAssignableFrom(type))
			{
				result = DeserializeString(valueBytes, valueBytes.Length);
			}
			else if (typeof(char).IsAssignableFrom(type))
			{
				result = DeserializeChar(valueBytes);
			}
			else if (typeof(Int32).IsAssignableFrom(type))
			{
				result = DeserializeInt32(valueBytes);
			}
			else if (typeof(Byte).IsAssignableFrom(type))
			{
				result = DeserializeByte(valueBytes);
			}
			else if (typeof(SByte).IsAssignableFrom(type))
			{
				result = DeserializeSByte(valueBytes);
			}
			else if (typeof(Int16).IsAssignableFrom(type))
			{
				result = DeserializeInt16(valueBytes);
			}
			else if (typeof(UInt16).IsAssignableFrom(type))
			{
				result = DeserializeUInt16(valueBytes);
			}
			else if (typeof(UInt32).IsAssignableFrom(type))
			{
				result = DeserializeUInt32(valueBytes);
			}
			else if (typeof(Int64).IsAssignableFrom(type))
			{
				result = DeserializeInt64(valueBytes);
			}
			else if (typeof(UInt64).IsAssignableFrom(type))
			{
				result = DeserializeUInt64(valueBytes);
			}
			else if (typeof(Boolean).IsAssignableFrom(type))
			{
				result = DeserializeBoolean(valueBytes);
			}
			else if (typeof(DateTime).IsAssignableFrom(type))
			{
				result = DeserializeDateTime(valueBytes);
			}
			else if (typeof(Decimal).IsAssignableFrom(type))
			{
				result = DeserializeDecimal(valueBytes);
			}
			else if (typeof(Double).IsAssignableFrom(type))
			{
				result = DeserializeDouble(valueBytes);
			}
			else if (typeof(Guid).IsAssignableFrom(type))
			{
				result = DeserializeGuid(valueBytes);
			}
			else if (typeof(Single).IsAssignableFrom(type))
			{
				result = DeserializeSingle(valueBytes);
			}
			else if (typeof(TimeSpan).IsAssignableFrom(type))
			{
				result = DeserializeTimeSpan(valueBytes);
			}
			else if (typeof(Enum).IsAssignableFrom(type))
			{
				// Enum values come back as their name string, not as an enum instance.
				result = DeserializeEnum(valueBytes);
			}
			else
			{
				throw new NotSupportedException(type.Name);
			}

			return result;
		}

		/// <summary>
		/// Retrieves the type that is represented by the given byteType
		/// </summary>
		/// <param name="byteType">Type byte</param>
		/// <returns>Type that has been retrieved</returns>
		public Type GetTypeOfDataValue(Byte byteType)
		{
			// Object, Array and Enum map to placeholder types. The caller resolves the concrete
			// type from the following type name.
			Type result;

			switch (byteType)
			{
				case (byte)DataTypes.Object:
					result = typeof(Object);
					break;
				case (byte)DataTypes.Array:
					result = typeof(Array);
					break;
				case (byte)DataTypes.String:
					result = typeof(String);
					break;
				case (byte)DataTypes.Char:
					result = typeof(Char);
					break;
				case (byte)DataTypes.Int:
					result = typeof(Int32);
					break;
				case (byte)DataTypes.Byte:
					result = typeof(Byte);
					break;
				case (byte)DataTypes.SByte:
					result = typeof(SByte);
					break;
				case (byte)DataTypes.Short:
					result = typeof(Int16);
					break;
				case (byte)DataTypes.UShort:
					result = typeof(UInt16);
					break;
				case (byte)DataTypes.UInt:
					result = typeof(UInt32);
					break;
				case (byte)DataTypes.Long:
					result = typeof(Int64);
					break;
				case (byte)DataTypes.ULong:
					result = typeof(UInt64);
					break;
				case (byte)DataTypes.Boolean:
					result = typeof(Boolean);
					break;
				case (byte)DataTypes.DateTime:
					result = typeof(DateTime);
					break;
				case (byte)DataTypes.Decimal:
					result = typeof(Decimal);
					break;
				case (byte)DataTypes.Double:
					result = typeof(Double);
					break;
				case (byte)DataTypes.Guid:
					result = typeof(Guid);
					break;
				case (byte)DataTypes.Single:
					result = typeof(Single);
					break;
				case (byte)DataTypes.TimeSpan:
					result = typeof(TimeSpan);
					break;
				case (byte)DataTypes.Enum:
					result = typeof(Enum);
					break;
				default:
					throw new NotSupportedException(byteType.ToString());
			}
			return result;
		}

		/// <summary>
		/// Reads the reference ID at the current cursor position.
		/// </summary>
		/// <param name="byteData">Bytes to deserialize from</param>
		/// <returns>Deserialized reference ID</returns>
		public uint DeserializeReferenceId(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}
			Array.Copy(byteData, __DeserializationCursor, __ReferenceIdBuffer, 0, __ReferenceIdBuffer.Length);

			var result = DeserializeUInt32(__ReferenceIdBuffer);

			__DeserializationCursor += __ReferenceIdBuffer.Length;

			return result;
		}

		/// <summary>
		/// Converts a byte array to its corresponding elements.
		/// </summary>
		/// <param name="byteData">Data of the array</param>
		/// <returns>Deserialized elements</returns>
		public DataValue[] DeserializeObject(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// The member count comes from the stream. A negative count makes the List constructor
			// throw.
			var length = TakeIntegerBytes(byteData);
			var elements = new List<DataValue>(length);

			for (var i = 0; i < length; i++)
			{
				var innerValue = DeserializeDataValue(byteData, false);
				elements.Add(innerValue);
			}

			return elements.ToArray();
		}

		/// <summary>
		/// Converts a byte array to its corresponding elements.
		/// </summary>
		/// <param name="byteData">Data of the array</param>
		/// <param name="elementsType">Type of the elements in the array</param>
		/// <returns>Deserialized elements</returns>
		public DataValue[] DeserializeArray(byte[] byteData, Type elementsType)
		{
			if (byteData==null)
			{
				throw new ArgumentNullException("byteData");
			}
			
			var length = TakeIntegerBytes(byteData);
			var elements = new List<DataValue>(length);

			for (var i = 0; i < length; i++)
			{
				var dataValue = DeserializeDataValue(byteData, true);
				// Only null object elements keep typeof(Object), because their type name is never
				// written. Non-null ones are already mapped.
				if (dataValue.Type == typeof(Object))
				{
					// If the type is unknown (i.e. object), override it with its array element type
					dataValue = new DataValue(elementsType, dataValue.Name, dataValue.Value, dataValue.ReferenceId);
				}
				elements.Add(dataValue);
			}

			return elements.ToArray();
		}

		/// <summary>
		/// Converts a byteData array to a string containing the name.
		/// </summary>
		/// <param name="byteData">array from which to retrieve the name</param>
		/// <returns>Name retrieved</returns>
		public string DeserializeName(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			var nameLength = TakeIntegerBytes(byteData);

			// A zero length returns "" without touching the shared name buffer.
			if (nameLength == 0)
			{
				return "";
			}
			// nameLength above MAX_NAME_LENGTH (512) makes this copy throw.
			Array.Copy(byteData, __DeserializationCursor, __NameBuffer, 0, nameLength);

			var result = DeserializeString(__NameBuffer, Encoding.ASCII, nameLength);

			__DeserializationCursor += nameLength;

			return result;
		}

		/// <summary>
		/// Converts a byte array to a string.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the string</param>
		/// <param name="encoding">Encoding used</param>
		/// <param name="length">Length of the string value to deserialize</param>
		/// <returns>Deserialized string</returns>
		public string DeserializeString(byte[] bytes, Encoding encoding, int length)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			var result = encoding.GetString(bytes, 0, length);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a string.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the string</param>
		/// <param name="length">Length of the string value to deserialize</param>
		/// <returns>Deserialized string</returns>
		public string DeserializeString(byte[] bytes, Int32 length)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			return DeserializeString(bytes, Encoding.UTF8, length);
		}

		/// <summary>
		/// Converts a byte array to a unicode character.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the character</param>
		/// <returns>Deserialized character</returns>
		public char DeserializeChar(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToChar(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a 32-bit integer.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the integer</param>
		/// <returns>Deserialized integer</returns>
		public Int32 DeserializeInt32(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToInt32(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to an unsigned byte.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the byte</param>
		/// <returns>Deserialized integer</returns>
		public Byte DeserializeByte(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = bytes[0];
			return result;
		}
		
		/// <summary>
		/// Converts a byte array to a signed byte.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the byte</param>
		/// <returns>Deserialized integer</returns>
		public SByte DeserializeSByte(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = unchecked((sbyte)bytes[0]);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a 16-bit integer.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the integer</param>
		/// <returns>Deserialized integer</returns>
		public Int16 DeserializeInt16(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToInt16(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a 16-bit unsigned integer.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the integer</param>
		/// <returns>Deserialized integer</returns>
		public UInt16 DeserializeUInt16(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToUInt16(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a 32-bit unsigned integer.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the integer</param>
		/// <returns>Deserialized integer</returns>
		public UInt32 DeserializeUInt32(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToUInt32(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a 64-bit integer.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the integer</param>
		/// <returns>Deserialized integer</returns>
		public Int64 DeserializeInt64(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToInt64(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a 64-bit unsigned integer.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the integer</param>
		/// <returns>Deserialized integer</returns>
		public UInt64 DeserializeUInt64(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToUInt64(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to an enum value.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the enum</param>
		/// <returns>Deserialized enum</returns>
		public string DeserializeEnum(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			// Value layout: Int32 length, type name, Int32 length, ASCII value. The caller has
			// already consumed the type name from the stream, so the cursor advances only over the
			// value part.
			int index = 0;

			// typenamelen
			Array.Copy(bytes, 0, __IntegerBuffer, 0, __IntegerBuffer.Length);
			var typeNameLength = DeserializeInt32(__IntegerBuffer);
			index += __IntegerBuffer.Length + typeNameLength;

			// valuelen
			Array.Copy(bytes, index, __EnumLengthBuffer, 0, __EnumLengthBuffer.Length);
			var length = DeserializeInt32(__EnumLengthBuffer);
			index += __EnumLengthBuffer.Length;

			// value
			byte[] valueBytes = new byte[length];
			Array.Copy(bytes, index, valueBytes, 0, length);
			var result = DeserializeString(valueBytes, Encoding.ASCII, length);
			__DeserializationCursor += __EnumLengthBuffer.Length + length;
			return result;
		}

		/// <summary>
		/// Converts a byte array to a boolean value.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the boolean</param>
		/// <returns>Deserialized boolean</returns>
		public bool DeserializeBoolean(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToBoolean(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a DateTime object.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the DateTime object</param>
		/// <returns>Deserialized DateTime object</returns>
		public DateTime DeserializeDateTime(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			var result = new DateTime(BitConverter.ToInt64(bytes, 0));
			return result;
		}

		/// <summary>
		/// Converts a byte array to a decimal value.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the decimal</param>
		/// <returns>Deserialized decimal</returns>
		public Decimal DeserializeDecimal(byte[] bytes)
		{
			Buffer.BlockCopy(bytes, 0, __DecimalIntBuffer, 0, 4*sizeof (Int32));

			decimal result = new Decimal(__DecimalIntBuffer);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a Double.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the Double</param>
		/// <returns>Deserialized Double</returns>
		public Double DeserializeDouble(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToDouble(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a GUID value.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the GUID</param>
		/// <returns>Deserialized GUID</returns>
		public Guid DeserializeGuid(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			var result = new Guid(bytes);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a Single.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the Single</param>
		/// <returns>Deserialized Single</returns>
		public Single DeserializeSingle(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = BitConverter.ToSingle(bytes, 0);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a TimeSpan object.
		/// </summary>
		/// <param name="bytes">Bytes from which to retrieve the TimeSpan</param>
		/// <returns>Deserialized TimeSpan</returns>
		public TimeSpan DeserializeTimeSpan(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			var result = new TimeSpan(BitConverter.ToInt64(bytes, 0));
			return result;
		}

		#endregion

		#region DataPacket

		/// <summary>
		/// Deserializes the DataPAcket from the given ByteData
		/// </summary>
		/// <param name="byteData">Data to Deserialize</param>
		/// <returns>Deserialized DataPacket</returns>
		public DataPacket Deserialize(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// Reads values up to the end of the whole array.
			return Deserialize(byteData, byteData.Length);
		}

		/// <summary>
		/// Deserializes the DataPacket from the given ByteData
		/// </summary>
		/// <param name="byteData">Data to Deserialize</param>
		/// <param name="byteDataLength">Specifies the amount of bytes to deserialize.</param>
		/// <returns>Deserialized DataPacket</returns>
		public DataPacket Deserialize(byte[] byteData, int byteDataLength)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}
			
			// Every packet starts from offset 0.
			__DeserializationCursor = 0;

			string commandName;
			bool isException;
			byte controllerIndex;
			byte channelIndex;
			byte deviceIndex;
			DeserializeBaseData(byteData, out commandName,
								out controllerIndex, out channelIndex, out deviceIndex, out isException);

			var dataValues = new List<DataValue>();
			// Values must end exactly at byteDataLength. A truncated value makes an index or
			// Array.Copy throw.
			while (__DeserializationCursor < byteDataLength)
			{
				var dataValue = DeserializeDataValue(byteData, false);
				dataValues.Add(dataValue);
			}

			var result = new DataPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException,
						dataValues.ToArray());
			return result;
		}

		/// <summary>
		/// Deserializes the given byte data without its data values (commands only).
		/// </summary>
		/// <param name="byteData">ByteData from which to deserialize</param>
		/// <param name="name">Name to deserialize to</param>
		/// <param name="controllerIndex">Controller index to deserialize to</param>
		/// <param name="channeIndex">Channel index to deserialize to</param>
		/// <param name="deviceIndex">Device index to deserialize to</param>
		/// <param name="isException">IsException flag to deserialize to</param>
		public void DeserializeBaseData(byte[] byteData, out string name, out byte controllerIndex, 
				out byte channeIndex, out byte deviceIndex, out bool isException)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}
			// Resets the cursor again, so this method can also be called on its own.
			__DeserializationCursor = 0;
			name = DeserializeName(byteData);
			//Decrypt Commandname
			name=Crypter.Decode(name);
			controllerIndex = TakeByte(byteData);
			channeIndex = TakeByte(byteData);
			deviceIndex = TakeByte(byteData);

			// One byte. Any nonzero value reads as true.
			Array.Copy(byteData, __DeserializationCursor, __BooleanBuffer, 0, __BooleanBuffer.Length);
			isException = DeserializeBoolean(__BooleanBuffer);
			__DeserializationCursor += __BooleanBuffer.Length;
		}

		#endregion

		#endregion

		#endregion

		#region Helper Methods

		/// <summary>
		/// Converts a byte array to a Integer value.
		/// </summary>
		/// <param name="byteData">Bytes to deserialize from</param>
		/// <returns>Deserialized int</returns>
		public int TakeIntegerBytes(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// Always consumes 4 bytes from the cursor.
			Array.Copy(byteData, __DeserializationCursor, __IntegerBuffer, 0, __IntegerBuffer.Length);
			__DeserializationCursor += __IntegerBuffer.Length;

			var result = DeserializeInt32(__IntegerBuffer);
			return result;
		}

		/// <summary>
		/// Converts a byte array to 64-bit Integer value.
		/// </summary>
		/// <param name="byteData">Bytes to deserialize from</param>
		/// <returns>Deserialized int</returns>
		public long TakeLongBytes(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			Array.Copy(byteData, __DeserializationCursor, __LongBuffer, 0, __LongBuffer.Length);
			__DeserializationCursor += __LongBuffer.Length;

			var result = DeserializeInt64(__LongBuffer);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a short value.
		/// </summary>
		/// <param name="byteData">Bytes to deserialize from</param>
		/// <returns>Deserialized short</returns>
		public short TakeShortBytes(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			Array.Copy(byteData, __DeserializationCursor, __ShortBuffer, 0, __ShortBuffer.Length);
			__DeserializationCursor += __ShortBuffer.Length;

			var result = DeserializeInt16(__ShortBuffer);
			return result;
		}

		/// <summary>
		/// Converts a byte array to a integer value.
		/// </summary>
		/// <param name="byteData">Bytes to deserialize from</param>
		/// <returns>Deserialized integer</returns>
		public byte TakeByte(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			var result = byteData[__DeserializationCursor];
			__DeserializationCursor++;
			return result;
		}

		/// <summary>
		/// Converts a byte array to a boolean value
		/// </summary>
		/// <param name="byteData">Bytes to deserialize from</param>
		/// <returns>Deserialized boolean</returns>
		public bool TakeBoolean(byte[] byteData)
		{
			var byteValue = new [] {byteData[__DeserializationCursor]};
			var result = DeserializeBoolean(byteValue);
			__DeserializationCursor++;
			return result;
		}

		/// <summary>
		/// Retrieves a bytearray with given prefixlength.
		/// </summary>
		/// <param name="byteData">Data from which to retrieve the ByteArray</param>
		/// <returns>Retrieved bytearray</returns>
		public byte[] TakeByteArray(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}
			// Get Size that allocated the byte array. 
			var byteArrayLength = TakeIntegerBytes(byteData);

			// try take a large bytearray from the relevant pool
			var result = byteArrayLength==2097152 ? 
					ByteArrayPool.Instance.Allocate(byteArrayLength): new byte[byteArrayLength];

			Array.Copy(byteData, __DeserializationCursor, result, 0, byteArrayLength);
			__DeserializationCursor += byteArrayLength;
			return result;
		}

		/// <summary>
		/// Converts a byte array to an array of long values.
		/// </summary>
		/// <param name="byteData">Data to deserialize from</param>
		/// <returns>Deserialized long values.</returns>
		public long[] TakeLongArray(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}
			
			// Get Size that allocated the byte array.
			var longArrayLength = TakeIntegerBytes(byteData);
			// Layout: an Int32 count followed by 8 bytes per value. Three values take 4 + 24 = 28
			// bytes.
			var result = new long[longArrayLength];

			for (var i = 0; i < longArrayLength; i++)
			{
				result[i] = TakeLongBytes(byteData);
			}
			return result;
		}

		/// <summary>
		/// Converts an enum from the given byteData.
		/// </summary>
		/// <param name="byteData">Byte data from which to retrieve the enum</param>
		/// <returns>Retrieved enum</returns>
		public object TakeEnum(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// Both the type name and the value name are read through DeserializeName, so each is
			// limited to MAX_NAME_LENGTH bytes.
			var typeName = DeserializeName(byteData);
			var type = CommunicationClassMapping.GetServerClass(typeName);

			var value = DeserializeName(byteData);
			var result = Enum.Parse(type, value);

			return result;
		}

		/// <summary>
		/// Sets the deserialization cursor back to the start.
		/// </summary>
		public void ResetCursor()
		{
			__DeserializationCursor = 0;
		}

		#endregion

		#region Fields

		private const Int32 MAX_NAME_LENGTH = 512;

		/// <summary>
		/// Shared by every Take and Deserialize method. Each read advances it past the bytes it
		/// consumed.
		/// </summary>
		private int __DeserializationCursor;
		private readonly byte[] __IntegerBuffer;
		private readonly byte[] __NameBuffer;
		private readonly byte[] __EnumLengthBuffer;
		private readonly byte[] __DecimalBuffer;
		private readonly int[] __DecimalIntBuffer;
		private readonly byte[] __ReferenceIdBuffer;
		private readonly byte[] __BooleanBuffer;
		private readonly byte[] __LongBuffer;
		private readonly byte[] __ShortBuffer;

		#endregion
	}
}
