/*
 * Gives each serialized value type a name whose number is the matching CommunicationConstants tag.
 * Because of this, a tag byte can be cast to DataTypes and back without a lookup table.
 */
namespace Communication
{
  /// <summary>
  /// Type tags of the serialized data values (the same values as CommunicationConstants.DATAFIELD_TYPE_*).
  /// </summary>
  public enum DataTypes : byte
  {
    /// <summary>
    /// Each constant must fit in a byte, or this declaration does not compile.
    /// </summary>
    Object = CommunicationConstants.DATAFIELD_TYPE_OBJECT,
    Array = CommunicationConstants.DATAFIELD_TYPE_ARRAY,
    String = CommunicationConstants.DATAFIELD_TYPE_STRING,
    Char = CommunicationConstants.DATAFIELD_TYPE_CHAR,
    /// <summary>
    /// The member names follow C# type names, while the constants name the bit widths: Int is
    /// INT32, Short is INT16, Long is INT64.
    /// </summary>
    Int = CommunicationConstants.DATAFIELD_TYPE_INT32,
    Byte = CommunicationConstants.DATAFIELD_TYPE_BYTE,
    SByte = CommunicationConstants.DATAFIELD_TYPE_SBYTE,
    Short = CommunicationConstants.DATAFIELD_TYPE_INT16,
    UShort = CommunicationConstants.DATAFIELD_TYPE_UINT16,
    UInt = CommunicationConstants.DATAFIELD_TYPE_UINT32,
    Long = CommunicationConstants.DATAFIELD_TYPE_INT64,
    ULong = CommunicationConstants.DATAFIELD_TYPE_UINT64,
    Boolean = CommunicationConstants.DATAFIELD_TYPE_BOOLEAN,
    DateTime = CommunicationConstants.DATAFIELD_TYPE_DATETIME,
    Decimal = CommunicationConstants.DATAFIELD_TYPE_DECIMAL,
    Double = CommunicationConstants.DATAFIELD_TYPE_DOUBLE,
    Guid = CommunicationConstants.DATAFIELD_TYPE_GUID,
    Single = CommunicationConstants.DATAFIELD_TYPE_SINGLE,
    TimeSpan = CommunicationConstants.DATAFIELD_TYPE_TIMESPAN,
    Enum = CommunicationConstants.DATAFIELD_TYPE_ENUM
  }
}
