using System;

namespace Communication
{
  /// <summary>
  /// Converts integers sent by the unit (whose Java side has no unsigned types) to the unsigned types, bit for bit.
  /// </summary>
  public static class JavaTypeConverter
  {
    public static byte ToByte(object value)
    {
      return unchecked((byte)ToInt64(value));
    }

    public static ushort ToUShort(object value)
    {
      return unchecked((ushort)ToInt64(value));
    }

    public static uint ToUInt(object value)
    {
      return unchecked((uint)ToInt64(value));
    }

    private static long ToInt64(object value)
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      if (value is ulong)
      {
        return unchecked((long)(ulong)value);
      }
      return Convert.ToInt64(value);
    }
  }
}
