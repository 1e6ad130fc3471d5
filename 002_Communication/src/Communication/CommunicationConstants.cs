using System;

namespace Communication
{
  /// <summary>
  /// Communication constants.
  /// </summary>
  public static class CommunicationConstants
  {
    /// <summary>
    /// Default port for data transmission.
    /// </summary>
    public const ushort DEFAULT_SEND_RECEIVE_PORT = 4444;
    
    /// <summary>
    /// Default large port for data transmission.
    /// </summary>
    public const ushort DEFAULT_LARGE_PORT = 4445;

    /// <summary>
    /// Default port for notifications.
    /// </summary>
    public const ushort DEFAULT_NOTIFY_PORT = 5555;
    
    /// <summary>
    /// Default port for GPIO.
    /// </summary>
    public const ushort DEFAULT_GPIO_PORT = 3333;

    /// <summary>
    /// Default port for information.
    /// </summary>
    public const ushort DEFAULT_INFORMATION_PORT = 6666;

    /// <summary>
    /// Default port for Cossack data transmission.
    /// </summary>
    public const ushort COSSACK_SEND_RECEIVE_PORT = 4774;

    /// <summary>
    /// Default port for Cossack notifications.
    /// </summary>
    public const ushort COSSACK_NOTIFY_PORT = 5775;
    
    /// <summary>
    /// Default server IP.
    /// </summary>
    public const string DEFAULT_SERVER_IP = "192.168.0.177";

    /// <summary>
    /// Transmission buffer size.
    /// </summary>
    public const int DATA_TRANSFER_BUFFER_SIZE = 2098152;

    /// <summary>
    /// An attempt to receive / transmit data from / to the server receive timeout.
    /// </summary>
    public const int SERVER_RECEIVE_TIMEOUT = 60000;

    /// <summary>
    /// An attempt to receive / transmit data from / to the server transmission timeout.
    /// </summary>
    public const int SERVER_SEND_TIMEOUT = 60000;

    #region Quick commands relative constants

    /// <summary>
    /// Byte that is used in quick commands for Object.
    /// </summary>
    internal const byte DATAFIELD_TYPE_OBJECT = 0;

    /// <summary>
    /// Byte that is used in quick commands for Arrays.
    /// </summary>
    internal const byte DATAFIELD_TYPE_ARRAY = 1;

    /// <summary>
    /// Byte that is used in quick commands for Strings.
    /// </summary>
    internal const byte DATAFIELD_TYPE_STRING = 2;

    /// <summary>
    /// Byte that is used in quick commands for Chars.
    /// </summary>
    internal const byte DATAFIELD_TYPE_CHAR = 3;

    /// <summary>
    /// Byte that is used in quick commands for Int32.
    /// </summary>
    internal const byte DATAFIELD_TYPE_INT32 = 4;

    /// <summary>
    /// Byte that is used in quick commands for Bytes.
    /// </summary>
    internal const byte DATAFIELD_TYPE_BYTE = 5;

    /// <summary>
    /// Byte that is used in quick commands for Signed Bytes.
    /// </summary>
    internal const byte DATAFIELD_TYPE_SBYTE = 6;

    /// <summary>
    /// Byte that is used in quick commands for Int16.
    /// </summary>
    internal const byte DATAFIELD_TYPE_INT16 = 7;

    /// <summary>
    /// Byte that is used in quick commands for UInt16.
    /// </summary>
    internal const byte DATAFIELD_TYPE_UINT16 = 8;

    /// <summary>
    /// Byte that is used in quick commands for UInt32.
    /// </summary>
    internal const byte DATAFIELD_TYPE_UINT32 = 9;

    /// <summary>
    /// Byte that is used in quick commands for Int64.
    /// </summary>
    internal const byte DATAFIELD_TYPE_INT64 = 10;

    /// <summary>
    /// Byte that is used in quick commands for UInt64.
    /// </summary>
    internal const byte DATAFIELD_TYPE_UINT64 = 11;

    /// <summary>
    /// Byte that is used in quick commands for Boolean.
    /// </summary>
    internal const byte DATAFIELD_TYPE_BOOLEAN = 13;

    /// <summary>
    /// Byte that is used in quick commands for DateTime.
    /// </summary>
    internal const byte DATAFIELD_TYPE_DATETIME = 14;

    /// <summary>
    /// Byte that is used in quick commands for Decimal.
    /// </summary>
    internal const byte DATAFIELD_TYPE_DECIMAL = 15;

    /// <summary>
    /// Byte that is used in quick commands for Double.
    /// </summary>
    internal const byte DATAFIELD_TYPE_DOUBLE = 16;

    /// <summary>
    /// Byte that is used in quick commands for Guid.
    /// </summary>
    internal const byte DATAFIELD_TYPE_GUID = 17;

    /// <summary>
    /// Byte that is used in quick commands for float.
    /// </summary>
    internal const byte DATAFIELD_TYPE_SINGLE = 18;

    /// <summary>
    /// Byte that is used in quick commands for TimeSpan.
    /// </summary>
    internal const byte DATAFIELD_TYPE_TIMESPAN = 19;

    /// <summary>
    /// Byte that is used in quick commands for enum.
    /// </summary>
    internal const byte DATAFIELD_TYPE_ENUM = 20;

    #endregion
  }
}
